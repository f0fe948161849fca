/*
 * Checks cost analytics over Sap transaction rows: rights-filtered tables, daily sums by cost set
 * with names joined in, well benches with contract links, currencies and prices, per-well finance
 * parameters, uncategorized and calendar spend, and unconfirmed documents. CleanDb writes the
 * default cost sets and empties the process-wide CostParameters list before each test. The helpers
 * insert rows directly: Well and Spp tie a well to a cost code, Tr writes one transaction, and
 * Vendor maps a vendor code to a company. Costs and Unconfirmed combine them into the fixtures
 * most tests start from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using crs.Api;
using crs.Common;
using crs.DrillPlan;
using crs.Helpers;
using Crs.Db;
using LinqToDB;
using LinqToDB.Data;
using Xunit;

namespace crs.Tests
{
	/// <summary>
	/// Аналитика затрат SAP: проводки, наборы затрат, стоимостные показатели, бенч, неподтвержденные документы
	/// </summary>
	public class SapAnalyticsTests
	{
		/// <summary>
		/// Company id of vendor V1; it is static, so every test in the class shares one value, and
		/// assertions on ObjId and VelnenixContractorId compare against it.
		/// </summary>
		static readonly Guid Contractor = Guid.NewGuid();
		/// <summary>
		/// Default timestamp and main transaction date; being the tenth of a month matters for the
		/// day grouping and date filters below.
		/// </summary>
		static readonly DateTime Jan = new DateTime(2020, 1, 10);

		static CrsContext CleanDb()
		{
			var ctx = Db.Crs(typeof(CRS_SapTransaction), typeof(CRS_SapContract), typeof(CRS_SapVendor), typeof(CRS_sap_spp),
				typeof(TblSapCalculationSet), typeof(CRS_doc_contract), typeof(CRS_doc_object), typeof(CRS_velnenix_well),
				typeof(CRS_velnenix_well_contractor), typeof(CRS_well_stat_by_set), typeof(CRS_nar_zakaz_position_day), typeof(TblNarZakazPosition2Stage),
				typeof(TblNarZakazPosition), typeof(TblNarZakazStage), typeof(TblNarZakaz2Object), typeof(TblNarZakazWell),
				typeof(TblNarZakaz), typeof(REF_company), typeof(udp_UserProfiles), typeof(udp_Profiles), typeof(udp_Users),
				typeof(REF_operator), typeof(CRS_v_drill_plan), typeof(CRS_ref_well), typeof(CRS_drill_work), typeof(CRS_drill_stat));
			// наборы затрат по умолчанию (категории и подкатегории)
			foreach (var set in TblSapCalculationSet.DefaultSets.SelectMany(f => new[] { f }.Concat(f.Sets)))
				ctx.Insert(new TblSapCalculationSet { dbid = set.dbid, uidParent = set.uidParent, name = set.name, isMto = set.isMto, locName = Guid.NewGuid(), timeCreation = Jan, timeEditing = Jan });
			// показатели затрат строятся по наборам один раз за процесс: как в новом процессе, они строятся по наборам теста
			((System.Collections.IList)typeof(CrsAnaliticHelperEx).GetField("CostParameters", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
			return ctx;
		}

		/// <summary>
		/// Финансист ДЗО 1 (БЕ SAP 1000)
		/// </summary>
		static IIdentity Reader(DataConnection ctx) => CoreDataTests.AddUser(ctx, "fin", ("CRS_FIN_READER", CoreDataTests.Dzo1, "1000"));

		static CRS_velnenix_well Well(DataConnection ctx, string name, Action<CRS_velnenix_well> init = null)
		{
			var well = WellInfoTests.Well(CoreDataTests.Dzo1, name, init);
			ctx.Insert(well);
			return well;
		}

		/// <summary>
		/// uid is the cost code that transactions point to through WorkBreakdownStructure. A null
		/// well leaves the code tied to no well; notCost and deleted mark codes that the queries
		/// treat apart.
		/// </summary>
		static void Spp(DataConnection ctx, string uid, string dzo, CRS_velnenix_well well, bool notCost = false, bool deleted = false) =>
			ctx.Insert(new CRS_sap_spp { uidSpp = uid, DzoCode = dzo, uidVelnenixGtm = well?.uidVelnenixGtm, notCostSpp = notCost, isDeleted = deleted, timeCreation = Jan, timeEditing = Jan });

		/// <summary>
		/// Each call gets a fresh document number, so repeated calls don't collide. Null set and
		/// subSet give an uncategorized row, and TransactionDate and ChargeDate are always equal.
		/// </summary>
		static void Tr(DataConnection ctx, string wbs, decimal amount, DateTime date, Guid? set = null, Guid? subSet = null,
			string dzo = "1000", string contractor = "V1", string contract = "C-1", string uom = null, string charge = null) =>
			ctx.Insert(new CRS_SapTransaction
			{
				WorkBreakdownStructure = wbs, SourceDocument = "", DocumentNumber = Guid.NewGuid().ToString(), PositionCode = "",
				timeCreation = Jan, timeEditing = Jan, TransactionDate = date, ChargeDate = date, Ammount = amount, DzoCode = dzo,
				Contractor = contractor, InternalContract = contract, calculatedCategory = set, calculatedSubCategory = subSet,
				UnitOfMeasure = uom, ChargeDocumentMark = charge,
			});

		/// <summary>
		/// A null company leaves the vendor unmapped, which the bench test reads as no relation.
		/// </summary>
		static void Vendor(DataConnection ctx, string code, string name, Guid? company) =>
			ctx.Insert(new CRS_SapVendor { code = code, VendorName = name, uidVelnenixCompany = company, timeCreation = Jan, timeEditing = Jan });

		/// <summary>
		/// Скважина 101 с СПП "SPP-1": бурение (V1, C-1) в январе 2020, ВМР (V2, C-2) в феврале
		/// </summary>
		static CRS_velnenix_well Costs(DataConnection ctx, decimal k = 1, Action<CRS_velnenix_well> init = null)
		{
			// Amounts scale by k: with k = 100000 the drilling rows sum to 18 million in January
			// and the ВМР row is 4 million, which the finance tests turn into millions per well.
			var w = Well(ctx, "101", init);
			Spp(ctx, "SPP-1", "1000", w);
			Vendor(ctx, "V1", "Буровик", Contractor);
			Vendor(ctx, "V2", "Монтажник", null);
			ctx.Insert(new REF_company { dbid = Contractor, name = "Буровая компания" });
			Tr(ctx, "SPP-1", 100 * k, Jan, TblSapCalculationSet.Бурение, TblSapCalculationSet.БурениеУслугиБуровогоПодрядчика);
			Tr(ctx, "SPP-1", 50 * k, Jan, TblSapCalculationSet.Бурение, TblSapCalculationSet.БурениеУслугиБуровогоПодрядчика);
			Tr(ctx, "SPP-1", 30 * k, Jan.AddDays(1), TblSapCalculationSet.Бурение, TblSapCalculationSet.БурениеУслугиБуровогоПодрядчика);
			// The only ВМР row, on vendor V2 (no company) and contract C-2; the other rows use
			// Tr's defaults V1 and C-1.
			Tr(ctx, "SPP-1", 40 * k, new DateTime(2020, 2, 5), TblSapCalculationSet.Вмр, TblSapCalculationSet.ВмрУслуги, contractor: "V2", contract: "C-2");
			return w;
		}

		/// <summary>
		/// Наряд-заказ скважины: комплексы работ и их стоимость; возвращает скважину наряд-заказа
		/// </summary>
		static Guid NarZakaz(DataConnection ctx, params (string complex, double cost)[] complexes)
		{
			// One work order with one well and one stage; each complex becomes a position priced
			// at its cost and tied to the stage with value 1, so a complex's plan cost equals its
			// price.
			Guid nz = Guid.NewGuid(), well = Guid.NewGuid(), stage = Guid.NewGuid();
			ctx.Insert(new TblNarZakaz { dbid = nz, timeCreation = Jan, timeEditing = Jan });
			ctx.Insert(new TblNarZakazWell { dbid = well, uidNarZakaz = nz, timeCreation = Jan, timeEditing = Jan });
			ctx.Insert(new TblNarZakazStage { dbid = stage, uidNarZakazWell = well, timeCreation = Jan, timeEditing = Jan });
			foreach (var (complex, cost) in complexes)
			{
				var position = Guid.NewGuid();
				ctx.Insert(new TblNarZakazPosition { dbid = position, uidNarZakazWell = well, complexName = complex, servicePrice = cost, timeCreation = Jan, timeEditing = Jan });
				ctx.Insert(new TblNarZakazPosition2Stage { dbid = Guid.NewGuid(), uidNarZakazWell = well, uidNarZakazStage = stage, uidNarZakazPosition = position, positionValue = 1, timeCreation = Jan, timeEditing = Jan });
			}
			return well;
		}

		/// <summary>
		/// Parameter keys in the finance results are set ids in upper case.
		/// </summary>
		static string Id(Guid set) => set.ToString().ToUpperInvariant();

		[Fact]
		public void SapTablesAreLimitedToUserBes()
		{
			using (var ctx = CleanDb())
			{
				var reader = Reader(ctx);
				var w = Well(ctx, "101");
				Spp(ctx, "SPP-1", "1000", w);
				// Five codes: regular, not-cost, deleted, without a well, and one in unit 2000.
				Spp(ctx, "SPP-X", "1000", w, notCost: true);
				Spp(ctx, "SPP-D", "1000", w, deleted: true);
				Spp(ctx, "SPP-N", "1000", null);
				Spp(ctx, "SPP-2", "2000", w);
				Tr(ctx, "SPP-1", 100, Jan, TblSapCalculationSet.Бурение, TblSapCalculationSet.БурениеСервисы);
				// A credit row with no categories on SPP-1.
				Tr(ctx, "SPP-1", -30, Jan);
				Tr(ctx, "SPP-X", 50, Jan);
				Tr(ctx, "SPP-N", 20, Jan);
				Tr(ctx, "SPP-2", 70, Jan, dzo: "2000");
				foreach (var (doc, dzo) in new[] { ("D1", "1000"), ("D2", "2000"), ("D3", "3000") })
					ctx.Insert(new CRS_SapContract { PurchaseDocument = doc, PurchaseDocumentItem = "10", DzoCode = dzo, timeCreation = Jan, timeEditing = Jan });

				decimal[] Sums(IQueryable<CRS_v_sap_transaction> q) => q.Select(f => f.Ammount).OrderBy(f => f).ToArray();
				// The default query drops the credit row, the not-cost code and unit 2000, leaving
				// 20 and 100. true adds credits back, withExcludedSpp adds the not-cost code, and
				// no identity lifts the unit limit but keeps the other rules.
				Assert.Equal(new[] { 20m, 100m }, Sums(ctx.GetTableSapTransaction(reader)));
				Assert.Equal(new[] { -30m, 20m, 100m }, Sums(ctx.GetTableSapTransaction(reader, true)));
				Assert.Equal(new[] { 20m, 50m, 100m }, Sums(ctx.GetTableSapTransaction(reader, withExcludedSpp: true)));
				Assert.Equal(new[] { 20m, 70m, 100m }, Sums(ctx.GetTableSapTransaction()));
				// The well filter keeps only SPP-1's 100: SPP-N has no well and the credit row
				// stays excluded.
				Assert.Equal(new[] { 100m }, Sums(ctx.GetTableSapTransaction(reader, wellIds: new[] { w.uidVelnenixGtm })));
				// ДН-7: только категории стоимости скважины, без объектов общего назначения
				Assert.Equal(new[] { 100m }, Sums(ctx.GetTableSapTransaction(reader, true, true).Dn7TransationOnly()));

				// An uncategorized row on a code without a well gets the ООНБ drill type and the
				// Прочие construction category instead of nulls.
				var row = ctx.GetTableSapTransaction(reader).Single(f => f.WorkBreakdownStructure == "SPP-N");
				Assert.Equal(DrillType.ООНБ, row.DrillType);
				Assert.Equal(TblSapCalculationSet.СтроительствоСкважиныПрочие, row.calculatedCategory);
				Assert.Equal((int)DrillTypeEnum.Bur, ctx.GetTableSapTransaction(reader, wellIds: new[] { w.uidVelnenixGtm }).Single().DrillType);

				// Contracts follow the reader's unit (D1 only), and a reader with the
				// physical-data role sees none.
				Assert.Equal(new[] { "D1" }, ctx.GetTableSapContract(reader).Select(f => f.PurchaseDocument));
				Assert.Empty(ctx.GetTableSapContract(CoreDataTests.AddUser(ctx, "phys", ("CRS_PHYSIC_READER", CoreDataTests.Dzo1, "1000"))));
				// Code lists keep the deleted and not-cost codes of the reader's unit (four
				// codes); a null identity gives all five, while the well-linked query keeps only
				// SPP-1.
				Assert.Equal(new[] { "SPP-1", "SPP-D", "SPP-N", "SPP-X" }, ctx.GetTableSapSpp(reader).Select(f => f.uidSpp).OrderBy(f => f));
				Assert.Equal(5, ctx.GetTableSapSpp(null).Count());
				Assert.Equal(new[] { "SPP-1" }, ctx.GetSppWithVelnenixWellsQuery(reader).Select(f => f.uidSpp));
			}
		}

		[Fact]
		public void IvSapAmmountBySetSumsByDayAndIsEnrichedWithNames()
		{
			using (var ctx = CleanDb())
			{
				var reader = Reader(ctx);
				var w = Costs(ctx);
				Spp(ctx, "SPP-N", "1000", null);
				Tr(ctx, "SPP-N", 20, Jan);
				// Gives SPP-1 a DN7 type and subtype so their names can be checked on the row.
				ctx.GetTable<CRS_sap_spp>().Where(f => f.uidSpp == "SPP-1").Set(f => f.dn7Type, (int) Dn7WellTypeEnum.Gs).Set(f => f.dn7SubType, (int) Dn7GsEnum.Fund).Update();
				// договор C-1 не менял поставщика; у C-2 поставщик сменился на V3 другой компании
				Vendor(ctx, "V3", "Новый подрядчик", Guid.NewGuid());
				// PurchaseDocumentItem holds the vendor code here. C-2 has V2 from the tenth of
				// January and V3 from the first of March, after every C-2 transaction.
				foreach (var (contract, vendor, start) in new[] { ("C-1", "V1", Jan), ("C-2", "V2", Jan), ("C-2", "V3", new DateTime(2020, 3, 1)) })
					ctx.Insert(new CRS_SapContract { PurchaseDocument = contract, PurchaseDocumentItem = vendor, Vendor = vendor, StartDate = start, timeCreation = Jan, timeEditing = Jan });

				// Rows are daily sums per well, code and contract: 100 + 50 on the tenth give 150,
				// then 30 the next day and 40 for C-2. SPP-N's 20 is left out because it has no
				// well.
				var rows = ctx.GetIvSapAmmountBySet(reader);
				Assert.Equal(new[] { 30d, 40d, 150d }, rows.Select(f => f.Ammount).OrderBy(f => f));
				var day = rows.Single(f => f.Ammount == 150);
				Assert.Equal((w.uidVelnenixGtm, "SPP-1", "1000", "C-1", 2020, 1, 10), (day.VelnenixGtmId, day.WorkBreakdownStructure, day.SapDzoCode, day.ContractId, day.Year, day.Month, day.Day));
				Assert.Equal("101", day.VelnenixWellName);
				Assert.Equal("Буровик", day.ContractorAcc);
				Assert.Equal(("Бурение", "Услуги бурового подрядчика"), (day.SetName, day.SubSetName));
				Assert.Equal("Буровик", day.SapContractorName);
				Assert.Equal(Contractor, day.VelnenixContractorId);
				Assert.Equal(("SPP-1", (int?) Dn7WellTypeEnum.Gs, (int?) Dn7GsEnum.Fund, "Фонд", "ГС"), (day.SppName, day.Dn7Type, day.Dn7SubType, day.Dn7TypeName, day.Dn7SubTypeName));
				// For C-2 the newest vendor V3 is named, with a marker carrying that record's
				// start date, because the transaction predates it.
				Assert.Equal("Новый подрядчик [!!! ЗАПИСЬ НЕ АКТУАЛИЗИРОВАНА !!! дата актуальной записи: 01.03.2020!!!]", rows.Single(f => f.Ammount == 40).ContractorAcc);

				// includeWithoutVelnenix adds the SPP-N row, making four.
				Assert.Equal(4, ctx.GetIvSapAmmountBySet(reader, includeWithoutVelnenix: true).Length);
				// Positional bounds from the eleventh to the first of February keep only the 30;
				// the 150 on the tenth falls before the lower bound.
				Assert.Equal(new[] { 30d }, ctx.GetIvSapAmmountBySet(reader, null, Jan.AddDays(1), new DateTime(2020, 2, 1)).Select(f => f.Ammount));
				Assert.Equal(new[] { 40d }, ctx.GetIvSapAmmountBySet(reader, predicate: f => f.UidSet == TblSapCalculationSet.Вмр).Select(f => f.Ammount));
				Assert.Empty(ctx.GetIvSapAmmountBySet(reader, new[] { Guid.NewGuid() }));
				// даты поставщиков договора неизвестны: поставщик по справочнику
				ctx.GetTable<CRS_SapContract>().Set(f => f.StartDate, (DateTime?) null).Update();
				Assert.Equal("Буровик", ctx.GetIvSapAmmountBySet(reader).Single(f => f.Ammount == 150).ContractorAcc);
			}
		}

		[Fact]
		public void WellBenchWithLotusLinksVendorsCurrenciesAndPrices()
		{
			using (var ctx = CleanDb())
			{
				var reader = Reader(ctx);
				var w = Costs(ctx);
				var main = Guid.NewGuid();
				// Main contract C-1 in USD with a child C-1/1 that sets no currency; the document
				// object shares the main contract's dbid, which gives C-1 its link.
				ctx.Insert(new CRS_doc_contract { dbid = main, externalID = "C-1", ContractCurrency = "USD", PaymentCurrency = "USD", lotusPriceVAT = 1000 });
				ctx.Insert(new CRS_doc_contract { dbid = Guid.NewGuid(), uidParent = main, externalID = "C-1/1", lotusPriceVAT = 200 });
				ctx.Insert(new CRS_doc_object { dbid = main, fileLink = "notes://lotus/C-1" });

				// The bench groups by contract: C-1 sums 100 + 50 + 30 = 180 and C-2 holds 40.
				var bench = ctx.GetWellBenchQuery(reader, w.uidVelnenixGtm).AssignLotusLink().AssignSapVelnenixRelation().ToArray();
				Assert.Equal(2, bench.Length);
				var drilling = bench.Single(f => f.ContractId == "C-1");
				Assert.Equal(180, drilling.Ammount);
				Assert.Equal((w.uidVelnenixGtm, "Бурение", "Услуги бурового подрядчика", "V1", "Буровик"),
					(drilling.VelnenixWellId.Value, drilling.SetName, drilling.SubSetName, drilling.ContractorId, drilling.ContractorName));
				Assert.Equal("notes://lotus/C-1", drilling.LotusLink);
				// V1 maps to a company, so C-1 has the relation; V2 maps to none.
				Assert.True(drilling.HasSapVelnenixRelation);
				var vmr = bench.Single(f => f.ContractId == "C-2");
				Assert.Null(vmr.LotusLink);
				Assert.False(vmr.HasSapVelnenixRelation);
				// проводка без поставщика остается в бенче, без связи SAP-Velnenix
				Tr(ctx, "SPP-1", 10, Jan, TblSapCalculationSet.Бурение, TblSapCalculationSet.БурениеСервисы, contractor: null, contract: "C-3");
				Assert.False(ctx.GetWellBenchQuery(reader, w.uidVelnenixGtm).AssignSapVelnenixRelation().Single(f => f.ContractId == "C-3").HasSapVelnenixRelation);

				var ids = new List<string> { "C-1", "C-2" };
				// Only C-1 has a contract currency; C-2 has no document contract and is absent
				// from the map.
				Assert.Equal(new Dictionary<string, string> { ["C-1"] = "USD" }, CrsAnaliticHelperEx.GetContractCurrencies(ids));
				var prices = CrsAnaliticHelperEx.GetContractPricesVAT(ids);
				// Prices include child contracts: C-1 lists its own USD price, then the child's
				// price reported in RUB because the child sets no currency. C-2 gets an empty list
				// rather than a missing key.
				Assert.Equal(new[] { ("USD", 1000d), ("RUB", 200d) }, prices["C-1"].Select(f => (f.Currency, f.Price)));
				Assert.Empty(prices["C-2"]);
			}
		}

		[Fact]
		public void FinParameterOutsPerWellByBranchWithPlanPrevAndUnmatchedSpp()
		{
			using (var ctx = CleanDb())
			{
				var reader = Reader(ctx);
				// Work order of well 101: ВМР 6 million and drilling 10 million. Well 102 gets its
				// own order with drilling 10 million.
				var nzWell = NarZakaz(ctx, ("ВМР", 6e6), ("Бурение", 10e6));
				// With k = 100000, well 101 has 18 million drilling and 4 million ВМР in the year.
				var w1 = Costs(ctx, 100000, f => f.uidNarZakazWell = nzWell);
				var w2 = Well(ctx, "102", f => { f.profileType = (int)Dn7WellTypeEnum.Nns; f.uidNarZakazWell = NarZakaz(ctx, ("Бурение", 10e6)); });
				Spp(ctx, "SPP-2", "1000", w2);
				// Well 102 has 6 million drilling in the year; SPP-1's 2 million falls in the
				// previous year and feeds the Prev values.
				Tr(ctx, "SPP-2", 6000000, new DateTime(2020, 3, 1), TblSapCalculationSet.Бурение, TblSapCalculationSet.БурениеУслугиБуровогоПодрядчика);
				Tr(ctx, "SPP-1", 2000000, new DateTime(2019, 5, 1), TblSapCalculationSet.Бурение, TblSapCalculationSet.БурениеУслугиБуровогоПодрядчика);
				// затраты без скважины (несопоставленные СПП), в том числе кредитовые, и чужой БЕ
				Spp(ctx, "SPP-N", "1000", null);
				Tr(ctx, "SPP-N", 2500000, Jan);
				// SPP-M has no code row at all; SPP-Z belongs to unit 2000 and stays out for this
				// reader.
				Tr(ctx, "SPP-M", -500000, Jan);
				Tr(ctx, "SPP-N", 1000000, new DateTime(2019, 6, 1));
				Tr(ctx, "SPP-Z", 9000000, Jan, dzo: "2000");
				// утвержденный план бурения ДЗО: плановая скважина по наряд-заказу (всего 16 млн руб.), строительство заканчивается в феврале
				Guid plan = Guid.NewGuid(), planWell = Guid.NewGuid();
				ctx.Insert(new CRS_v_drill_plan { dbid = plan, name = "План", year = 2020, status = (int)DrillPlanType.PlanDrilling, reviewStatus = (int)DrillPlanStatusEnum.Approved, uidKind = (int)DrillPlanKind.PlanCommon, uidCompany = CoreDataTests.Dzo1 });
				ctx.Insert(new CRS_ref_well { dbid = planWell, name = "101П", uidDrillPlan = plan, uidWSWell = w1.uidVelnenixGtm, uidNarZakazWell = nzWell });
				// Jan is the tenth, so adding begin - 10 days turns each pair into day numbers
				// from the start of the year: drilling spans days 10 to 40, and commissioning ends
				// on day 51 in February.
				foreach (var (work, begin, end) in new[] { (RefWorkItems.Монтаж, 5, 10), (RefWorkItems.Бурение, 10, 40), (RefWorkItems.Освоение, 40, 50), (RefWorkItems.ВводВЭксплуатацию, 50, 51) })
					ctx.Insert(new CRS_drill_work { dbid = Guid.NewGuid(), uidDrillPlan = plan, uidWell = planWell, uidWork = work, beginDate = Jan.AddDays(begin - 10), endDate = Jan.AddDays(end - 10) });
				ctx.Insert(new CRS_drill_stat { uidWell = planWell, year = 2020, month = 2, drillingDuration = 15 });

				// Per-subsidiary values for the year, keeping only the last value of each
				// parameter.
				var res = CrsAnaliticHelperEx.GetFinParameterOuts(reader, DrillTypeEnum.Bur, WellStateEnum.Calc, new DateTime(2020, 1, 1), new DateTime(2020, 12, 31),
					null, ParameterOut.PeriodGroupModeEnum.Period, ParameterOut.ObjectGroupModeEnum.ByBranch, lastParValueOnly: true).ToDictionary(f => f.Parameter);

				// затраты нарастающим итогом до конца периода, млн руб. на скважину (2 скважины)
				var total = res[Id(TblSapCalculationSet.СтроительствоСкважины)];
				// Cumulative construction cost: 18 + 4 + 2 for well 101 plus 6 for 102 is 30
				// million over 2 wells, 15 each; the previous-year part is 2 over 2, which is 1.
				Assert.Equal((15d, 1d), (total.TrendValue, total.PrevTrendValue));
				// план стоимости скважины - по плану бурения, млн руб. на плановую скважину
				Assert.Equal(16, total.Objects.Single().PlanValue);
				var drilling = res[Id(TblSapCalculationSet.Бурение)];
				// Drilling: 18 + 2 + 6 = 26 million over two wells gives 13; ComputedFrom keeps
				// the raw sum and the well count.
				Assert.Equal((13d, 1d), (drilling.TrendValue, drilling.PrevTrendValue));
				var obj = Assert.Single(drilling.Objects);
				Assert.Equal((CoreDataTests.Dzo1.ToString(), "ДЗО", 13d, 2020), (obj.ObjId, obj.DisplayName, obj.Value, obj.Year));
				Assert.Equal(new[] { 26e6, 2 }, obj.ComputedFrom.Select(f => f.Value));
				// план по наряд-заказу, млн руб. на скважину наряд-заказа (у обеих скважин бурение по 10 млн руб.)
				Assert.Equal(10, obj.PlanValue);
				Assert.Equal(6, res[Id(TblSapCalculationSet.Вмр)].Objects.Single().PlanValue);
				// ВМР trend: 4 million over two wells.
				Assert.Equal(2, res[Id(TblSapCalculationSet.Вмр)].TrendValue);
				var contractor = Assert.Single(drilling.Contractors);
				// Every drilling row uses vendor V1, so there is one contractor holding the whole
				// 26 million, keyed by its company id.
				Assert.Equal(("Буровик", Id(Contractor), 26d, "Услуги бурового подрядчика"), (contractor.DisplayName, contractor.ObjId, contractor.Value, contractor.LineName));
				Assert.Equal(0, res[Id(TblSapCalculationSet.Грп)].TrendValue);

				// несопоставленные СПП и всего освоено за период (с предыдущим периодом)
				Assert.Equal((2d, 1d), (res["По несопост. SPP"].TrendValue, res["По несопост. SPP"].PrevTrendValue));
				Assert.Equal(2, res["Несопоставлено SPP"].TrendValue);
				// 28 matches the in-year well costs 18 + 4 + 6, and 2 matches the previous-year
				// SPP-1 row.
				Assert.Equal((28d, 2d), (res["Всего освоено"].TrendValue, res["Всего освоено"].PrevTrendValue));

				// A user without the finance role gets no parameters at all.
				Assert.Empty(CrsAnaliticHelperEx.GetFinParameterOuts(CoreDataTests.AddUser(ctx, "phys", ("CRS_PHYSIC_READER", CoreDataTests.Dzo1, "1000")),
					DrillTypeEnum.Bur, WellStateEnum.Calc, new DateTime(2020, 1, 1), new DateTime(2020, 12, 31), null,
					ParameterOut.PeriodGroupModeEnum.Period, ParameterOut.ObjectGroupModeEnum.ByBranch, lastParValueOnly: true));
			}
		}

		[Fact]
		public void FinParameterOutsInDrillingByMonthForProfile()
		{
			using (var ctx = CleanDb())
			{
				var reader = Reader(ctx);
				// Well 101 drills within January; well 102 has the Nns profile and drills into
				// February, with 6 million there.
				var w1 = Costs(ctx, 100000, f => { f.drillBeginActual = new DateTime(2020, 1, 5); f.drillEndActual = new DateTime(2020, 1, 25); });
				var w2 = Well(ctx, "102", f => { f.profileType = (int)Dn7WellTypeEnum.Nns; f.drillBeginActual = new DateTime(2020, 1, 3); f.drillEndActual = new DateTime(2020, 2, 20); });
				Spp(ctx, "SPP-2", "1000", w2);
				Tr(ctx, "SPP-2", 6000000, new DateTime(2020, 2, 10), TblSapCalculationSet.Бурение, TblSapCalculationSet.БурениеУслугиБуровогоПодрядчика);
				// Picks the cached Gs parameter whose first set is Бурение, and the query below is
				// limited to it.
				var gsDrilling = CrsAnaliticHelperEx.GetCostParameters(reader)
					.Single(f => f.ProfileType == Dn7WellTypeEnum.Gs && f.SetsIds?[0] == TblSapCalculationSet.Бурение).Id;

				// в бурении: затраты месяца на скважину, законченную бурением в месяце; только ГС
				var res = CrsAnaliticHelperEx.GetFinParameterOuts(reader, DrillTypeEnum.Bur, WellStateEnum.InConstruct, new DateTime(2020, 1, 1), new DateTime(2020, 2, 29),
					new[] { gsDrilling }, ParameterOut.PeriodGroupModeEnum.Month, ParameterOut.ObjectGroupModeEnum.VelnenixGtm).Single();
				// Monthly values per well: January holds 101's 18 million, because the well
				// finished drilling that month; February is zero, and 102 is absent because of its
				// profile.
				Assert.Equal(new[] { (1, 18d), (2, 0d) }, res.Objects.Select(f => (f.Month, f.Value)));
				Assert.All(res.Objects, f => Assert.Equal(("101", w1.uidVelnenixGtm.ToString()), (f.DisplayName, f.ObjId)));
				Assert.Equal(18, res.TrendValue);
				Assert.Equal(18, res.Contractors.Single().Value);
				// показатель из двух наборов затрат: бурение (январь) и ВМР (февраль) - оба в значении и подрядчиках
				CrsAnaliticHelperEx.GetCostParameters(reader).Single(f => f.Id == gsDrilling).SetsIds = new[] { TblSapCalculationSet.Бурение, TblSapCalculationSet.Вмр };
				res = CrsAnaliticHelperEx.GetFinParameterOuts(reader, DrillTypeEnum.Bur, WellStateEnum.InConstruct, new DateTime(2020, 1, 1), new DateTime(2020, 2, 29),
					new[] { gsDrilling }, ParameterOut.PeriodGroupModeEnum.Month, ParameterOut.ObjectGroupModeEnum.VelnenixGtm).Single();
				Assert.Equal((22d, 2), (res.TrendValue, res.Contractors.Count()));
			}
		}

		[Fact]
		public void UncategorizedAndCalendarSpend()
		{
			using (var ctx = CleanDb())
			{
				var reader = Reader(ctx);
				Costs(ctx, 100000);
				// Well 201 gets its own locality, so a filter by Locality1 keeps only well 101.
				var w2 = Well(ctx, "201", f => f.uidVelnenixLocality = Guid.NewGuid());
				Spp(ctx, "SPP-2", "1000", w2);
				Tr(ctx, "SPP-2", 6000000, Jan, TblSapCalculationSet.Бурение, TblSapCalculationSet.БурениеУслугиБуровогоПодрядчика);
				Spp(ctx, "SPP-N", "1000", null);
				Tr(ctx, "SPP-N", 2500000, Jan);
				Tr(ctx, "SPP-N", -500000, Jan);
				Tr(ctx, "SPP-M", 1000000, Jan);
				Tr(ctx, "SPP-Z", 9000000, Jan, dzo: "2000");
				DateTime start = new DateTime(2020, 1, 1), end = new DateTime(2020, 2, 1);

				// The test expects 3 then 2 for the reader's unit; 3 agrees with 2.5 - 0.5 + 1
				// million of uncategorized rows, while unit 2000's 9 million stays out.
				var un = CrsAnaliticHelperEx.GetUncategorizedData(reader, start, end, null);
				Assert.Equal(new[] { 3d, 2d }, un.Select(f => f.TrendValue));
				// Asking for unit 2000, which the reader lacks, gives zeros.
				Assert.All(CrsAnaliticHelperEx.GetUncategorizedData(reader, start, end, new[] { "2000" }), f => Assert.Equal(0, f.TrendValue));

				double Calendar(DrillTypeEnum type, Guid? branch = null, Guid? locality = null) =>
					CrsAnaliticHelperEx.GetCalendarData(reader, type, start, end, branch, locality).Single().TrendValue;
				// January drilling spend: 18 million on 101 plus 6 on 201 is 24. The subsidiary
				// and locality filter leaves 101's 18, and another subsidiary or the Krs type
				// gives 0.
				Assert.Equal(24, Calendar(DrillTypeEnum.Bur));
				Assert.Equal(18, Calendar(DrillTypeEnum.Bur, CoreDataTests.Dzo1, WellInfoTests.Locality1));
				Assert.Equal(0, Calendar(DrillTypeEnum.Bur, CoreDataTests.Dzo2));
				Assert.Equal(0, Calendar(DrillTypeEnum.Krs));
			}
		}

		[Fact]
		public void CostCategoryNamesCostByWellsAndMtoTzr()
		{
			using (var ctx = CleanDb())
			{
				var reader = Reader(ctx);
				var w = Costs(ctx);
				Tr(ctx, "SPP-1", -5, Jan);
				Tr(ctx, "SPP-1", 7, Jan, TblSapCalculationSet.Бурение, TblSapCalculationSet.БурениеМТО_ТЗР);

				// Cost sets read through the cache helper, keyed by dbid.
				var sets = CrsDataHelper.CrsGetTableFromCache<Guid, TblSapCalculationSet>(ctx, f => f.dbid);
				Assert.Equal(Tuple.Create("ВМР", "МТО и ТЗР"), sets.GetCostCategoryName(TblSapCalculationSet.Вмр, TblSapCalculationSet.ВмрМтоТзр));
				// An unknown subset falls back to Прочие for both names, even under a known
				// parent.
				Assert.Equal(Tuple.Create("Прочие", "Прочие"), sets.GetCostCategoryName(TblSapCalculationSet.Вмр, Guid.NewGuid()));

				// кредитовые проводки не входят в стоимость скважины
				Assert.Equal(new Dictionary<Guid, double> { [w.uidVelnenixGtm] = 227 }, ctx.GetCostByWells(reader));

				// The well total of 227 is 100 + 50 + 30 + 40 + 7. The МТО and ТЗР row of 7 is
				// reported per code alongside 220, the rest of that total, and an empty input
				// gives an empty result.
				var mtoTzr = ctx.GetMtoTzr(ctx.GetIvSapAmmountBySet(reader)).ToArray();
				Assert.Equal(new[] { Tuple.Create("SPP-1", 7d, 220d) }, mtoTzr);
				Assert.Empty(ctx.GetMtoTzr(new IvSapAmmountBySet[0]));
			}
		}

		/// <summary>
		/// Неподтвержденные документы (i-маркировка) по скважинам 101 и 102 (другой куст)
		/// </summary>
		static (CRS_velnenix_well, CRS_velnenix_well) Unconfirmed(DataConnection ctx)
		{
			// Only I-marked rows count as unconfirmed: the 30 in February is unmarked, the 100 and
			// 20 share a day, and the 5 has no unit.
			var w1 = Well(ctx, "101");
			var w2 = Well(ctx, "102", f => f.uidVelnenixCluster = Guid.NewGuid());
			Spp(ctx, "SPP-1", "1000", w1);
			Spp(ctx, "SPP-2", "1000", w2);
			Vendor(ctx, "V1", "Буровик", null);
			Tr(ctx, "SPP-1", 100, Jan, TblSapCalculationSet.Бурение, TblSapCalculationSet.БурениеСервисы, uom: "м", charge: "I");
			Tr(ctx, "SPP-1", 20, Jan, TblSapCalculationSet.Бурение, TblSapCalculationSet.БурениеСервисы, uom: "м", charge: "I");
			Tr(ctx, "SPP-1", 30, new DateTime(2020, 2, 1), TblSapCalculationSet.Вмр, TblSapCalculationSet.ВмрУслуги, uom: "шт");
			Tr(ctx, "SPP-1", 5, Jan.AddDays(3), TblSapCalculationSet.Бурение, TblSapCalculationSet.БурениеСервисы, charge: "I");
			Tr(ctx, "SPP-2", 40, Jan, TblSapCalculationSet.Бурение, TblSapCalculationSet.БурениеСервисы, uom: "м", charge: "I");
			return (w1, w2);
		}

		[Fact]
		public void UnconfirmedDocumentsByWellContractAndDate()
		{
			using (var ctx = CleanDb())
			{
				var reader = Reader(ctx);
				var (w1, w2) = Unconfirmed(ctx);

				// Documents are summed per well and day: 100 + 20 = 120 for 101, then 5 three days
				// later, and 40 for 102.
				var docs = CrsDataHelper.GetUnconfirmedDocuments(reader).OrderBy(f => f.WellName).ThenBy(f => f.SapravkaDateTime).ToArray();
				Assert.Equal(new[] { ("101", Jan, 120d), ("101", Jan.AddDays(3), 5d), ("102", Jan, 40d) }, docs.Select(f => (f.WellName, f.SapravkaDateTime.Value, f.Ammount)));
				var doc = docs[0];
				Assert.Equal(("1000", "Бурение", "Сервисы при бурении", "C-1", "Буровик"), (doc.SapDzoCode, doc.SetName, doc.SubSetName, doc.ContractId, doc.ContractorName));
				// Subsidiary, locality and cluster names come from the well fixture.
				Assert.Equal((w1.uidVelnenixGtm, "ДЗО", "Восточное", "К-1"), (doc.WellId.Value, doc.DzoName, doc.LocalityName, doc.ClusterName));

				// Filters: by cluster, only 102; by well with minTime after the tenth, only the 5;
				// by subsidiary with unit м, the two metre rows.
				Assert.Equal(new[] { "102" }, CrsDataHelper.GetUnconfirmedDocuments(reader, uidVelnenixClusters: new[] { w2.uidVelnenixCluster }).Select(f => f.WellName));
				Assert.Equal(new[] { 5d }, CrsDataHelper.GetUnconfirmedDocuments(reader, uidVelnenixGtms: new[] { w1.uidVelnenixGtm }, minTime: Jan.AddDays(1)).Select(f => f.Ammount));
				Assert.Equal(2, CrsDataHelper.GetUnconfirmedDocuments(reader, new[] { CoreDataTests.Dzo1 }, filterExpression: f => f.UnitOfMeasure == "м").Length);
				// A maxTime equal to the earliest document time returns nothing, so that bound
				// excludes it.
				Assert.Empty(CrsDataHelper.GetUnconfirmedDocuments(reader, maxTime: Jan));
			}
		}

		[Fact]
		public void UnitOfMeasureRowsWithEnteredAndUnconfirmedSums()
		{
			using (var ctx = CleanDb())
			{
				var reader = Reader(ctx);
				var (w1, _) = Unconfirmed(ctx);
				// Well 101's transactions grouped in memory by unit, giving groups for м, шт and
				// no unit.
				var grouped = ctx.GetTableSapTransaction(reader, wellIds: new[] { w1.uidVelnenixGtm }).ToList()
					.GroupBy(f => f.UnitOfMeasure)
					.Select(g => new WellAndUnitOfMeasureTransactions(w1.uidVelnenixGtm, g.Key, g.ToList()))
					.ToList();
				var rows = new List<WellDocOdataItem> { new WellDocOdataItem { WellId = w1.uidVelnenixGtm, WellName = "101" } };

				// ввод в основные фонды 12.01.2020
				var helper = new CrsUnitOfMeasureHelper(ctx, reader, new Dictionary<Guid, DateTime?> { [w1.uidVelnenixGtm] = Jan.AddDays(2) });
				var result = helper.AddUnitOfMeasureRows(rows, grouped);

				// One row per unit, with the null unit shown as an empty string. The м rows
				// predate commissioning and are all entered (120) and all unconfirmed; the
				// unitless 5 comes after it and counts only as unconfirmed; the шт 30 counts as
				// neither.
				Assert.Equal(3, result.Count);
				Assert.All(result, f => Assert.Equal("101", f.WellName));
				Assert.Equal(new[] { ("", 5d, 0d, 5d), ("м", 120d, 120d, 120d), ("шт", 30d, 0d, 0d) },
					result.Select(f => (f.UnitOfMeasure, f.Ammount, f.EnteredSumInOF, f.UnconfirmedDocumentsAmmount)).OrderBy(f => f.UnitOfMeasure));
			}
		}
	}
}
