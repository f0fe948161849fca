/*
 * Checks the physical well analytics helpers against a database built for each test. Each test
 * calls CleanDb to get a context and a user who may read physical data for the first subsidiary,
 * then inserts wells, daily statistics, incidents, plans or contractor links. It then compares the
 * helpers' output with values worked out by hand from those rows. SeedWells holds the shared
 * scenario for the parameter and calculator tests; the other tests insert their own rows. Private
 * reaches non-public static helper methods by reflection, so renaming them or changing their
 * parameters breaks these tests only when they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using System.Security.Principal;
using crs.Api;
using crs.Common;
using crs.DrillPlan;
using crs.Helpers;
using crs.model.MergedResult;
using crs.model.DrillPlanEditor.Plan;
using Crs.Db;
using Crs.Db.Integration.Velnenix;
using Crs.Db.Rdts.Tables;
using LinqToDB;
using LinqToDB.Data;
using Xunit;
using DrillPlanWell = crs.model.DrillPlanEditor.Plan.DrillPlanWell;
using Op = crs.Helpers.CrsAnaliticHelperEx.OperationInfo;
using Po = crs.Api.ParameterOut;

namespace crs.Tests
{
	/// <summary>
	/// Физическая аналитика скважин: показатели по периодам и объектам, калькулятор, подрядчики, этапы и глубина долота
	/// </summary>
	public class PhysAnalyticsTests
	{
		/// <summary>
		/// Values fixed for the whole process: the driller of wells A and B, the company blamed for
		/// lost time, and its service line. Expected ids are compared as the uppercase string forms
		/// of these values.
		/// </summary>
		static readonly Guid Driller = Guid.NewGuid(), Causer = Guid.NewGuid(), Line = Guid.NewGuid();

		/// <summary>
		/// Builds a local timestamp on a whole hour, with minutes and seconds always zero, so
		/// window bounds and expected points can be written as plain dates.
		/// </summary>
		static DateTime D(int year, int month, int day, int hour = 0) => new DateTime(year, month, day, hour, 0, 0);

		/// <summary>
		/// Finds a non-public static method of CrsAnaliticHelperEx by name and casts its result. An
		/// unknown name makes GetMethod return null, and the call then fails with
		/// NullReferenceException. Exceptions thrown inside the method arrive wrapped in
		/// TargetInvocationException.
		/// </summary>
		static T Private<T>(string name, params object[] args) =>
			(T) typeof(CrsAnaliticHelperEx).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

		/// <summary>
		/// Opens a context over exactly the tables the tests touch. The first subsidiary is added
		/// as an operator and as a structure company, and a reader user is registered for it. The
		/// caller owns the context, and every test disposes it with using.
		/// </summary>
		static CrsContext CleanDb(out IIdentity user)
		{
			var ctx = Db.Crs(typeof(CRS_velnenix_well), typeof(CRS_velnenix_well_contractor), typeof(CRS_well_stat_by_set),
				typeof(wsr_losttime_incident), typeof(REF_losttime_reason), typeof(REF_company), typeof(REF_company_line), typeof(REF_merged_company_line),
				typeof(udp_UserProfiles), typeof(udp_Profiles), typeof(udp_Users), typeof(REF_operator), typeof(CRS_ref_structure_company),
				typeof(CRS_v_drill_plan), typeof(CRS_ref_well), typeof(CRS_drill_stat), typeof(CRS_drill_work),
				typeof(CRS_velnenix_well_stage), typeof(CRS_velnenix_well_stady_wellbore), typeof(wsr_v_drill_base_work),
				typeof(TblNarZakazPosition2Stage), typeof(TblNarZakazPosition), typeof(TblNarZakazStage), typeof(TblNarZakazWell), typeof(TblNarZakaz));
			// The user's role is scoped to this subsidiary id, and the tests expect rows of the
			// second subsidiary to stay invisible to this user.
			ctx.Insert(new REF_operator { dbid = CoreDataTests.Dzo1, name = "ДЗО 1" });
			ctx.Insert(new CRS_ref_structure_company { dbid = CoreDataTests.Dzo1, name = "ДЗО 1" });
			user = CoreDataTests.AddUser(ctx, "phys", ("CRS_PHYSIC_READER", CoreDataTests.Dzo1, "1000"));
			return ctx;
		}

		/// <summary>
		/// ДЗО 1: A (ГС) бурится 10–31.01.2020 (1000 м за 11 сут., из них авария 1 сут.), осваивается в феврале (5 сут.), введена 12.02;
		/// B (ННС) бурится с февраля (500 м за 20 сут.); P пробурена в январе 2019 (1000 м за 20 сут.). Скважина ДЗО 2 пользователю не видна.
		/// План ДЗО 1 на январь 2020 (ГС): 1200 м за 20 сут., освоение 10 сут.
		/// </summary>
		static CRS_velnenix_well SeedWells(CrsContext ctx)
		{
			// This company and line are the party blamed for the incident and also the contractor
			// on well A. The lost-time breakdown therefore attributes the incident to them.
			ctx.Insert(new REF_company { dbid = Causer, name = "Сервис" });
			ctx.Insert(new REF_company_line { dbid = Line, value = "Долотный сервис" });
			// причина «Аварии» (состав аварийных причин кешируется на весь процесс)
			ctx.Insert(new REF_losttime_reason { dbid = ref_losttime_reason.Аварии, value = "Аварии" });
			var incident = Guid.NewGuid();
			// The incident starts on 20 January, the date of A's one-day drilling statistic that
			// references it. That day becomes both lost time and the single accident of January.
			ctx.Insert(new wsr_losttime_incident { dbid = incident, timeBegin = D(2020, 1, 20), uidReason = ref_losttime_reason.Аварии, uidCauserCompany = Causer, uidCauserCompanyLine = Line });

			// A drills from 10 January to noon on 31 January, so it counts as drilled in January.
			// Its exploration runs 2–10 February and it is entered into exploitation on 12
			// February.
			var a = WellInfoTests.Well(CoreDataTests.Dzo1, "A", f =>
			{
				f.drillBeginActual = D(2020, 1, 10); f.drillEndActual = D(2020, 1, 31, 12);
				f.explorationBeginActual = D(2020, 2, 2); f.explorationEndActual = D(2020, 2, 10); f.exploitationBeginActual = D(2020, 2, 12);
				f.uidDrillCompany = Driller; f.drillCompany = "Буровик";
			});
			// B has the NNS profile and a drilling start but no drilling end, so it stays in
			// drilling for every later window. P gives the January 2019 values used as the
			// previous year. O belongs to the second subsidiary and must never reach the results.
			var b = WellInfoTests.Well(CoreDataTests.Dzo1, "B", f => { f.profileType = (int) Dn7WellTypeEnum.Nns; f.drillBeginActual = D(2020, 2, 1); f.uidDrillCompany = Driller; f.drillCompany = "Буровик"; });
			var p = WellInfoTests.Well(CoreDataTests.Dzo1, "P", f => { f.drillBeginActual = D(2019, 1, 5); f.drillEndActual = D(2019, 1, 25); });
			var other = WellInfoTests.Well(CoreDataTests.Dzo2, "O", f => f.drillBeginActual = D(2020, 1, 5));
			foreach (var w in new[] { a, b, p, other })
				ctx.Insert(w);
			// Linking the blamed company and line to A as contractor makes A's lost time count
			// against that contractor.
			ctx.Insert(new CRS_velnenix_well_contractor { dbid = Guid.NewGuid(), uidVelnenixGtm = a.uidVelnenixGtm, uidContractor = Causer, uidContractorLine = Line });
			// Durations are in seconds (86400 per day). This rig-move day falls in December,
			// before every window, so only the whole-history (DRILLED) calculation sees it.
			WellInfoTests.Stat(ctx, a.uidVelnenixGtm, D(2019, 12, 28), calculation_set.ВМР, 86400);
			// January drilling for A: 10 days and 1000 m. With the 1-day incident statistic this
			// gives 11 days for 1000 m.
			WellInfoTests.Stat(ctx, a.uidVelnenixGtm, D(2020, 1, 15), calculation_set.Бурение, 10 * 86400, 1000);
			WellInfoTests.Stat(ctx, a.uidVelnenixGtm, D(2020, 1, 20), calculation_set.Бурение, 86400, 0, incident);
			// Five days of exploration in February, inside the January–February window.
			WellInfoTests.Stat(ctx, a.uidVelnenixGtm, D(2020, 2, 5), calculation_set.Освоение, 5 * 86400);
			// B drills 500 m in 20 days in February, which gives 40 days per 1000 m.
			WellInfoTests.Stat(ctx, b.uidVelnenixGtm, D(2020, 2, 10), calculation_set.Бурение, 20 * 86400, 500);
			// март: поправка проходки бурения (-10 м) при проходке освоения - неэффективная проходка
			WellInfoTests.Stat(ctx, b.uidVelnenixGtm, D(2020, 3, 2), calculation_set.Бурение, 86400, -10);
			// Exploration adds 4 m in March. The whole history of B therefore totals 500 − 10 + 4
			// = 494 m, while effective penetration stays 500.
			WellInfoTests.Stat(ctx, b.uidVelnenixGtm, D(2020, 3, 3), calculation_set.Освоение, 86400, 4);
			// P's 1000 m in 20 days in January 2019 is the previous-year value for January.
			WellInfoTests.Stat(ctx, p.uidVelnenixGtm, D(2019, 1, 10), calculation_set.Бурение, 20 * 86400, 1000);
			// The 1000 m of the second subsidiary's well must not appear in any total of the first
			// subsidiary's user.
			WellInfoTests.Stat(ctx, other.uidVelnenixGtm, D(2020, 1, 10), calculation_set.Бурение, 20 * 86400, 1000);

			var plan = Guid.NewGuid();
			var planWell = Guid.NewGuid();
			// An approved common drilling plan of the first subsidiary for 2020; the plan values
			// of the analytics come from it.
			ctx.Insert(new CRS_v_drill_plan
			{
				dbid = plan, name = "План", year = 2020, status = (int) DrillPlanType.PlanDrilling, reviewStatus = (int) DrillPlanStatusEnum.Approved,
				uidKind = (int) DrillPlanKind.PlanCommon, uidCompany = CoreDataTests.Dzo1
			});
			// The plan well has the GS type, so its figures feed the GS plan parameters and not
			// the NNS ones.
			ctx.Insert(new CRS_ref_well { dbid = planWell, name = "1П", uidDrillPlan = plan, dn7kind = (int) Dn7WellTypeEnum.Gs });
			// January plan: 1200 m in 20 drilling days and 10 exploration days. The planned speed
			// is 20 / 1.2 = 16.67 days per 1000 m, shown rounded to 16.7.
			ctx.Insert(new CRS_drill_stat { uidWell = planWell, year = 2020, month = 1, penetration = 1200, drillingDuration = 20, explorationDuration = 10 });
			// A is returned so that tests can query by its well id.
			return a;
		}

		[Fact]
		public void ParameterOutsByDzoAndMonthWithPlanAndPreviousYear()
		{
			using (var ctx = CleanDb(out var user))
			{
				SeedWells(ctx);
				// Window of January and February, grouped by month and by subsidiary. Each
				// requested parameter yields one object per month of the first subsidiary only.
				var res = CrsAnaliticHelperEx.GetParameterOuts(user, DrillTypeEnum.Bur, WellStateEnum.Drilling, D(2020, 1, 1), D(2020, 2, 29),
					new[] { "penetration", "rop", "npv", "drilledWells", "enteredWells", "incident_per_1000m", "drillingBrigades" },
					Po.PeriodGroupModeEnum.Month, Po.ObjectGroupModeEnum.VelnenixDzo).ToDictionary(f => f.Parameter);
				// Orders a parameter's objects by month, so index 0 is January and index 1 is
				// February.
				Po.ObjResult[] Objects(string parameter) => res[parameter].Objects.OrderBy(f => f.Month).ToArray();
				Assert.Equal(7, res.Count);
				// Every parameter is expected to round to one decimal place.
				Assert.All(res.Values, f => Assert.Equal(1, f.RoundTo));

				// по месяцам окна (январь, февраль), только ДЗО 1; план - по плану бурения ДЗО, прошлое значение - январь 2019
				Assert.Equal(new[] { (1, 1000.0, 1200.0, 1000.0, "red"), (2, 500.0, 0.0, 0.0, "green") },
					Objects("penetration").Select(f => (f.Month, f.Value, f.PlanValue, f.PrevValue, f.Color)));
				Assert.All(res.Values.SelectMany(f => f.Objects), f => Assert.Equal((CoreDataTests.Dzo1.ToString(), "ДЗО", 2020), (f.ObjId, f.DisplayName, f.Year)));
				// тренд проходки - среднее по объектам и периодам, к прошлому году -25 %
				var pen = res["penetration"];
				// Trend: (1000 + 500) / 2 = 750. The previous trend is the single previous-year
				// value, 1000. The delta is (750 − 1000) / 1000 = −25 %.
				Assert.Equal(("Проходка", "м", 750.0, 1000.0, -25.0, "green"), (pen.DisplayName, pen.Uom, pen.TrendValue, pen.PrevTrendValue, pen.TrendDeltaPc, pen.Color));
				// The driller of A and B gets 1000 + 500 = 1500 m.
				Assert.Equal(("Буровик", 1500.0), (pen.Contractors.Single().DisplayName, pen.Contractors.Single().Value));

				// скорость бурения, сут./1000 м: январь 11 сут. на 1000 м, план 20 сут. на 1200 м
				Assert.Equal(new[] { (11.0, 16.7), (40.0, 0.0) }, Objects("rop").Select(f => (f.Value, f.PlanValue)));
				// The trend pools both months: 31 drilling days over 1.5 thousand metres ≈ 20.667.
				Assert.Equal(31 / 1.5, res["rop"].TrendValue, 6);
				// НПВ: 1 сут. из 11 сут. бурения; виновник - подрядчик линии, часы; изменение к прошлому году - разность процентов
				Assert.Equal(100.0 / 11, Objects("npv")[0].Value, 6);
				var npv = res["npv"];
				var npvContractor = npv.Contractors.Single();
				// The contractor's lost time is reported in hours: one day → 24. Its id is the
				// uppercase company guid.
				Assert.Equal((Causer.ToString().ToUpper(), "Долотный сервис", 24.0), (npvContractor.ObjId, npvContractor.LineName, npvContractor.Value));
				// The previous-year lost time is 0 and the delta is a difference of percentages,
				// so the delta equals the trend itself.
				Assert.Equal((0.0, npv.TrendValue, "red"), (npv.PrevTrendValue, npv.TrendDeltaPc, npv.Color));
				// пробурена в последний день января, введена в феврале
				Assert.Equal(new[] { 1.0, 0.0 }, Objects("drilledWells").Select(f => f.Value));
				// Only February gets an entered-well object, from A's 12 February exploitation
				// start.
				Assert.Equal((2, 1.0), (Objects("enteredWells").Single().Month, Objects("enteredWells").Single().Value));
				// аварийность: 1 авария на 1000 м в январе
				Assert.Equal(new[] { 1.0, 0.0 }, Objects("incident_per_1000m").Select(f => f.Value));
				// ComputedFrom lists the inputs of a value; the accident count among them is 1.
				Assert.Equal(1, Objects("incident_per_1000m")[0].ComputedFrom.Single(f => f.Name == "Кол-во аварий").Value);
				// бригады: сутки бурения / сутки месяца
				Assert.Equal(new[] { 11 / 31.0, 20 / 29.0 }, Objects("drillingBrigades").Select(f => f.Value));
			}
		}

		[Fact]
		public void ParameterOutsOtherGroupingsRoleAndUnknownParameter()
		{
			using (var ctx = CleanDb(out var user))
			{
				var a = SeedWells(ctx);
				// Runs a single parameter over January–February with the chosen grouping and
				// state. It uses the reader user unless another identity is passed.
				Po.ObjResult[] Run(Po.PeriodGroupModeEnum period, Po.ObjectGroupModeEnum target, WellStateEnum state, string parameter, IIdentity identity = null) =>
					CrsAnaliticHelperEx.GetParameterOuts(identity ?? user, DrillTypeEnum.Bur, state, D(2020, 1, 1), D(2020, 3, 1), new[] { parameter }, period, target).Single().Objects;

				// Quarter grouping at company level: one object for Q1, with month 0 meaning no
				// month, holding A's 1000 m plus B's 500 m.
				var company = Run(Po.PeriodGroupModeEnum.Quarter, Po.ObjectGroupModeEnum.Company, WellStateEnum.Drilling, "penetration").Single();
				Assert.Equal(("ПАО Solronia-Нефть", 1, 0, 1500.0), (company.DisplayName, company.Quarter, company.Month, company.Value));
				// по типам ДН-7 за год; пробуренные в периоде - вся история скважины
				var byType = Run(Po.PeriodGroupModeEnum.Year, Po.ObjectGroupModeEnum.Dn7, WellStateEnum.Drilled, "drillingDuration").Single();
				// Year grouping by well type yields the GS type of a production-block target. A
				// contributes its 11 drilling days, and DRILLED takes its whole history.
				Assert.Equal((CrsDataHelper.GetDn7GsEnum(new WellInfo { GeoTarget = GeoTargetEnum.ProdBlock }).ToString(), 0, 0, 11.0), (byType.ObjId, byType.Quarter, byType.Month, byType.Value));
				// освоение (оно же испытание) ГС и ННС за весь период: план по скважинам своего типа
				Assert.Equal(new[] { (5.0, 10.0), (5.0, 10.0), (0.0, 0.0), (0.0, 0.0) }, new[] { "explorationDurationGs", "testingDurationGs", "explorationDurationNns", "testingDurationNns" }
					.Select(f => Run(Po.PeriodGroupModeEnum.Total, Po.ObjectGroupModeEnum.VelnenixDzo, WellStateEnum.Drilling, f).Single()).Select(f => (f.Value, f.PlanValue)));
				// по скважине: без отбора по состоянию
				Assert.Equal(5.0, CrsAnaliticHelperEx.GetParameterOuts(user, DrillTypeEnum.Bur, WellStateEnum.Drilled, D(2021, 1, 1), D(2021, 2, 1), new[] { "explorationDuration" },
					Po.PeriodGroupModeEnum.Total, Po.ObjectGroupModeEnum.VelnenixGtm, wellId: a.uidVelnenixGtm).Single().Objects.Single().Value);

				// без роли читателя физических данных - пусто
				var guest = CoreDataTests.AddUser(ctx, "guest", ("CRS_FIN_READER", CoreDataTests.Dzo1, "1000"));
				// A user with only the financial reader role gets an empty result, not an error.
				Assert.Empty(CrsAnaliticHelperEx.GetParameterOuts(guest, DrillTypeEnum.Bur, WellStateEnum.Drilling, D(2020, 1, 1), D(2020, 3, 1), new[] { "npv" },
					Po.PeriodGroupModeEnum.Month, Po.ObjectGroupModeEnum.VelnenixDzo));
				// An unknown parameter code raises ArgumentException instead of being skipped.
				Assert.Throws<ArgumentException>(() => Run(Po.PeriodGroupModeEnum.Month, Po.ObjectGroupModeEnum.VelnenixDzo, WellStateEnum.Drilling, "unknown"));
			}
		}

		[Fact]
		public void CalculatorOverWellsOfWindowAndState()
		{
			using (var ctx = CleanDb(out _))
			{
				SeedWells(ctx);
				// Keeps the first subsidiary's wells started in 2020: A and B. P started in 2019
				// and O belongs to the other subsidiary.
				var wells = ctx.GetWellInfos(withDetailNpv: true, withInnerData: true).Where(f => f.VelnenixDzoId == CoreDataTests.Dzo1 && f.DrillBegin.Value.Year == 2020).ToArray();
				// Maps each lost-time reason to its root reason; the calculator uses it to
				// classify incident time.
				var map = ctx.CreateLostTimeReason2RootReasonMap();

				// в бурении: только данные окна (январь-февраль)
				var r = wells.Calculate(WellStateEnum.DRILLING, D(2020, 1, 1), D(2020, 3, 1), map);
				// Both wells have drilling, and only A has exploration and is drilled, built and
				// entered.
				Assert.Equal((2, 2, 1, 2, 1, 1, 1), (r.TotalWellCount, r.HasDrillingWellCount, r.HasExplorationWellCount, r.HasDrillingOrExplorationWellCount,
					r.DrilledWellCount, r.BuildedWellCount, r.EnteredWellCount));
				// Drilling 10 + 1 + 20 = 31 days, exploration 5 days, building 31 + 5 = 36 days,
				// rig move 0.
				Assert.Equal((0L, 31 * 86400L, 5 * 86400L, 36 * 86400L), (r.VmrDuration, r.DrillingDuration, r.ExplorationDuration, r.BuildingDuration));
				// 1000 + 500 = 1500 m, which is 1.5 thousand metres. The one incident day is both
				// lost time and incident time.
				Assert.Equal((1500.0, 1.5, 1500.0, 86400L, 1, 86400L), (r.Penetration, r.Penetration1000, r.TotalPenetration, r.NpvDuration, r.IncidentCount, r.IncidentDuration));

				// показатели по результату
				Assert.Equal(100.0 / 31, r.CalculateNpvPc(), 6);
				// Per thousand metres: 1 lost day / 1.5, and 31 drilling days / 1.5.
				Assert.Equal((1 / 1.5, 31 / 1.5), (r.CalculateNpvDaysPer1000m(), r.CalculateDayPer1000M()));
				// One incident and its 24 hours, each divided by 1.5 thousand metres.
				Assert.Equal((1 / 1.5, 24 / 1.5), (r.CalculateIncidentPer1000M(), r.CalculateIncidentHoursPer1000M()));
				// Per well: 31 drilling days / 2 wells = 15.5, 5 / 1 exploring well = 5, and 36 /
				// 2 = 18.
				Assert.Equal((15.5, 5.0, 18.0), (r.CalculateDrillingDurationPerWell(), r.CalculateExplorationDurationPerWell(), r.CalculateBuildingDurationPerWell()));
				// The window holds 31 + 29 = 60 days. The current date in 2021 lies past the
				// window, so 31 drilling days / 60 days.
				Assert.Equal(31 / 60.0, r.CalcDrillingBrigadesCount(D(2020, 1, 1), D(2020, 3, 1), D(2021, 1, 1)), 6);
				// окно обрезается текущей датой
				Assert.Equal(5 / 31.0, r.CalcExpolorationBrigadesCount(D(2020, 1, 1), D(2020, 3, 1), D(2020, 2, 1)), 6);
				// Expected figure for a 60-day span with a count of 2: one brigade.
				Assert.Equal(1.0, WellInfoCalculator.CalcBrigadesCount(TimeSpan.FromDays(60), 2), 6);
				var empty = new WellInfo[0].Calculate(WellStateEnum.DRILLING, D(2020, 1, 1), D(2020, 2, 1), map);
				// With no wells every ratio is 0, with no division error or NaN.
				Assert.Equal((0.0, 0.0, 0.0, 0.0), (empty.CalculateNpvPc(), empty.CalculateDayPer1000M(), empty.CalculateIncidentPer1000M(), empty.CalculateBuildingDurationPerWell()));

				// закончены бурением: вся история скважин (ВМР декабря, март скважины B, где проходка неэффективна)
				var all = wells.Calculate(WellStateEnum.DRILLED, D(2020, 1, 1), D(2020, 2, 1), map);
				// 1 rig-move day. Drilling 31 + 1 = 32 days with B's March day. Exploration 5 + 1
				// = 6 days.
				Assert.Equal((86400L, 32 * 86400L, 6 * 86400L), (all.VmrDuration, all.DrillingDuration, all.ExplorationDuration));
				// Penetration stays 1500 because March is not effective, while the total is 1500 −
				// 10 + 4 = 1494. A was entered in February, outside the January window, so 0
				// entered.
				Assert.Equal((1500.0, 1494.0, 1, 0), (all.Penetration, all.TotalPenetration, all.DrilledWellCount, all.EnteredWellCount));
				var march = wells.Single(f => f.WellName == "B").MonthData(D(2020, 3, 1), D(2020, 4, 1)).Single();
				// B's March mixes a drilling correction of −10 m with exploration metres, so its
				// effective penetration is 0.
				Assert.Equal((false, 0.0), (march.IsEffectivePenetration(), march.GetEffectivePenetration()));
				// When penetration equals total penetration, the −10 is kept as is.
				Assert.Equal(-10.0, new WellInfo.MonthStatItem { Penetration = -10, TotalPenetration = -10 }.GetEffectivePenetration());

				// отбор по состоянию
				string[] Names(IEnumerable<WellInfo> items) => items.Select(f => f.WellName).OrderBy(f => f).ToArray();
				// B has no drilling end, so it is still drilling in March.
				Assert.Equal(new[] { "B" }, Names(wells.FilterByState(WellStateEnum.DRILLING, D(2020, 3, 1), D(2020, 4, 1))));
				// A's drilling ends in January, so it is the only well drilled in that window.
				Assert.Equal(new[] { "A" }, Names(wells.FilterByState(WellStateEnum.DRILLED, D(2020, 1, 1), D(2020, 2, 1))));
				// A finishes exploration in February and counts as ready there.
				Assert.Equal(new[] { "A" }, Names(wells.FilterByState(WellStateEnum.READY, D(2020, 2, 1), D(2020, 3, 1))));
				// All ignores the window: both wells are returned even for 2030.
				Assert.Equal(new[] { "A", "B" }, Names(wells.FilterByState(WellStateEnum.All, D(2030, 1, 1), D(2030, 2, 1))));
				// A's exploitation start of 12 February falls in the one-day window.
				Assert.Equal(new[] { "A" }, Names(wells.Entered(D(2020, 2, 12), D(2020, 2, 13))));
			}
		}

		[Fact]
		public void ChartCataloguesAndPeriods()
		{
			using (CleanDb(out var user))
			{
				// The physical chart catalogue holds a single chart with two parameters.
				var phys = CrsAnaliticHelperEx.GetPhysChartInfos(user).Single();
				Assert.Equal(("buildingTimeFact2", "Время строительства", 0), (phys.Id, phys.Name, phys.Order));
				Assert.Equal(new[] { "scrm", "buildingTimeFact" }, phys.Parameters.Select(f => f.Id));

				// категории SAP верхнего уровня (наборы по умолчанию); у каждой - показатели ГС, ННС и скрытый общий
				var fin = CrsAnaliticHelperEx.GetFinChartInfos(user);
				// The six top-level cost categories come in this order.
				Assert.Equal(new[] { "Стоимость скважины", "ВМР", "Бурение", "Освоение", "ГРП", "Нераспределено" }, fin.Select(f => f.Name));
				// A category id is its calculation-set guid as an uppercase string.
				Assert.Equal(TblSapCalculationSet.Вмр.ToString().ToUpperInvariant(), fin[1].Id);
				// Each category has GS and NNS parameters plus a hidden general one.
				Assert.Equal(new[] { ("ВМР, ГС", (Dn7WellTypeEnum?) Dn7WellTypeEnum.Gs, false), ("ВМР, ННС", Dn7WellTypeEnum.Nns, false), ("ВМР", null, true) },
					fin[1].Parameters.Select(f => (f.Name, f.ProfileType, f.Hidden)));
				// All three rig-move parameters read only the rig-move set.
				Assert.All(fin[1].Parameters, f => Assert.Equal(new[] { TblSapCalculationSet.Вмр }, f.SetsIds));
				Assert.All(fin, f => Assert.Equal(new[] { WellStateEnum.InConstruct, WellStateEnum.InProjected }, f.TrendWellStates));
				// каталог показателей затрат собирается один раз
				var cost = CrsAnaliticHelperEx.GetCostParameters(user);
				Assert.Contains(cost, f => f.Id == TblSapCalculationSet.СтроительствоСкважины.ToString().ToUpperInvariant() && f.Hidden);
				// A second call returns the same ids in the same order.
				Assert.Equal(cost.Select(f => f.Id), CrsAnaliticHelperEx.GetCostParameters(user).Select(f => f.Id));

				// периоды
				CrsAnaliticHelperEx.GetPeriodFunctions(Po.PeriodGroupModeEnum.Quarter, out var month, out var quarter, out var next);
				Assert.Equal((0, 2, D(2020, 7, 1)), (month(5), quarter(5), next(D(2020, 4, 1))));
				CrsAnaliticHelperEx.GetPeriodFunctions(Po.PeriodGroupModeEnum.Year, out month, out quarter, out next);
				// Year mode: month and quarter are both 0, and the next period starts a year
				// later.
				Assert.Equal((0, 0, D(2021, 1, 1)), (month(5), quarter(5), next(D(2020, 1, 1))));
				Po.PeriodGroupModeEnum Period(DateTime t1, DateTime t2) => Private<Po.PeriodGroupModeEnum>("GetPeriod", t1, t2);
				// One calendar month maps to Month, three months to Quarter and a year to Year. A
				// 10-day span matches none and gives Undefined.
				Assert.Equal(new[] { Po.PeriodGroupModeEnum.Month, Po.PeriodGroupModeEnum.Quarter, Po.PeriodGroupModeEnum.Year, Po.PeriodGroupModeEnum.Undefined },
					new[] { Period(D(2020, 2, 1), D(2020, 3, 1)), Period(D(2020, 1, 1), D(2020, 4, 1)), Period(D(2020, 1, 1), D(2021, 1, 1)), Period(D(2020, 1, 1), D(2020, 1, 11)) });
			}
		}

		/// <summary>
		/// Скважина карточки M и соседние: O1 (та же бригада, база и буровой подрядчик, тот же куст), O2 (другие бригада, подрядчик и куст, без базы)
		/// </summary>
		[Fact]
		public void ContractorsOfCardWells()
		{
			using (var ctx = CleanDb(out _))
			{
				// brigade1 is shared by M and O1. brigade2, driller2 and cluster2 belong only to
				// O2.
				Guid brigade1 = Guid.NewGuid(), brigade2 = Guid.NewGuid(), driller2 = Guid.NewGuid(), cluster2 = Guid.NewGuid(), incident = Guid.NewGuid();
				ctx.Insert(new REF_company { dbid = Causer, name = "Сервис", abbrName = "Сервис АО" });
				ctx.Insert(new REF_company_line { dbid = Line, value = "Долотный сервис" });
				// The line is its own root, which lets the contractor statistics group by merged
				// line.
				ctx.Insert(new REF_merged_company_line { child = Line, root = Line });
				// The reason id points at no reason row, yet the tests expect this day as lost
				// time blamed on the company.
				ctx.Insert(new wsr_losttime_incident { dbid = incident, timeBegin = D(2020, 1, 20), uidReason = Guid.NewGuid(), uidCauserCompany = Causer, uidCauserCompanyLine = Line });
				var m = WellInfoTests.Well(CoreDataTests.Dzo1, "M", f => { f.brigadeId = brigade1.ToString(); f.bazOilId = "БПО-1"; f.uidDrillCompany = Driller; });
				var o1 = WellInfoTests.Well(CoreDataTests.Dzo1, "O1", f => { f.brigadeId = brigade1.ToString(); f.bazOilId = "БПО-1"; f.uidDrillCompany = Driller; });
				var o2 = WellInfoTests.Well(CoreDataTests.Dzo1, "O2", f => { f.brigadeId = brigade2.ToString(); f.uidDrillCompany = driller2; f.uidVelnenixCluster = cluster2; });
				foreach (var w in new[] { m, o1, o2 })
					ctx.Insert(w);
				ctx.Insert(new CRS_velnenix_well_contractor { dbid = Guid.NewGuid(), uidVelnenixGtm = m.uidVelnenixGtm, uidContractor = Causer, uidContractorLine = Line });
				// M: 10 days for 1000 m plus a lost day, 11 days in all.
				WellInfoTests.Stat(ctx, m.uidVelnenixGtm, D(2020, 1, 15), calculation_set.Бурение, 10 * 86400, 1000);
				WellInfoTests.Stat(ctx, m.uidVelnenixGtm, D(2020, 1, 20), calculation_set.Бурение, 86400, 0, incident);
				// O1 drills 20 days for 1000 m in February, and O2 drills 30 days for 3000 m in
				// March.
				WellInfoTests.Stat(ctx, o1.uidVelnenixGtm, D(2020, 2, 1), calculation_set.Бурение, 20 * 86400, 1000);
				WellInfoTests.Stat(ctx, o2.uidVelnenixGtm, D(2020, 3, 1), calculation_set.Бурение, 30 * 86400, 3000);
				var infos = ctx.GetWellInfos(withDetailNpv: true, withInnerData: true).ToDictionary(f => f.WellName);
				// M is the card's main well and O1 and O2 are its offset wells; the contractor
				// statistics cover all three.
				var card = new CardAgreementMergedResult { MainWell = infos["M"], AllOffsetWells = new[] { infos["O1"], infos["O2"] } };

				var codes = new[] { ParameterCodes.Managments, ParameterCodes.ManagmentsByBazOils, ParameterCodes.BrigadeByBazOils, ParameterCodes.Clasters,
					ParameterCodes.ContractorByDays, ParameterCodes.ContractorByDaysPenetration };
				var res = CrsAnaliticHelperEx.GetContractors(ctx, card, null, 1, codes, WellStateEnum.Drilled).ToDictionary(f => f.Parameter);
				Assert.Equal(codes.OrderBy(f => f), res.Keys.OrderBy(f => f));
				// Builds an expected id by joining the uppercase parts with "|".
				string Id(params object[] parts) => string.Join("|", parts.Select(f => f.ToString().ToUpperInvariant()));
				(string, double)[] Values(string code) => res[code].Contractors.Select(f => (f.ObjId, Math.Round(f.Value, 4))).OrderBy(f => f.Item1).ToArray();
				(string, double)[] Expected(params (string, double)[] items) => items.OrderBy(f => f.Item1).ToArray();

				// профуровни: сутки бурения по базе и буровому подрядчику; без подрядчика - только группы с базой
				Assert.Equal("Профуровни", res[ParameterCodes.Managments].DisplayName);
				// M and O1 share base and driller: 11 + 20 = 31 days. O2 has no base and is keyed
				// by driller2 alone: 30 days.
				Assert.Equal(Expected((Id("БПО-1", Driller), 31.0), (Id(driller2), 30.0)), Values(ParameterCodes.Managments));
				// Grouping by base only keeps the groups that have a base: O2 is dropped.
				Assert.Equal(new[] { ("БПО-1", 31.0) }, Values(ParameterCodes.ManagmentsByBazOils));
				// сменные бригады: сутки бурения / месяцев / 30
				Assert.Equal(Expected((Id(brigade1, "БПО-1", Driller), Math.Round(31 / 30.0, 4)), (Id(brigade2, driller2), 1.0)), Values(ParameterCodes.BrigadeByBazOils));
				// кусты: доля НПВ во времени бурения, %
				Assert.Equal(Expected((Id(Driller, WellInfoTests.Cluster1), Math.Round(100 / 31.0, 4)), (Id(driller2, cluster2), 0.0)), Values(ParameterCodes.Clasters));
				// виновник НПВ: 1 сут. из 11 сут. бурения скважин, где он подрядчик линии; 1 сут. на 1000 м
				var byDays = res[ParameterCodes.ContractorByDays].Contractors.Single();
				// The company is shown by its abbreviation and the line by its name.
				Assert.Equal((Causer.ToString().ToUpper(), Line.ToString().ToUpper(), "Сервис АО", "Долотный сервис"), (byDays.ObjId, byDays.LineId, byDays.DisplayName, byDays.LineName));
				// The blamed company is contractor only on M: 1 lost day of 11 drilling days.
				Assert.Equal(100 / 11.0, byDays.Value, 6);
				// One lost day over M's 1.0 thousand metres.
				Assert.Equal(1.0, res[ParameterCodes.ContractorByDaysPenetration].Contractors.Single().Value, 6);

				// только запрошенные статистики; без карточки - пусто
				Assert.Single(CrsAnaliticHelperEx.GetContractors(ctx, card, null, 1, new[] { ParameterCodes.Clasters }, WellStateEnum.Drilled));
				// With no card the result is empty.
				Assert.Empty(CrsAnaliticHelperEx.GetContractors(ctx, null, null, 1, codes, WellStateEnum.Drilled));
			}
		}

		[Fact]
		public void ContractorInfosAndCompanyNames()
		{
			using (var ctx = CleanDb(out var user))
			{
				Guid root = Guid.NewGuid(), child = Guid.NewGuid(), other = Guid.NewGuid(), line2 = Guid.NewGuid();
				ctx.Insert(new REF_company { dbid = root, name = "Холдинг", abbrName = "Холд" });
				// The child company points to the root, so its contracts are expected to be
				// reported under the root.
				ctx.Insert(new REF_company { dbid = child, uidParent = root, name = "Дочка" });
				ctx.Insert(new REF_company { dbid = other, name = "Другой" });
				ctx.Insert(new REF_company_line { dbid = Line, value = "Бурение", abbrValue = "Бур" });
				var visible = WellInfoTests.Well(CoreDataTests.Dzo1, "1");
				var hidden = WellInfoTests.Well(CoreDataTests.Dzo2, "2");
				ctx.Insert(visible);
				ctx.Insert(hidden);
				// Of these links, the 2012 root link is before the cut-off year. The fifth company
				// has no company row, and the last link sits on a well the user cannot see.
				foreach (var (w, company, line, year) in new[] { (visible, child, Line, 2019), (visible, root, Line, 2020), (visible, other, line2, 2015),
					(visible, root, line2, 2012), (visible, Guid.NewGuid(), Line, 2019), (hidden, other, Line, 2019) })
					ctx.Insert(new CRS_velnenix_well_contractor { dbid = Guid.NewGuid(), uidVelnenixGtm = w.uidVelnenixGtm, uidContractor = company, uidContractorLine = line, workTimeBegin = D(year, 5, 1) });

				// головные подрядчики с линиями на скважинах, доступных пользователю, с 2013 года
				var infos = ctx.GetContractorInfos(user).OrderBy(f => f.Name).ToArray();
				// The child folds into its root, shown by abbreviation. The unknown company and
				// the hidden well's link do not appear.
				Assert.Equal(new[] { ("Другой", other), ("Холд", root) }, infos.Select(f => (f.Name, Guid.Parse(f.Id))));
				// line2 has no line row, so its name is the "not set" placeholder.
				Assert.Equal(new[] { (line2.ToString().ToUpperInvariant(), "(не задано)") }, infos[0].Lines.Select(f => (f.Id, f.Name)));
				// The root keeps only the line of its recent contracts, shown by its abbreviation;
				// the 2012 line2 link is dropped.
				Assert.Equal(new[] { "Бур" }, infos[1].Lines.Select(f => f.Name));

				// наименования с точностью до формы собственности, кавычек, дефисов и пробелов
				Assert.Equal("РомашкаСервис", CrsAnaliticHelperEx.NormalizeCompanyName(" ООО \"Ромашка - Сервис\" "));
				Assert.Null(CrsAnaliticHelperEx.NormalizeCompanyName(null));
				var companies = new[]
				{
					new REF_company { name = "ООО \"Ромашка\"", abbrName = "Ромашка" }, new REF_company { name = "Ромашка", abbrName = "ПАО Ромашка" },
					new REF_company { name = "Лютик" }, new REF_company { name = "Василек" },
				};
				// The first two names normalize to the same value, and Distinct keeps the first of
				// them.
				Assert.Equal(new[] { "ООО \"Ромашка\"", "Лютик", "Василек" }, companies.Distinct(CompanyNameEqualityComparer.Default).Select(f => f.name));
				// Different names with no abbreviations stay distinct.
				Assert.False(CompanyNameEqualityComparer.Default.Equals(companies[2], companies[3]));
				// Matching abbreviations make companies equal even with different names, ignoring
				// case.
				Assert.True(CompanyNameEqualityComparer.Default.Equals(companies[0], new REF_company { name = "Иное", abbrName = "ромашка" }));
				// то же наименование при разных сокращениях — одна компания и в Distinct
				Assert.Single(new[] { companies[0], new REF_company { name = "Ромашка" } }.Distinct(CompanyNameEqualityComparer.Default));
			}
		}

		[Fact]
		public void StagesWellNameDayDepthAndBitDepthFromRdts()
		{
			using (var ctx = CleanDb(out var user))
			{
				var well = WellInfoTests.Well(CoreDataTests.Dzo1, "A");
				ctx.Insert(well);
				var gtm = well.uidVelnenixGtm;
				// A stage with every planned and actual field filled, so each field's mapping can
				// be checked.
				ctx.Insert(new CRS_velnenix_well_stage
				{
					uidVelnenixGtm = gtm, stageNum = 1, uidVelnenixWell = well.uidVelnenixWell, stageName = "Направление", shortStageName = "Напр.", stageTimeEnd = D(2020, 1, 2),
					casingDiameterActual = 426, casingShoeDepthActual = 50, casingShoeDepthPlanned = 60, casingDurationActual = 0.5, drillingDurationPlanned = 1,
					testingDurationPlanned = 0.2, penetrationActual = 50.5, tvdBottomActual = 49.5
				});
				// A stage with only a name checks the defaults for missing values.
				ctx.Insert(new CRS_velnenix_well_stage { uidVelnenixGtm = gtm, stageNum = 2, uidVelnenixWell = well.uidVelnenixWell, stageName = "Кондуктор" });
				// A stage of another well must not appear.
				ctx.Insert(new CRS_velnenix_well_stage { uidVelnenixGtm = Guid.NewGuid(), stageNum = 1, stageName = "Чужой" });

				// этапы скважины: план и факт
				var stages = Private<StageInfo[]>("GetStageInfos", user, ctx, gtm).OrderBy(f => f.Order).ToArray();
				// The short name is used where present, and the full name otherwise.
				Assert.Equal(new[] { "Напр.", "Кондуктор" }, stages.Select(f => f.Name));
				var s = stages[0];
				Assert.Equal((well.uidVelnenixWell, D(2020, 1, 2), 426.0, 50.0, 60.0, 0.5, 1.0, 0.2, 50.5f, 49.5),
					(s.UidWell, s.TimeEnd.Value, s.Diameter.Value, s.Depth, s.PDepth.Value, s.CasingDuration.Value, s.PDrillingDuration.Value, s.PTestingDuration.Value, s.Penetration, s.Tvd));
				// Missing depth, penetration and true vertical depth come back as 0, while a
				// missing diameter stays null.
				Assert.Equal((0.0, 0f, 0.0, (double?) null), (stages[1].Depth, stages[1].Penetration, stages[1].Tvd, stages[1].Diameter));

				// The name joins field, cluster and well with commas.
				Assert.Equal("Восточное, К-1, A", Private<string>("GetWellName", ctx, user, gtm));
				// An unknown well gives an empty string, not null.
				Assert.Equal("", Private<string>("GetWellName", ctx, user, Guid.NewGuid()));

				// глубина по операциям: перекрывающаяся операция отброшена, точки по часу окончания, смены направления (кроме НПВ)
				Op O(int day, int hour, int hours, double top, double bottom, Guid? lost = null) => new Op
				{
					UidOp = Guid.NewGuid(), UidWell = gtm, WellName = "A", TimeBegin = D(2020, 1, day, hour), TimeEnd = D(2020, 1, day, hour).AddHours(hours), MdTop = top, MdBottom = bottom, UidLostTimeReason = lost
				};
				// Jan 1 00–12, 0→1000 m. Jan 1 12:00 to Jan 3 12:00, flat at 1000 m. Jan 3 12:00
				// to Jan 4 00:00, 1000→1500 m.
				var ops = new[] { O(1, 0, 12, 0, 1000), O(1, 12, 48, 1000, 1000), O(3, 12, 12, 1000, 1500) };
				// The Jan 3 13:00 operation overlaps the third one and is dropped. Then come a
				// rise 1500→1200 m and a further rise to 900 m during lost time.
				var items = Private<DayDepthItem[]>("GetDayDepthItems", Enumerable.Concat(ops, new[] { O(3, 13, 1, 1100, 1100), O(4, 0, 6, 1500, 1200), O(4, 6, 2, 1200, 900, Guid.NewGuid()) }).ToList());
				// The first point is the start at 0 m; each later point sits at an operation's
				// end. A flat step counts as positive. The first upward step raises the
				// direction-change count to 1, and the lost-time step does not raise it again.
				Assert.Equal(new[] { (D(2020, 1, 1), 0.0, 0, false), (D(2020, 1, 1, 12), 1000, 0, true), (D(2020, 1, 3, 12), 1000, 0, true), (D(2020, 1, 4), 1500, 0, true),
					(D(2020, 1, 4, 6), 1200, 1, false), (D(2020, 1, 4, 8), 900, 1, false) }, items.Select(f => (f.Day, f.Depth, f.CntDeltaDepth, f.IsDeltaDepthPositive)));
				Assert.All(items, f => Assert.Equal("A", f.Name));
				// у первой операции нет глубины кровли: начальная точка на глубине 0
				var noTop = O(1, 0, 12, 0, 1000);
				noTop.MdTop = null;
				// When the first operation has no top depth, the starting point is 0 m.
				Assert.Equal(0.0, Private<DayDepthItem[]>("GetDayDepthItems", new List<Op> { noTop })[0].Depth);

				// глубина долота из базы RDTS ствола за интервалы без изменения забоя не менее суток
				var wellbore = Guid.NewGuid();
				// Links the well to its wellbore, whose id names the database that holds the
				// bit-depth series.
				ctx.Insert(new CRS_velnenix_well_stady_wellbore { uidVelnenixGtm = gtm, uidVelnenixWellbore = wellbore });
				// Only the first three operations are copied. Their 48-hour flat stretch at 1000 m
				// is the one interval of a day or more without bottom change.
				foreach (var op in ops)
					ctx.Insert(new wsr_v_drill_base_work { dbid = op.UidOp, uidVelnenixGtm = gtm, timeBegin = op.TimeBegin.Value, timeEnd = op.TimeEnd.Value, mdStart = (float) op.MdTop, mdFinal = (float) op.MdBottom });
				// Before the wellbore database exists the result is empty, with no error.
				Assert.Empty(CrsAnaliticHelperEx.GetBitDepthPoints(ctx, user, gtm, null));

				var dbName = Crs.Db.Rdts.RdtsContext.GetDbName(wellbore);
				using (var rdts = CrsDataHelper.CreateRdtsContext())
				{
					// The database is created per test and dropped in finally, so a failed
					// assertion does not leave it behind.
					rdts.Execute($"create database \"{dbName}\"");
					try
					{
						using (var wb = CrsDataHelper.CreateRdtsContext(wellbore))
						{
							wb.CreateTable<DATA_TIMEINDEX>();
							wb.CreateTable<DATA_TIMESEEK>();
							// The running index ties each time row to its depth row.
							var index = 0;
							// до интервала, 1000 м (и 1000.4 - та же глубина), другой канал, пусто, подъем до 500 м, спуск, после интервала
							foreach (var (time, depth, file) in new[] { (D(2020, 1, 1, 10), 900, 1001), (D(2020, 1, 1, 12), 1000, 1001), (D(2020, 1, 1, 18), 1000.4, 1001),
								(D(2020, 1, 2), 42, 1002), (D(2020, 1, 2, 3), (double?) null, 1001), (D(2020, 1, 2, 6), 500, 1001), (D(2020, 1, 2, 7), 500, 1001),
								(D(2020, 1, 2, 18), 1000, 1001), (D(2020, 1, 3, 13), 1100, 1001) })
							{
								wb.Insert(new DATA_TIMEINDEX { IdIndex = ++index, TimePoint = time });
								wb.Insert(new DATA_TIMESEEK { IdIndex = index, IdFile = file, OtherPoint = depth });
							}
						}

						// Only points inside the flat interval on the matching channel count.
						// 1000.4 m repeats 1000 m, and 500 m at 07:00 repeats the 06:00 point, so
						// both are dropped.
						Assert.Equal(new[] { (D(2020, 1, 1, 12), 1000.0), (D(2020, 1, 2, 6), 500.0), (D(2020, 1, 2, 18), 1000.0) },
							CrsAnaliticHelperEx.GetBitDepthPoints(ctx, user, gtm, null).Select(f => (f.Day, f.Depth)));
						// переданные точки глубины без остановки забоя на сутки; скважина другого ДЗО
						Assert.Empty(CrsAnaliticHelperEx.GetBitDepthPoints(ctx, user, gtm, new[] { new DayDepthItem { Day = D(2020, 1, 1), Depth = 10 }, new DayDepthItem { Day = D(2020, 1, 5), Depth = 900 } }));
						// A user of the second subsidiary cannot see the well and gets nothing.
						Assert.Empty(CrsAnaliticHelperEx.GetBitDepthPoints(ctx, CoreDataTests.AddUser(ctx, "dzo2", ("CRS_PHYSIC_READER", CoreDataTests.Dzo2, "2000")), gtm, null));
					}
					finally
					{
						rdts.Execute($"drop database if exists \"{dbName}\" with (force)");
					}
				}
			}
		}

		[Fact]
		public void WapmUpWarmsCachesAndCreatesDefaultSapSets()
		{
			using (var ctx = CleanDb(out _))
			{
				// нет категории ГРП и ее услуг, услуги ВМР отнесены к бурению
				ctx.GetTable<TblSapCalculationSet>().Where(f => f.dbid == TblSapCalculationSet.Грп || f.dbid == TblSapCalculationSet.ГрпУслуги).Delete();
				ctx.GetTable<TblSapCalculationSet>().Where(f => f.dbid == TblSapCalculationSet.ВмрУслуги).Set(f => f.uidParent, TblSapCalculationSet.Бурение).Update();
				CrsAnaliticHelperEx.WapmUp();

				// The expected map gives each default set and its child sets their default parent.
				var expected = TblSapCalculationSet.DefaultSets.SelectMany(f => f.Sets.Append(f)).ToDictionary(f => f.dbid, f => f.uidParent);
				var sets = ctx.GetTable<TblSapCalculationSet>().ToDictionary(f => f.dbid);
				// After warm-up every set has its default parent again.
				Assert.Equal(expected.OrderBy(f => f.Key), sets.ToDictionary(f => f.Key, f => f.Value.uidParent).OrderBy(f => f.Key));
				// Recreated sets record the process's user name as creator.
				Assert.Equal(("ГРП", Environment.UserName, "Услуги ГРП"), (sets[TblSapCalculationSet.Грп].name, sets[TblSapCalculationSet.Грп].creatorName, sets[TblSapCalculationSet.ГрпУслуги].name));
				// справочники в кеше
				var keys = MemoryCache.Default.Select(f => f.Key).ToArray();
				// The helper's memory cache keys contain ".TypeName$" for the cached reference
				// tables.
				Assert.All(new[] { nameof(REF_locality), nameof(REF_company_line), nameof(REF_v_company) }, t => Assert.Contains(keys, k => k.Contains("." + t + "$")));
			}
		}

		[Fact]
		public void PlanCostsAndPlanWellsOfActualWell()
		{
			using (var ctx = CleanDb(out var user))
			{
				Guid field = Guid.NewGuid(), cluster = Guid.NewGuid(), part = Guid.NewGuid(), planWell = Guid.NewGuid(), partWell = Guid.NewGuid();
				Guid gtm = Guid.NewGuid(), nzWell = Guid.NewGuid(), linkedGtm = Guid.NewGuid(), linkedNzWell = Guid.NewGuid(), plan = Guid.NewGuid();
				// One active plan well of NNS type, with an active drilling work from 10 January
				// to 5 February for 2000 m.
				var xml = new DrillPlanDatas
				{
					DrillField = { new DrillPlanField { Id = field, Name = "Восточное" } },
					DrillCluster = { new DrillPlanCluster { Id = cluster, FieldId = field, Name = "К-1" } },
					DrillClusterPart = { new DrillPlanClusterPart { Id = part, ClusterId = cluster, IsActive = true } },
					DrillWell = { new DrillPlanWell { Id = planWell, Name = "1П", ClusterId = cluster } },
					DrillPartWell = { new DrillPlanPartWell { Id = partWell, WellId = planWell, PartId = part, IsActive = true, SequenceOrder = 1, Dn7Kind = (int) Dn7WellTypeEnum.Nns } },
					DrillWork = { new DrillPlanWork { Id = Guid.NewGuid(), PartWellId = partWell, Kind = DrillPlanWorkKind.DrillWell, IsActive = true, BeginDate = D(2020, 1, 10), EndDate = D(2020, 2, 5), Metrage = 2000 } },
				};
				ctx.Insert(new CRS_v_drill_plan
				{
					dbid = plan, name = "План", year = 2020, status = (int) DrillPlanType.PlanDrilling, reviewStatus = (int) DrillPlanStatusEnum.Approved,
					uidKind = (int) DrillPlanKind.PlanCommon, uidCompany = CoreDataTests.Dzo1, dataContent = xml.SerializeXml()
				});
				// The plan well points to the actual well and to a work-order well.
				ctx.Insert(new CRS_ref_well { dbid = planWell, name = "1П", uidDrillPlan = plan, uidWSWell = gtm, uidNarZakazWell = nzWell });
				// A well with no plan links its actual well to a work-order well directly.
				ctx.Insert(new CRS_ref_well { dbid = Guid.NewGuid(), name = "Связь", uidWSWell = linkedGtm, uidNarZakazWell = linkedNzWell });

				// плановые скважины действующих планов, связанные с фактической скважиной
				Assert.Equal(new[] { (plan, partWell, (Guid?) nzWell) }, ctx.GetPlanWellsFromActualWell(user, null, gtm, DrillTypeEnum.Bur).Select(f => (f.PlanId, f.VelnenixGtmId, f.NarZakazWellId)));
				Assert.Single(ctx.GetPlanWellsFromActualWell(user, CoreDataTests.Dzo1, gtm, DrillTypeEnum.Bur));
				// A filter by another subsidiary or another drilling type finds nothing.
				Assert.Empty(ctx.GetPlanWellsFromActualWell(user, CoreDataTests.Dzo2, gtm, DrillTypeEnum.Bur));
				Assert.Empty(ctx.GetPlanWellsFromActualWell(user, null, gtm, DrillTypeEnum.Krs));
				// скважина наряд-заказа: прямая связь, иначе через план
				Assert.Equal(linkedNzWell, ctx.GetNzWellIdFromActualWell(user, linkedGtm, DrillTypeEnum.Bur));
				// Without a direct link the work-order well comes through the plan well; an
				// unknown well gives null.
				Assert.Equal(nzWell, ctx.GetNzWellIdFromActualWell(user, gtm, DrillTypeEnum.Bur));
				Assert.Null(ctx.GetNzWellIdFromActualWell(user, Guid.NewGuid(), DrillTypeEnum.Bur));

				// стоимость по комплексам наряд-заказа: ВМР 2×10, бурение 100, освоение 30, прочее 5
				var now = DateTime.Now;
				Guid nz = Guid.NewGuid(), stage = Guid.NewGuid();
				ctx.Insert(new TblNarZakaz { dbid = nz, fileName = "nz.xlsx", timeCreation = now, timeEditing = now });
				ctx.Insert(new TblNarZakazWell { dbid = nzWell, uidNarZakaz = nz, sheetName = "1", timeCreation = now, timeEditing = now });
				ctx.Insert(new TblNarZakazStage { dbid = stage, uidNarZakazWell = nzWell, stageName = "Направление", timeCreation = now, timeEditing = now });
				// Cost is price times quantity: rig move 10 × 2 = 20, drilling 100, exploration
				// 30, other 5, total 155.
				foreach (var (complex, price, value) in new[] { ("ВМР", 10d, 2d), ("Бурение скважины", 100d, 1d), ("Освоение скважины", 30d, 1d), ("Прочие работы", 5d, 1d) })
				{
					var position = Guid.NewGuid();
					ctx.Insert(new TblNarZakazPosition { dbid = position, uidNarZakazWell = nzWell, complexName = complex, serviceName = complex, servicePrice = price, timeCreation = now, timeEditing = now });
					ctx.Insert(new TblNarZakazPosition2Stage { dbid = Guid.NewGuid(), uidNarZakazWell = nzWell, uidNarZakazStage = stage, uidNarZakazPosition = position, positionValue = value, timeCreation = now, timeEditing = now });
				}
				// ВМР заходит на бурение, освоение начато до конца бурения: сдвигаются с сохранением длительности
				var planned = new[]
				{
					new PlanWellInfo { NarZakazWellId = nzWell, VmrBegin = D(2020, 1, 1), VmrEnd = D(2020, 1, 12), DrillBegin = D(2020, 1, 10), DrillEnd = D(2020, 2, 5), ExplorationBegin = D(2020, 2, 1), ExplorationEnd = D(2020, 2, 11) },
					new PlanWellInfo { VmrBegin = D(2020, 1, 1), VmrEnd = D(2020, 1, 5), DrillBegin = D(2020, 1, 10) },
				};
				// The same array comes back, with its items changed in place.
				Assert.Same(planned, planned.AssignPlanCosts(ctx));
				var w = planned[0];
				// Rig move overlaps drilling by 2 days and moves back to 30 Dec – 10 Jan.
				// Exploration starts 4 days before the drilling end and moves to 5–15 Feb, keeping
				// its 10 days.
				Assert.Equal((D(2019, 12, 30), D(2020, 1, 10), D(2020, 2, 5), D(2020, 2, 15)), (w.VmrBegin.Value, w.VmrEnd.Value, w.ExplorationBegin.Value, w.ExplorationEnd.Value));
				Assert.Equal((20d, 100d, 30d, 155d), (w.VmrCost, w.DrillingCost, w.ExplorationCost, w.TotalCost));
				// The second well has no overlap, so it keeps its dates, and with no work-order
				// well its cost is 0.
				Assert.Equal((D(2020, 1, 5), 0d), (planned[1].VmrEnd.Value, planned[1].TotalCost));
			}
		}
	}
}
