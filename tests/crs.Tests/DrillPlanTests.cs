/*
 * Database tests for the drill-plan helpers: each calls Seed, which empties the related tables and
 * MemoryCache.Default through Db.Crs and inserts plans, planned wells, works, monthly statistics,
 * a work order with priced positions and an actual well with daily statistics, then reads through
 * CrsPlanHelperEx and context extensions and checks totals, monthly series, dates, costs and
 * filters. Every plan built by Plan stores the PlanXml document, so the document works and the
 * database works describe the same two wells with partly different dates. Seed hands back the open
 * context, and each test disposes it. PlanMonthsForObjectResult alone works on in-memory month
 * rows.
 */
using System;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Principal;
using crs.Api;
using crs.DrillPlan;
using crs.Helpers;
using crs.model.DrillPlanEditor.Plan;
using crs.model.DrillPlanEditor.Reference;
using crs.model.DrillTask.Task;
using DrillPlanWell = crs.model.DrillPlanEditor.Plan.DrillPlanWell;
using Crs.Db;
using Crs.Db.Integration.Velnenix;
using LinqToDB;
using Xunit;

namespace crs.Tests
{
	/// <summary>
	/// Планы бурения: списки и месяцы планов, документ плана с фактическими работами, плановые скважины, задания
	/// </summary>
	public class DrillPlanTests
	{
		/// <summary>
		/// PlanOld is inserted as obsolete and PlanDzo2 under the second company; the seeded user
		/// holds a role only for Dzo1.
		/// </summary>
		static readonly Guid Plan1 = G(1, 1), PlanOld = G(1, 2), PlanDzo2 = G(1, 3);
		// плановые скважины (CRS_ref_well.dbid = DrillPlanWell.Id) и их ГТМ в части куста
		static readonly Guid Well1 = G(2, 1), Well2 = G(2, 2), Part1 = G(3, 1), Part2 = G(3, 2);
		/// <summary>
		/// Ids of the document's field, cluster and cluster part, and of the rig, contractor and
		/// brigade its reference lists name.
		/// </summary>
		static readonly Guid Field = G(4, 1), Cluster = G(4, 2), ClusterPart = G(4, 3), Rig = G(5, 1), Contractor = G(5, 2), Brigade = G(5, 3);
		// скважина наряд-заказа и фактическая скважина Velnenix плановой скважины 1
		static readonly Guid NzWell = G(6, 1), Gtm1 = G(7, 1);

		/// <summary>
		/// G(1, 1) gives a1000000-0000-0000-0000-000000000001; kind and n must each be one digit,
		/// otherwise the text no longer parses as a Guid and the constructor throws.
		/// </summary>
		static Guid G(int kind, int n) => new Guid($"a{kind}000000-0000-0000-0000-00000000000{n}");
		/// <summary>
		/// All dates fall in 2020, the year of the seeded plans and statistics.
		/// </summary>
		static DateTime D(int month, int day) => new DateTime(2020, month, day);

		/// <summary>
		/// Active document work with a fresh id; only drilling works get a metrage.
		/// </summary>
		static DrillPlanWork Work(Guid part, DrillPlanWorkKind kind, DateTime begin, DateTime end, double? metrage = null) =>
			new DrillPlanWork { Id = Guid.NewGuid(), PartWellId = part, Kind = kind, IsActive = true, BeginDate = begin, EndDate = end, Metrage = metrage };

		/// <summary>
		/// Документ плана: куст из двух скважин одной части куста; статистики в документе нет (строится по работам)
		/// </summary>
		static DrillPlanDatas PlanXml() => new DrillPlanDatas
		{
			DrillField = { new DrillPlanField { Id = Field, Name = "Восточное" } },
			DrillCluster = { new DrillPlanCluster { Id = Cluster, FieldId = Field, Name = "К-1", RoadsBeginDate = new DateTime(2019, 12, 1), RoadsEndDate = new DateTime(2019, 12, 20) } },
			DrillClusterPart =
			{
				new DrillPlanClusterPart { Id = ClusterPart, ClusterId = Cluster, IsActive = true, RigModelId = Rig, ContractorDrillingId = Contractor, BrigadeDrillingId = Brigade, MobilizationDuration = 3, DemobilizationDuration = 2 }
			},
			DrillWell = { new DrillPlanWell { Id = Well1, Name = "1П", ClusterId = Cluster }, new DrillPlanWell { Id = Well2, Name = "2П", ClusterId = Cluster } },
			DrillPartWell =
			{
				new DrillPlanPartWell { Id = Part1, WellId = Well1, PartId = ClusterPart, IsActive = true, SequenceOrder = 1, Dn7Kind = (int) Dn7WellTypeEnum.Nns, CoreCount = 1, CoreDays = 2, CoreLength = 10, DrillingGeologicalDays = 1 },
				new DrillPlanPartWell { Id = Part2, WellId = Well2, PartId = ClusterPart, IsActive = true, SequenceOrder = 2, Dn7Kind = (int) Dn7WellTypeEnum.Gs },
			},
			DrillWork =
			{
				Work(Part1, DrillPlanWorkKind.BuildingMerge, D(1, 5), D(1, 10)),
				Work(Part1, DrillPlanWorkKind.DrillWell, D(1, 10), D(2, 15), 2000),
				Work(Part1, DrillPlanWorkKind.BuildingGis, D(2, 15), D(2, 25)),
				Work(Part1, DrillPlanWorkKind.DevelopmentStart, D(3, 1), D(3, 2)),
				Work(Part2, DrillPlanWorkKind.DrillClusterWell, D(3, 1), D(3, 20), 1000),
			},
			RefRigModel = { new RefRigModel { Id = Rig, Name = "БУ-3000" } },
			RefContractorDrilling = { new RefContractor { Id = Contractor, Name = "Буровик" } },
			RefBrigadeDrilling = { new RefBrigade { Id = Brigade, Name = "Бригада 7" } },
		};

