using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using crs.Api;
using crs.Model;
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
      if (!CrsDataHelper.IsFinReader(identity))
      {
        return new ParameterOut[0];
      }
      var culture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
      var res = new List<ParameterOut>();
      using (var db = CrsDataHelper.CreateWellsiteContext())
      {
        var wells = GetVelnenixWellsCollection2(identity, drillType, wellState, start, end, now,
          dn7Gs, dn7Nns, categories, profiles, branchId, localityId, clusterId, wellId, db, true);
        Func<int, int> monthGrp001, quarterGrp001;
        int monthDelta = GetMonthDelta(periodBy, out monthGrp001, out quarterGrp001);
        var time = periodBy == ParameterOut.PeriodGroupModeEnum.Period
          ? new[]
          {
            Tuple.Create(start, end)
          }
          : EnumerableHelper.Generate(start, i => i < end, a => a.AddMonths(monthDelta),
            i => Tuple.Create(i, i.AddMonths(monthDelta))).ToArray();
        var nzWellLookup = db.CrsGetTableFromCache<CRS_iv_nz_well>(f => f).ToLookup(f => f.uidNarZakazWell);
        Func<WellInfo, string> idSelector;
        Func<WellInfo, string> nameSelector;
        GetSelectors(objectGroupMode, out idSelector, out nameSelector);
        Expression<Func<CRS_v_sap_transaction, bool>> filter = f => f.TransactionDate < end;
        if (wellState == WellStateEnum.Drilling)
        {
          filter = f => f.TransactionDate >= start && f.TransactionDate < end;
        }
        var velnenixTaskIds = wells.Select(f => f.VelnenixGtmId).ToArray();
        var costs = GetIvSapAmmountBySet4Analitics(db, identity, drillType, periodBy, filter, velnenixTaskIds,
          start.Year).ToArray();
        var gtmCostLookup = costs.ToLookup(f => f.VelnenixGtmId);
        var plans = CrsPlanHelperEx.GetDrillPlanWellMonths(db, identity, drillType,
          start, end, true);
        foreach (var parameterName in parameters.AsParallel())
        {
          var cpi = GetCostParameters(identity)
            .FirstOrDefault(f => f.Id == parameterName);
          if (cpi == null)
          {
            continue;
          }
          var setsIds = cpi.SetsIds;
          var velnenixWells = wells;
          if (cpi.ProfileType.HasValue)
          {
            velnenixWells = velnenixWells.Where(f => f.Dn7WellType == cpi.ProfileType).ToArray();
          }
          var res001 = new ParameterOut
          {
            Parameter = parameterName,
            Contractors = new ParameterOut.ContractorResult[0],
            DisplayName = cpi.Name,
            Uom = UomMlnRub,
            RoundTo = 3
          };
          res.Add(res001);
          var filteredWells = velnenixWells
            .SelectMany(f => gtmCostLookup[f.VelnenixGtmId])
            .Where(f => setsIds == null || setsIds.Contains(f.UidSet)).ToArray();
          var sas = wellState == WellStateEnum.Drilling
            ? filteredWells.GroupBy(f => f.Date).Select(g => new DailyValues<IvSapAmmountBySet>
            {
              Date = g.Key,
              Values = g.ToArray()
            })
              .ToSortedSet(f => f.Date)
            : null;
          var totalCost = (double) filteredWells.Sum(f => f.Ammount) / 1000000;
          var count001 = wellState == WellStateEnum.Drilling ? velnenixWells.Drilled(start, end).Count() : velnenixWells.Length;
          if (count001 > 0)
          {
            res001.TrendValue = totalCost / count001;
          }
          res001.Contractors = filteredWells.GroupBy(f => new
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
            var velnenixWells003 = velnenixWells.ToArray();
            if (!wellId.HasValue && wellState != WellStateEnum.Drilling)
            {
              velnenixWells003 = velnenixWells003.FilterByState(wellState, range.Item1, range.Item2).ToArray();
            }
            var filteredWells003 = filteredWells.ToArray();
            if (wellState == WellStateEnum.Drilling)
            {
              var item001 = sas.GetViewBetween(new DailyValues<IvSapAmmountBySet>
              {
                Date = range.Item1
              }, new DailyValues<IvSapAmmountBySet>
              {
                Date = range.Item2.AddMilliseconds(-1)
              }).SelectMany(f => f.Values).ToArray();
              filteredWells003 = item001;
            }
            else
            {
              filteredWells003 = filteredWells003.Where(f => f.Date < range.Item2).ToArray();
            }
            var gtmCostLookup003 = filteredWells003.ToLookup(f => f.VelnenixGtmId);
            var grps = velnenixWells003.ToLookup(f => new
            {
              id = idSelector(f),
              name = nameSelector(f)
            });
            foreach (var grp in grps)
            {
              var gVelnenixTasks = grp.ToArray();
              var totalCost003 = gVelnenixTasks.SelectMany(f => gtmCostLookup003[f.VelnenixGtmId]).ToArray().Sum(f => f.Ammount);
              var count003 = wellState == WellStateEnum.Drilling
                ? gVelnenixTasks.Drilled(range.Item1, range.Item2).Count()
                : gVelnenixTasks.Length;
              var plans003 = CrsPlanHelperEx.GetDrillPlanWellMonthsForObjResult(plans, objectGroupMode,
                wellState, grp.Key.id,
                branchId, localityId, range.Item1, range.Item2);
              var profilePrefix = parameterName.Substring(0, parameterName.Length - 36);
              if (profilePrefix.Length > 0 && Enum.TryParse(profilePrefix, out Dn7WellTypeEnum profile))
              {
                plans003 = plans003.Where(f => f.WellType == profile).ToArray();
              }
              var pid001 = Guid.Parse(parameterName.Substring(profilePrefix.Length));
              Func<DrillPlanWellMonth, double> costSelector = f => f.TotalCost;
              if (pid001 == TblSapCalculationSet.Вмр)
              {
                costSelector = f => f.VmrCost;
              }
              else if (pid001 == TblSapCalculationSet.Бурение)
              {
                costSelector = f => f.DrillingCost;
              }
              else if (pid001 == TblSapCalculationSet.Освоение)
              {
                costSelector = f => f.ExplorationCost;
              }
              plans003 = plans003.Where(f => !costSelector(f).IsZero()).ToArray();
              var res002 = new ParameterOut.ObjResult
              {
                ObjId = grp.Key.id,
                DisplayName = grp.Key.name,
                Year = range.Item1.Year,
                Quarter = quarterGrp001(range.Item1.Month),
                Month = monthGrp001(range.Item1.Month)
              };
              var objects001 = res001.Objects.CrsEmptyIfNull().ToList();
              objects001.Add(res002);
              res001.Objects = objects001.ToArray();
              if (count003 > 0)
              {
                res002.Value = ((double) totalCost003 / 1000000) / count003;
              }
              var planCost002 = plans003.Sum(costSelector);
              var planWellCount003 = plans003.Length;
              if (planWellCount003 > 0)
              {
                res002.PlanValue = planCost002 / 1000000 / planWellCount003;
              }
              res002.ComputedFrom = new[]
              {
                new ParameterOut.NameValuePair
                {
                  Name = SrcParСумма,
                  Value = totalCost003,
                  PlanValue = planCost002,
                  Uom = culture.NumberFormat.CurrencySymbol,
                  RoundTo = 2
                },
                new ParameterOut.NameValuePair
                {
                  Name = "Кол-во скважин",
                  Value = count003,
                  PlanValue = planWellCount003,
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
                var nzWells = gVelnenixTasks
                  .Select(f => f.NarZakazWellId).Where(f => f.HasValue)
                  .Select(f => f.Value)
                  .CrsToHashSet();
                var nzWellOfGrps = nzWellLookup
                  .Where(f => nzWells.Contains(f.Key))
                  .SelectMany(f => f)
                  .ToArray();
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
                res002.PlanValue = nzWellOfGrps.Select(f => f.Ammount).Sum().GetValueOrDefault() / 1000000
                  / Math.Max(1, nzWellOfGrps.Select(f => f.uidNarZakazWell).Distinct().Count());
              }
            }
          }
          var objResults = res001.Objects.CrsEmptyIfNull()
            .SelectMany(f => f.ComputedFrom.CrsEmptyIfNull()).ToArray();
          var totals = objResults.Where(f => f.Name == SrcParСумма).Sum(f => f.Value) / 1000000;
          var counts = objResults.Where(f => f.Name == "Кол-во скважин")
            .Sum(f => f.Value);
          if (counts > 0)
          {
            res001.TrendValue = totals / counts;
          }
        }
        foreach (var r in res)
        {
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
          var objs = r.Objects.CrsEmptyIfNull().Where(f => f.ComputedFrom.Any(a => a.Name == "Кол-во скважин" && a.Value > 0)).ToArray();
          if (objs.Any())
          {
            objs.MaxBy(f => f.Value).ForEach(f => f.Color = ColorRed);
            objs.MinBy(f => f.Value).ForEach(f => f.Color = ColorGreen);
          }
        }
        if (res.Any())
        {
          res.MaxBy(f => f.TrendValue).ForEach(f => f.Color = ColorRed);
          res.MinBy(f => f.TrendValue).ForEach(f => f.Color = ColorGreen);
        }
        return res.ToArray();
      }
    }
  }
}
