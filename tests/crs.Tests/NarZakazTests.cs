/*
 * Builds work-order Excel books in memory with NPOI, writes them to temp files and parses them
 * with NzHelper.ParseNarZakaz. The tests then check the parsed graph: wells per sheet, stages,
 * positions and per-stage volumes, plus the cost checks. Other tests store that graph in the
 * database, bind it to objects, remove it, compare cost queries and classify stages and wells.
 * Every well sheet has the same layout and amounts, so each database count is three times the
 * per-well count. CleanDb opens the context at the start of each database test and runs again in
 * Dispose after every test.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using crs.Helpers;
using Crs.Db;
using Crs.Db.Integration.Velnenix;
using LinqToDB;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Xunit;

namespace crs.Tests
{
	/// <summary>
	/// Наряд-заказы (просьбники): разбор книги Excel, запись, привязка к объектам, удаление, затраты
	/// </summary>
	public class NarZakazTests : IDisposable
	{
		/// <summary>
		/// This name is expected in the creatorName columns written by insert.
		/// </summary>
		static readonly IIdentity User = new GenericIdentity("nz_user");

		/// <summary>
		/// The tests that use this context expect these tables to start empty, for example
		/// CRS_nar_zakaz.Single() after one insert.
		/// </summary>
		static CrsContext CleanDb() =>
			Db.Crs(typeof(CRS_nar_zakaz_position_day), typeof(TblNarZakazPosition2Stage), typeof(TblNarZakazStage),
				typeof(TblNarZakazPosition), typeof(TblNarZakazWell), typeof(TblNarZakaz2Object), typeof(TblNarZakaz), typeof(CRS_ref_well));

		public void Dispose() => CleanDb().Dispose();

		static void Set(ISheet s, int r, int c, object v)
		{
			// GetRow comes first so that cells already set in the row are kept; CreateRow on an
			// existing index would replace the row.
			var cell = (s.GetRow(r) ?? s.CreateRow(r)).CreateCell(c);
			// Anything that is not a string is written as a double. Pos skips null volumes so that
			// those cells stay absent rather than becoming 0.
			if (v is string str)
				cell.SetCellValue(str);
			else
				cell.SetCellValue(Convert.ToDouble(v));
		}

		// заголовок комплекса или услуги: объединенные C:F одной строки
		static void Header(ISheet s, int r, string text)
		{
			Set(s, r, 2, text);
			s.AddMergedRegion(new CellRangeAddress(r, r, 2, 5));
		}

		// позиция: C описание, D позиция, E подрядчик, F ед. изм., G цена, H/I объемы по этапам, X сумма
		static void Pos(ISheet s, int r, string descr, string pos, double price, double? q1, double? q2, double total)
		{
			Set(s, r, 2, descr);
			Set(s, r, 3, pos);
			Set(s, r, 4, "ООО Подрядчик");
			Set(s, r, 5, "ед");
			Set(s, r, 6, price);
			if (q1 != null)
				Set(s, r, 7, q1);
			if (q2 != null)
				Set(s, r, 8, q2);
			// Column X is index 23; it holds the row sum that the parser checks against price ×
			// volumes.
			Set(s, r, 23, total);
		}

		/// <summary>
		/// Лист скважины: ВМР 100 (Подрядчик по ВМР), бурение 220 (Подрядчик по бурению 10×(5+3), Долота 50×2 + 20×2);
		/// drillX - сумма строки суточной ставки в X, e9 - затраты на бурение в шапке; последняя строка листа - позиция
		/// </summary>
		static void WellSheet(IWorkbook wb, string name, double drillX = 80, double e9 = 220)
		{
			// Header costs are E5 total, E7 VMR, E9 drilling, E11 exploration and E13 material
			// (row indexes 4–12), matching the tuple asserted for each well.
			var s = wb.CreateSheet(name);
			Set(s, 4, 4, 320);
			Set(s, 6, 4, 100);
			Set(s, 8, 4, e9);
			Set(s, 10, 4, 0);
			Set(s, 12, 4, 0);
			Set(s, 6, 3, "ГС"); // D7 - тип скважины в оренбургской форме
			// The merged "Этапы" cell spans H:I, and the row below names one stage per column.
			Set(s, 14, 7, "Этапы");
			s.AddMergedRegion(new CellRangeAddress(14, 14, 7, 8));
			Set(s, 15, 7, NzHelper.NzКондуктор);
			Set(s, 15, 8, NzHelper.NzЭксплуатационная);
			Header(s, 16, "1. ВМР");
			Set(s, 17, 3, "Описание работ/услуг");
			// VMR has a single position: 100 × 1 = 100, which equals E7.
			Pos(s, 18, "Монтаж БУ", "1.1", 100, 1, null, 100);
			Header(s, 19, "2. Бурение");
			Set(s, 20, 3, "Описание работ/услуг");
			// Daily rate is 10 × (5 + 3) = 80, so the default drillX matches. Sheet "2" passes 90
			// to create a mismatch.
			Pos(s, 21, "Суточная ставка", "2.1", 10, 5, 3, drillX);
			// "Долота:" starts a service inside Бурение. Its positions sum to 50×(1+1) + 20×2 =
			// 140, and drilling totals 80 + 140 = 220, the default e9. The expected strings show
			// that "0" and empty descriptions take the preceding description.
			Header(s, 22, "Долота:");
			Pos(s, 23, "0", "2.2", 50, 1, 1, 100);
			Pos(s, 24, "", "2.3", 20, null, 2, 40);
		}

		static void Titul(ISheet s, int r, string no, string type, string offset, string pilot, string grp, string casing)
		{
			Set(s, r, 1, no);
			Set(s, r, 2, type);
			Set(s, r, 3, "Пласт " + r);
			Set(s, r, 4, offset);
			Set(s, r, 5, pilot);
			Set(s, r, 7, grp);
			Set(s, r, 8, casing);
			Set(s, r, 9, "Примечание " + r);
		}

		/// <summary>
		/// Книга: титул, ТЭП, листы "1 первая", "2" (неверная сумма в X), скрытый "3", "Справка" (пусто в E5), "последняя" (неверная E9)
		/// </summary>
		static byte[] Book(string brokenComplex = null)
		{
			var wb = new XSSFWorkbook();
			var t = wb.CreateSheet("Титульный лист");
			Set(t, 2, 1, "Титульный лист наряд-заказа");
			// The offset texts cover three cases: "500 - 1500" gives 500..1500, "< 300" gives
			// 0..300, and ">2000" gives 2000 with no maximum.
			Titul(t, 10, "1 (первая скважина)", "ГС", "500 - 1500", "Пилотный ствол", "8 стадий", "3");
			Titul(t, 11, "2", "ННС", "< 300", "нет", "", "2 колонны");
			Titul(t, 12, "последняя", "ННС", ">2000", " пилот", "ГРП 1", "4");
			// Only the expected wells "1 первая", "2" and "последняя" are parsed. The sheet before
			// "ТЭП", the hidden "3" and "Справка", which has no costs, are left out.
			WellSheet(wb, "До ТЭП");
			wb.CreateSheet("ТЭП");
			WellSheet(wb, "1 первая");
			WellSheet(wb, "2", drillX: 90);
			WellSheet(wb, "3");
			wb.SetSheetHidden(wb.GetSheetIndex("3"), SheetState.Hidden);
			Set(wb.CreateSheet("Справка"), 0, 0, "без затрат");
			WellSheet(wb, "последняя", e9: 250);
			// This overwrites the "2. Бурение" header in C20 of the last sheet. "2 Бурение" makes
			// parsing fail, while "2. Бурение скв." still parses and gives a book with different
			// bytes.
			if (brokenComplex != null)
				Set(wb.GetSheet("последняя"), 19, 2, brokenComplex);
			using (var ms = new MemoryStream())
			{
				// The second argument keeps the MemoryStream open, so ToArray can still read it
				// after Write.
				wb.Write(ms, true);
				return ms.ToArray();
			}
		}

		static TblNarZakaz Parse(bool isOrenburg, byte[] bytes)
		{
			// The parser reads from a path, so the bytes go to a uniquely named temp file. finally
			// deletes it even when parsing throws.
			var file = Path.Combine(Path.GetTempPath(), "nz_" + Guid.NewGuid() + ".xlsx");
			File.WriteAllBytes(file, bytes);
			try
			{
				return NzHelper.ParseNarZakaz(isOrenburg, file);
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void ParseBuildsWellsStagesPositionsAndChecksCosts()
		{
			var bytes = Book();
			var nz = Parse(false, bytes);

			// The hash is taken over the whole file, and the original bytes are kept on the
			// object.
			Assert.Equal(NzHelper.ComputeHashAsString(bytes), nz.hashValue);
			Assert.Equal(bytes, nz.fileBytes);
			Assert.Equal(new[] { "1 первая", "2", "последняя" }, nz.Wells.Select(f => f.sheetName));
			Assert.All(nz.Wells, f => Assert.Equal(nz.dbid, f.uidNarZakaz));

			var w = nz.Wells[0];
			Assert.Equal((320d, 100d, 220d, 0d, 0d), (w.sheetTotalCost, w.sheetVmrCost, w.sheetDrillingCost, w.sheetExplorationCost, w.sheetMaterialCost));
			// титульный лист: строка первой скважины, следующая по номеру листа, последняя
			Assert.Equal((500d, 1500d, "ГС", "Пласт 10", "Пилотный ствол", "8 стадий", "3", "Примечание 10"),
				(w.sheetMinOffset, w.sheetMaxOffset, w.sheetWellType, w.sheetGeoTarget, w.sheetPilot, w.sheetGrpCount, w.sheetCasingCount, w.sheetRemark));
			// "< 300" gives a minimum of 0.
			Assert.Equal((0d, 300d, "ННС", "Пласт 11"), (nz.Wells[1].sheetMinOffset, nz.Wells[1].sheetMaxOffset, nz.Wells[1].sheetWellType, nz.Wells[1].sheetGeoTarget));
			// ">2000" has no upper bound, so the maximum is null.
			Assert.Equal((2000d, null, "4"), (nz.Wells[2].sheetMinOffset, nz.Wells[2].sheetMaxOffset, nz.Wells[2].sheetCasingCount));

			Assert.Equal(new[] { NzHelper.NzКондуктор, NzHelper.NzЭксплуатационная }, w.Stages.Select(f => f.stageName));
			// Positions before any service header get a service named "Подрядчик по" plus the
			// complex name.
			Assert.Equal(new[]
			{
				"ВМР|Подрядчик по ВМР|Монтаж БУ|1.1|ООО Подрядчик|ед|100",
				"Бурение|Подрядчик по бурению|Суточная ставка|2.1|ООО Подрядчик|ед|10",
				"Бурение|Долота|Суточная ставка|2.2|ООО Подрядчик|ед|50",
				"Бурение|Долота|Суточная ставка|2.3|ООО Подрядчик|ед|20",
			}, w.Positions.Select(f => string.Join("|", f.complexName, f.serviceName, f.serviceDescription, f.servicePosition, f.serviceContractor, f.serviceUom, f.servicePrice)));
			// объемы по этапам (пустые и нулевые не пишутся)
			Assert.Equal(new[] { "1.1 Кондуктор 1", "2.1 Кондуктор 5", "2.1 Эксплуат-ая колонна 3", "2.2 Кондуктор 1", "2.2 Эксплуат-ая колонна 1", "2.3 Эксплуат-ая колонна 2" },
				w.PositionsInStages.Select(f => $"{w.Positions.Single(p => p.dbid == f.uidNarZakazPosition).servicePosition} {w.Stages.Single(s => s.dbid == f.uidNarZakazStage).stageName} {f.positionValue}"));
			// Each position-stage row also points back to its well.
			Assert.All(w.PositionsInStages, f => Assert.Equal(w.dbid, f.uidNarZakazWell));

			// затраты сходятся; лист "2": сумма в X не равна цене × объем; лист "последняя": E9 не равна сумме бурения
			Assert.Equal((0, ""), (w.parseStatus, w.parseMessage));
			// Sheet "2" has 90 in X against 10 × 8 = 80; status becomes 1 and the message names
			// the complex and service.
			Assert.Equal(1, nz.Wells[1].parseStatus);
			Assert.Contains("Несовпадение затрат, комплекс: Бурение; услуга: Подрядчик по бурению", nz.Wells[1].parseMessage);
			// E9 is 250 against a position total of 220. The message is filled, but the status
			// stays 0.
			Assert.Equal(0, nz.Wells[2].parseStatus);
			Assert.NotEmpty(nz.Wells[2].parseMessage);
		}

		[Fact]
		public void ParseOrenburgFormAndBrokenBooks()
		{
			// оренбургская форма: тип скважины из D7, титульный лист не читается
			var nz = Parse(true, Book());
			// The same three sheets are parsed. Every well type is "ГС" from D7, even where the
			// title sheet says ННС.
			Assert.Equal(3, nz.Wells.Length);
			Assert.All(nz.Wells, f => Assert.Equal(("ГС", null, null, null), (f.sheetWellType, f.sheetMinOffset, f.sheetPilot, f.sheetGrpCount)));
			// Each parsed sheet yields the same 4 positions as in the standard form.
			Assert.Equal(4, nz.Wells[0].Positions.Length);

			// The error message names the sheet whose header could not be read.
			var ex = Assert.Throws<InvalidDataException>(() => Parse(false, Book(brokenComplex: "2 Бурение")));
			Assert.Contains("последняя", ex.Message);
			// Bytes that are not a workbook also surface as InvalidDataException.
			Assert.Throws<InvalidDataException>(() => Parse(false, new byte[] { 1, 2, 3 }));
		}

		[Fact]
		public void InsertStoresWholeGraph()
		{
			using (var ctx = CleanDb())
			{
				var nz = Parse(false, Book());
				NzHelper.InsertNarZakaz(ctx, nz, User);

				var row = ctx.CRS_nar_zakaz.Single();
				Assert.Equal((nz.dbid, nz.hashValue, "nz_user"), (row.dbid, row.hashValue, row.creatorName));
				Assert.Equal(nz.fileBytes, row.fileBytes);
				// Ordering by sheetName gives the parse order back, since digits sort before
				// Cyrillic letters.
				var wells = ctx.CRS_nar_zakaz_well.OrderBy(f => f.sheetName).ToArray();
				Assert.Equal(new[] { "1 первая", "2", "последняя" }, wells.Select(f => f.sheetName));
				Assert.Equal((500d, 1500d, 1), (wells[0].sheetMinOffset, wells[0].sheetMaxOffset, wells[1].parseStatus));
				Assert.Equal(nz.Wells[1].parseMessage, wells[1].parseMessage);
				// 2 stages × 3 wells = 6, 4 positions × 3 = 12, and 6 volume rows × 3 = 18.
				Assert.Equal(6, ctx.CRS_nar_zakaz_stage.Count());
				Assert.Equal(ref_stage_kind.StageConductor, ctx.CRS_nar_zakaz_stage.First(f => f.stageName == NzHelper.NzКондуктор).uidStageKind);
				Assert.Equal(12, ctx.CRS_nar_zakaz_position.Count());
				Assert.Equal(18, ctx.CRS_nar_zakaz_position2stage.Count());
				// Every volume row carries the user name and a creation time set during insert.
				Assert.True(ctx.CRS_nar_zakaz_position2stage.All(f => f.creatorName == "nz_user" && f.timeCreation > DateTime.Today));
			}
		}

		[Fact]
		public void AddOrBindDeduplicatesRebindsAndDeletesOrphans()
		{
			using (var ctx = CleanDb())
			{
				var obj1 = Guid.NewGuid();
				var obj2 = Guid.NewGuid();
				var a = Book();
				var b = Book(brokenComplex: "2. Бурение скв.");

				// испорченная книга оставляет транзакцию открытой: следующий вызов откатывает ее и начинает новую
				Assert.Throws<InvalidDataException>(() => NzHelper.AddOrBindNarZakaz(ctx, User, obj1, "bad.xlsx", new byte[] { 1, 2, 3 }, false));
				// Same bytes, same object: the second call adds neither a work order nor a link.
				NzHelper.AddOrBindNarZakaz(ctx, User, obj1, "a.xlsx", a, false);
				NzHelper.AddOrBindNarZakaz(ctx, User, obj1, "a.xlsx", a, false);
				// Same bytes under a new file name still bind to the existing row, which keeps its
				// first name "a.xlsx".
				NzHelper.AddOrBindNarZakaz(ctx, User, obj2, "a2.xlsx", a, false);
				var nzA = ctx.CRS_nar_zakaz.Single();
				Assert.Equal(("a.xlsx", 3), (nzA.fileName, ctx.CRS_nar_zakaz_well.Count()));
				Assert.Equal(new[] { nzA.dbid, nzA.dbid }, ctx.CRS_nar_zakaz2object.Select(f => f.uidNarZakaz));

				// новый файл объекта 1: старый остается за объектом 2
				NzHelper.AddOrBindNarZakaz(ctx, User, obj1, "b.xlsx", b, false);
				var nzB = ctx.CRS_nar_zakaz.Single(f => f.fileName == "b.xlsx").dbid;
				Assert.Equal(nzB, ctx.CRS_nar_zakaz2object.Single(f => f.uidObject == obj1).uidNarZakaz);
				Assert.Equal(2, ctx.CRS_nar_zakaz.Count());

				// объект 2 тоже переходит на новый файл: старый без ссылок удаляется целиком
				NzHelper.AddOrBindNarZakaz(ctx, User, obj2, "b.xlsx", b, false);
				Assert.Equal(nzB, ctx.CRS_nar_zakaz.Single().dbid);
				Assert.True(ctx.CRS_nar_zakaz2object.All(f => f.uidNarZakaz == nzB));
				Assert.Equal(2, ctx.CRS_nar_zakaz2object.Count());
				Assert.True(ctx.CRS_nar_zakaz_well.All(f => f.uidNarZakaz == nzB));
			}
		}

		[Fact]
		public void RemoveFromObjectDeletesUnlinkedCascadeAndClearsRefWell()
		{
			using (var ctx = CleanDb())
			{
				var nz = Parse(false, Book());
				NzHelper.InsertNarZakaz(ctx, nz, User);
				var obj1 = Guid.NewGuid();
				var obj2 = Guid.NewGuid();
				ctx.Insert(new TblNarZakaz2Object { dbid = Guid.NewGuid(), uidObject = obj1, uidNarZakaz = nz.dbid });
				ctx.Insert(new TblNarZakaz2Object { dbid = Guid.NewGuid(), uidObject = obj2, uidNarZakaz = nz.dbid });
				// A day row on the first position-stage pair checks that removal reaches the
				// deepest table.
				ctx.Insert(new CRS_nar_zakaz_position_day { dbid = Guid.NewGuid(), uidNarZakazPosition2Stage = nz.Wells[0].PositionsInStages[0].dbid, day = DateTime.Today, positionValue = 1 });
				// One reference well points to a parsed well and the other to an unrelated id, so
				// clearing is checked in both directions.
				var refWell = new CRS_ref_well { dbid = Guid.NewGuid(), name = "101", uidNarZakazWell = nz.Wells[0].dbid };
				var otherWell = new CRS_ref_well { dbid = Guid.NewGuid(), name = "102", uidNarZakazWell = Guid.NewGuid() };
				ctx.Insert(refWell);
				ctx.Insert(otherWell);

				// на наряд-заказ ссылается объект 2: остается
				NzHelper.RemoveNarZakazFromObject(ctx, obj1, new[] { nz.dbid });
				Assert.Equal(obj2, ctx.CRS_nar_zakaz2object.Single().uidObject);
				// While object 2 still links to it, the work order keeps all 3 wells.
				Assert.Equal(3, ctx.CRS_nar_zakaz_well.Count());

				NzHelper.RemoveNarZakazFromObject(ctx, obj2, new[] { nz.dbid });
				Assert.False(ctx.CRS_nar_zakaz.Any() || ctx.CRS_nar_zakaz_well.Any() || ctx.CRS_nar_zakaz_stage.Any() || ctx.CRS_nar_zakaz_position.Any()
					|| ctx.CRS_nar_zakaz_position2stage.Any() || ctx.CRS_nar_zakaz_position_day.Any() || ctx.CRS_nar_zakaz2object.Any());
				// The reference well row stays; only its uidNarZakazWell is set to null.
				Assert.Null(ctx.CRS_ref_well.Single(f => f.dbid == refWell.dbid).uidNarZakazWell);
				Assert.Equal(otherWell.uidNarZakazWell, ctx.CRS_ref_well.Single(f => f.dbid == otherWell.dbid).uidNarZakazWell);
			}
		}

		[Fact]
		public void CostsInMemoryEqualSqlSums()
		{
			using (var ctx = CleanDb())
			{
				var nz = Parse(false, Book());
				NzHelper.InsertNarZakaz(ctx, nz, User);
				// Sheet "2" has 90 in X, yet its costs come out as 80 for the daily rate. The
				// totals are built from price × volume (10 × 8), not from the X column.
				var w = nz.Wells[1];

				// Total cost is 100 + 220 = 320.
				Assert.Equal(320d, w.GetNzWellCost());
				var complex = w.GetNzWellComplexCost().OrderBy(f => f.NzComplexName).Select(f => (f.NzWellId, f.NzComplexName, f.TotalNzComplexCost)).ToArray();
				Assert.Equal(new[] { (w.dbid, "Бурение", 220d), (w.dbid, "ВМР", 100d) }, complex);
				// The SQL query and the CRS_iv_nz_well view must give the same per-complex sums as
				// the in-memory calculation.
				Assert.Equal(complex, ctx.GetNzWellComplexCostQuery().Where(f => f.NzWellId == w.dbid).OrderBy(f => f.NzComplexName)
					.AsEnumerable().Select(f => (f.NzWellId, f.NzComplexName, f.TotalNzComplexCost)));
				Assert.Equal(complex, ctx.CRS_iv_nz_well.Where(f => f.uidNarZakazWell == w.dbid).OrderBy(f => f.complexName)
					.AsEnumerable().Select(f => (f.uidNarZakazWell, f.complexName, f.Ammount.GetValueOrDefault())));

				var service = w.GetNzWellServiceCost().OrderBy(f => f.NzComplexName).ThenBy(f => f.NzServiceName)
					.Select(f => (f.NzComplexName, f.NzServiceName, f.TotalNzServiceCost)).ToArray();
				Assert.Equal(new[] { ("Бурение", "Долота", 140d), ("Бурение", "Подрядчик по бурению", 80d), ("ВМР", "Подрядчик по ВМР", 100d) }, service);
				Assert.Equal(service, ctx.GetNzWellServiceCostQuery().Where(f => f.NzWellId == w.dbid).OrderBy(f => f.NzComplexName).ThenBy(f => f.NzServiceName)
					.AsEnumerable().Select(f => (f.NzComplexName, f.NzServiceName, f.TotalNzServiceCost)));
				// 3 services per well × 3 wells = 9 rows.
				Assert.Equal(9, ctx.GetNzWellServiceCostQuery().Count());
			}
		}

		[Fact]
		public void ClassifiesStagesAndWells()
		{
			var wells = Parse(false, Book()).Wells;
			Assert.Equal(new Guid?[] { ref_stage_kind.StageConductor, ref_stage_kind.StageExploatation }, wells[0].Stages.Select(f => f.uidStageKind));
			foreach (var (name, kind) in new[] { (NzHelper.NzНаправление, ref_stage_kind.StageNapravlenie), (NzHelper.NzТехническая, ref_stage_kind.Stage1CasingString),
				(NzHelper.NzПилотныйСтвол, ref_stage_kind.StagePilot), (NzHelper.NzХвостовик, ref_stage_kind.StageHvostovik) })
			{
				// Each stage-name constant maps to its own stage kind.
				var stage = new TblNarZakazStage { stageName = name };
				stage.UpdateStageKind();
				Assert.Equal(kind, stage.uidStageKind);
			}
			// An unrecognized stage name leaves the kind null.
			var other = new TblNarZakazStage { stageName = "Зарезка" };
			other.UpdateStageKind();
			Assert.Null(other.uidStageKind);

			// "1 первая": ГС, пилот, 8 стадий, 3 колонны; "2": ННС, без пилота, ГРП пусто; "последняя": " пилот", "ГРП 1"
			Assert.Equal(new[] { Dn7WellTypeEnum.Gs, Dn7WellTypeEnum.Nns, Dn7WellTypeEnum.Nns }, wells.Select(f => f.GetDn7WellType()).ToArray());
			// " пилот" with a leading space still counts as a pilot, while "нет" does not.
			Assert.Equal(new[] { true, false, true }, wells.Select(f => f.HasPilot()));
			// The count comes from the number in the text: "8 стадий" gives 8, empty gives 0 and
			// "ГРП 1" gives 1. Casing works the same way: "3", "2 колонны" and "4" give 3, 2 and
			// 4.
			Assert.Equal(new[] { 8, 0, 1 }, wells.Select(f => f.GrpCount()));
			Assert.Equal(new[] { 3, 2, 4 }, wells.Select(f => f.CasingCount()));
			// A well with no type set falls back to Nns.
			Assert.Equal(Dn7WellTypeEnum.Nns, new TblNarZakazWell().GetDn7WellType());
			Assert.Equal((false, 0, 0), (new TblNarZakazWell().HasPilot(), new TblNarZakazWell().GrpCount(), new TblNarZakazWell().CasingCount()));
		}
	}
}