		/// <summary>
		/// Approved PlanDrilling plan for 2020 holding the serialized PlanXml; the name takes the
		/// first four characters of the id, "a100" for G(1, 1), and obsolete sets timeObsolete for
		/// an outdated version.
		/// </summary>
		static CRS_v_drill_plan Plan(Guid id, Guid dzo, DateTime? obsolete = null) => new CRS_v_drill_plan
		{
			dbid = id, name = "План " + id.ToString().Substring(0, 4), year = 2020, status = (int) DrillPlanType.PlanDrilling,
			reviewStatus = (int) DrillPlanStatusEnum.Approved, uidKind = (int) DrillPlanKind.PlanCommon, uidCompany = dzo,
			dataContent = PlanXml().SerializeXml(), timeObsolete = obsolete,
		};

		/// <summary>
		/// Every database work belongs to Plan1; uidWork takes a RefWorkItems id.
		/// </summary>
		static void DbWork(CrsContext ctx, Guid well, Guid work, DateTime begin, DateTime end) =>
			ctx.Insert(new CRS_drill_work { dbid = Guid.NewGuid(), uidDrillPlan = Plan1, uidWell = well, uidWork = work, beginDate = begin, endDate = end });

		/// <summary>
		/// Планы (действующий, устаревший, чужого ДЗО), плановые скважины, работы и статистика плана в БД,
		/// наряд-заказ скважины 1 (ВМР 2×10, бурение 100, освоение 30, прочее 5), фактическая скважина и ее суточная статистика
		/// </summary>
		static CrsContext Seed(out IIdentity user)
		{
			// Each listed table is emptied (truncate cascade, or delete for views) and
			// MemoryCache.Default is cleared, so cached plan months from an earlier test cannot
			// leak in.
			var ctx = Db.Crs(typeof(udp_UserProfiles), typeof(udp_Profiles), typeof(udp_Users), typeof(REF_operator),
				typeof(CRS_v_drill_plan), typeof(CRS_v_drill_task), typeof(CRS_ref_well), typeof(CRS_ref_cluster), typeof(CRS_ref_field),
				typeof(CRS_ref_structure_company), typeof(CRS_drill_stat), typeof(CRS_drill_work), typeof(CRS_velnenix_well), typeof(CRS_well_stat_by_set),
				typeof(TblNarZakazPosition2Stage), typeof(TblNarZakazPosition), typeof(TblNarZakazStage), typeof(TblNarZakazWell), typeof(TblNarZakaz),
				typeof(CRS_document2object), typeof(CRS_doc_sanction), typeof(CRS_doc_project), typeof(CRS_doc_object),
				typeof(CRS_ref_structure_company2be), typeof(CRS_doc_contract));
			ctx.Insert(new REF_operator { dbid = CoreDataTests.Dzo1, name = "ДЗО 1" });
			ctx.Insert(new REF_operator { dbid = CoreDataTests.Dzo2, name = "ДЗО 2" });
			// The user gets the reader role only together with Dzo1.
			user = CoreDataTests.AddUser(ctx, "planner", ("CRS_PHYSIC_READER", CoreDataTests.Dzo1, "1000"));

			// Current Plan1, a Dzo1 version obsolete from 1 January, and a plan of Dzo2.
			ctx.Insert(Plan(Plan1, CoreDataTests.Dzo1));
			ctx.Insert(Plan(PlanOld, CoreDataTests.Dzo1, D(1, 1)));
			ctx.Insert(Plan(PlanDzo2, CoreDataTests.Dzo2));
			// Only Dzo1 is in the company directory; PlannedWellInfosFromPlanXml later deletes it
			// to test the missing-name case.
			ctx.Insert(new CRS_ref_structure_company { dbid = CoreDataTests.Dzo1, name = "ДЗО 1" });
			// Well 1 links to the actual well Gtm1, has subtype 3 and points at the work-order
			// well; Well 2 has none of these links, and the tests expect it to have no costs and
			// an empty locality.
			ctx.Insert(new CRS_ref_well { dbid = Well1, name = "1П", uidDrillPlan = Plan1, uidWSWell = Gtm1, dn7kind = (int) Dn7WellTypeEnum.Nns, dn7type = 3, uidNarZakazWell = NzWell });
			ctx.Insert(new CRS_ref_well { dbid = Well2, name = "2П", uidDrillPlan = Plan1, dn7kind = (int) Dn7WellTypeEnum.Gs });
			// Cluster and field map to WellInfoTests ids, giving the actual cluster and locality
			// of the planned objects.
			ctx.Insert(new CRS_ref_cluster { dbid = Cluster, name = "К-1", uidWSCluster = WellInfoTests.Cluster1 });
			ctx.Insert(new CRS_ref_field { dbid = Field, value = "Восточное", uidWSLocality = WellInfoTests.Locality1 });

			// Well 1 goes through Монтаж 5–10 Jan, Бурение 10 Jan–15 Feb, Освоение 15–25 Feb and
			// ВводВЭксплуатацию 26–27 Feb; well 2 only drills 1–20 Mar.
			DbWork(ctx, Well1, RefWorkItems.Монтаж, D(1, 5), D(1, 10));
			DbWork(ctx, Well1, RefWorkItems.Бурение, D(1, 10), D(2, 15));
			DbWork(ctx, Well1, RefWorkItems.Освоение, D(2, 15), D(2, 25));
			DbWork(ctx, Well1, RefWorkItems.ВводВЭксплуатацию, D(2, 26), D(2, 27));
			DbWork(ctx, Well2, RefWorkItems.Бурение, D(3, 1), D(3, 20));
			// ВМР января и бурение февраля не посчитаны в статистике: берутся из работ
			ctx.Insert(new CRS_drill_stat { uidWell = Well1, year = 2020, month = 1, penetration = 1200, drillingDuration = 22 });
			// February statistics hold exploration only; the tests expect its 14 drilling days
			// (1–15 Feb) to come from the work dates.
			ctx.Insert(new CRS_drill_stat { uidWell = Well1, year = 2020, month = 2, penetration = 800, explorationDuration = 10 });

			var now = DateTime.Now;
			var nz = Guid.NewGuid();
			var stage = Guid.NewGuid();
			// One work order with one well, NzWell, the id Well 1 refers to, and one stage.
			ctx.Insert(new TblNarZakaz { dbid = nz, fileName = "nz.xlsx", timeCreation = now, timeEditing = now });
			ctx.Insert(new TblNarZakazWell { dbid = NzWell, uidNarZakaz = nz, sheetName = "1", timeCreation = now, timeEditing = now });
			ctx.Insert(new TblNarZakazStage { dbid = stage, uidNarZakazWell = NzWell, stageName = "Направление", timeCreation = now, timeEditing = now });
			// Position cost is price × value: ВМР 10×2 = 20, drilling 100, exploration 30, other
			// 5, total 155, the figures the cost asserts expect.
			foreach (var (complex, price, value) in new[] { ("ВМР", 10d, 2d), ("Бурение скважины", 100d, 1d), ("Освоение скважины", 30d, 1d), ("Прочие работы", 5d, 1d) })
			{
				var position = Guid.NewGuid();
				ctx.Insert(new TblNarZakazPosition { dbid = position, uidNarZakazWell = NzWell, complexName = complex, serviceName = complex, servicePrice = price, timeCreation = now, timeEditing = now });
				ctx.Insert(new TblNarZakazPosition2Stage { dbid = Guid.NewGuid(), uidNarZakazWell = NzWell, uidNarZakazStage = stage, uidNarZakazPosition = position, positionValue = value, timeCreation = now, timeEditing = now });
			}

			// Actual phase dates of the well keyed by Gtm1; drilling ends 2 Feb and exploitation
			// begins 13 Feb at 10:00.
			ctx.Insert(WellInfoTests.Well(CoreDataTests.Dzo1, "1", f =>
			{
				f.uidVelnenixGtm = Gtm1;
				f.vmrBeginActual = D(1, 4);
				f.vmrEndActual = D(1, 9);
				f.drillBeginActual = D(1, 11);
				f.drillEndActual = D(2, 2);
				f.explorationBeginActual = D(2, 3);
				f.explorationEndActual = D(2, 10);
				f.vnrBeginActual = D(2, 10);
				f.vnrEndActual = D(2, 12);
				f.exploitationBeginActual = D(2, 13).AddHours(10);
			}));
			// бурение, перерыв, снова бурение: два интервала бурения
			WellInfoTests.Stat(ctx, Gtm1, D(1, 5), calculation_set.ВМР, 86400);
			// Drilling 11 and 12 Jan (300 + 200 = 500 m), a pause on 13 Jan, then half days on 14
			// Jan and 1 Feb (100 + 50); the test expects intervals 11–13 Jan with 500 m and 14
			// Jan–1 Feb 12:00 with 150 m.
			WellInfoTests.Stat(ctx, Gtm1, D(1, 11), calculation_set.Бурение, 86400, 300);
			WellInfoTests.Stat(ctx, Gtm1, D(1, 12), calculation_set.Бурение, 86400, 200);
			WellInfoTests.Stat(ctx, Gtm1, D(1, 13), calculation_set.ТехнологическийПерерыв, 3600);
			WellInfoTests.Stat(ctx, Gtm1, D(1, 14), calculation_set.Бурение, 43200, 100);
			WellInfoTests.Stat(ctx, Gtm1, D(2, 1), calculation_set.Бурение, 43200, 50);
			return ctx;
		}

