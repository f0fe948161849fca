/*
 * Computes per-well cost indicators in millions of roubles for each requested cost parameter. Fact
 * costs are matched to wells by their task id and split by contractor and by set. They are then
 * summed per period range and per object group, alongside plan costs. Wells, costs, drill plans
 * and the nz_well plan table are loaded once per call and shared by every parameter. Each
 * parameter's trend is the grouped cost total divided by the grouped well count. Finally, negative
 * values are clamped to zero, and red and green mark the largest and smallest values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using crs.Api;
using Crs.Db;
using LinqToDB;
// ReSharper disable CompareOfFloatsByEqualityOperator

namespace crs.Helpers
{
  public static partial class CrsAnaliticHelperEx
  {

    private static ParameterOut[] GetCostParametersValues2(IIdentity identity, DrillTypeEnum drillType,
      WellStateEnum wellState, DateTime start, DateTime end, string[] parameters,
      ParameterOut.PeriodGroupModeEnum periodBy, ParameterOut.ObjectGroupModeEnum objectGroupMode, DateTime now,
      //компонуемые фильтры
      Dn7GsEnum? dn7Gs = null, Dn7NnsEnum? dn7Nns = null, WellCategoryEnum? categories = null, Dn7WellTypeEnum? profiles = null,
      Guid? branchId = null, Guid? localityId = null, Guid? clusterId = null, Guid? wellId = null)
    {
      // Callers without financial read rights get an empty array before any database work.
      if (!CrsDataHelper.IsFinReader(identity))
      {
        return new ParameterOut[0];
      }
      // Its currency symbol becomes the unit of the raw cost sum in each object's ComputedFrom
      // pair.
      var culture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
      var res = new List<ParameterOut>();
      using (var db = CrsDataHelper.CreateWellsiteContext())
      {
        var wells = GetVelnenixWellsCollection2(identity, drillType, wellState, start, end, now,
          dn7Gs, dn7Nns, categories, profiles, branchId, localityId, clusterId, wellId, db, true);
        Func<int, int> getMonth, getMonthQuarter;
        int monthDelta = GetMonthDelta(periodBy, out getMonth, out getMonthQuarter);
        // Period mode yields one range from start to end. Other modes step from start by
        // monthDelta months while a step begins before end, each range ending where the next
        // begins. For example, start 1 Jan, end 1 Apr and a delta of 1 give Jan, Feb and Mar
        // ranges.
        var time = periodBy == ParameterOut.PeriodGroupModeEnum.Period
          ? new[]
          {
            Tuple.Create(start, end)
          }
          : EnumerableHelper.Generate(start, i => i < end, a => a.AddMonths(monthDelta),
            i => Tuple.Create(i, i.AddMonths(monthDelta))).ToArray();
        // Plan amounts keyed by the order id of the well, read once and used only when a
        // parameter's sets include Вмр, Бурение or Освоение.
        var nzWellLookup = db.CrsGetTableFromCache<CRS_iv_nz_well>(f => f).ToLookup(f => f.uidNarZakazWell);
        Func<WellInfo, string> idSelector;
        Func<WellInfo, string> nameSelector;
        GetSelectors(objectGroupMode, out idSelector, out nameSelector);
        // Outside the drilling state every transaction before end is taken, so sums are cumulative
        // up to end. The drilling state keeps only transactions inside the requested period.
        Expression<Func<CRS_v_sap_transaction, bool>> filter = f => f.TransactionDate < end;
        if (wellState == WellStateEnum.Drilling)
        {
          filter = f => f.TransactionDate >= start && f.TransactionDate < end;
        }
        var velnenixTaskIds = wells.Select(f => f.VelnenixGtmId).ToArray();
        var costs = GetIvSapAmmountBySet4Analitics(db, identity, drillType, periodBy, filter, velnenixTaskIds,
          start.Year).ToArray();
        // Costs are indexed by well task id, so each parameter picks its wells' costs without
        // rescanning the whole array.
        var gtmCostLookup = costs.ToLookup(f => f.VelnenixGtmId);
        var plans = CrsPlanHelperEx.GetDrillPlanWellMonths(db, identity, drillType,
          start, end, true);
        foreach (var parameterName in parameters.AsParallel())
        {
          var cpi = GetCostParameters(identity)
            .FirstOrDefault(f => f.Id == parameterName);
          // Ids not found among the cost parameters are skipped, so the result can hold fewer
          // entries than requested.
          if (cpi == null)
          {
            continue;
          }
          var setsIds = cpi.SetsIds;
          var velnenixWells = wells;
          if (cpi.ProfileType.HasValue)
          {
            // Profile parameters (ГС or ННС) keep only wells of that type. The hidden parameter
            // has no ProfileType and keeps every well.
            velnenixWells = velnenixWells.Where(f => f.Dn7WellType == cpi.ProfileType).ToArray();
          }
          var parameterResult = new ParameterOut
          {
            Parameter = parameterName,
            Contractors = new ParameterOut.ContractorResult[0],
            DisplayName = cpi.Name,
            Uom = UomMlnRub,
            RoundTo = 3
          };
          res.Add(parameterResult);
          // A null SetsIds, as on the well-construction parameters, accepts costs of every set.
          var filteredCosts = velnenixWells
            .SelectMany(f => gtmCostLookup[f.VelnenixGtmId])
            .Where(f => setsIds == null || setsIds.Contains(f.UidSet)).ToArray();
          // In the drilling state costs are bucketed by date in a sorted set, so each range can
          // take a date slice. Other states leave it null and never read it.
          var sas = wellState == WellStateEnum.Drilling
            ? filteredCosts.GroupBy(f => f.Date).Select(g => new DailyValues<IvSapAmmountBySet>
            {
              Date = g.Key,
              Values = g.ToArray()
            })
              .ToSortedSet(f => f.Date)
            : null;
          // Amounts are in roubles, and dividing by 1,000,000 gives the млн. руб. unit. This trend
          // is replaced after the range loop whenever the summed group well count is positive.
          var totalCost = filteredCosts.Sum(f => f.Ammount) / 1000000;
          // In the drilling state only wells that Drilled returns for the period are counted.
          var wellCount = wellState == WellStateEnum.Drilling ? velnenixWells.Drilled(start, end).Count() : velnenixWells.Length;
          if (wellCount > 0)
          {
            parameterResult.TrendValue = totalCost / wellCount;
          }
          // Contractor lines are split by top-level set when the parameter has no sets, and by
          // sub-set when it is limited to sets. A missing contractor id becomes the empty Guid
          // string.
          parameterResult.Contractors = filteredCosts.GroupBy(f => new
            {
              f.SapContractorName,
              velnenixCoId = f.VelnenixContractorId,
              setId = setsIds == null ? f.UidSet : f.UidSubSet,
              setName = setsIds == null ? f.SetName : f.SubSetName
            })
            .Select(g => new ParameterOut.ContractorResult
            {
              DisplayName = g.Key.SapContractorName,
              ObjId = (g.Key.velnenixCoId ?? Guid.Empty).ToString().ToUpperInvariant(),
              Value = g.Sum(f => f.Ammount / 1000000).Round(3),
              LineId = g.Key.setId.ToString().ToUpperInvariant(),
              LineName = g.Key.setName
            })
            .ToArray();
          foreach (var range in time)
          {
            // Copied per range because the state filter below narrows it for this range only.
            var rangeWells = velnenixWells.ToArray();
            // When a single well is selected, it is kept whatever its state in the range.
            if (!wellId.HasValue && wellState != WellStateEnum.Drilling)
            {
              rangeWells = rangeWells.FilterByState(wellState, range.Item1, range.Item2).ToArray();
            }
            var rangeCosts = filteredCosts.ToArray();
            if (wellState == WellStateEnum.Drilling)
            {
              // GetViewBetween includes both bounds, so ending 1 ms before the range end keeps
              // costs dated exactly at the next range's start out of this one.
              rangeCosts = sas.GetViewBetween(new DailyValues<IvSapAmmountBySet>
              {
                Date = range.Item1
              }, new DailyValues<IvSapAmmountBySet>
              {
                Date = range.Item2.AddMilliseconds(-1)
              }).SelectMany(f => f.Values).ToArray();
            }
            else
            {
              // Other states take every cost up to the range end, not only those inside the range.
              rangeCosts = rangeCosts.Where(f => f.Date < range.Item2).ToArray();
            }
            var rangeCostLookup = rangeCosts.ToLookup(f => f.VelnenixGtmId);
            var grps = rangeWells.ToLookup(f => new
            {
              id = idSelector(f),
              name = nameSelector(f)
            });
            foreach (var grp in grps)
            {
              var gVelnenixTasks = grp.ToArray();
              // Summed in raw roubles; scaling to millions happens when Value is derived.
              var groupCost = gVelnenixTasks.SelectMany(f => rangeCostLookup[f.VelnenixGtmId]).ToArray().Sum(f => f.Ammount);
              var groupWellCount = wellState == WellStateEnum.Drilling
                ? gVelnenixTasks.Drilled(range.Item1, range.Item2).Count()
                : gVelnenixTasks.Length;
              var groupPlans = CrsPlanHelperEx.GetDrillPlanWellMonthsForObjResult(plans, objectGroupMode,
                wellState, grp.Key.id,
                branchId, localityId, range.Item1, range.Item2);
              // Parameter ids are an optional well-type name followed by a 36-character Guid
              // string. For example, "Gs" plus a Guid gives prefix "Gs", which limits plans to
              // that well type. A bare Guid gives an empty prefix and no limit.
              var profilePrefix = parameterName.Substring(0, parameterName.Length - 36);
              if (profilePrefix.Length > 0 && Enum.TryParse(profilePrefix, out Dn7WellTypeEnum profile))
              {
                groupPlans = groupPlans.Where(f => f.WellType == profile).ToArray();
              }
              var calculationSetId = Guid.Parse(parameterName.Substring(profilePrefix.Length));
              Func<DrillPlanWellMonth, double> costSelector = f => f.TotalCost;
              // The set Guid picks which plan cost column is used; any other set falls back to
              // TotalCost.
              if (calculationSetId == TblSapCalculationSet.Вмр)
              {
                costSelector = f => f.VmrCost;
              }
              else if (calculationSetId == TblSapCalculationSet.Бурение)
              {
                costSelector = f => f.DrillingCost;
              }
              else if (calculationSetId == TblSapCalculationSet.Освоение)
              {
                costSelector = f => f.ExplorationCost;
              }
              // Plans with zero cost in the chosen column are dropped, so they do not count as
              // planned wells.
              groupPlans = groupPlans.Where(f => !costSelector(f).IsZero()).ToArray();
              var objResult = new ParameterOut.ObjResult
              {
                ObjId = grp.Key.id,
                DisplayName = grp.Key.name,
                Year = range.Item1.Year,
                Quarter = getMonthQuarter(range.Item1.Month),
                Month = getMonth(range.Item1.Month)
              };
              // Objects is rebuilt for each group, growing by one entry per group per range.
              var objects = parameterResult.Objects.CrsEmptyIfNull().ToList();
              objects.Add(objResult);
              parameterResult.Objects = objects.ToArray();
              if (groupWellCount > 0)
              {
                // For example, 12,000,000 roubles over 3 wells gives a Value of 4. With no wells,
                // Value is left unset.
                objResult.Value = groupCost / 1000000 / groupWellCount;
              }
              var planCost = groupPlans.Sum(costSelector);
              var planWellCount = groupPlans.Length;
              if (planWellCount > 0)
              {
                objResult.PlanValue = planCost / 1000000 / planWellCount;
              }
              objResult.ComputedFrom = new[]
              {
                new ParameterOut.NameValuePair
                {
                  // These two pairs hold the raw sum and the well count from which the parameter
                  // trend is recomputed after all ranges.
                  Name = SrcParСумма,
                  Value = groupCost,
                  PlanValue = planCost,
                  Uom = culture.NumberFormat.CurrencySymbol,
                  RoundTo = 2
                },
                new ParameterOut.NameValuePair
                {
                  Name = "Кол-во скважин",
                  Value = groupWellCount,
                  PlanValue = planWellCount,
                  Uom = "шт",
                  RoundTo = 0
                }
              };
              //для затрат план берется из nz_well
              if (cpi.SetsIds != null && new[]
                {
                  TblSapCalculationSet.Вмр,
                  TblSapCalculationSet.Бурение,
                  TblSapCalculationSet.Освоение
                }.Intersect(cpi.SetsIds).Any())
              {
                // For these sets the plan value is replaced by nz_well amounts found through the
                // order ids of the group's wells.
                var nzWells = gVelnenixTasks
                  .Select(f => f.NarZakazWellId).Where(f => f.HasValue)
                  .Select(f => f.Value)
                  .CrsToHashSet();
                var nzWellOfGrps = nzWellLookup
                  .Where(f => nzWells.Contains(f.Key))
                  .SelectMany(f => f)
                  .ToArray();
                // With exactly one set, order rows are narrowed by a pattern on complexName. With
                // several sets, all rows of the wells are kept.
                if (cpi.SetsIds.Length == 1 && cpi.SetsIds[0] == TblSapCalculationSet.Вмр)
                {
                  nzWellOfGrps = nzWellOfGrps.Where(f => CrsHelper.CrsVbLike("*ВМР*", f.complexName))
                    .ToArray();
                }
                else if (cpi.SetsIds.Length == 1 && cpi.SetsIds[0] == TblSapCalculationSet.Бурение)
                {
                  nzWellOfGrps = nzWellOfGrps.Where(f => CrsHelper.CrsVbLike("*бурени*", f.complexName))
                    .ToArray();
                }
                else if (cpi.SetsIds.Length == 1 && cpi.SetsIds[0] == TblSapCalculationSet.Освоение)
                {
                  nzWellOfGrps = nzWellOfGrps.Where(f => CrsHelper.CrsVbLike("*освоени*", f.complexName))
                    .ToArray();
                }
                // Amounts are summed over the rows and divided by the number of distinct orders.
                // Math.Max keeps the divisor at least 1, so no matching rows gives 0.
                objResult.PlanValue = nzWellOfGrps.Select(f => f.Ammount).Sum().GetValueOrDefault() / 1000000
                  / Math.Max(1, nzWellOfGrps.Select(f => f.uidNarZakazWell).Distinct().Count());
              }
            }
          }
          var objResults = parameterResult.Objects.CrsEmptyIfNull()
            .SelectMany(f => f.ComputedFrom.CrsEmptyIfNull()).ToArray();
          // The trend becomes all group sums over all group well counts. For example, groups of
          // 6,000,000 over 2 wells and 4,000,000 over 3 give 10 / 5 = 2.
          var totals = objResults.Where(f => f.Name == SrcParСумма).Sum(f => f.Value) / 1000000;
          var counts = objResults.Where(f => f.Name == "Кол-во скважин")
            .Sum(f => f.Value);
          if (counts > 0)
          {
            parameterResult.TrendValue = totals / counts;
          }
        }
        // Runs only after every parameter is built, so the colours compare finished values.
        foreach (var r in res)
        {
          // Negative trends, group values and contractor values are shown as zero.
          if (r.TrendValue < 0)
          {
            r.TrendValue = 0;
          }
          foreach (var z in r.Objects.CrsEmptyIfNull())
          {
            if (z.Value < 0)
            {
              z.Value = 0;
            }
          }
          foreach (var z in r.Contractors.CrsEmptyIfNull())
          {
            if (z.Value < 0)
            {
              z.Value = 0;
            }
          }
          // Only groups with a positive well count are coloured. Every object MaxBy returns gets
          // red, and every object MinBy returns gets green.
          var objs = r.Objects.CrsEmptyIfNull().Where(f => f.ComputedFrom.Any(a => a.Name == "Кол-во скважин" && a.Value > 0)).ToArray();
          if (objs.Any())
          {
            objs.MaxBy(f => f.Value).ForEach(f => f.Color = ColorRed);
            objs.MinBy(f => f.Value).ForEach(f => f.Color = ColorGreen);
          }
        }
        if (res.Any())
        {
          // Across parameters, the largest trend is marked red and the smallest green. When both
          // pick the same entry, the later green assignment stays.
          res.MaxBy(f => f.TrendValue).ForEach(f => f.Color = ColorRed);
          res.MinBy(f => f.TrendValue).ForEach(f => f.Color = ColorGreen);
        }
        return res.ToArray();
      }
    }
  }
}
