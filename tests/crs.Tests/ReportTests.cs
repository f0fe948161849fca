/*
 * Checks the report queue runner and the contractor lost-time balance report against tables opened
 * fresh for each test. Seed writes one shared fixture after CleanDb: three wells across two
 * subsidiaries, a drilling contractor, lost-time reasons and incidents, daily stats, and a
 * contract row with a linked document. The queue test swaps BuildReportRunner's static hooks,
 * starts its timer and polls the report table until two rows finish. The sheet test reads workbook
 * cells by fixed column indices. The well-state test reaches protected base helpers through a
 * nested subclass.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using crs.Api;
using crs.Helpers;
using crs.model.Reports;
using crs.Reports;
using Crs.Db;
using Crs.Db.Integration.Velnenix;
using LinqToDB;
using NPOI.XSSF.UserModel;
using Xunit;

namespace crs.Tests
{
	/// <summary>
	/// Очередь отчетов службы и отчет «Баланс ПВ/НПВ по подрядчикам»
	/// </summary>
	public class ReportTests
	{
		/// <summary>
		/// Report type id that FindReports is expected to map to CrsБалансПвНпвПоПодрядчикам; queue
		/// rows meant for this service carry it in uidReport.
		/// </summary>
		static readonly Guid ReportId = new Guid("447B3D10-D6DA-42E0-955E-D8D0DF15BB4E");
		/// <summary>
		/// Sent as object type with an explicit object list, so the ids in that list are read as
		/// subsidiaries; the local Ids helper sends it only when objects is given.
		/// </summary>
		static readonly Guid CompanyType = v_company_structure.company;

		/// <summary>
		/// Открывает защищенные методы CrsReportBase
		/// </summary>
		class CrsReportBaseAccessor : CrsReportBase
		{
			/// <summary>
			/// Never called: the subclass only reaches the protected static helpers, so building
			/// through it throws.
			/// </summary>
			public override ReportInfo BuildReport(ReportBuilderArg args) => throw new NotSupportedException();

			/// <summary>
			/// Forwards to GetGtmIds unchanged; most calls below pass a null identity, and one
			/// passes the reader to check rights filtering.
			/// </summary>
			public static Guid[] Ids(CrsContext ctx, IIdentity identity, DateTime t1, DateTime t2, WellStateEnum state,
				Guid[] objects = null, Guid? objectType = null, DrillTypeEnum? drillType = null, bool anyEvent = true) =>
				GetGtmIds(ctx, identity, t1, t2, state, objects, objectType, drillType, anyEvent);

			/// <summary>
			/// Forwards to GetDn7DisplayName; the test expects null back when code is null.
			/// </summary>
			public static string Dn7Name(Dn7WellTypeEnum type, int? code) => GetDn7DisplayName(type, code);
		}

		/// <summary>
		/// Две скважины ДЗО 1 с подрядчиком по бурению и НПВ по его вине, одна скважина ДЗО 2
		/// </summary>
		static (CRS_velnenix_well w1, CRS_velnenix_well w2, CRS_velnenix_well w3, GenericIdentity reader) Seed(CrsContext ctx)
		{
			// The reader role is granted on subsidiary 1 with unit code 1000, so well 201 of
			// subsidiary 2 stays out of its report rows and of the rights-filtered id query.
			var reader = CoreDataTests.AddUser(ctx, "reader", ("CRS_REPORT_READER", CoreDataTests.Dzo1, "1000"));
			var contractor = Guid.NewGuid();
			// The contractor's abbreviation and the drilling line name are what the report shows
			// in cells 9 and 10.
			ctx.Insert(new REF_company { dbid = contractor, name = "Буровая компания", abbrName = "БК" });
			ctx.Insert(new REF_company_line { dbid = ref_company_line.бурение_скважин, value = "Бурение скважин" });

			// Well 101 drills inside the report window and ends drilling in the second month, so
			// it is the only well of the finished sheet and of the Drilled state once the window
			// passes its end.
			var w1 = WellInfoTests.Well(CoreDataTests.Dzo1, "101", f => { f.drillBeginActual = new DateTime(2020, 1, 5); f.drillEndActual = new DateTime(2020, 2, 10); f.dn7CodeActual = (int) Dn7GsEnum.Cluster; });
			// Well 102 finished drilling the year before and has no stats; only its exploration
			// end and exploitation start fall in the first month, which puts it among InDrilling
			// ids when calendar events count.
			var w2 = WellInfoTests.Well(CoreDataTests.Dzo1, "102", f => { f.drillBeginActual = new DateTime(2019, 5, 1); f.drillEndActual = new DateTime(2019, 6, 1); f.explorationEndActual = new DateTime(2020, 1, 18); f.exploitationBeginActual = new DateTime(2020, 1, 20); });
			// Well 201 belongs to subsidiary 2 and is the only exploratory well.
			var w3 = WellInfoTests.Well(CoreDataTests.Dzo2, "201", f => f.drillType = (int) DrillTypeEnum.Exploratory);
			ctx.Insert(w1);
			ctx.Insert(w2);
			ctx.Insert(w3);
			// Links well 101 to the contractor on the drilling line; this link gives the
			// contractor row in the balance report.
			ctx.Insert(new CRS_velnenix_well_contractor { dbid = Guid.NewGuid(), uidVelnenixGtm = w1.uidVelnenixGtm, uidContractor = contractor, uidContractorLine = ref_company_line.бурение_скважин });

			var repair = Guid.NewGuid();
			var accident = Guid.NewGuid();
			// Two root reasons, with Ремонт насоса as a child of Ремонт; the header test expects
			// root names as columns, so the child's lost time is totalled under Ремонт.
			ctx.Insert(new REF_losttime_reason { dbid = repair, value = "Ремонт" });
			ctx.Insert(new REF_losttime_reason { dbid = accident, value = "Аварии" });
			var pump = Guid.NewGuid();
			ctx.Insert(new REF_losttime_reason { dbid = pump, uidParent = repair, value = "Ремонт насоса" });
			var incident = Guid.NewGuid();
			// Lost time caused by the contractor on the drilling line, so it is charged to the
			// contractor's row.
			ctx.Insert(new wsr_losttime_incident { dbid = incident, timeBegin = new DateTime(2020, 1, 15), uidReason = pump, uidCauserCompany = contractor, uidCauserCompanyLine = ref_company_line.бурение_скважин });
			var unknown = Guid.NewGuid();
			// No causer: its half day shows in the Не указано в СМБ row under Аварии.
			ctx.Insert(new wsr_losttime_incident { dbid = unknown, timeBegin = new DateTime(2020, 2, 3), uidReason = accident });

			// Durations are in seconds: 10 days of drilling, then 1 day tied to the contractor
			// incident, then half a day tied to the unattributed one, 11.5 days in all for well
			// 101.
			WellInfoTests.Stat(ctx, w1.uidVelnenixGtm, new DateTime(2020, 1, 10), calculation_set.Бурение, 10 * 86400, 500);
			WellInfoTests.Stat(ctx, w1.uidVelnenixGtm, new DateTime(2020, 1, 15), calculation_set.Бурение, 86400, 0, incident);
			WellInfoTests.Stat(ctx, w1.uidVelnenixGtm, new DateTime(2020, 2, 3), calculation_set.Бурение, 43200, 0, unknown);
			// Stat for well 201 of subsidiary 2; it makes that well a Drilling id, yet it must not
			// show in the reader's report.
			WellInfoTests.Stat(ctx, w3.uidVelnenixGtm, new DateTime(2020, 1, 20), calculation_set.Бурение, 86400, 100);

			// договор подрядчика по бурению из SAP со ссылкой на документ
			ctx.Insert(new CRS_sap_spp { uidSpp = "1000001.30102-0000-00101", uidVelnenixGtm = w1.uidVelnenixGtm, DzoCode = "1000" });
			// InternalContract has a hyphen that externalID of the document contract below lacks;
			// the report test still expects that document's hyperlink on the contract cell.
			ctx.Insert(new CRS_SapTransaction
			{
				WorkBreakdownStructure = "1000001.30102-0000-00101", SourceDocument = "1", DocumentNumber = "1", PositionCode = "1",
				TransactionDate = new DateTime(2020, 1, 20), Ammount = 1000, DzoCode = "1000", ContractorName = "БК", InternalContract = "Д-17/20",
				calculatedCategory = TblSapCalculationSet.Бурение, calculatedSubCategory = TblSapCalculationSet.БурениеУслугиБуровогоПодрядчика,
			});
			var doc = Guid.NewGuid();
			ctx.Insert(new CRS_doc_contract { dbid = doc, externalID = "Д17/20" });
			ctx.Insert(new CRS_doc_object { dbid = doc, name = "Договор", fileLink = "http://docs.example/д17" });
			return (w1, w2, w3, reader);
		}

		/// <summary>
		/// Opens a context through Db.Crs with every entity type these tests read or write.
		/// </summary>
		static CrsContext CleanDb() => Db.Crs(typeof(CRS_report), typeof(CRS_velnenix_well), typeof(CRS_velnenix_well_contractor),
			typeof(CRS_well_stat_by_set), typeof(wsr_losttime_incident), typeof(REF_losttime_reason), typeof(REF_company),
			typeof(REF_company_line), typeof(CRS_SapTransaction), typeof(CRS_sap_spp), typeof(CRS_doc_contract), typeof(CRS_doc_object),
			typeof(udp_UserProfiles), typeof(udp_Profiles), typeof(udp_Users));

		[Fact]
		public void QueuedReportsAreBuiltByTheService()
		{
			using (var ctx = CleanDb())
			{
				// Three queue rows: one the service should build, one whose building is forced to
				// fail through the hook, and one with a report id the service doesn't know.
				Seed(ctx);
				var good = Guid.NewGuid();
				var bad = Guid.NewGuid();
				var other = Guid.NewGuid();
				ctx.Insert(new CRS_report { dbid = good, uidReport = ReportId, name = "Баланс", dateFrom = new DateTime(2020, 1, 1), inclusiveDateTo = new DateTime(2020, 2, 29), objects = "", creatorName = "reader" });
				ctx.Insert(new CRS_report { dbid = bad, uidReport = ReportId, name = "Сбой", dateFrom = new DateTime(2020, 1, 1), inclusiveDateTo = new DateTime(2020, 1, 31), objects = "", creatorName = "no such user" });
				ctx.Insert(new CRS_report { dbid = other, uidReport = Guid.NewGuid(), name = "Чужой", dateFrom = new DateTime(2020, 1, 1), inclusiveDateTo = new DateTime(2020, 1, 31), objects = "", creatorName = "reader" });

				// Report types come from the service's own discovery; the hooks then limit the
				// runner to those ids and route building through CreateReport.
				var reports = crs.Service.Program.FindReports();
				Assert.Equal(typeof(CrsБалансПвНпвПоПодрядчикам), reports[ReportId]);
				BuildReportRunner.GetAllowedReportsFn = () => reports.Keys.ToArray();
				// Throws for the bad row so the test can check that the failure is written back to
				// that queue row: end time set, error text kept, no bytes.
				BuildReportRunner.CreateCrsReportFn = (data, user) =>
					data.Dbid == bad ? throw new InvalidOperationException("сбой построения") : crs.Service.Program.CreateReport(reports, data, user);
				// Started before the try so the finally stops the timer even when waiting runs
				// out.
				BuildReportRunner.RunCheckNewReportTimer();
				try
				{
					// A second start while the timer runs throws.
					Assert.Throws<InvalidOperationException>(() => BuildReportRunner.RunCheckNewReportTimer());
					// Building happens on the timer, so the test polls every half second, for up
					// to 90 seconds, until the two rows of this service have an end time; the
					// foreign row never gets one.
					var deadline = DateTime.Now.AddSeconds(90);
					while (ctx.GetTable<CRS_report>().Count(f => f.timeCreationEnd != null) < 2 && DateTime.Now < deadline)
						Thread.Sleep(500);
				}
				finally
				{
					BuildReportRunner.StopCheckNewReportTimer();
				}
				// Stopping a stopped timer throws, and a zero check interval is rejected.
				Assert.Throws<InvalidOperationException>(() => BuildReportRunner.StopCheckNewReportTimer());
				Assert.Throws<ArgumentOutOfRangeException>(() => BuildReportRunner.SetCheckInterval(TimeSpan.Zero));

				var done = ctx.GetTable<CRS_report>().Single(f => f.dbid == good);
				Assert.Equal(".xlsx", done.reportExtension);
				Assert.Null(done.errorMessage);
				Assert.NotNull(done.timeCreationBegin);
				var workbook = new XSSFWorkbook(new MemoryStream(done.reportBytes));
				// A finished report holds xlsx bytes with exactly the two balance sheets, in this
				// order.
				Assert.Equal(new[] { "За период", "По законченным" }, Enumerable.Range(0, workbook.NumberOfSheets).Select(f => workbook.GetSheetName(f)));

				var failed = ctx.GetTable<CRS_report>().Single(f => f.dbid == bad);
				Assert.NotNull(failed.timeCreationEnd);
				Assert.Contains("сбой построения", failed.errorMessage);
				Assert.Null(failed.reportBytes);
				// отчеты других служб не трогаются
				Assert.Null(ctx.GetTable<CRS_report>().Single(f => f.dbid == other).timeCreationBegin);
			}
		}

		[Fact]
		public void BalanceByContractorsSheets()
		{
			using (var ctx = CleanDb())
			{
				var (w1, _, _, reader) = Seed(ctx);
				// Builds directly, outside the queue, under the reader's identity; DtMaxExclusive
				// is the first day of the third month, so the range covers two full months.
				var builder = new CrsБалансПвНпвПоПодрядчикам { Identity = reader };
				var info = builder.BuildReport(new ReportBuilderArg { DtMinInclusive = new DateTime(2020, 1, 1), DtMaxExclusive = new DateTime(2020, 3, 1) });
				Assert.Equal(".xlsx", info.Format);
				var period = new XSSFWorkbook(new MemoryStream(info.Body)).GetSheet("За период");

				// заголовок: справочные данные, итоги по корневым причинам (Аварии, Ремонт), ТНПВ, ТПВ, Т Общее, НПВ %, затем месяцы
				var header = period.GetRow(1);
				// Columns 12 to 17 hold root-reason totals and the summary columns; month blocks
				// start at 18 and repeat every six columns, so February starts at 24.
				Assert.Equal(new[] { "Аварии", "Ремонт", "Т НПВ, сут.", "Т ПВ, сут.", "Т Общее, сут.", "НПВ, %" }, Enumerable.Range(12, 6).Select(f => header.GetCell(f).StringCellValue));
				Assert.Equal("январь 2020", period.GetRow(0).GetCell(18).StringCellValue.ToLowerInvariant());
				Assert.Equal("февраль 2020", period.GetRow(0).GetCell(24).StringCellValue.ToLowerInvariant());

				// строки скважины 101: подрядчик по бурению и нераспределенное НПВ; скважина ДЗО 2 не видна
				var rows = Enumerable.Range(2, period.LastRowNum - 1).Select(period.GetRow).ToArray();
				// Two rows, both for well 101; well 201 is hidden by the reader's subsidiary.
				Assert.Equal(new[] { "101", "101" }, rows.Select(f => f.GetCell(3).StringCellValue));
				var drilling = rows.Single(f => f.GetCell(9).StringCellValue == "БК");
				Assert.Equal("Бурение скважин", drilling.GetCell(10).StringCellValue);
				Assert.Equal("Д-17/20", drilling.GetCell(11).StringCellValue);
				Assert.Equal("http://docs.example/д17", drilling.GetCell(11).Hyperlink.Address);
				Assert.Equal("Эксплуатационное бурение", drilling.GetCell(4).StringCellValue);
				Assert.Equal("Куст", drilling.GetCell(8).StringCellValue);
				// Cells 13 (Ремонт) and 14 (Т НПВ) hold the contractor's one day, cell 16 holds 10
				// + 1 + 0.5 = 11.5 total days, and cell 17 is 1 / 11.5 × 100 ≈ 8.70 percent.
				Assert.Equal(1, drilling.GetCell(13).NumericCellValue, 3);
				Assert.Equal(1, drilling.GetCell(14).NumericCellValue, 3);
				Assert.Equal(11.5, drilling.GetCell(16).NumericCellValue, 3);
				Assert.Equal(100 / 11.5, drilling.GetCell(17).NumericCellValue, 3);
				// январь: 1 сут. НПВ из 11; февраль: НПВ подрядчика нет
				Assert.Equal(11, drilling.GetCell(22).NumericCellValue, 3);
				Assert.Equal(0, drilling.GetCell(26).NumericCellValue, 3);
				var unknown = rows.Single(f => f.GetCell(9).StringCellValue == "Не указано в СМБ");
				Assert.Equal("Нераспределенное НПВ", unknown.GetCell(10).StringCellValue);
				// Cell 12 is the Аварии column, holding the half day with no causer.
				Assert.Equal(0.5, unknown.GetCell(12).NumericCellValue, 3);

				// по законченным: только скважина, законченная в периоде; НПВ — за всю скважину, месяц окончания
				var drilled = new XSSFWorkbook(new MemoryStream(info.Body)).GetSheet("По законченным");
				Assert.Equal(new[] { "101", "101" }, Enumerable.Range(2, drilled.LastRowNum - 1).Select(f => drilled.GetRow(f).GetCell(3).StringCellValue));

				// The static entry takes explicit well ids and a culture name; with en-US the
				// month header in cell 18 is written in English.
				var bytes = CrsБалансПвНпвПоПодрядчикам.CreatePvNpvByContractorsReport(reader, new[] { w1.uidVelnenixGtm }, new DateTime(2020, 1, 1), new DateTime(2020, 2, 1), "en-US");
				var english = new XSSFWorkbook(new MemoryStream(bytes)).GetSheet("За период");
				Assert.Equal("January 2020", english.GetRow(0).GetCell(18).StringCellValue);

				// НПВ по вине материнской компании подрядчика считается в строке подрядчика
				var holding = Guid.NewGuid();
				// Makes the new company the parent of the contractor, then adds one day of Аварии
				// lost time caused by that parent.
				ctx.Insert(new REF_company { dbid = holding, name = "Холдинг" });
				ctx.GetTable<REF_company>().Where(f => f.abbrName == "БК").Set(f => f.uidParent, holding).Update();
				var byHolding = Guid.NewGuid();
				ctx.Insert(new wsr_losttime_incident { dbid = byHolding, timeBegin = new DateTime(2020, 1, 16), uidReason = ctx.GetTable<REF_losttime_reason>().Single(f => f.value == "Аварии").dbid, uidCauserCompany = holding, uidCauserCompanyLine = ref_company_line.бурение_скважин });
				WellInfoTests.Stat(ctx, w1.uidVelnenixGtm, new DateTime(2020, 1, 16), calculation_set.Бурение, 86400, 0, byHolding);
				Db.Crs().Dispose(); // сброс кеша справочника компаний
				// Rebuilds with the same builder after the cache reset, so the new parent link is
				// read.
				period = new XSSFWorkbook(new MemoryStream(builder.BuildReport(new ReportBuilderArg { DtMinInclusive = new DateTime(2020, 1, 1), DtMaxExclusive = new DateTime(2020, 3, 1) }).Body)).GetSheet("За период");
				drilling = Enumerable.Range(2, period.LastRowNum - 1).Select(period.GetRow).Single(f => f.GetCell(9).StringCellValue == "БК");
				// On the contractor row Аварии rises from 0 to 1 and Т НПВ from 1 to 2, so the
				// parent's lost time lands there.
				Assert.Equal((1d, 2d), (drilling.GetCell(12).NumericCellValue, drilling.GetCell(14).NumericCellValue));
			}
		}

		[Fact]
		public void GtmIdsByWellState()
		{
			using (var ctx = CleanDb())
			{
				var (w1, w2, w3, reader) = Seed(ctx);
				var t1 = new DateTime(2020, 1, 1);
				var t2 = new DateTime(2020, 2, 1);
				// Local helper: ids for the first month with no identity, sorted so results
				// compare by order; the company type is sent only with an explicit object list.
				Guid[] Ids(WellStateEnum state, Guid[] objects = null, DrillTypeEnum? drillType = null, bool anyEvent = true) =>
					CrsReportBaseAccessor.Ids(ctx, null, t1, t2, state, objects, objects == null ? (Guid?) null : CompanyType, drillType, anyEvent).OrderBy(f => f).ToArray();
				Guid[] Sorted(params CRS_velnenix_well[] wells) => wells.Select(f => f.uidVelnenixGtm).OrderBy(f => f).ToArray();

				// в бурении: суточная статистика в периоде, а с событиями календаря — и ввод в эксплуатацию
				Assert.Equal(Sorted(w1, w3), Ids(WellStateEnum.Drilling, anyEvent: false));
				Assert.Equal(Sorted(w1, w2, w3), Ids(WellStateEnum.InDrilling));
				// 101 ends drilling in the second month, so Drilled is empty for the first month
				// and holds 101 once the end moves a month on.
				Assert.Empty(Ids(WellStateEnum.Drilled));
				Assert.Equal(Sorted(w1), CrsReportBaseAccessor.Ids(ctx, null, t1, t2.AddMonths(1), WellStateEnum.Drilled));
				Assert.Equal(Sorted(w3), Ids(WellStateEnum.Drilling, drillType: DrillTypeEnum.Exploratory));
				Assert.Equal(Sorted(w3), Ids(WellStateEnum.Drilling, new[] { CoreDataTests.Dzo2 }));
				Assert.Equal(Sorted(w1, w2, w3), Ids(WellStateEnum.All));
				Assert.Equal(Sorted(w2), Ids(WellStateEnum.LiquidationAbandoned));
				// действующие — со статистикой за вчера, сегодня или завтра, независимо от периода
				WellInfoTests.Stat(ctx, w2.uidVelnenixGtm, DateTime.Today, calculation_set.Бурение, 3600);
				// Active ignores t1 and t2: a stat dated today is added to 102, and only 102 comes
				// back.
				Assert.Equal(Sorted(w2), Ids(WellStateEnum.Active));
				// права пользователя
				Assert.Equal(Sorted(w1), CrsReportBaseAccessor.Ids(ctx, reader, t1, t2, WellStateEnum.Drilling, anyEvent: false));

				// Display names of DN7 subtypes for both well types; a null code gives null.
				Assert.Equal("Куст", CrsReportBaseAccessor.Dn7Name(Dn7WellTypeEnum.Gs, (int) Dn7GsEnum.Cluster));
				Assert.Equal("ГРП блок", CrsReportBaseAccessor.Dn7Name(Dn7WellTypeEnum.Nns, (int) Dn7NnsEnum.GrpProdBlock));
				Assert.Null(CrsReportBaseAccessor.Dn7Name(Dn7WellTypeEnum.Nns, null));
			}
		}
	}
}