		/// <summary>
		/// Picks one parameter by id and orders its values by well type, then month, so asserts
		/// compare fixed sequences.
		/// </summary>
		static DrillPlanItem.ParameterValue[] Values(DrillPlanItem.Parameter[] pars, string id) =>
			pars.Single(f => f.Id == id).Values.OrderBy(f => f.WellType).ThenBy(f => f.Month).ToArray();

		[Fact]
		public void DrillPlansAndOnePlanWithTotalsAndSeries()
		{
			using (Seed(out var user))
			{
				// Only Plan1 is expected: neither the obsolete version nor the Dzo2 plan.
				var plan = Assert.Single(CrsPlanHelperEx.GetDrillPlans(user));
				Assert.Equal(Plan1, plan.PlanId);
				Assert.Equal(CoreDataTests.Dzo1.ToString(), plan.PlanDzoId);
				Assert.Equal(("План бурения", "Утвержден", "Эксплуатационное бурение"), (plan.PlanTypeName, plan.PlanStatusName, plan.PlanDrillTypeName));

				var item = CrsPlanHelperEx.GetDrillPlan(user, Plan1);
				// бурение: 22+14 сут. скважины 1 и 19 сут. скважины 2; освоение 10 сут.
				Assert.Equal(55, item.DrillingDays, 6);
				Assert.Equal(10, item.ExplorationDays, 6);
				// Building days 65 = drilling 55 + exploration 10.
				Assert.Equal(65, item.BuildingDays, 6);
				// Penetration 3000 = 2000 m for well 1 plus 1000 m for well 2.
				Assert.Equal(3000, item.Penetration, 6);
				Assert.Equal(2, item.WellCount);
				// Costs come from the work order of well 1: 20 + 100 + 30 + 5 = 155.
				Assert.Equal((155d, 20d, 100d, 30d), (item.TotalCost, item.VmrCost, item.DrillingCost, item.ExplorationCost));

				var byQuarter = Values(item.ParsByQuarter, "penetration");
				// Expected values equal the metres divided by 1000: well 2 (Gs) 1000 m gives 1.0,
				// well 1 (Nns) 2000 m gives 2.0, all in quarter 1.
				Assert.Equal(new[] { (Dn7WellTypeEnum.Gs, 1, 0, 1.0), (Dn7WellTypeEnum.Nns, 1, 0, 2.0) },
					byQuarter.Select(f => (f.WellType, f.Quarter, f.Month, f.Value)));
				Assert.Equal(new[] { (0, 0, 1.0), (0, 0, 2.0) }, Values(item.ParsByYear, "penetration").Select(f => (f.Quarter, f.Month, f.Value)));
				// помесячно: январь, февраль, март; накопленные за год значения по месяцам
				Assert.Equal(new[] { 1, 2, 3 }, Values(item.ParsByMonth, "penetration").Select(f => f.Month).Distinct().OrderBy(f => f));
				// The December running totals add up to 3.0, the year's 3000 m in the same unit.
				Assert.Equal(3.0, item.ParsByMonth.Single(f => f.Id == "penetration").AggregatedValues.Where(f => f.Month == 12).Sum(f => f.Value), 6);
				// пробурено: вся проходка скважины в месяце окончания бурения; построено: только скважина 1 (есть освоение)
				Assert.Equal(new[] { (Dn7WellTypeEnum.Gs, 3, 1.0), (Dn7WellTypeEnum.Nns, 2, 2.0) },
					Values(item.DrilledWellsParsByMonth, "penetration").Select(f => (f.WellType, f.Month, f.Value)));
				Assert.Equal(new[] { (Dn7WellTypeEnum.Nns, 2, 2.0) },
					Values(item.BuildedWellsParsByMonth, "penetration").Select(f => (f.WellType, f.Month, f.Value)));

				// A plan of another company gives null rather than an exception.
				Assert.Null(CrsPlanHelperEx.GetDrillPlan(user, PlanDzo2));
			}
		}

