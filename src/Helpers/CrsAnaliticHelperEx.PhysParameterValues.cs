/*
 * Builds one ParameterOut per requested parameter name. Each one holds a whole-range trend value,
 * per-period rows for each grouped object with actual and plan values and the figures behind them,
 * and a per-contractor breakdown. The method reads reference maps, the well set and plan months
 * through one database context and computes whole-range summaries first. Then, for each parameter,
 * three switches run in order: trend value, per-period object rows, contractor rows. Cases that
 * filter by well type reach the shared object-row block through goto case "npv". After the context
 * closes, a final pass fills names and units from chart maps, clamps negatives to zero and colours
 * the lowest and highest object rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using CodeJam;
using CodeJam.Collections;
using Crs.Db;
using Crs.Db.Integration.Velnenix;
using crs.Api;

namespace crs.Helpers
{
    public static partial class CrsAnaliticHelperEx
    {
        /// <summary>
        /// Returns one ParameterOut per entry of parameters. Any name that no switch knows throws
        /// ArgumentException and aborts the whole call, so nothing is returned for the names that
        /// were valid either. The filter arguments (drill type, well state, dates, well categories,
        /// profiles and the branch, locality, cluster and well ids) are passed through to the well
        /// and plan loaders. periodBy decides how [start, end) is cut into periods. targetObject
        /// decides which key groups wells into object rows.
        /// </summary>
        private static ParameterOut[] GetParameterOutsEx2(
            IIdentity identity,
            DrillTypeEnum drillType,   
            WellStateEnum wellState, DateTime start,
            DateTime end,  string[] parameters, DateTime now,
            Dn7GsEnum? dn7Gs, Dn7NnsEnum? dn7Nns,
            WellCategoryEnum? categories, Dn7WellTypeEnum? profiles,
            ParameterOut.PeriodGroupModeEnum periodBy,
            ParameterOut.ObjectGroupModeEnum targetObject,
            Guid? branchId, Guid? localityId, Guid? clusterId, Guid? wellId)
        {
            // A caller that fails the physic-reader check gets an empty array rather than an
            // exception, and no database context is opened for it.
            if (!CrsDataHelper.IsPhysicReader(identity))
            {
                return new ParameterOut[0];
            }

            // GetSelectors fills both delegates from targetObject. Together they form the key (Id,
            // Name) that groups wells into object rows inside the period loop, so every row's
            // ObjId and DisplayName come from them.
            Func<WellInfo, string> idSelector;
            Func<WellInfo, string> nameSelector;
            GetSelectors(targetObject, out idSelector, out nameSelector);

            // Collects the results while the context is open. The post-processing loop after the
            // using block reads only these objects and never touches the database.
            var ret = new List<ParameterOut>();
            // The context lives only for this block. Everything read from it is materialised into
            // arrays or dictionaries here, which is why the loop after the block can still run
            // once the context is disposed.
            using (var ctx = CrsDataHelper.CreateWellsiteContext())
            {
                // Builds the lost-time-reason-to-root map from the cached REF_losttime_reason
                // table, projected to only dbid, value and uidParent. ToArray materialises the
                // rows before the map is built. The same map object is passed to every Calculate
                // call below, both whole-range and per-period.
                var rltr2Root = CrsDataHelper.CreateLostTimeReason2RootReasonMap(CrsDataHelper.CrsGetTableFromCache(ctx, selector: (REF_losttime_reason f) => new REF_losttime_reason
                {
                    dbid = f.dbid,
                    value = f.value,
                    uidParent = f.uidParent
                }).ToArray());
                var companyMap =
                    CrsDataHelper
                        .CreateCompany2RootMap(ctx.REF_v_company);
                // Maps company line dbid to its text value. It is used only to fill LineName on
                // the NPV contractor rows. ToDictionary throws if the cache ever yields two lines
                // with the same dbid.
                var lineMap =
                    CrsDataHelper
                        .GetCompanyLinesFromCache(ctx)
                        .ToDictionary(f => f.dbid, f => f.value);
                // GetMonthDelta returns the period length in months for periodBy. It also fills
                // the two delegates that turn a period's start month into the Month and Quarter
                // stored on each object row.
                Func<int, int> getMonth;
                Func<int, int> getMonthQuarter;
                var monthDelta = GetMonthDelta(periodBy, out getMonth, out getMonthQuarter);
                Tuple<DateTime, DateTime>[] periodTuples;
                // Total mode skips month stepping entirely and uses the whole requested range as a
                // single period, so each object gets one row.
                if (periodBy == ParameterOut.PeriodGroupModeEnum.Total)
                {
                    periodTuples = new[]
                    {
                        Tuple.Create(start, end)
                    };
                }
                else
                {
                    // Period starts begin at start and advance by monthDelta while they are still
                    // before end. Each tuple spans [periodStart, periodStart + monthDelta). For
                    // example, start = 1 Jan, end = 15 Feb and monthDelta = 1 give (1 Jan, 1 Feb)
                    // and (1 Feb, 1 Mar), so the last period can run past end. If start is not
                    // before end, the array is empty and no object rows are produced.
                    periodTuples =
                        EnumerableHelper
                            .Generate(start,
                                dateTime => dateTime < end,
                                dateTime => dateTime.AddMonths(monthDelta),
                                dateTime => Tuple.Create(dateTime, dateTime.AddMonths(monthDelta)))
                            .ToArray();
                }
                // Loads the candidate wells once with every filter argument and the shared
                // context. This array feeds the whole-range summaries, each period's copy and the
                // contractor groupings.
                var allWells =
                    GetVelnenixWellsCollection2(identity, drillType, wellState, start, end, now, dn7Gs, dn7Nns, categories, profiles, branchId, localityId, clusterId, wellId, ctx, false);

                #region WellInfo calculation
                // Splits the wells by Dn7WellType for the Gs and Nns trend values. Wells of any
                // other type count only toward the total summary.
                var phys1Wells =
                    allWells
                        .Where(f => f.Dn7WellType == Dn7WellTypeEnum.Gs)
                        .ToArray();
                var phys2Wells =
                    allWells
                        .Where(f => f.Dn7WellType == Dn7WellTypeEnum.Nns)
                        .ToArray();

                // Whole-range summaries over [start, end). They feed only the trend switch below.
                // The per-period rows and the contractor rows compute their own figures.
                var totalResult = WellInfoCalculator
                    .Calculate(allWells, wellState, start, end, rltr2Root);
                var gsResult = WellInfoCalculator
                    .Calculate(phys1Wells, wellState, start, end, rltr2Root);
                var nnsResult = WellInfoCalculator
                    .Calculate(phys2Wells, wellState, start, end, rltr2Root);

                // Plan well-month rows for the whole range, loaded once. They are narrowed per
                // object and per period inside the row block, so the database is not queried again
                // in the loops.
                var planWells = CrsPlanHelperEx.GetDrillPlanWellMonths(ctx, identity, drillType, start, end, false);
                #endregion

                // Iterating a ParallelQuery with foreach runs this body on the calling thread one
                // item at a time, so ret and parameterResult are not touched concurrently. Because
                // no AsOrdered is used, the order of ret is not guaranteed to match the order of
                // parameters.
                foreach (var parameter in parameters.AsParallel())
                {
                    // Contractors starts as an empty array so it is never null even before its
                    // switch runs. Objects stays null until the first object row is added, and
                    // later code copes with that through ?. and CrsEmptyIfNull.
                    var parameterResult = new ParameterOut()
                    {
                        Parameter = parameter,
                        Contractors = new ParameterOut.ContractorResult[] { },
                    };
                    // The result is added before any value is computed. A parameter name that
                    // later hits a default case throws out of the method, so the partly filled
                    // entry is never returned.
                    ret.Add(parameterResult);

                    // Counts object rows across all periods for this parameter, not distinct
                    // objects. Two periods with three objects each give 6. The count is the
                    // divisor for the count and penetration trend values further down.
                    var objectCount = 0;
                    // First switch: the trend value from the whole-range summaries. Names ending
                    // in Gs use gsResult and names ending in Nns use nnsResult; the rest use
                    // totalResult. Names with no case throw here before any period work is done.
                    switch (parameter)
                    {
                        case "npv":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateNpvPc(totalResult);
                            break;
                        case "npv_days_per_1000m":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateNpvDaysPer1000m(totalResult);
                            break;
                        case "rop":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateDayPer1000M(totalResult);
                            break;
                        case "ropGs":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateDayPer1000M(gsResult);
                            break;
                        case "ropNns":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateDayPer1000M(nnsResult);
                            break;
                        case "penetration":
                            // Penetration trend values are rounded to whole units, matching the
                            // rounding applied to the per-object penetration rows.
                            parameterResult.TrendValue = Math.Round(totalResult.Penetration);
                            break;
                        case "penetrationGs":
                            parameterResult.TrendValue = Math.Round(gsResult.Penetration);
                            break;
                        case "penetrationNns":
                            parameterResult.TrendValue = Math.Round(nnsResult.Penetration);
                            break;
                        case "drillingDuration":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateDrillingDurationPerWell(totalResult);
                            break;
                        case "drillingDurationGs":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateDrillingDurationPerWell(gsResult);
                            break;
                        case "drillingDurationNns":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateDrillingDurationPerWell(nnsResult);
                            break;
                        // The exploration and testing names are aliases. Each pair computes the
                        // same per-well exploration duration and, below, gets the same object rows
                        // and contractor rows.
                        case "explorationDuration":
                        case "testingDuration":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateExplorationDurationPerWell(totalResult);
                            break;
                        case "explorationDurationGs":
                        case "testingDurationGs":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateExplorationDurationPerWell(gsResult);
                            break;
                        case "explorationDurationNns":
                        case "testingDurationNns":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateExplorationDurationPerWell(nnsResult);
                            break;
                        case "buildingDuration":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateBuildingDurationPerWell(totalResult);
                            break;
                        case "buildingDurationGs":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateBuildingDurationPerWell(gsResult);
                            break;
                        case "buildingDurationNns":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateBuildingDurationPerWell(nnsResult);
                            break;
                        // The brigade counts also take the requested range and now. For these
                        // parameters this trend value is replaced later by the average of the
                        // object row values whenever any row exists.
                        case "drillingBrigades":
                            parameterResult.TrendValue = WellInfoCalculator.CalcDrillingBrigadesCount(totalResult, start, end, now);
                            break;
                        case "explorationBrigades":
                        case "testingBrigades":
                            parameterResult.TrendValue = WellInfoCalculator.CalcExpolorationBrigadesCount(totalResult, start, end, now);
                            break;
                        case "incident_per_1000m":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateIncidentPer1000M(totalResult);
                            break;
                        // hours_per_incident is an alias of incident_hours_per_1000m. Both produce
                        // incident hours per 1000 m, both here and in the row and contractor
                        // switches.
                        case "hours_per_incident":
                        case "incident_hours_per_1000m":
                            parameterResult.TrendValue = WellInfoCalculator.CalculateIncidentHoursPer1000M(totalResult);
                            break;
                        // The well-count parameters set their display name and unit here because
                        // the row switch sets none for them. The final loop can still overwrite
                        // both from the chart maps.
                        case "drilledWells":
                            parameterResult.TrendValue = totalResult.DrilledWellCount;
                            parameterResult.DisplayName = "Пробурено скважин";
                            parameterResult.Uom = "шт";
                            break;
                        case "buildedWells":
                            parameterResult.TrendValue = totalResult.BuildedWellCount;
                            parameterResult.DisplayName = "Построено скважин";
                            parameterResult.Uom = "шт";
                            break;
                        case "enteredWells":
                            parameterResult.TrendValue = totalResult.EnteredWellCount;
                            parameterResult.DisplayName = "Введено скважин";
                            parameterResult.Uom = "шт";
                            break;
                        // Unknown names end the whole call here, before any period or contractor
                        // work.
                        default:
                            throw new ArgumentException(parameter);
                    }

                    // One pass per period. Each pass adds one object row per object group found
                    // among that period's wells.
                    foreach (var tuple in periodTuples)
                    {
                        // Starts each period from a fresh copy of all wells, so the state and type
                        // filters applied below do not carry over into the next period.
                        var tupleWells = allWells.ToArray();
                        // When a single well is requested, the per-period state filter is skipped,
                        // so that well appears in every period whatever its state in that period.
                        // Otherwise only wells in wellState during [Item1, Item2) remain.
                        if (!wellId.HasValue)
                        {
                            tupleWells = tupleWells.FilterByState(wellState, tuple.Item1, tuple.Item2).ToArray();
                        }
                        #region Switch Parameter
                        // Second switch: narrows tupleWells to the parameter's well type (or entry
                        // window) and then jumps to the shared row-building block under the "npv"
                        // label. Names with no case throw.
                        switch (parameter)
                        {
                            case "ropGs":
                            case "penetrationGs":
                            case "drillingDurationGs":
                                {
                                    tupleWells = tupleWells.Where(f => f.Dn7WellType == Dn7WellTypeEnum.Gs).ToArray();
                                    // C# allows no fall-through between non-empty case sections,
                                    // so goto case "npv" moves control to the shared group, of
                                    // which "npv" is one label, with the filtered tupleWells.
                                    goto case "npv";
                                }
                            case "ropNns":
                            case "penetrationNns":
                            case "drillingDurationNns":
                                {
                                    tupleWells = tupleWells.Where(f => f.Dn7WellType == Dn7WellTypeEnum.Nns).ToArray();
                                    goto case "npv";
                                }
                            // The untyped exploration, testing and brigade names take no type
                            // filter. ToArray only copies the array before the jump.
                            case "explorationDuration":
                            case "explorationBrigades":
                            case "testingBrigades":
                            case "testingDuration":
                                {
                                    tupleWells = tupleWells.ToArray();
                                    goto case "npv";
                                }
                            case "explorationDurationGs":
                            case "testingDurationGs":
                                {
                                    tupleWells = tupleWells.Where(f => f.Dn7WellType == Dn7WellTypeEnum.Gs).ToArray();
                                    goto case "npv";
                                }
                            case "explorationDurationNns":
                            case "testingDurationNns":
                                {
                                    tupleWells = tupleWells.Where(f => f.Dn7WellType == Dn7WellTypeEnum.Nns).ToArray();
                                    goto case "npv";
                                }
                            case "buildingDurationGs":
                                {
                                    tupleWells = tupleWells.Where(f => f.Dn7WellType == Dn7WellTypeEnum.Gs).ToArray();
                                    goto case "npv";
                                }
                            case "buildingDurationNns":
                                {
                                    tupleWells = tupleWells.Where(f => f.Dn7WellType == Dn7WellTypeEnum.Nns).ToArray();
                                    goto case "npv";
                                }
                            // enteredWells keeps only the wells that Entered reports for this
                            // period window, so its rows count entries within the period rather
                            // than wells in state.
                            case "enteredWells":
                                {
                                    tupleWells = tupleWells.Entered(tuple.Item1, tuple.Item2).ToArray();
                                    goto case "npv";
                                }
                            case "npv":
                            case "npv_days_per_1000m":
                            case "rop":
                            case "penetration":
                            case "drillingDuration":
                            case "drillingBrigades":
                            case "incident_per_1000m":
                            case "hours_per_incident":
                            case "incident_hours_per_1000m":
                            case "drilledWells":
                            case "buildedWells":
                            case "buildingDuration":
                                {
                                    // Groups the period's wells by the (Id, Name) key from the
                                    // selectors; anonymous types compare both members by value.
                                    // Objects with more wells are emitted first, which sets the
                                    // row order in Objects. An empty tupleWells produces no rows
                                    // and leaves objectCount unchanged.
                                    foreach (var objWells in tupleWells.ToLookup(f => new { Id = idSelector(f), Name = nameSelector(f) }).OrderByDescending(g => g.Count()))
                                    {
                                        objectCount++;
                                        // Actual figures for this object and period. Duration
                                        // fields come back in seconds and are turned into
                                        // TimeSpans for the day and hour conversions below.
                                        var result = Calculate(objWells, wellState, tuple, rltr2Root);
                                        var incidentTotalDurationTs = TimeSpan.FromSeconds(result.IncidentDuration);
                                        var drillingTotalDurationTs = TimeSpan.FromSeconds(result.DrillingDuration);
                                        var npvTotalDurationTs = TimeSpan.FromSeconds(result.NpvDuration);

                                        // The row's identity: object id and name from the grouping
                                        // key, and Year from the period start. Quarter and Month
                                        // come from the delegates chosen for periodBy.
                                        var objResultParameter = new ParameterOut.ObjResult()
                                        {
                                            ObjId = objWells.Key.Id,
                                        };
                                        objResultParameter.DisplayName = objWells.Key.Name;
                                        objResultParameter.Year = tuple.Item1.Year;
                                        objResultParameter.Quarter = getMonthQuarter(tuple.Item1.Month);
                                        objResultParameter.Month = getMonth(tuple.Item1.Month);

                                        // Objects is null before the first row, so ?? starts a new
                                        // list. The array is rebuilt on every add, which keeps
                                        // Objects a plain array as the row loop grows it.
                                        var objResults = parameterResult.Objects?.ToList() ?? new List<ParameterOut.ObjResult>();
                                        objResults.Add(objResultParameter);
                                        parameterResult.Objects = objResults.ToArray();

                                        // Plan rows for the same object and period, selected from
                                        // the preloaded plan months by targetObject, wellState,
                                        // the object id, the branch and locality filters and the
                                        // period bounds.
                                        var objPlanedWells = CrsPlanHelperEx
                                            .GetDrillPlanWellMonthsForObjResult(
                                                planWells,
                                                targetObject,
                                                wellState,
                                                objWells.Key.Id,
                                                branchId,
                                                localityId,
                                                tuple.Item1,
                                                tuple.Item2);
                                        // Plan totals over all well types. Durations are stored in
                                        // seconds. These totals serve the untyped parameters and
                                        // the brigade and well-count plans.
                                        var planTotalP = objPlanedWells.Sum(f => f.Penetration);
                                        var planTotalVmrTs = TimeSpan.FromSeconds(objPlanedWells.Sum(f => f.VmrDuration));
                                        var planTotalDrillDurationTs = TimeSpan.FromSeconds(objPlanedWells.Sum(f => f.DrillingDuration));
                                        var planTotalExplDurationTs = TimeSpan.FromSeconds(objPlanedWells.Sum(f => f.ExplorationDuration));
                                        // Plan rows are per well and month, so one planned well
                                        // can appear several times. Its penetration and durations
                                        // add up across its rows but it counts once here. A well
                                        // with three month rows adds three penetration values and
                                        // 1 to the count.
                                        var planDistinctWellCount = objPlanedWells.Select(f => f.PlannedWellId).Distinct().Count();

                                        // The same plan totals restricted to Gs wells, used by the
                                        // Gs variants of rop, penetration, drilling, exploration
                                        // and building duration.
                                        var planGsWells = objPlanedWells.Where(f => f.WellType == Dn7WellTypeEnum.Gs).ToArray();
                                        var planGsTotalP = planGsWells.Sum(f => f.Penetration);
                                        // ReSharper disable once NotAccessedVariable
                                        var planGsTotalVmrTs = TimeSpan.FromSeconds(planGsWells.Sum(f => f.VmrDuration));
                                        // ReSharper disable once NotAccessedVariable
                                        var planGsTotalDrillDurationTs = TimeSpan.FromSeconds(planGsWells.Sum(f => f.DrillingDuration));
                                        // ReSharper disable once NotAccessedVariable
                                        var planGsTotalExplDurationTs = TimeSpan.FromSeconds(planGsWells.Sum(f => f.ExplorationDuration));
                                        var planGsDistinctWellCount = planGsWells.Select(f => f.PlannedWellId).Distinct().Count();

                                        // The same plan totals restricted to Nns wells, used by
                                        // the Nns variants of the same parameters.
                                        var planNnsWells = objPlanedWells.Where(f => f.WellType == Dn7WellTypeEnum.Nns).ToArray();
                                        var planNnsTotalP = planNnsWells.Sum(f => f.Penetration);
                                        // ReSharper disable once NotAccessedVariable
                                        var planNnsTotalVmrTs = TimeSpan.FromSeconds(planNnsWells.Sum(f => f.VmrDuration));
                                        // ReSharper disable once NotAccessedVariable
                                        var planNnsTotalDrillDurationTs = TimeSpan.FromSeconds(planNnsWells.Sum(f => f.DrillingDuration));
                                        // ReSharper disable once NotAccessedVariable
                                        var planNnsTotalExplDurationTs = TimeSpan.FromSeconds(planNnsWells.Sum(f => f.ExplorationDuration));
                                        var planNnsDistinctWellCount = planNnsWells.Select(f => f.PlannedWellId).Distinct().Count();

                                        // Third switch: fills the row's Value, PlanValue where a
                                        // plan exists, and ComputedFrom. ComputedFrom is the list
                                        // of named inputs with units and rounding shown alongside
                                        // the value.
                                        switch (parameter)
                                        {
                                            case "npv":
                                                {
                                                    // NPV rows get no PlanValue. The display name is set
                                                    // again on every row with the same value.
                                                    parameterResult.DisplayName = "НПВ";
                                                    parameterResult.Uom = "%";
                                                    // NPV percentage from drilling time and NPV time for
                                                    // this object. The ComputedFrom entries expose both
                                                    // in days together with the number of wells that had
                                                    // drilling.
                                                    objResultParameter.Value = WellInfoCalculator.CalculateNpvPc(drillingTotalDurationTs, npvTotalDurationTs);
                                                    objResultParameter.ComputedFrom = new ParameterOut.NameValuePair[]
                                                    {
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Т НПВ",
                                                            Value = npvTotalDurationTs.TotalDays,
                                                            Uom = "сут.",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Т Общее",
                                                            Value = drillingTotalDurationTs.TotalDays,
                                                            Uom = "сут.",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Кол-во скважин",
                                                            Value = result.HasDrillingWellCount,
                                                            Uom = "шт",
                                                            RoundTo = 0,
                                                        }
                                                    };
                                                    break;
                                                }
                                            case "npv_days_per_1000m":
                                                {
                                                    parameterResult.DisplayName = "НПВ";
                                                    parameterResult.Uom = "сут. НПВ/1000м";
                                                    // NPV days per 1000 m of effective penetration.
                                                    // Unlike the other rows, its ComputedFrom has no
                                                    // "Кол-во скважин" entry, which is why the colouring
                                                    // step treats this parameter separately.
                                                    objResultParameter.Value = WellInfoCalculator.CalculateNpvDaysPer1000m(result.Penetration1000,
                                                        npvTotalDurationTs);
                                                    objResultParameter.ComputedFrom = new ParameterOut.NameValuePair[]
                                                    {
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Т НПВ",
                                                            Value = npvTotalDurationTs.TotalDays,
                                                            Uom = "сут.",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Проходка (эфф.)",
                                                            Value = result.Penetration,
                                                            Uom = "м",
                                                            RoundTo = 1,
                                                        }
                                                    };
                                                    break;
                                                }
                                            case "rop":
                                            case "ropGs":
                                            case "ropNns":
                                                {
                                                    parameterResult.DisplayName = "Скорость бурения";
                                                    parameterResult.Uom = "сут./1000 м";
                                                    // The plan inputs depend on the rop variant, while
                                                    // the actual inputs come from result. tupleWells was
                                                    // already narrowed to Gs or Nns for the typed
                                                    // variants, so the actual side needs no selection of
                                                    // its own.
                                                    double p1;
                                                    TimeSpan v1;
                                                    int count1;

                                                    double p2 = result.Penetration;
                                                    TimeSpan v2 = drillingTotalDurationTs;
                                                    int count2 = result.HasDrillingWellCount;
                                                    switch (parameter)
                                                    {
                                                        case "rop":
                                                            {
                                                                p1 = planTotalP;
                                                                v1 = planTotalDrillDurationTs;
                                                                count1 = planDistinctWellCount;
                                                                break;
                                                            }
                                                        case "ropGs":
                                                            {
                                                                p1 = planGsTotalP;
                                                                v1 = planGsTotalDrillDurationTs;
                                                                count1 = planGsDistinctWellCount;
                                                                break;
                                                            }
                                                        case "ropNns":
                                                            {
                                                                p1 = planNnsTotalP;
                                                                v1 = planNnsTotalDrillDurationTs;
                                                                count1 = planNnsDistinctWellCount;
                                                                break;
                                                            }
                                                        default:
                                                            throw new ArgumentOutOfRangeException(nameof(parameter), parameter, null);
                                                    }
                                                    // Actual and plan pass through the same
                                                    // days-per-1000 m formula, so the two are directly
                                                    // comparable.
                                                    objResultParameter.Value = WellInfoCalculator.CalculateDayPer1000M(p2, v2);
                                                    objResultParameter.PlanValue = WellInfoCalculator.CalculateDayPer1000M(p1, v1);
                                                    // The "Проходка (общ.)" entry pairs the actual total
                                                    // penetration with the plan's p1. The plan data
                                                    // offers only one penetration figure, so both
                                                    // penetration entries show the same plan value.
                                                    objResultParameter.ComputedFrom = new ParameterOut.NameValuePair[]
                                                    {
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Т Общее",
                                                            Value = v2.TotalDays,
                                                            PlanValue =v1.TotalDays,
                                                            Uom = "сут.",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Проходка (эфф.)",
                                                            Value = p2,
                                                            PlanValue =p1,
                                                            Uom = "м",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Проходка (общ.)",
                                                            Value = result.TotalPenetration,
                                                            PlanValue =p1,
                                                            Uom = "м",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Кол-во скважин",
                                                            Value = count2,
                                                            PlanValue = count1,
                                                            Uom = "шт",
                                                            RoundTo = 0,
                                                        }
                                                    };
                                                    break;
                                                }
                                            case "penetration":
                                            case "penetrationGs":
                                            case "penetrationNns":
                                                {
                                                    parameterResult.DisplayName = "Проходка";
                                                    parameterResult.Uom = "м";

                                                    double p1;
                                                    int count1;

                                                    // Both actual and plan penetration are rounded to
                                                    // whole metres before being stored, so Value,
                                                    // PlanValue and the ComputedFrom entry agree.
                                                    var p2 = Math.Round(result.Penetration);
                                                    var count2 = result.HasDrillingWellCount;
                                                    switch (parameter)
                                                    {
                                                        case "penetration":
                                                            {
                                                                p1 = Math.Round(planTotalP);
                                                                count1 = planDistinctWellCount;
                                                                break;
                                                            }
                                                        case "penetrationGs":
                                                            {
                                                                p1 = Math.Round(planGsTotalP);
                                                                count1 = planGsDistinctWellCount;
                                                                break;
                                                            }
                                                        case "penetrationNns":
                                                            {
                                                                p1 = Math.Round(planNnsTotalP);
                                                                count1 = planNnsDistinctWellCount;
                                                                break;
                                                            }
                                                        default:
                                                            throw new ArgumentOutOfRangeException(nameof(parameter), parameter, null);
                                                    }
                                                    objResultParameter.Value = p2;
                                                    objResultParameter.PlanValue = p1;

                                                    objResultParameter.ComputedFrom = new ParameterOut.NameValuePair[]
                                                    {
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Проходка (эфф.)",
                                                            Value = p2,
                                                            PlanValue =p1,
                                                            Uom = "м",
                                                            RoundTo = 0,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Кол-во скважин",
                                                            Value = count2,
                                                            PlanValue = count1,
                                                            Uom = "шт",
                                                            RoundTo = 0,
                                                        }
                                                    };
                                                    break;
                                                }
                                            case "drillingDuration":
                                            case "drillingDurationGs":
                                            case "drillingDurationNns":
                                                {
                                                    parameterResult.DisplayName = "Продолжительность бурения";
                                                    parameterResult.Uom = "сут.";

                                                    var v1 = TimeSpan.Zero;
                                                    int count1 = 0;

                                                    var v2 = drillingTotalDurationTs;
                                                    var count2 = result.HasDrillingWellCount;
                                                    switch (parameter)
                                                    {
                                                        case "drillingDuration":
                                                            {
                                                                v1 = planTotalDrillDurationTs;
                                                                count1 = planDistinctWellCount;
                                                                break;
                                                            }
                                                        case "drillingDurationGs":
                                                            {
                                                                v1 = planGsTotalDrillDurationTs;
                                                                count1 = planGsDistinctWellCount;
                                                                break;
                                                            }
                                                        case "drillingDurationNns":
                                                            {
                                                                v1 = planNnsTotalDrillDurationTs;
                                                                count1 = planNnsDistinctWellCount;
                                                                break;
                                                            }
                                                        default:
                                                            throw new ArgumentOutOfRangeException(nameof(parameter), parameter, null);
                                                    }
                                                    // Average drilling days per well, with 0 instead of
                                                    // a division by zero when no well drilled. For
                                                    // example, 45 actual days over 3 wells gives 15, and
                                                    // the plan side works the same way over distinct
                                                    // planned wells.
                                                    objResultParameter.Value = count2 > 0 ? v2.TotalDays / count2 : 0;
                                                    objResultParameter.PlanValue = count1 > 0 ? v1.TotalDays / count1 : 0;
                                                    objResultParameter.ComputedFrom = new ParameterOut.NameValuePair[]
                                                    {
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Т Общее",
                                                            Value = v2.TotalDays,
                                                            PlanValue =v1.TotalDays,
                                                            Uom = "сут.",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Кол-во скважин",
                                                            Value = count2,
                                                            PlanValue = count1,
                                                            Uom = "шт",
                                                            RoundTo = 0,
                                                        }
                                                    };
                                                    break;
                                                }
                                            case "explorationDuration":
                                            case "explorationDurationGs":
                                            case "explorationDurationNns":
                                            case "testingDuration":
                                            case "testingDurationGs":
                                            case "testingDurationNns":
                                                {
                                                    parameterResult.DisplayName = "Продолжительность освоения";
                                                    parameterResult.Uom = "сут.";

                                                    // The plan defaults to all-type totals, which the
                                                    // untyped exploration and testing names keep. The
                                                    // switch overrides them only for the Gs and Nns
                                                    // aliases, so it needs no default case.
                                                    TimeSpan v1 = planTotalExplDurationTs;
                                                    var count1 = planDistinctWellCount;
                                                    switch (parameter)
                                                    {
                                                        case "explorationDurationGs":
                                                        case "testingDurationGs":
                                                            {
                                                                v1 = planGsTotalExplDurationTs;
                                                                count1 = planGsDistinctWellCount;
                                                                break;
                                                            }
                                                        case "explorationDurationNns":
                                                        case "testingDurationNns":
                                                            {
                                                                v1 = planNnsTotalExplDurationTs;
                                                                count1 = planNnsDistinctWellCount;
                                                                break;
                                                            }
                                                    }
                                                    // Actual exploration time and the count of wells
                                                    // with exploration, for this object and period only.
                                                    var v2 = TimeSpan.FromSeconds(result.ExplorationDuration);
                                                    var count2 = result.HasExplorationWellCount;
                                                    // Per-well average with a zero guard on both sides.
                                                    // For example, 30 exploration days over 2 wells
                                                    // gives 15.
                                                    objResultParameter.Value = count2 > 0 ? v2.TotalDays / count2 : 0;
                                                    objResultParameter.PlanValue = count1 > 0 ? v1.TotalDays / count1 : 0;
                                                    // These two entries set no RoundTo, unlike the
                                                    // entries of the other parameters, so they carry the
                                                    // property's default.
                                                    objResultParameter.ComputedFrom = new ParameterOut.NameValuePair[]
                                                    {
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Т Освоения",
                                                            Value = v2.TotalDays,
                                                            PlanValue =v1.TotalDays,
                                                            Uom = "сут.",
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Кол-во скважин",
                                                            Value = count2,
                                                            PlanValue = count1,
                                                            Uom = "шт",
                                                        }
                                                    };
                                                    break;
                                                }
                                            case "buildingDuration":
                                            case "buildingDurationGs":
                                            case "buildingDurationNns":
                                                {
                                                    parameterResult.DisplayName = "Продолжительность строительства";
                                                    parameterResult.Uom = "сут.";

                                                    var v1 = TimeSpan.Zero;
                                                    var v1Expl = TimeSpan.Zero;
                                                    var count1 = 0;

                                                    // Each building variant takes drilling and
                                                    // exploration plan time from the matching total, Gs
                                                    // or Nns sums. The plan building time is their sum.
                                                    switch (parameter)
                                                    {
                                                        case "buildingDuration":
                                                            {
                                                                v1 = planTotalDrillDurationTs;
                                                                v1Expl = planTotalExplDurationTs;
                                                                count1 = planDistinctWellCount;
                                                                break;
                                                            }
                                                        case "buildingDurationGs":
                                                            {
                                                                v1 = planGsTotalDrillDurationTs;
                                                                v1Expl = planGsTotalExplDurationTs;
                                                                count1 = planGsDistinctWellCount;
                                                                break;
                                                            }
                                                        case "buildingDurationNns":
                                                            {
                                                                v1 = planNnsTotalDrillDurationTs;
                                                                v1Expl = planNnsTotalExplDurationTs;
                                                                count1 = planNnsDistinctWellCount;
                                                                break;
                                                            }
                                                    }
                                                    var v2Expl = TimeSpan.FromSeconds(result.ExplorationDuration);
                                                    var v2Drill = TimeSpan.FromSeconds(result.DrillingDuration);
                                                    var v2 = v2Drill + v2Expl;
                                                    var count2 = result.HasDrillingOrExplorationWellCount;
                                                    // Building time per well is drilling plus
                                                    // exploration over wells that had either. For
                                                    // example, 40 drilling days plus 20 exploration days
                                                    // over 4 wells gives 15. With no such wells the
                                                    // value is 0.
                                                    objResultParameter.Value = count2 > 0 ? v2.TotalDays / result.HasDrillingOrExplorationWellCount : 0;
                                                    objResultParameter.PlanValue = count1 > 0 ? (v1 + v1Expl).TotalDays / count1 : 0;
                                                    // The "Т Общее" entry here holds drilling time only,
                                                    // not the building sum. The cluster filter after the
                                                    // loop reads this entry when it checks rows.
                                                    objResultParameter.ComputedFrom = new ParameterOut.NameValuePair[]
                                                    {
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Т Общее",
                                                            Value = v2Drill.TotalDays,
                                                            PlanValue = v1.TotalDays,
                                                            Uom = "сут.",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Т Освоения",
                                                            Value = v2Expl.TotalDays,
                                                            PlanValue = v1Expl.TotalDays,
                                                            Uom = "сут.",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Кол-во скважин",
                                                            Value = result.HasDrillingOrExplorationWellCount,
                                                            PlanValue = count1,
                                                            Uom = "шт",
                                                            RoundTo = 0,
                                                        }
                                                    };
                                                    break;
                                                }
                                            case "drillingBrigades":
                                                {
                                                    parameterResult.DisplayName = "Количество бригад бурения";
                                                    parameterResult.Uom = "шт";
                                                    // The drilling brigade plan uses the all-type plan
                                                    // drilling time and distinct well count, since this
                                                    // parameter has no typed variants.
                                                    var v2 = drillingTotalDurationTs;
                                                    var count2 = result.HasDrillingWellCount;
                                                    var v1 = planTotalDrillDurationTs;
                                                    var count1 = planDistinctWellCount;
                                                    // Actual and plan brigade counts both come from the
                                                    // period bounds, the respective drilling time and
                                                    // now, so a period still in progress is treated the
                                                    // same way on both sides.
                                                    objResultParameter.Value = WellInfoCalculator.CalcBrigadesCount(tuple.Item1, tuple.Item2,
                                                        v2, now);
                                                    objResultParameter.PlanValue =
                                                        WellInfoCalculator.CalcBrigadesCount(tuple.Item1, tuple.Item2, v1, now);
                                                    objResultParameter.ComputedFrom = new ParameterOut.NameValuePair[]
                                                    {
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Т Общее",
                                                            Value = v2.TotalDays,
                                                            PlanValue =v1.TotalDays,
                                                            Uom = "сут.",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Кол-во скважин",
                                                            Value = count2,
                                                            PlanValue = count1,
                                                            Uom = "шт",
                                                            RoundTo = 0,
                                                        }
                                                    };
                                                    break;
                                                }
                                            case "explorationBrigades":
                                            case "testingBrigades":
                                                {
                                                    parameterResult.DisplayName = "Количество бригад освоения";
                                                    parameterResult.Uom = "шт";

                                                    // The exploration brigade plan uses the all-type
                                                    // plan exploration time. The actual side uses this
                                                    // object's exploration time in the period.
                                                    TimeSpan v1 = planTotalExplDurationTs;
                                                    var count1 = planDistinctWellCount;
                                                    var v2 = TimeSpan.FromSeconds(result.ExplorationDuration);
                                                    var count2 = result.HasExplorationWellCount;
                                                    objResultParameter.Value = WellInfoCalculator.CalcBrigadesCount(tuple.Item1, tuple.Item2,
                                                        v2, now);
                                                    objResultParameter.PlanValue =
                                                        WellInfoCalculator.CalcBrigadesCount(tuple.Item1, tuple.Item2, v1, now);
                                                    objResultParameter.ComputedFrom = new ParameterOut.NameValuePair[]
                                                    {
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Т Общее",
                                                            Value = v2.TotalDays,
                                                            PlanValue =v1.TotalDays,
                                                            Uom = "сут.",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Кол-во скважин",
                                                            Value = count2,
                                                            PlanValue = count1,
                                                            Uom = "шт",
                                                            RoundTo = 0,
                                                        }
                                                    };
                                                    break;
                                                }
                                            case "incident_per_1000m":
                                                {
                                                    parameterResult.DisplayName = "Коэффициент аварийности";
                                                    parameterResult.Uom = "ав./1000 м";

                                                    var p = result.Penetration;
                                                    var cPc = result.IncidentCount;
                                                    var count1 = result.HasDrillingWellCount;
                                                    // Incidents per 1000 m of effective penetration, or
                                                    // 0 when penetration is zero. For example, 3
                                                    // incidents over 2500 m gives 3 / 2.5 = 1.2.
                                                    objResultParameter.Value = (p.IsZero() ? 0d : cPc / (p / 1000));
                                                    objResultParameter.ComputedFrom = new ParameterOut.NameValuePair[]
                                                    {
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Проходка (эфф.)",
                                                            Value = p,
                                                            Uom = "м",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Проходка (общ.)",
                                                            Value = result.TotalPenetration,
                                                            Uom = "м",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Кол-во аварий",
                                                            Value = cPc,
                                                            Uom = "шт",
                                                            RoundTo = 0,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Кол-во скважин",
                                                            Value = count1,
                                                            Uom = "шт",
                                                            RoundTo = 0,
                                                        }
                                                    };
                                                    break;
                                                }
                                            case "incident_hours_per_1000m":
                                            case "hours_per_incident":
                                                {
                                                    parameterResult.DisplayName = "Коэффициент тяжести аварий";
                                                    parameterResult.Uom = "час./1000 м";

                                                    var p = result.Penetration;
                                                    // Incident time in hours per 1000 m of effective
                                                    // penetration. For example, 10 hours over 2500 m
                                                    // gives 4.
                                                    var cPc = incidentTotalDurationTs.TotalHours;
                                                    var count1 = result.HasDrillingWellCount;
                                                    objResultParameter.Value = (p.IsZero() ? 0d : cPc / (p / 1000));
                                                    objResultParameter.ComputedFrom = new ParameterOut.NameValuePair[]
                                                    {
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Проходка (эфф.)",
                                                            Value = p,
                                                            Uom = "м",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Проходка (общ.)",
                                                            Value = result.TotalPenetration,
                                                            Uom = "м",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Т ликвидации",
                                                            Value = cPc,
                                                            Uom = "час.",
                                                            RoundTo = 1,
                                                        },
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Кол-во скважин",
                                                            Value = count1,
                                                            Uom = "шт",
                                                            RoundTo = 0,
                                                        }
                                                    };
                                                    break;
                                                }
                                            case "drilledWells":
                                                {
                                                    // Drilled wells against distinct planned wells.
                                                    // ComputedFrom shows the number of wells that had
                                                    // drilling, which is also what the colouring filter
                                                    // checks.
                                                    objResultParameter.Value = result.DrilledWellCount;
                                                    objResultParameter.PlanValue = planDistinctWellCount;
                                                    objResultParameter.ComputedFrom = new ParameterOut.NameValuePair[]
                                                    {
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Кол-во скважин",
                                                            Value = result.HasDrillingWellCount,
                                                            PlanValue = planDistinctWellCount,
                                                            Uom = "шт",
                                                            RoundTo = 0,
                                                        }
                                                    };
                                                    break;
                                                }
                                            case "buildedWells":
                                                {
                                                    // Built wells against distinct planned wells. The
                                                    // ComputedFrom count is the number of wells with
                                                    // drilling or exploration.
                                                    objResultParameter.Value = result.BuildedWellCount;
                                                    objResultParameter.PlanValue = planDistinctWellCount;
                                                    objResultParameter.ComputedFrom = new ParameterOut.NameValuePair[]
                                                    {
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Кол-во скважин",
                                                            Value = result.HasDrillingOrExplorationWellCount,
                                                            PlanValue = planDistinctWellCount,
                                                            Uom = "шт",
                                                            RoundTo = 0,
                                                        }
                                                    };
                                                    break;
                                                }
                                            case "enteredWells":
                                                {
                                                    // tupleWells was already limited to wells entered in
                                                    // this period, so TotalWellCount in ComputedFrom
                                                    // counts exactly those wells.
                                                    objResultParameter.Value = result.EnteredWellCount;
                                                    objResultParameter.PlanValue = planDistinctWellCount;
                                                    objResultParameter.ComputedFrom = new ParameterOut.NameValuePair[]
                                                    {
                                                        new ParameterOut.NameValuePair
                                                        {
                                                            Name = "Кол-во скважин",
                                                            Value = result.TotalWellCount,
                                                            PlanValue = planDistinctWellCount,
                                                            Uom = "шт",
                                                            RoundTo = 0,
                                                        }
                                                    };
                                                    break;
                                                }
                                            // Only names routed through the shared block reach
                                            // this switch, and each of them has a case above.
                                            default:
                                                throw new ArgumentException(parameter);
                                        }
                                    }
                                    break;
                                }
                            default:
                                throw new ArgumentException(parameter);
                        }
                        #endregion
                    }

                    // Contractor groupings cover the whole requested range with the full well set.
                    // They ignore the periods, the per-period state filter and the object
                    // grouping. The line id and line text in the key are constants, so wells group
                    // by drilling company id and name. All six groupings are computed for every
                    // parameter, even though each parameter uses at most one.
                    var drillContractors =
                        allWells
                            .GroupBy(f => new
                            {
                                f.DrillCompanyId,
                                f.DrillCompanyName,
                                uidContractorLine = ref_company_line.бурение_скважин,
                                contractorLine = "Подрядчик по бурению",
                            })
                            .Select(g => new { g.Key, CalculationInfo = WellInfoCalculator.Calculate(g.ToArray(), wellState, start, end, rltr2Root) })
                            .ToArray();
                    var gsDrillContractors =
                        allWells
                            .Where(f => f.Dn7WellType == Dn7WellTypeEnum.Gs)
                            .GroupBy(f => new
                            {
                                f.DrillCompanyId,
                                f.DrillCompanyName,
                                uidContractorLine = ref_company_line.бурение_скважин,
                                contractorLine = "Подрядчик по бурению",
                            })
                            .Select(g => new { g.Key, CalculationInfo = WellInfoCalculator.Calculate(g.ToArray(), wellState, start, end, rltr2Root) })
                            .ToArray();
                    var nnsDrillContractors =
                        allWells
                            .Where(f => f.Dn7WellType == Dn7WellTypeEnum.Nns)
                            .GroupBy(f => new
                            {
                                f.DrillCompanyId,
                                f.DrillCompanyName,
                                uidContractorLine = ref_company_line.бурение_скважин,
                                contractorLine = "Подрядчик по бурению",
                            })
                            .Select(g => new { g.Key, CalculationInfo = WellInfoCalculator.Calculate(g.ToArray(), wellState, start, end, rltr2Root) })
                            .ToArray();
                    // Exploration contractors are keyed by trimmed company name, with null treated
                    // as "". Wells without a name therefore form one group, and names that differ
                    // only in surrounding spaces merge.
                    var explContractors =
                        allWells
                            .GroupBy(f => new
                            {
                                ExplorationCompanyName = (f.ExplorationCompanyName ?? "").Trim(),
                                uidContractorLine = Guid.Empty,
                                contractorLine = "Подрядчик по освоению",
                            })
                            .Select(g => new { g.Key, CalculationInfo = WellInfoCalculator.Calculate(g.ToArray(), wellState, start, end, rltr2Root) })
                            .ToArray();
                    var gsExplContractors =
                        allWells
                            .Where(f => f.Dn7WellType == Dn7WellTypeEnum.Gs)
                            .GroupBy(f => new
                            {
                                ExplorationCompanyName = (f.ExplorationCompanyName ?? "").Trim(),
                                uidContractorLine = Guid.Empty,
                                contractorLine = "Подрядчик по освоению",
                            })
                            .Select(g => new { g.Key, CalculationInfo = WellInfoCalculator.Calculate(g.ToArray(), wellState, start, end, rltr2Root) })
                            .ToArray();
                    var nnsExplContractors =
                        allWells
                            .Where(f => f.Dn7WellType == Dn7WellTypeEnum.Nns)
                            .GroupBy(f => new
                            {
                                ExplorationCompanyName = (f.ExplorationCompanyName ?? "").Trim(),
                                uidContractorLine = Guid.Empty,
                                contractorLine = "Подрядчик по освоению",
                            })
                            .Select(g => new { g.Key, CalculationInfo = WellInfoCalculator.Calculate(g.ToArray(), wellState, start, end, rltr2Root) })
                            .ToArray();

                    #region Switch Parameter ContractorResult
                    // Fourth switch: builds the per-contractor rows. Only some branches assign
                    // through this local; the rest assign parameterResult.Contractors directly.
                    IEnumerable<ParameterOut.ContractorResult> contractors;
                    switch (parameter)
                    {
                        case "npv":
                            {
                                // NPV rows group NPV items by the causing company and line, and
                                // each Value is total duration in hours. For example, items of
                                // 7200 s and 3600 s give 3.0.
                                parameterResult.Contractors =
                                    allWells
                                        .SelectMany(f => f.GetNpvItems())
                                        .GroupBy(f => new
                                        {
                                            f.CauserCompanyId,
                                            f.CauserCompanyLineId,
                                        })
                                        .Select(g => new ParameterOut.ContractorResult
                                        {
                                            ObjId = g.Key.CauserCompanyId.ToString().ToUpper(),
                                            LineId = g.Key.CauserCompanyLineId.ToString().ToUpper(),
                                            LineName = g.Key.CauserCompanyLineId.HasValue
                                                ? lineMap.CrsGetValueOrDefault(g.Key.CauserCompanyLineId.Value, null)
                                                : null,
                                            Value = g.Sum(j => j.Duration / 3600d),
                                        })
                                        .ToArray();
                                break;
                            }
                        case "npv_days_per_1000m":
                            {
                                // The same grouping as for npv, but Value is divided by 24 to give
                                // days. For example, 36 hours gives 1.5.
                                parameterResult.Contractors =
                                    allWells
                                        .SelectMany(f => f.GetNpvItems())
                                        .GroupBy(f => new
                                        {
                                            f.CauserCompanyId,
                                            f.CauserCompanyLineId,
                                        })
                                        .Select(g => new ParameterOut.ContractorResult
                                        {
                                            ObjId = g.Key.CauserCompanyId.ToString().ToUpper(),
                                            LineId = g.Key.CauserCompanyLineId.ToString().ToUpper(),
                                            LineName = g.Key.CauserCompanyLineId.HasValue
                                                ? lineMap.CrsGetValueOrDefault(g.Key.CauserCompanyLineId.Value, null)
                                                : null,
                                            Value = g.Sum(j => j.Duration / 3600d) / 24,
                                        })
                                        .ToArray();
                                break;
                            }
                        case "rop":
                        case "ropGs":
                        case "ropNns":
                            {
                                // Picks the drilling grouping that matches the rop variant. The
                                // untyped name keeps the all-wells grouping.
                                var source = drillContractors;
                                switch (parameter)
                                {
                                    case "ropGs":
                                        {
                                            source = gsDrillContractors;
                                            break;
                                        }
                                    case "ropNns":
                                        {
                                            source = nnsDrillContractors;
                                            break;
                                        }
                                }
                                // Only contractors that actually drilled are listed. Their rate
                                // uses the same days-per-1000 m formula as the object rows,
                                // applied to the contractor's whole-range penetration and drilling
                                // time.
                                parameterResult.Contractors =
                                    source
                                        .Where(f => f.CalculationInfo.HasDrillingWellCount > 0)
                                        .Select(g =>
                                        {
                                            var ginfo = g.CalculationInfo;
                                            return new ParameterOut.ContractorResult
                                            {
                                                ObjId = g.Key.DrillCompanyId.ToString().ToUpper(),
                                                LineId = ref_company_line.бурение_скважин.ToString().ToUpper(),
                                                DisplayName = g.Key.DrillCompanyName,
                                                LineName = "Подрядчик по бурению",
                                                Value = WellInfoCalculator.CalculateDayPer1000M(ginfo.Penetration,
                                                    TimeSpan.FromSeconds(ginfo.DrillingDuration)),
                                            };
                                        })
                                        .ToArray();
                                break;
                            }
                        case "penetration":
                        case "penetrationGs":
                        case "penetrationNns":
                            {
                                var source = drillContractors;
                                switch (parameter)
                                {
                                    case "penetrationGs":
                                        {
                                            source = gsDrillContractors;
                                            break;
                                        }
                                    case "penetrationNns":
                                        {
                                            source = nnsDrillContractors;
                                            break;
                                        }
                                }
                                // Contractor penetration is rounded to whole metres, like the
                                // trend and object values.
                                parameterResult.Contractors =
                                    source
                                        .Where(f => f.CalculationInfo.HasDrillingWellCount > 0)
                                        .Select(g =>
                                        {
                                            var gInfo = g.CalculationInfo;
                                            return new ParameterOut.ContractorResult
                                            {
                                                ObjId = g.Key.DrillCompanyId.ToString().ToUpper(),
                                                LineId = ref_company_line.бурение_скважин.ToString().ToUpper(),
                                                DisplayName = g.Key.DrillCompanyName,
                                                LineName = "Подрядчик по бурению",
                                                Value = Math.Round(gInfo.Penetration),
                                            };
                                        })
                                        .ToArray();
                                break;
                            }
                        case "drillingDuration":
                        case "drillingDurationGs":
                        case "drillingDurationNns":
                            {
                                var source = drillContractors;
                                switch (parameter)
                                {
                                    case "drillingDurationGs":
                                        {
                                            source = gsDrillContractors;
                                            break;
                                        }
                                    case "drillingDurationNns":
                                        {
                                            source = nnsDrillContractors;
                                            break;
                                        }
                                }
                                // Contractor drilling duration is a whole-range total in days, not
                                // a per-well average like the object rows.
                                contractors =
                                    source
                                        .Where(f => f.CalculationInfo.HasDrillingWellCount > 0)
                                        .Select(g =>
                                        {
                                            var gInfo = g.CalculationInfo;
                                            return new ParameterOut.ContractorResult
                                            {
                                                ObjId = g.Key.DrillCompanyId.ToString().ToUpper(),
                                                LineId = ref_company_line.бурение_скважин.ToString().ToUpper(),
                                                DisplayName = g.Key.DrillCompanyName,
                                                LineName = "Подрядчик по бурению",
                                                Value = TimeSpan.FromSeconds(gInfo.DrillingDuration).TotalDays,
                                            };
                                        })
                                        .ToArray();
                                parameterResult.Contractors = contractors;
                                break;
                            }
                        case "explorationDuration":
                        case "explorationDurationGs":
                        case "explorationDurationNns":
                        case "testingDuration":
                        case "testingDurationGs":
                        case "testingDurationNns":
                            {
                                // Exploration and testing names use the exploration groupings
                                // chosen by type suffix.
                                var source = explContractors;
                                switch (parameter)
                                {
                                    case "explorationDurationGs":
                                    case "testingDurationGs":
                                        {
                                            source = gsExplContractors;
                                            break;
                                        }
                                    case "explorationDurationNns":
                                    case "testingDurationNns":
                                        {
                                            source = nnsExplContractors;
                                            break;
                                        }
                                }
                                // Exploration contractor rows carry Guid.Empty as both ObjId and
                                // LineId, so DisplayName alone tells them apart. Only contractors
                                // with exploration wells are listed.
                                contractors =
                                    source
                                        .Where(f => f.CalculationInfo.HasExplorationWellCount > 0)
                                        .Select(g =>
                                        {
                                            var gInfo = g.CalculationInfo;
                                            return new ParameterOut.ContractorResult
                                            {
                                                ObjId = Guid.Empty.ToString().ToUpper(),
                                                LineId = Guid.Empty.ToString().ToUpper(),
                                                DisplayName = g.Key.ExplorationCompanyName,
                                                LineName = "Подрядчик по освоению",
                                                Value = TimeSpan.FromSeconds(gInfo.ExplorationDuration).TotalDays,
                                            };
                                        })
                                        .ToArray();
                                parameterResult.Contractors = contractors;
                                break;
                            }
                        case "buildingDuration":
                        case "buildingDurationGs":
                        case "buildingDurationNns":
                            {
                                var source = drillContractors;
                                switch (parameter)
                                {
                                    case "buildingDurationGs":
                                        {
                                            source = gsDrillContractors;
                                            break;
                                        }
                                    case "buildingDurationNns":
                                        {
                                            source = nnsDrillContractors;
                                            break;
                                        }
                                }
                                // Building rows have no well-count filter, so every drilling
                                // company in the grouping appears, and one with no matching
                                // activity shows the BuildingDuration that Calculate returned for
                                // it.
                                contractors =
                                    source
                                        .Select(g =>
                                        {
                                            var gInfo = g.CalculationInfo;
                                            return new ParameterOut.ContractorResult
                                            {
                                                ObjId = g.Key.DrillCompanyId.ToString().ToUpper(),
                                                LineId = ref_company_line.бурение_скважин.ToString().ToUpper(),
                                                DisplayName = g.Key.DrillCompanyName,
                                                LineName = "Подрядчик по бурению",
                                                Value = TimeSpan.FromSeconds(gInfo.BuildingDuration).TotalDays,
                                            };
                                        })
                                        .ToArray();
                                parameterResult.Contractors = contractors;
                                break;
                            }
                        case "drillingBrigades":
                            {
                                // Brigade rows always use the all-type drilling grouping and the
                                // requested range [start, end), not a single period.
                                parameterResult.Contractors =
                                    drillContractors
                                        .Where(f => f.CalculationInfo.HasDrillingWellCount > 0)
                                        .Select(g =>
                                        {
                                            var gInfo = g.CalculationInfo;
                                            return new ParameterOut.ContractorResult
                                            {
                                                ObjId = g.Key.DrillCompanyId.ToString().ToUpper(),
                                                LineId = g.Key.uidContractorLine.ToString().ToUpper(),
                                                DisplayName = g.Key.DrillCompanyName,
                                                LineName = g.Key.contractorLine,
                                                Value = WellInfoCalculator.CalcBrigadesCount(start, end,
                                                    TimeSpan.FromSeconds(gInfo.DrillingDuration), now)
                                            };
                                        })
                                        .ToArray();
                                break;
                            }
                        case "explorationBrigades":
                        case "testingBrigades":
                            {
                                // Exploration brigade rows use the all-type exploration grouping
                                // over the whole range, keeping only contractors with exploration
                                // wells.
                                parameterResult.Contractors =
                                    explContractors
                                        .Where(f => f.CalculationInfo.HasExplorationWellCount > 0)
                                        .Select(g =>
                                        {
                                            var gInfo = g.CalculationInfo;
                                            return new ParameterOut.ContractorResult
                                            {
                                                ObjId = Guid.Empty.ToString().ToUpper(),
                                                LineId = Guid.Empty.ToString().ToUpper(),
                                                DisplayName = g.Key.ExplorationCompanyName,
                                                LineName = "Подрядчик по освоению",
                                                Value = WellInfoCalculator.CalcBrigadesCount(start, end,
                                                    TimeSpan.FromSeconds(gInfo.ExplorationDuration), now)
                                            };
                                        })
                                        .ToArray();
                                break;
                            }
                        case "incident_per_1000m":
                            {
                                // Incidents per Penetration1000, rounded to one decimal, with 0
                                // when penetration is zero. For example, 3 incidents with a
                                // Penetration1000 of 2.5 gives 1.2.
                                parameterResult.Contractors =
                                    drillContractors
                                        .Where(f => f.CalculationInfo.HasDrillingWellCount > 0)
                                        .Select(g =>
                                        {
                                            var gInfo = g.CalculationInfo;
                                            return new ParameterOut.ContractorResult
                                            {
                                                ObjId = g.Key.DrillCompanyId.ToString().ToUpper(),
                                                LineId = g.Key.uidContractorLine.ToString().ToUpper(),
                                                DisplayName = g.Key.DrillCompanyName,
                                                LineName = g.Key.contractorLine,
                                                Value = FloatHelper.Round(gInfo.Penetration.IsZero()
                                                    ? 0
                                                    : gInfo.IncidentCount / gInfo.Penetration1000, 1),
                                            };
                                        })
                                        .ToArray();
                                break;
                            }
                        case "incident_hours_per_1000m":
                        case "hours_per_incident":
                            {
                                // Incident hours per Penetration1000, rounded to one decimal. For
                                // example, 10 hours with a Penetration1000 of 2.5 gives 4.0.
                                parameterResult.Contractors =
                                    drillContractors
                                        .Where(f => f.CalculationInfo.HasDrillingWellCount > 0)
                                        .Select(g =>
                                        {
                                            var gInfo = g.CalculationInfo;
                                            return new ParameterOut.ContractorResult
                                            {
                                                ObjId = g.Key.DrillCompanyId.ToString().ToUpper(),
                                                LineId = g.Key.uidContractorLine.ToString().ToUpper(),
                                                DisplayName = g.Key.DrillCompanyName,
                                                LineName = g.Key.contractorLine,
                                                Value = FloatHelper.Round(gInfo.Penetration.IsZero()
                                                    ? 0
                                                    : TimeSpan.FromSeconds(gInfo.IncidentDuration).TotalHours / gInfo.Penetration1000, 1),
                                            };
                                        })
                                        .ToArray();
                                break;
                            }
                        case "drilledWells":
                            {
                                parameterResult.Contractors =
                                    drillContractors
                                        .Where(f => f.CalculationInfo.HasDrillingWellCount > 0)
                                        .Select(g =>
                                        {
                                            var gInfo = g.CalculationInfo;
                                            return new ParameterOut.ContractorResult
                                            {
                                                ObjId = g.Key.DrillCompanyId.ToString().ToUpper(),
                                                LineId = g.Key.uidContractorLine.ToString().ToUpper(),
                                                DisplayName = g.Key.DrillCompanyName,
                                                LineName = g.Key.contractorLine,
                                                Value = gInfo.DrilledWellCount,
                                            };
                                        })
                                        .ToArray();
                                break;
                            }
                        case "buildedWells":
                            {
                                // Built-well rows are kept only for contractors whose wells
                                // include exploration. The value is the contractor's built-well
                                // count over the whole range.
                                parameterResult.Contractors =
                                    drillContractors
                                        .Where(f => f.CalculationInfo.HasExplorationWellCount > 0)
                                        .Select(g =>
                                        {
                                            var gInfo = g.CalculationInfo;
                                            return new ParameterOut.ContractorResult
                                            {
                                                ObjId = g.Key.DrillCompanyId.ToString().ToUpper(),
                                                LineId = g.Key.uidContractorLine.ToString().ToUpper(),
                                                DisplayName = g.Key.DrillCompanyName,
                                                LineName = g.Key.contractorLine,
                                                Value = gInfo.BuildedWellCount,
                                            };
                                        })
                                        .ToArray();
                                break;
                            }
                        case "enteredWells":
                            {
                                // Only contractors with at least one entered well in the whole
                                // range are listed.
                                parameterResult.Contractors =
                                    drillContractors
                                        .Where(f => f.CalculationInfo.EnteredWellCount > 0)
                                        .Select(g =>
                                        {
                                            var gInfo = g.CalculationInfo;
                                            return new ParameterOut.ContractorResult
                                            {
                                                ObjId = g.Key.DrillCompanyId.ToString().ToUpper(),
                                                LineId = g.Key.uidContractorLine.ToString().ToUpper(),
                                                DisplayName = g.Key.DrillCompanyName,
                                                LineName = g.Key.contractorLine,
                                                Value = gInfo.EnteredWellCount,
                                            };
                                        })
                                        .ToArray();
                                break;
                            }
                        default:
                            throw new ArgumentException(parameter);
                    }
                    #endregion

                    // The trend adjustments and the cluster filter run only when at least one
                    // object row was produced. Without rows, the trend value from the first switch
                    // stays as it is.
                    if (objectCount > 0)
                    {
                        switch (parameter)
                        {
                            case "drilledWells":
                            case "buildedWells":
                            case "enteredWells":
                                {
                                    // The count trend becomes a per-row average. For example, 12
                                    // drilled wells over 4 rows gives 3. Rows span all periods, so
                                    // 2 periods with 2 objects each also count as 4.
                                    parameterResult.TrendValue /= objectCount;
                                    break;
                                }
                            case "penetration":
                            case "penetrationGs":
                            case "penetrationNns":
                                {
                                    // The penetration trend is averaged over rows in the same way
                                    // and then rounded to whole metres.
                                    parameterResult.TrendValue = Math.Round(parameterResult.TrendValue / objectCount);
                                    break;
                                }
                            case "drillingBrigades":
                            case "explorationBrigades":
                            case "testingBrigades":
                                {
                                    // For brigades, the trend is replaced by the mean of the
                                    // object row values. Objects is not null here because
                                    // objectCount > 0 means at least one row was added.
                                    var vals =
                                        parameterResult.Objects
                                            .Select(f => f.Value)
                                            .ToList();
                                    parameterResult.TrendValue = vals.Count == 0 ? 0 : vals.Average();
                                    break;
                                }
                        }
                        // For cluster grouping and parameters listed in DrillingTimeParams, rows
                        // whose "Т Общее" value is zero or negative are dropped. For building
                        // duration that entry holds drilling time only.
                        if (targetObject == ParameterOut.ObjectGroupModeEnum.Cluster && DrillingTimeParams.Contains(parameter))
                        {
                            parameterResult.Objects =
                                parameterResult.Objects
                                    .Where(o =>
                                    {
                                        var groupTime =
                                            o.ComputedFrom
                                                .FirstOrDefault(it => it.Name == "Т Общее");
                                        // Rows that have no "Т Общее" entry are kept, so the
                                        // filter removes only rows that report a non-positive
                                        // total time.
                                        return (groupTime == null) || (groupTime.Value > 0);
                                    })
                                    .ToArray();
                        }
                    }
                }
            }
            // Post-processing runs after the context is disposed and touches only the results
            // built above.
            foreach (var po in ret)
            {
                // The display name and unit come from LazyChartParamMap first, then from
                // PhysChartInfos by Id. When neither knows the parameter, the values set in the
                // switches stay.
                var info = LazyChartParamMap.Value.CrsGetValueOrDefault(po.Parameter, null);
                if (info != null)
                {
                    po.DisplayName = info.Name;
                    po.Uom = info.Uom;
                }
                else
                {
                    var chInfo = PhysChartInfos.FirstOrDefault(f => f.Id == po.Parameter);
                    if (chInfo != null)
                    {
                        po.DisplayName = chInfo.Name;
                        po.Uom = chInfo.Uom;
                    }
                }
                // Colours for the lowest and highest object rows come from per-parameter maps,
                // defaulting to ColorGreen for the minimum and ColorRed for the maximum.
                var parMin2Color = ParMin2ColorMap.CrsGetValueOrDefault(po.Parameter, ColorGreen);
                var parMax2Color = ParMax2ColorMap.CrsGetValueOrDefault(po.Parameter, ColorRed);

                // Negative trend, object and contractor values are clamped to zero before
                // colouring, so a negative row can end up tied at the minimum of 0.
                if (po.TrendValue < 0)
                {
                    po.TrendValue = 0;
                }
                // CrsEmptyIfNull lets these loops run when Objects was never assigned because no
                // rows were produced.
                foreach (var vb in po.Objects.CrsEmptyIfNull())
                {
                    if (vb.Value < 0)
                    {
                        vb.Value = 0;
                    }
                }
                foreach (var vb in po.Contractors.CrsEmptyIfNull())
                {
                    if (vb.Value < 0)
                    {
                        vb.Value = 0;
                    }
                }
                #region Отображение минимального и максимального по заказчикам
                // Only rows whose "Кол-во скважин" entry is above zero are candidates for
                // colouring. npv_days_per_1000m rows have no such entry, so all of them are taken
                // instead, or none would qualify.
                var objRes = po.Parameter == "npv_days_per_1000m" ? po.Objects.CrsEmptyIfNull().ToArray() : po.Objects.CrsEmptyIfNull().Where(f => f.ComputedFrom.Any(i => i.Name == "Кол-во скважин" && i.Value > 0)).ToArray();
                if (objRes.Any())
                {
                    // Rows with a zero value are then left out, except for npv_days_per_1000m, so
                    // empty objects are not marked as the best or worst.
                    var objResults = po.Parameter == "npv_days_per_1000m" ? objRes.ToList() : objRes.Where(f => !f.Value.IsZero()).ToList();
                    if (objResults.Any())
                    {
                        // Every row MinBy yields for the smallest Value gets the minimum colour.
                        foreach (var mo in objResults.MinBy(f => f.Value).ToList())
                        {
                            mo.Color = parMin2Color;
                        }
                        // The maximum colour is applied second. When only one row remains or all
                        // values are equal, those rows end with the maximum colour.
                        foreach (var ma in objResults.MaxBy(f => f.Value).ToList())
                        {
                            ma.Color = parMax2Color;
                        }
                    }
                }
                #endregion
            }
            // ret is copied to an array. Entries follow the order in which the parameter loop
            // processed them.
            return ret.ToArray();
        }
    }
}