		[Fact]
		public void PlannedWellsCostsAndDates()
		{
			using (Seed(out var user))
			{
				// Sorting by id puts Well1, G(2, 1), before Well2, G(2, 2).
				var wells = CrsPlanHelperEx.GetPlannedWells(user).OrderBy(f => f.PlannedWellId).ToArray();
				Assert.Equal(new[] { Well1, Well2 }, wells.Select(f => f.PlannedWellId));
				Assert.All(wells, f => Assert.Equal(("План бурения", "Утвержден", DrillTypeEnum.Bur), (f.PlanTypeName, f.PlanStatusName, f.PlanDrillType)));
				// Subtype 3 comes from Well 1's dn7type; Well 2, seeded without an actual well
				// link, is expected to get Guid.Empty as locality.
				Assert.Equal((Dn7WellTypeEnum.Nns, (int?) 3, WellInfoTests.Locality1), (wells[0].Dn7WellType, wells[0].Dn7WellSubType, wells[0].LocalityId));
				Assert.Equal(Guid.Empty, wells[1].LocalityId);
				// отборы по плану, году, виду бурения, типу и статусу плана
				Assert.Equal(2, CrsPlanHelperEx.GetPlannedWells(user, Plan1, 2020, DrillTypeEnum.Bur, DrillPlanType.Development, DrillPlanStatusEnum.Accepted).Length);
				Assert.Empty(CrsPlanHelperEx.GetPlannedWells(user, year: 2019));
				Assert.Empty(CrsPlanHelperEx.GetPlannedWells(user, drillType: DrillTypeEnum.Krs));
				Assert.Empty(CrsPlanHelperEx.GetPlannedWells(user, planStatus: DrillPlanStatusEnum.Draft));
				Assert.Empty(CrsPlanHelperEx.GetPlannedWells(user, PlanDzo2));

				// Only Well 1 has a work-order link, so a single cost row is expected.
				var cost = Assert.Single(CrsPlanHelperEx.GetPlannedWellsCost(user));
				Assert.Equal((Well1, 20d, 100d, 30d, 155d), (cost.PlannedWellId, cost.VmrCost.Value, cost.DrillingCost.Value, cost.ExplorationCost.Value, cost.TotalCost.Value));

				// скважина 2 - только бурение: без ВМР и освоения она тоже в списке
				var dates = CrsPlanHelperEx.GetPlannedWellsDates(user).ToDictionary(f => f.PlannedWellId);
				Assert.Equal(2, dates.Count);
				var d1 = dates[Well1];
				// ВМР dates are the Монтаж work 5–10 Jan, and exploitation begins 26 Feb from
				// ВводВЭксплуатацию.
				Assert.Equal((Plan1, D(1, 5), D(1, 10), D(1, 10), D(2, 15)), (d1.PlanId, d1.VmrTimeBegin.Value, d1.VmrTimeEnd.Value, d1.DrillingTimeBegin, d1.DrillingTimeEnd));
				Assert.Equal((D(2, 15), D(2, 25), D(2, 26)), (d1.ExplorationTimeBegin.Value, d1.ExplorationTimeEnd.Value, d1.ExploitationTimeBegin.Value));
				var d2 = dates[Well2];
				Assert.Equal((null, null, D(3, 1), D(3, 20), null), (d2.VmrTimeBegin, d2.ExplorationTimeBegin, d2.DrillingTimeBegin, d2.DrillingTimeEnd, d2.ExploitationTimeBegin));

				using (var ctx = CrsDataHelper.CreateWellsiteContext())
				{
					// Plan ids narrow the query: the Dzo2 plan gives nothing for this user, Plan1
					// its two wells.
					Assert.Empty(CrsPlanHelperEx.GetPlannedWells2Query(ctx, user, new[] { PlanDzo2 }));
					Assert.Equal(2, CrsPlanHelperEx.GetPlannedWells2Query(ctx, user, new[] { Plan1 }).Count());
				}
			}
		}

		[Fact]
		public void PlannedWellMonthsFromDatabaseAndFromPlanWellInfos()
		{
			using (var ctx = Seed(out var user))
			{
				Assert.Equal(2, CrsPlanHelperEx.GetPlannedWellInfoByMonthsQuery(user, ctx).Count());

				// true turns on the monthly cost split; with false every MonthCost is 0, as
				// checked below.
				var months = CrsPlanHelperEx.GetPlannedWellInfoByMonths(ctx, user, true, Plan1).OrderBy(f => f.WellMonth).ToArray();
				Assert.Equal(new[] { 1, 2 }, months.Select(f => f.WellMonth));
				var (jan, feb) = (months[0], months[1]);
				// Only Well 1 appears, in January and February.
				Assert.All(months, f => Assert.Equal((Well1, Dn7WellTypeEnum.Nns, 3, CoreDataTests.Dzo1, WellInfoTests.Locality1), (f.PlannedWellId, f.WellType, f.Dn7Subtype, f.DzoId, f.LocalityId)));
				// длительности из статистики, недостающие - по датам работ
				Assert.Equal((5 * 86400L, 22 * 86400L, 0L, 1200.0), (jan.VmrDuration, jan.DrillingDuration, jan.ExplorationDuration, jan.Penetration));
				// January: ВМР 5 days from the 5–10 Jan Монтаж, 22 drilling days and 1200 m from
				// statistics; February: 14 drilling days from the work dates and 10 exploration
				// days from statistics.
				Assert.Equal((0L, 14 * 86400L, 10 * 86400L), (feb.VmrDuration, feb.DrillingDuration, feb.ExplorationDuration));
				// ВМР and drilling begin in January; drilling, exploration and building all end in
				// February.
				Assert.Equal((true, true, true, false), (jan.IsBeginVmr, jan.IsEndVmr, jan.IsBeginDrilling, jan.IsEndBuilding));
				Assert.Equal((true, true, true), (feb.IsEndDrilling, feb.IsEndExploration, feb.IsEndBuilding));
				// стоимость ВМР - в месяце окончания ВМР; остаток до полной стоимости - в месяце окончания строительства
				Assert.Equal((20d, 20d), (jan.VmrCost, jan.MonthCost));
				// February month cost 135 = total 155 − ВМР 20 already booked in January.
				Assert.Equal((100d, 30d, 155d, 135d), (feb.DrillingCost, feb.ExplorationCost, feb.TotalCost, feb.MonthCost));
				Assert.All(CrsPlanHelperEx.GetPlannedWellInfoByMonths(ctx, user, false, Plan1), f => Assert.Equal(0, f.MonthCost));

				// в памяти: по плановым скважинам документа плана (ГТМ), упорядочено по месяцам
				var mem = ctx.GetPlannedWellInfos(user).GetPlannedWellInfoByMonths();
				// Rows are keyed by part-well id: Part1 spans January to March, where its
				// DevelopmentStart falls; Part2 only March.
				Assert.Equal(new[] { (Part1, 1), (Part1, 2), (Part1, 3), (Part2, 3) }, mem.Select(f => (f.PlannedWellId, f.WellMonth)).OrderBy(f => f.WellMonth).ThenBy(f => f.PlannedWellId));
				// February ends building for Part1 but exploitation begins only in March, on the
				// document's 1 Mar DevelopmentStart.
				Assert.Equal((true, true, false), (mem[0].IsEndVmr, mem[1].IsEndBuilding, mem[1].IsBeginExploitation));
				Assert.True(mem.Single(f => f.PlannedWellId == Part1 && f.WellMonth == 3).IsBeginExploitation);
				Assert.Equal(CoreDataTests.Dzo1, mem[0].DzoId);
				// A well info without works yields no month rows.
				Assert.Empty(new[] { new PlanWellInfo { Works = new PlanWellInfo.PlanWork[0] } }.GetPlannedWellInfoByMonths());

				// месяцы принятых планов ДЗО по виду бурения кешируются на пользователя
				var cached = CrsPlanHelperEx.GetDrillPlanWellMonths(ctx, user, DrillTypeEnum.Bur, D(1, 1), D(12, 31), true);
				Assert.Equal(2, cached.Length);
				// The same arguments return the very same array instance.
				Assert.Same(cached, CrsPlanHelperEx.GetDrillPlanWellMonths(ctx, user, DrillTypeEnum.Bur, D(1, 1), D(12, 31), true));
				// Another drilling type or another year gives empty results.
				Assert.Empty(CrsPlanHelperEx.GetDrillPlanWellMonths(ctx, user, DrillTypeEnum.Krs, D(1, 1), D(12, 31), true));
				Assert.Empty(CrsPlanHelperEx.GetDrillPlanWellMonths(ctx, user, DrillTypeEnum.Bur, new DateTime(2021, 1, 1), new DateTime(2021, 12, 31), true));
			}
		}

		[Fact]
		public void PlanMonthsForObjectResult()
		{
			var a = Guid.NewGuid();
			var b = Guid.NewGuid();
			// Locality is set to the company id, so the field grouping below can be keyed with the
			// Dzo ids.
			DrillPlanWellMonth M(Guid well, Guid dzo, Dn7WellTypeEnum type, int subtype, int month, double penetration, bool endDrilling) => new DrillPlanWellMonth
			{
				PlannedWellId = well, DzoId = dzo, LocalityId = dzo, WellType = type, Dn7Subtype = subtype,
				WellYear = 2020, WellMonth = month, Penetration = penetration, IsEndDrilling = endDrilling, IsEndBuilding = endDrilling,
			};
			// Well a (Dzo1, Nns GrpProdWell) has 100 m in January and 50 m in February, when
			// drilling ends; well b (Dzo2, Gs Fund) has 10 m and ends in March.
			var data = new[]
			{
				M(a, CoreDataTests.Dzo1, Dn7WellTypeEnum.Nns, (int) Dn7NnsEnum.GrpProdWell, 1, 100, false),
				M(a, CoreDataTests.Dzo1, Dn7WellTypeEnum.Nns, (int) Dn7NnsEnum.GrpProdWell, 2, 50, true),
				M(b, CoreDataTests.Dzo2, Dn7WellTypeEnum.Gs, (int) Dn7GsEnum.Fund, 3, 10, true),
			};
			// The period runs from the first of month from to the first of month to; by default 1
			// Jan–1 Apr.
			DrillPlanWellMonth[] Run(ParameterOut.ObjectGroupModeEnum mode, WellStateEnum state, string key, int from = 1, int to = 4, Guid? branch = null) =>
				CrsPlanHelperEx.GetDrillPlanWellMonthsForObjResult(data, mode, state, key, branch, null, D(from, 1), D(to, 1));

			// Rows are picked by company, field or subtype name; the well mode with well a's id
			// returns nothing.
			Assert.Equal(new[] { 100.0, 50.0 }, Run(ParameterOut.ObjectGroupModeEnum.Нгду, WellStateEnum.Planned, CoreDataTests.Dzo1.ToString()).Select(f => f.Penetration));
			Assert.Equal(new[] { 10.0 }, Run(ParameterOut.ObjectGroupModeEnum.Месторождение, WellStateEnum.Planned, CoreDataTests.Dzo2.ToString()).Select(f => f.Penetration));
			Assert.Equal(new[] { b }, Run(ParameterOut.ObjectGroupModeEnum.ТипСкважины, WellStateEnum.Planned, Dn7GsEnum.Fund.ToString()).Select(f => f.PlannedWellId));
			Assert.Equal(new[] { a, a }, Run(ParameterOut.ObjectGroupModeEnum.ТипСкважины, WellStateEnum.Planned, Dn7NnsEnum.GrpProdWell.ToString()).Select(f => f.PlannedWellId));
			Assert.Empty(Run(ParameterOut.ObjectGroupModeEnum.Скважина, WellStateEnum.Planned, a.ToString()));
			// пробуренные: проходка скважины суммируется в месяце окончания бурения; затем отбор по периоду
			Assert.Equal(new[] { 150.0, 10.0 }, Run(ParameterOut.ObjectGroupModeEnum.Всего, WellStateEnum.Drilled, null, 2).Select(f => f.Penetration));
			// Built, 1 Jan–1 Mar: February's 150 stays, March's 10 is outside.
			Assert.Equal(new[] { 150.0 }, Run(ParameterOut.ObjectGroupModeEnum.Всего, WellStateEnum.Builded, null, 1, 3).Select(f => f.Penetration));
			// The branch limits rows to Dzo2, leaving well b's 10.
			Assert.Equal(new[] { 10.0 }, Run(ParameterOut.ObjectGroupModeEnum.Всего, WellStateEnum.Planned, null, branch: CoreDataTests.Dzo2).Select(f => f.Penetration));
			// An unknown group mode throws ArgumentOutOfRangeException.
			Assert.Throws<ArgumentOutOfRangeException>(() => Run((ParameterOut.ObjectGroupModeEnum) 99, WellStateEnum.Planned, null));
		}

		[Fact]
		public void PlanXmlWithActualWorksOfItsWells()
		{
			using (var ctx = Seed(out var user))
			{
				var data = ctx.ReadDrillPlanDatasWithFactData(Plan1, user);
				Assert.Equal(Plan1, data.PlanId);
				// документ прочитан целиком, скважина связана с фактической, куст из двух скважин
				Assert.Equal(5, data.DrillWork.Count);
				// Core and geological fields of the part-well survive the XML round trip.
				Assert.Equal((2.0, 10.0, 1.0), (data.DrillPartWell[0].CoreDays.Value, data.DrillPartWell[0].CoreLength.Value, data.DrillPartWell[0].DrillingGeologicalDays.Value));
				Assert.Equal(new DateTime(2019, 12, 20), data.DrillCluster[0].RoadsEndDate);
				// Well 1 gets Gtm1 from its uidWSWell; well 2 stays null.
				Assert.Equal(new Guid?[] { Gtm1, null }, data.DrillWell.Select(f => f.VelnenixWellId));
				Assert.True(data.DrillCluster[0].IsCluster);

				// бурение из суточной статистики: два интервала (технологический перерыв их разделяет)
				var drill = data.VelnenixWorks.Where(f => f.Kind == DrillPlanWorkKind.DrillWell).OrderBy(f => f.BeginDate).ToArray();
				Assert.Equal(new[] { (D(1, 11), D(1, 13), 500.0), (D(1, 14), D(2, 1).AddHours(12), 150.0) },
					drill.Select(f => (f.BeginDate.Value, f.EndDate.Value, f.Metrage.Value)));
				// All fact works belong to Part1, the part-well of the only linked well.
				Assert.All(data.VelnenixWorks, f => Assert.Equal(Part1, f.PartWellId));
				var other = data.VelnenixWorks.Where(f => f.Kind != DrillPlanWorkKind.DrillWell).ToDictionary(f => f.Kind);
				// ВМР 4–9 Jan gives DurationDays 5.
				Assert.Equal((D(1, 4), D(1, 9), 5.0), (other[DrillPlanWorkKind.BuildingMerge].BeginDate.Value, other[DrillPlanWorkKind.BuildingMerge].EndDate.Value, other[DrillPlanWorkKind.BuildingMerge].DurationDays.Value));
				Assert.Equal((D(2, 3), D(2, 10)), (other[DrillPlanWorkKind.BuildingGis].BeginDate.Value, other[DrillPlanWorkKind.BuildingGis].EndDate.Value));
				Assert.Equal((D(2, 10), D(2, 12)), (other[DrillPlanWorkKind.BuildingTest].BeginDate.Value, other[DrillPlanWorkKind.BuildingTest].EndDate.Value));
				// Exploitation start at 13 Feb 10:00 is reported as a 13–14 Feb DevelopmentStart.
				Assert.Equal((D(2, 13), D(2, 14)), (other[DrillPlanWorkKind.DevelopmentStart].BeginDate.Value, other[DrillPlanWorkKind.DevelopmentStart].EndDate.Value));
				// Penetration per interval and month: the first interval 500 in January, the
				// second 100 in January and 50 in February.
				Assert.Equal(new[] { (1, 500.0), (1, 100.0), (2, 50.0) }, data.VelnenixPenetration.Select(f => (f.Month, f.TotalPenetration)));
				Assert.All(data.VelnenixPenetration, f => Assert.Equal((Part1, Gtm1), (f.PartWellId, f.VelnenixWellId)));

				// массово (действующие версии): скважина еще бурится - последний интервал без окончания;
				// без связи с фактическими скважинами план читается без фактических работ
				ctx.CRS_velnenix_well.Set(f => f.drillEndActual, (DateTime?) null).Update();
				// Aux data links Well1 to Gtm1; all other fields are null.
				var aux = new[] { new CrsRefWellPlanAuxData(Well1, "1П", Gtm1, null, null, null, null, null, null, null, null, null, null) };
				var plans = ctx.ReadDrillPlanDatasWithFactDataMass(ctx.CRS_v_drill_plan, user, aux).ToArray();
				// Current versions Plan1 and PlanDzo2 come back, not the obsolete PlanOld;
				// PlanDzo2 is included here although GetDrillPlan hides it from this user.
				Assert.Equal(new[] { Plan1, PlanDzo2 }, plans.Select(f => f.PlanId).OrderBy(f => f));
				Assert.All(plans, p => Assert.Null(p.VelnenixWorks.Where(f => f.Kind == DrillPlanWorkKind.DrillWell).OrderBy(f => f.BeginDate).Last().EndDate));
				Assert.All(ctx.ReadDrillPlanDatasWithFactDataMass(ctx.CRS_v_drill_plan, user, new CrsRefWellPlanAuxData[0]), p => Assert.Empty(p.VelnenixWorks));
				// Reading the obsolete plan by id throws InvalidOperationException.
				Assert.Throws<InvalidOperationException>(() => ctx.ReadDrillPlanDatasWithFactData(PlanOld, user));
			}
		}

		[Fact]
		public void PlannedWellInfosFromPlanXml()
		{
			using (var ctx = Seed(out var user))
			{
				var infos = ctx.GetPlannedWellInfos(user).OrderBy(f => f.DpNum).ToArray();
				// VelnenixGtmId holds the part-well id.
				Assert.Equal(new[] { Part1, Part2 }, infos.Select(f => f.VelnenixGtmId));
				var w = infos[0];
				// VelnenixWellId holds the planned well id and VelnenixLocalityId the document's
				// field id.
				Assert.Equal((Plan1, Well1, "1П", "К-1", "Восточное", Field), (w.PlanId, w.VelnenixWellId, w.WellName, w.ClusterName, w.LocalityName, w.VelnenixLocalityId));
				// фактические скважина, куст и месторождение - по справочникам плановых объектов
				Assert.Equal((Gtm1, WellInfoTests.Cluster1, WellInfoTests.Locality1), (w.ActualVelnenixWellId.Value, w.ActualVelnenixClusterId.Value, w.ActualVelnenixLocalityId.Value));
				// Company short name from the company directory, work-order well from
				// CRS_ref_well, rig and crew names from the document's reference lists.
				Assert.Equal(("ДЗО 1", NzWell, Dn7WellTypeEnum.Nns, "БУ-3000", "Буровик", "Бригада 7"), (w.DzoShortName, w.NarZakazWellId.Value, w.Dn7WellType, w.DrillRig, w.DrillCompanyName, w.DrillBrigade));

				// работы: дороги и мобилизация перед первой скважиной, демобилизация после последней
				Assert.Equal(new[] { RefWorkItems.СтроительствоДорог, RefWorkItems.Мобилизация, RefWorkItems.Монтаж, RefWorkItems.Бурение, RefWorkItems.Освоение, RefWorkItems.ВводВЭксплуатацию },
					w.Works.Select(f => f.RefWorkId.Value));
				// Mobilization takes MobilizationDuration 3 days before Монтаж on 5 Jan: 2–5 Jan.
				Assert.Equal(("Мобилизация", D(1, 2), D(1, 5)), (w.Works[1].WorkName, w.Works[1].BeginDate, w.Works[1].EndDate));
				Assert.All(w.Works, f => Assert.Equal(("БУ-3000", "Буровик", "Бригада 7"), (f.RigName, f.ContractorName, f.BrigadeName)));
				Assert.Equal(new[] { RefWorkItems.Бурение, RefWorkItems.Демобилизация }, infos[1].Works.Select(f => f.RefWorkId.Value));
				// Demobilization after the last well: drilling ends 20 Mar, plus
				// DemobilizationDuration 2 gives 22 Mar.
				Assert.Equal((1000.0, D(3, 22)), (infos[1].Works[0].Metrage.Value, infos[1].Works[1].EndDate));
				// Phase dates come from the document works; exploitation begins 1 Mar from
				// DevelopmentStart.
				Assert.Equal((D(1, 5), D(1, 10), D(2, 15), D(2, 25), D(3, 1)), (w.VmrBegin.Value, w.DrillBegin.Value, w.DrillEnd.Value, w.ExplorationEnd.Value, w.ExploitationBegin.Value));

				// задержки: керн и геологические работы
				Assert.Equal(new[] { (2.0, 10.0), (1.0, 0.0) }, w.Delays.Select(f => (f.Duration.TotalDays, f.Length)));
				// помесячно по работам плана; месяц ввода в эксплуатацию добавлен пустым
				Assert.Equal(new[] { 1, 2, 3 }, w.MonthStatItems.Select(f => f.Month));
				// January drilling, 10–31 Jan, is 22 of the 36 days from 10 Jan to 15 Feb, so the
				// document's 2000 m splits by days: 2000 × 22 / 36 ≈ 1222 m.
				Assert.Equal((5 * 86400L, 22 * 86400L, 2000.0 * 22 / 36), (w.MonthStatItems[0].VmrDuration, w.MonthStatItems[0].DrillingDuration, w.MonthStatItems[0].Penetration));
				// February: 14 drilling days (1–15 Feb) and 10 exploration days (15–25 Feb).
				Assert.Equal((14 * 86400L, 10 * 86400L), (w.MonthStatItems[1].DrillingDuration, w.MonthStatItems[1].ExplorationDuration));
				// March holds only the start of exploitation, so its drilling time and penetration
				// are zero.
				Assert.Equal((0L, 0.0), (w.MonthStatItems[2].DrillingDuration, w.MonthStatItems[2].Penetration));

				// отборы: год, статус плана
				Assert.Empty(ctx.GetPlannedWellInfos(user, yearBegin: 2021));
				Assert.Empty(ctx.GetPlannedWellInfos(user, planStatus: DrillPlanStatus.Draft));
				// A start year after the end year throws ArgumentOutOfRangeException.
				Assert.Throws<ArgumentOutOfRangeException>(() => ctx.GetPlannedWellInfos(user, 2021, 2020));

				// скважина без фактической связывается через утвержденный план следующего вида: его скважина ссылается на нее
				var next = Plan(G(1, 4), CoreDataTests.Dzo1);
				var xml = PlanXml();
				// The new plan's well points back to Well2 through PrevPlanWellId and carries
				// actual id G(7, 2), which Well2's info is then expected to take.
				xml.DrillWell.Add(new DrillPlanWell { Id = G(2, 3), Name = "2П", ClusterId = Cluster, PrevPlanWellId = Well2, VelnenixWellId = G(7, 2) });
				xml.DrillPartWell.Add(new DrillPlanPartWell { Id = G(3, 3), WellId = G(2, 3), PartId = ClusterPart, IsActive = true });
				(next.status, next.dataContent) = (2, xml.SerializeXml());
				ctx.Insert(next);
				Assert.Equal(G(7, 2), ctx.GetPlannedWellInfos(user, planId: Plan1).Single(f => f.VelnenixGtmId == Part2).ActualVelnenixWellId);
				// ДЗО плана нет в справочнике: скважины без наименования ДЗО
				ctx.GetTable<CRS_ref_structure_company>().Delete();
				Assert.All(ctx.GetPlannedWellInfos(user, planId: Plan1), f => Assert.Null(f.DzoShortName));
			}
		}

		[Fact]
		public void TasksDocumentsCompaniesContractsAndPsd()
		{
			using (var ctx = Seed(out var user))
			{
				var task = Guid.NewGuid();
				ctx.Insert(new CRS_v_drill_task { dbid = task, dataContent = new DrillTaskDatas().SerializeXml() });
				Assert.NotNull(ctx.ReadTaskDatas(task, user));
				// An unknown task id throws ArgumentNullException.
				Assert.Throws<ArgumentNullException>(() => ctx.ReadTaskDatas(Guid.NewGuid(), user));

				// разрешительный документ и ПСД скважины
				var rd = Guid.NewGuid();
				var psd = Guid.NewGuid();
				var other = Guid.NewGuid();
				// Three documents of the same type and size; only rd and psd are attached to Gtm1,
				// and only psd also gets a project row.
				foreach (var doc in new[] { rd, psd, other })
				{
					ctx.Insert(new CRS_doc_object { dbid = doc, name = "Док", uidDocType = RefDocObject.ЭколЭкспертиза, size = 7 });
					ctx.Insert(new CRS_doc_sanction { dbid = doc, projectNumber = "П-" + doc.ToString().Substring(0, 3), developmentDate = D(5, 1) });
				}
				ctx.Insert(new CRS_document2object { uidDocument = rd, uidObject = Gtm1 });
				ctx.Insert(new CRS_document2object { uidDocument = psd, uidObject = Gtm1 });
				ctx.Insert(new CRS_document2object { uidDocument = other, uidObject = Guid.NewGuid() });
				ctx.Insert(new CRS_doc_project { dbid = psd });
				// Actual well ids as the filter give rd and psd; null lifts the filter and all
				// three come back.
				var docs = ctx.GetRdDocsQuery(ctx.CRS_velnenix_well.Select(f => f.uidVelnenixGtm)).ToArray();
				Assert.Equal(new[] { psd, rd }.OrderBy(f => f), docs.Select(f => f.DocId).OrderBy(f => f));
				var r = docs.Single(f => f.DocId == rd);
				Assert.Equal((Gtm1, RefDocObject.ЭколЭкспертиза, 7, D(5, 1)), (r.ObjectId, r.DocTypeId.Value, r.DocSize.Value, r.DocDate.Value));
				Assert.Equal(3, ctx.GetRdDocsQuery(null).Count());

				// Only psd, the document with a project row, is expected, its branch id being the
				// Dzo1 text in upper case.
				var odata = Assert.Single(ctx.GetPsdOdataItems(user, null));
				Assert.Equal((psd, CoreDataTests.Dzo1.ToString().ToUpper()), (odata.objUID, odata.branchId));

				// ДЗО по коду БЕ SAP и договор по идентификатору Lotus
				ctx.Insert(new CRS_ref_structure_company2be { code = 9901, uidCompany = CoreDataTests.Dzo1 });
				var contract = Guid.NewGuid();
				ctx.Insert(new CRS_doc_contract { dbid = contract, lotusInnerID = "L-DP-1" });
				Assert.Equal(CoreDataTests.Dzo1, ctx.GetCompanyId("9901"));
				Assert.Null(ctx.GetCompanyId("9902"));
				// Non-numeric or blank codes give null instead of throwing.
				Assert.Null(ctx.GetCompanyId("ABC"));
				Assert.Null(ctx.GetCompanyId(" "));
				Assert.Equal(contract, ctx.GetParentId("L-DP-1"));
				Assert.Null(ctx.GetParentId("L-DP-2"));
				// A null Lotus id gives null instead of throwing.
				Assert.Null(ctx.GetParentId(null));

				ctx.CRS_ref_structure_company2be.Delete(f => f.code == 9901);
				ctx.CRS_doc_contract.Delete(f => f.dbid == contract);

				// документы ЭДО по скважине не заполняются (пустой цикл в GetEdsItems)
				Assert.Empty(ctx.GetEdsItems(user, Gtm1));
			}
		}
	}
}
