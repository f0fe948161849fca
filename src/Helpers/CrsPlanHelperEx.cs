/*
 * Builds drill-plan summaries and month-by-month figures for planned wells, limited to the
 * companies the caller's identity may see. Queries over CrsContext load plans, planned wells,
 * drill statistics, work dates and nar-zakaz costs. They are turned into DrillPlanWellMonth rows
 * that get durations, begin/end flags and costs in that order, because cost placement reads the
 * flags. GetTimeRangeData groups the rows by well type and period through WellTypePeriod keys, and
 * CalculatePlannedValues turns each group into parameter values. GetDrillPlanWellMonths keeps its
 * result in MemoryCache under a 30-second sliding expiry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Principal;
using Crs.Db;
using crs.DrillPlan;
using crs.Api;
using CodeJam;
using CodeJam.Collections;
using JetBrains.Annotations;
using LinqToDB;

namespace crs.Helpers
{
  [PublicAPI]
  public static partial class CrsPlanHelperEx
  {
    /// <summary>
    /// Time interval for one well. GetWellDurations first fills it with a whole work phase, then
    /// with one slice per calendar day of that phase.
    /// </summary>
    private class WellBeginEnd
    {
      public DateTime TimeBegin;
      public DateTime TimeEnd;
      public Guid UidWell;
    }

    /// <summary>
    /// Grouping key for the lookups built in GetTimeRangeData. Month and quarter are filled through
    /// the selectors chosen for the period mode, so which fields actually vary between keys depends
    /// on that mode.
    /// </summary>
    private class WellTypePeriod
    {
      public int WellMonth { get; set; }
      public int WellQuarter { get; set; }
      public Dn7WellTypeEnum WellType { get; set; }
      public int WellYear { get; set; }
    }
    /// <summary>
    /// Gives WellTypePeriod value equality. Rows with the same type, year, quarter and month then
    /// land in one lookup group instead of each new key object forming its own group by reference.
    /// </summary>
    private class WellTypePeriodEqualityComparer : IEqualityComparer<WellTypePeriod>
    {
      /// <summary>
      /// Shared instance; the comparer holds no state, so one instance serves every lookup.
      /// </summary>
      public static readonly WellTypePeriodEqualityComparer Default = new WellTypePeriodEqualityComparer();

      public bool Equals(WellTypePeriod x, WellTypePeriod y)
      {
        // Two keys match only when all four fields are equal.
        return x != null
          && x.WellType == y.WellType
          && x.WellMonth == y.WellMonth
          && x.WellQuarter == y.WellQuarter
          && x.WellYear == y.WellYear;
      }

      public int GetHashCode(WellTypePeriod obj)
      {
        // Combines the four fields with XOR, so keys that Equals treats as equal always get the
        // same hash.
        return (int)obj.WellType ^ obj.WellYear ^ obj.WellQuarter ^ obj.WellMonth;
      }
    }

    /// <summary>
    /// Turns each group of well-month rows into one value per parameter, tagged with the group's
    /// type, year, quarter and month. It returns a fixed set of fifteen parameters. Those marked
    /// CanAggregate are plain sums or counts. The rest are ratios: speeds, brigade counts and
    /// per-well averages. GetTimeRangeData later matches period values to base parameters by Id, so
    /// each Id must stay unique and stable.
    /// </summary>
    private static DrillPlanItem.Parameter[] CalculatePlannedValues(ILookup<WellTypePeriod, DrillPlanWellMonth> mdLookup,
      CultureInfo cultureInfo)
    {
      // ReSharper disable UseObjectOrCollectionInitializer
      return new[]
      {
        new DrillPlanItem.Parameter // проходка
        {
          // Each row's metres are divided by 1000 before summing, and the total is rounded to one
          // decimal. Rows of 1200 m and 800 m give 1.2 + 0.8 = 2.0 thousand metres; ComputedFrom
          // keeps the raw 2000 m.
          Id = "penetration",
          DisplayName = "Проходка",
          Uom = "тыс. м.",
          CanAggregate = true,
          Values = mdLookup.Select(g => new DrillPlanItem.ParameterValue
          {
            WellType = g.Key.WellType,
            Year = g.Key.WellYear,
            Quarter = g.Key.WellQuarter,
            Month = g.Key.WellMonth,
            Value = g.Sum(f => f.Penetration / 1000).Round(1),
            ComputedFrom = new[]
            {
              new ParameterOut.NameValuePair
              {
                Name = "Проходка (эфф.)",
                Value = g.Sum(f => f.Penetration),
                Uom = "м",
              }
            },
          }).ToArray()
        },
        new DrillPlanItem.Parameter // скорость бурения
        {
          Id = "rop",
          DisplayName = "Скорость бурения",
          Uom = "Сут./1000 м",
          Values = mdLookup.Select(g =>
          {
            // Durations are stored in seconds and summed here as days, while nПроходка is in
            // thousands of metres. The value is days per 1000 m: 45 days over 3000 m gives 45 / 3
            // = 15.0. Zero penetration yields 0 instead of a division.
            var t1Общее = g.Sum(f => TimeSpan.FromSeconds(f.DrillingDuration).TotalDays);
            var nПроходка = g.Sum(f => f.Penetration) / 1000;
            return new DrillPlanItem.ParameterValue
            {
              WellType = g.Key.WellType,
              Year = g.Key.WellYear,
              Quarter = g.Key.WellQuarter,
              Month = g.Key.WellMonth,
              Value = nПроходка.IsZero() ? 0 : (t1Общее / nПроходка).Round(1),
              ComputedFrom = new[]
              {
                new ParameterOut.NameValuePair
                {
                  Name = "Т Общее",
                  Value = t1Общее,
                  Uom = "сут.",
                },
                new ParameterOut.NameValuePair
                {
                  Name = "Проходка (эфф.)",
                  Value = nПроходка * 1000,
                  Uom = "м",
                }
              },
            };
          }).ToArray()
        },
        new DrillPlanItem.Parameter // Коммерческая скорость
        {
          Id = "vComm",
          DisplayName = "Коммерческая скорость",
          Uom = "м/ст.мес.",
          Values = mdLookup.Select(g =>
          {
            // Summed days are divided by 30, turning them into 30-day periods, so the value is
            // metres per such period. 3000 m over 60 days gives 60 / 30 = 2 and 3000 / 2 = 1500.0.
            // Zero time yields 0.
            var tОбщее = g.Sum(f => TimeSpan.FromSeconds(f.DrillingDuration).TotalDays) / 30;
            var nПроходка = g.Sum(f => f.Penetration);
            return new DrillPlanItem.ParameterValue
            {
              WellType = g.Key.WellType,
              Year = g.Key.WellYear,
              Quarter = g.Key.WellQuarter,
              Month = g.Key.WellMonth,
              Value = tОбщее.IsZero() ? 0 : (nПроходка / tОбщее).Round(1),
              ComputedFrom = new[]
              {
                new ParameterOut.NameValuePair
                {
                  Name = "Т Общее",
                  Value = tОбщее,
                  Uom = "сут.",
                },
                new ParameterOut.NameValuePair
                {
                  Name = "Проходка (эфф.)",
                  Value = nПроходка,
                  Uom = "м",
                }
              },
            };
          }).ToArray()
        },
        new DrillPlanItem.Parameter // Бригад бурения
        {
          Id = "drillingBrigades",
          DisplayName = "Бригад бурения",
          Uom = "шт",
          Values = mdLookup
            .OrderBy(g => g.Key.WellYear)
            .ThenBy(g => g.Key.WellMonth)
            .Select(g =>
            {
              // Total drilling time is kept as a TimeSpan, and the number of distinct calendar
              // months in the group's Months values is counted. Both go to
              // WellInfoCalculator.CalcBrigadesCount. A group with no months gives 0 without
              // calling it. Unlike the other parameters, these values are emitted ordered by year,
              // then month.
              var tОбщее = TimeSpan.FromSeconds(g.Sum(f => f.DrillingDuration));
              var monthCount = g.Select(f => new
              {
                f.Months.Year,
                f.Months.Month,
              })
                .Distinct()
                .Count();
              var nDrillingBrigadesCount = monthCount > 0
                ? WellInfoCalculator.CalcBrigadesCount(tОбщее, monthCount)
                : 0;
              return new DrillPlanItem.ParameterValue
              {
                WellType = g.Key.WellType,
                Year = g.Key.WellYear,
                Quarter = g.Key.WellQuarter,
                Month = g.Key.WellMonth,
                Value = nDrillingBrigadesCount.Round(1),
                ComputedFrom = new[]
                {
                  new ParameterOut.NameValuePair
                  {
                    Name = "Т Общее",
                    Value = tОбщее.TotalDays,
                    Uom = "сут.",
                  }
                },
              };
            }).ToArray()
        },
        new DrillPlanItem.Parameter // Закончено бурением
        {
          Id = "drilledWells",
          DisplayName = "Закончено бурением",
          Uom = "шт.",
          CanAggregate = true,
          Values = mdLookup.Select(g =>
          {
            // Counts rows, not distinct wells, that carry IsEndDrilling. After AsDrilledOrBuilded
            // each finished well leaves one such row per finishing month.
            var v = g.Count(f => f.IsEndDrilling);
            return new DrillPlanItem.ParameterValue
            {
              WellType = g.Key.WellType,
              Year = g.Key.WellYear,
              Quarter = g.Key.WellQuarter,
              Month = g.Key.WellMonth,
              Value = v,
              ComputedFrom = new[]
              {
                new ParameterOut.NameValuePair
                {
                  Name = "Кол-во скважин",
                  Value = v,
                  Uom = "шт",
                }
              },
            };
          }).ToArray()
        },
        new DrillPlanItem.Parameter // Закончено строительством
        {
          Id = "buildedWells",
          DisplayName = "Закончено строительством",
          Uom = "шт.",
          CanAggregate = true,
          Values = mdLookup.Select(g =>
          {
            // Same counting as for drilled wells, using the IsEndBuilding flag.
            var v = g.Count(f => f.IsEndBuilding);
            return new DrillPlanItem.ParameterValue
            {
              WellType = g.Key.WellType,
              Year = g.Key.WellYear,
              Quarter = g.Key.WellQuarter,
              Month = g.Key.WellMonth,
              Value = v,
              ComputedFrom = new[]
              {
                new ParameterOut.NameValuePair
                {
                  Name = "Кол-во скважин",
                  Value = v,
                  Uom = "шт",
                }
              },
            };
          }).ToArray()
        },
        new DrillPlanItem.Parameter // Ввод скважин
        {
          Id = "enteredWells",
          DisplayName = "Ввод скважин",
          Uom = "шт.",
          CanAggregate = true,
          Values = mdLookup.Select(g =>
          {
            // Counts rows whose month contains the exploitation start, which only
            // GetDrillPlanWellMonth sets.
            var v = g.Count(f => f.IsBeginExploitation);
            return new DrillPlanItem.ParameterValue
            {
              WellType = g.Key.WellType,
              Year = g.Key.WellYear,
              Quarter = g.Key.WellQuarter,
              Month = g.Key.WellMonth,
              Value = v,
              ComputedFrom = new[]
              {
                new ParameterOut.NameValuePair
                {
                  Name = "Кол-во скважин",
                  Value = v,
                  Uom = "шт",
                }
              },
            };
          }).ToArray()
        },
        new DrillPlanItem.Parameter
        {
          Id = "0B8C02DF-87DF-4208-8F21-FA85EF8EA83D",
          DisplayName = "Общая стоимость",
          Uom = "млн.р.",
          CanAggregate = true,
          Values = mdLookup.Select(g => new DrillPlanItem.ParameterValue
          {
            WellType = g.Key.WellType,
            Year = g.Key.WellYear,
            Quarter = g.Key.WellQuarter,
            Month = g.Key.WellMonth,
            Value = g.Sum(f => f.MonthCost / 1000000).Round(1),
          }).ToArray()
        },
        new DrillPlanItem.Parameter // средняя стоимость 1 скв
        {
          Id = ParameterOut.ApiParCostAllByWell,
          DisplayName = "Стоимость скважины",
          Uom = "млн.р./скв.",
          Values = mdLookup.Select(g =>
          {
            // Average full cost per distinct planned well in the group, in millions. Two wells
            // with MonthCost totalling 30e6 give 30e6 / 1e6 / 2 = 15.0. An empty well count gives
            // 0.
            var nSkvCount = g.Select(f => f.PlannedWellId).Distinct().Count();
            var t1Ликвидации = g.Sum(f => f.MonthCost);
            return new DrillPlanItem.ParameterValue
            {
              WellType = g.Key.WellType,
              Year = g.Key.WellYear,
              Quarter = g.Key.WellQuarter,
              Month = g.Key.WellMonth,
              Value = nSkvCount == 0
                ? 0
                : (t1Ликвидации / 1e6 / nSkvCount).Round(1),
              ComputedFrom = new[]
              {
                new ParameterOut.NameValuePair
                {
                  Name = "Т ликвидации",
                  Value = t1Ликвидации,
                  Uom = cultureInfo.NumberFormat.CurrencySymbol,
                },
                new ParameterOut.NameValuePair
                {
                  Name = "Кол-во скважин",
                  Value = nSkvCount,
                  Uom = "шт",
                }
              },
            };
          }).ToArray()
        },
        new DrillPlanItem.Parameter
        {
          Id = "9E54E6B7-9B8A-4831-8AEF-A16242B7E90B",
          DisplayName = "Стоимость ВМР",
          Uom = "млн.р.",
          CanAggregate = true,
          Values = mdLookup.Select(g =>
          {
            // Sum of VMR cost over rows whose cost IsZero does not treat as zero; the value is in
            // millions rounded to one decimal.
            var t1Ликвидации = g
              .Where(f => !f.VmrCost.IsZero())
              .ToArray()
              .Sum(f => f.VmrCost);
            return new DrillPlanItem.ParameterValue
            {
              WellType = g.Key.WellType,
              Year = g.Key.WellYear,
              Quarter = g.Key.WellQuarter,
              Month = g.Key.WellMonth,
              Value = (t1Ликвидации / 1e6).Round(1),
              ComputedFrom = new[]
              {
                new ParameterOut.NameValuePair
                {
                  Name = "Т ликвидации",
                  Value = t1Ликвидации,
                  Uom = cultureInfo.NumberFormat.CurrencySymbol,
                },
              },
            };
          }).ToArray()
        },
        new DrillPlanItem.Parameter // средняя стоимость ВМР 1 скв
        {
          Id = ParameterOut.ApiParCostVmrByWell,
          DisplayName = "Стоимость ВМР",
          Uom = "млн.р./скв.",
          Values = mdLookup.Select(g =>
          {
            // Only rows with a non-zero VMR cost are kept before counting wells, so wells without
            // VMR cost in the group do not lower the average. Well A at 10e6 and well B at 0 give
            // 10.0, not 5.0.
            var filteredItems = g
              .Where(f => !f.VmrCost.IsZero())
              .ToArray();
            var nSkvCount = filteredItems.Select(f => f.PlannedWellId).Distinct().Count();
            var t1Ликвидации = filteredItems.Sum(f => f.VmrCost);
            return new DrillPlanItem.ParameterValue
            {
              WellType = g.Key.WellType,
              Year = g.Key.WellYear,
              Quarter = g.Key.WellQuarter,
              Month = g.Key.WellMonth,
              Value = nSkvCount == 0
                ? 0
                : (t1Ликвидации / 1e6 / nSkvCount).Round(1),
              ComputedFrom = new[]
              {
                new ParameterOut.NameValuePair
                {
                  Name = "Т ликвидации",
                  Value = t1Ликвидации,
                  Uom = cultureInfo.NumberFormat.CurrencySymbol,
                },
                new ParameterOut.NameValuePair
                {
                  Name = "Кол-во скважин",
                  Value = nSkvCount,
                  Uom = "шт",
                }
              },
            };
          }).ToArray()
        },
        new DrillPlanItem.Parameter
        {
          Id = "E1256C93-B36C-4036-8889-4B6E993C4B6A",
          DisplayName = "Стоимость бурения",
          Uom = "млн.р.",
          CanAggregate = true,
          Values = mdLookup.Select(g => new DrillPlanItem.ParameterValue
          {
            WellType = g.Key.WellType,
            Year = g.Key.WellYear,
            Quarter = g.Key.WellQuarter,
            Month = g.Key.WellMonth,
            Value = g.Sum(f => f.DrillingCost / 1e6).Round(1),
          }).ToArray()
        },
        new DrillPlanItem.Parameter // средняя стоимость буров 1 скв
        {
          Id = ParameterOut.ApiParCostDrillingByWell,
          DisplayName = "Стоимость бурения",
          Uom = "млн.р./скв.",
          Values = mdLookup.Select(g =>
          {
            // Same per-well averaging as for VMR, using drilling cost, so only wells with drilling
            // cost in the group are counted.
            var filteredItems = g
              .Where(f => !f.DrillingCost.IsZero())
              .ToArray();
            var nSkvCount = filteredItems.Select(f => f.PlannedWellId).Distinct().Count();
            var t1Ликвидации = filteredItems.Sum(f => f.DrillingCost);
            return new DrillPlanItem.ParameterValue
            {
              WellType = g.Key.WellType,
              Year = g.Key.WellYear,
              Quarter = g.Key.WellQuarter,
              Month = g.Key.WellMonth,
              Value = nSkvCount == 0
                ? 0
                : (t1Ликвидации / 1e6 / nSkvCount).Round(1),
              ComputedFrom = new[]
              {
                new ParameterOut.NameValuePair
                {
                  Name = "Т ликвидации",
                  Value = t1Ликвидации,
                  Uom = cultureInfo.NumberFormat.CurrencySymbol,
                },
                new ParameterOut.NameValuePair
                {
                  Name = "Кол-во скважин",
                  Value = nSkvCount,
                  Uom = "шт",
                }
              },
            };
          }).ToArray()
        },
        new DrillPlanItem.Parameter
        {
          Id = "ED7F2C55-E170-483B-B7A3-821C6109082B",
          DisplayName = "Стоимость освоения",
          Uom = "млн.р.",
          CanAggregate = true,
          Values = mdLookup.Select(g => new DrillPlanItem.ParameterValue
          {
            WellType = g.Key.WellType,
            Year = g.Key.WellYear,
            Quarter = g.Key.WellQuarter,
            Month = g.Key.WellMonth,
            Value = g.Sum(f => f.ExplorationCost / 1e6).Round(1),
          }).ToArray()
        },
        new DrillPlanItem.Parameter // ОСВОЕНИЕ 1 скв
        {
          Id = ParameterOut.ApiParCostExplorationByWell,
          DisplayName = "Стоимость освоения",
          Uom = "млн.р./скв.",
          Values = mdLookup.Select(g =>
          {
            // Same per-well averaging, using exploration cost.
            var filteredItems = g
              .Where(f => !f.ExplorationCost.IsZero())
              .ToArray();
            var nSkvCount = filteredItems.Select(f => f.PlannedWellId).Distinct().Count();
            var t1Ликвидации = filteredItems.Sum(f => f.ExplorationCost);
            return new DrillPlanItem.ParameterValue
            {
              WellType = g.Key.WellType,
              Year = g.Key.WellYear,
              Quarter = g.Key.WellQuarter,
              Month = g.Key.WellMonth,
              Value = nSkvCount == 0
                ? 0
                : (t1Ликвидации / 1e6 / nSkvCount).Round(1),
              ComputedFrom = new[]
              {
                new ParameterOut.NameValuePair
                {
                  Name = "Т ликвидации",
                  Value = t1Ликвидации,
                  Uom = cultureInfo.NumberFormat.CurrencySymbol,
                },
                new ParameterOut.NameValuePair
                {
                  Name = "Кол-во скважин",
                  Value = nSkvCount,
                  Uom = "шт",
                }
              },
            };
          }).ToArray()
        },
      };
    }

    /// <summary>
    /// Opens its own context, which is disposed once the private overload has built the plan and
    /// all its parameter sets.
    /// </summary>
    [NotNull]
    public static DrillPlanItem GetDrillPlan([NotNull] IIdentity identity, Guid planId)
    {
      using (var ctx = CrsDataHelper.CreateWellsiteContext())
        return GetDrillPlan(ctx, identity, planId);
    }

    /// <summary>
    /// Convenience form that opens and disposes its own context.
    /// </summary>
    [NotNull, ItemNotNull]
    public static DrillPlanItem[] GetDrillPlans([NotNull] IIdentity identity)
    {
      using (var ctx = CrsDataHelper.CreateWellsiteContext())
        return GetDrillPlans(ctx, identity);
    }

    /// <summary>
    /// Plans are read first, then get display names from their enum values outside the query. The
    /// result is ordered by drill type, then type name, then plan name.
    /// </summary>
    [NotNull, ItemNotNull]
    public static DrillPlanItem[] GetDrillPlans(CrsContext ctx, [NotNull] IIdentity identity)
    {
      var data = GetDrillPlansQuery(ctx, identity).ToArray();
      foreach (var plan in data)
      {
        plan.PlanTypeName = plan.PlanTypeId.GetEnumDisplayName();
        plan.PlanStatusName = plan.PlanStatus.GetEnumDisplayName();
        plan.PlanDrillTypeName = plan.PlanDrillType.GetEnumDisplayName();
      }
      return data.OrderBy(f => f.PlanDrillType).ThenBy(f => f.PlanTypeName).ThenBy(f => f.PlanName).ToArray();
    }

    /// <summary>
    /// Filters already loaded rows in memory: by branch, then locality, then the target object,
    /// then well state, then the half-open date window from t1 up to but not including t2Exclusive.
    /// Every object case jumps to Всего, so all of them get the state and date filtering. An
    /// unknown mode throws ArgumentOutOfRangeException.
    /// </summary>
    [NotNull, ItemNotNull]
    public static DrillPlanWellMonth[] GetDrillPlanWellMonthsForObjResult(
      [NotNull, ItemNotNull] DrillPlanWellMonth[] planData,
      ParameterOut.ObjectGroupModeEnum targetObject,
      WellStateEnum wellState,
      string objKeyId,
      Guid? branchId,
      Guid? localityId,
      DateTime t1,
      DateTime t2Exclusive)
    {
      // фильтрация по НГДУ
      if (branchId != null)
        planData = planData.Where(f => f.DzoId == branchId.Value).ToArray();

      // фильтрация по месторождению
      if (localityId != null)
        planData = planData.Where(f => f.LocalityId == localityId.Value).ToArray();

      switch (targetObject)
      {
        case ParameterOut.ObjectGroupModeEnum.Нгду:
          // objKeyId must be a Guid string for this mode and for Месторождение; Guid.Parse throws
          // FormatException otherwise. It is parsed again for each row inside the lambda.
          planData = planData.Where(f => f.DzoId == Guid.Parse(objKeyId)).ToArray();
          goto case ParameterOut.ObjectGroupModeEnum.Всего;
        case ParameterOut.ObjectGroupModeEnum.Месторождение:
          planData = planData.Where(f => f.LocalityId == Guid.Parse(objKeyId)).ToArray();
          goto case ParameterOut.ObjectGroupModeEnum.Всего;
        case ParameterOut.ObjectGroupModeEnum.КустоваяПлощадка:
        case ParameterOut.ObjectGroupModeEnum.Скважина:
          // Pad and single-well modes have no plan rows, so every row is dropped here.
          planData = planData.Where(f => false).ToArray();
          goto case ParameterOut.ObjectGroupModeEnum.Всего;
        case ParameterOut.ObjectGroupModeEnum.ТипСкважины:
          // The integer subtype is cast to the Gs or Nns enum depending on the well type, and the
          // enum member name is compared with objKeyId.
          planData = planData
            .Where(f => (f.WellType == Dn7WellTypeEnum.Gs
                ? ((Dn7GsEnum)f.Dn7Subtype).ToString()
                : ((Dn7NnsEnum)f.Dn7Subtype).ToString()) == objKeyId)
            .ToArray();
          goto case ParameterOut.ObjectGroupModeEnum.Всего;
        case ParameterOut.ObjectGroupModeEnum.Всего:
          // Drilled and Builded replace the rows with one whole-well total row per finishing
          // month. This happens before the date filter, so a well counts in the window when its
          // finishing month falls inside it, even if its penetration and costs came from earlier
          // months.
          switch (wellState)
          {
            case WellStateEnum.Drilled:
              planData = planData.AsDrilledOrBuilded(f => f.IsEndDrilling).ToArray();
              break;
            case WellStateEnum.Builded:
              planData = planData.AsDrilledOrBuilded(f => f.IsEndBuilding).ToArray();
              break;
          }
          planData = planData
            .Where(f => f.Date() >= t1 && f.Date() < t2Exclusive)
            .ToArray();
          return planData;
        default:
          throw new ArgumentOutOfRangeException(nameof(targetObject));
      }
    }

    /// <summary>
    /// Loads drill-stat rows for the given plans and fills zero durations from planned work dates.
    /// It then attaches type, subtype, company and locality from the planned well, and sets
    /// begin/end flags by calendar month. The row in the month of the well's latest date is marked
    /// as building end. When withCost is set, phase costs are spread over the months.
    /// </summary>
    [NotNull, ItemNotNull]
    public static DrillPlanWellMonth[] GetPlannedWellInfoByMonths([NotNull] CrsContext ctx,
      [NotNull] IIdentity identity, bool withCost, params Guid[] uidDrillPlan)
    {
      // Stats rows are restricted to the requested plans in the database query.
      var result = GetPlannedWellInfoByMonthsQuery(identity, ctx)
        .Where(f => uidDrillPlan.Contains(f.PlanId))
        .ToArray();

      var drillPlans = GetPlannedWellsQuery(ctx, identity);

      // Keyed by planned well; if the query yields the same well more than once, the first row is
      // kept.
      var drillPlanWells =
        drillPlans
          .Where(f => uidDrillPlan.Contains(f.PlanId))
          .ToDictionary(
            f => f.PlannedWellId,
            DictionaryDuplicate.FirstWins);

      // Work dates per planned well, used for both duration fallback and flags.
      var wellDates = GetPlannedWells2Query(ctx, identity, uidDrillPlan)
        .ToDictionary(f => f.PlannedWellId);

      // Three maps from (well, year, month) to seconds. VMR and exploration are built only for
      // wells with both their begin and end dates; drilling dates are non-nullable, so every well
      // gets a drilling map entry.
      var vmrDurProj = GetWellDurations(wellDates.Values,
        predicate: f => f.VmrTimeBegin != null && f.VmrTimeEnd != null,
        selector: f => new WellBeginEnd {UidWell = f.PlannedWellId, TimeBegin = f.VmrTimeBegin.Value, TimeEnd = f.VmrTimeEnd.Value});
      var drillDurProj = GetWellDurations(wellDates.Values,
        predicate: f => true,
        selector: f => new WellBeginEnd { UidWell = f.PlannedWellId, TimeBegin = f.DrillingTimeBegin, TimeEnd = f.DrillingTimeEnd });
      var expDurProj = GetWellDurations(wellDates.Values,
        predicate: f => f.ExplorationTimeBegin != null && f.ExplorationTimeEnd != null,
        selector: f => new WellBeginEnd { UidWell = f.PlannedWellId, TimeBegin = f.ExplorationTimeBegin.Value, TimeEnd = f.ExplorationTimeEnd.Value });

      var wellCosts = new Dictionary<Guid, DrillPlanWellCost>();
      if (withCost)
        wellCosts = GetPlannedWells3Query(ctx, identity, uidDrillPlan)
          .ToDictionary(f => f.PlannedWellId);

      // Durations are replaced only when the stored value is 0, so recorded statistics win over
      // durations derived from planned dates.
      foreach (var state in result)
      {
        var key = Tuple.Create(state.PlannedWellId, state.WellYear, state.WellMonth);

        if (state.VmrDuration == 0)
          state.VmrDuration = vmrDurProj.CrsGetValueOrDefault(key, 0);
        if (state.DrillingDuration == 0)
          state.DrillingDuration = drillDurProj.CrsGetValueOrDefault(key, 0);
        if (state.ExplorationDuration == 0)
          state.ExplorationDuration = expDurProj.CrsGetValueOrDefault(key, 0);

        // Each stats row's well is expected among drillPlanWells: both come from
        // GetPlannedWellsQuery with the same plan filter, and the indexer throws
        // KeyNotFoundException for a missing key.
        var drillPlanWell = drillPlanWells[state.PlannedWellId];
        state.WellType = drillPlanWell.Dn7WellType;
        // A missing subtype becomes the enum's default value.
        state.Dn7Subtype = drillPlanWell.Dn7WellSubType ?? default;
        // PlanDzoId comes from the plan query as a Guid string and is parsed back here.
        state.DzoId = Guid.Parse(drillPlanWell.PlanDzoId);
        state.LocalityId = drillPlanWell.LocalityId;

        // Each flag compares a phase date's calendar year and month with the row's month; nullable
        // dates that are absent leave their flags false.
        var wellDate = wellDates.CrsGetValueOrDefault(state.PlannedWellId);
        if (wellDate != null)
        {
          // ReSharper disable PossibleInvalidOperationException
          state.IsBeginVmr = wellDate.VmrTimeBegin != null
            && wellDate.VmrTimeBegin.Value.Year == state.WellYear
            && wellDate.VmrTimeBegin.Value.Month == state.WellMonth;
          state.IsEndVmr = wellDate.VmrTimeEnd != null
            && wellDate.VmrTimeEnd.Value.Year == state.WellYear
            && wellDate.VmrTimeEnd.Value.Month == state.WellMonth;
          // ReSharper enable PossibleInvalidOperationException

          state.IsBeginDrilling = wellDate.DrillingTimeBegin.Year == state.WellYear
            && wellDate.DrillingTimeBegin.Month == state.WellMonth;
          state.IsEndDrilling = wellDate.DrillingTimeEnd.Year == state.WellYear
            && wellDate.DrillingTimeEnd.Month == state.WellMonth;

          // ReSharper disable PossibleInvalidOperationException
          state.IsBeginExploration = wellDate.ExplorationTimeBegin != null
            && wellDate.ExplorationTimeBegin.Value.Year == state.WellYear
            && wellDate.ExplorationTimeBegin.Value.Month == state.WellMonth;
          state.IsEndExploration = wellDate.ExplorationTimeEnd != null
            && wellDate.ExplorationTimeEnd.Value.Year == state.WellYear
            && wellDate.ExplorationTimeEnd.Value.Month == state.WellMonth;
          // ReSharper enable PossibleInvalidOperationException
        }
      }

      // The latest of the six phase dates decides the building-end month; Max on nullable values
      // ignores nulls. If exploration ends a month after drilling, the later month's row is
      // flagged. If the well has no stats row for that month, no row is flagged.
      foreach (var wellDate in wellDates.Values)
      {
        var maxDt = new[]
        {
          wellDate.VmrTimeBegin, wellDate.VmrTimeEnd,
          wellDate.DrillingTimeBegin, wellDate.DrillingTimeEnd,
          wellDate.ExplorationTimeBegin, wellDate.ExplorationTimeEnd
        }.Max();

        if (maxDt != null)
        {
          var drillPlanWell = result
            .FirstOrDefault(f => f.PlannedWellId == wellDate.PlannedWellId
              && f.WellYear == maxDt.Value.Year
              && f.WellMonth == maxDt.Value.Month);
          if (drillPlanWell != null)
            drillPlanWell.IsEndBuilding = true;
        }
      }

      // Cost placement runs per well and only for wells with a cost record. When withCost is false
      // the dictionary stays empty, so every well is skipped and costs stay as loaded.
      var byWells = result.ToLookup(f => f.PlannedWellId);
      foreach (var group in byWells)
      {
        var wellCost = wellCosts.CrsGetValueOrDefault(group.Key);
        if (wellCost == null)
          continue;

        // Chronological order matters: the fallback placements below book a cost in the first
        // qualifying month only.
        var items = group.OrderBy(f => f.WellYear).ThenBy(f => f.WellMonth).ToArray();
        if (!items.Any())
          continue;

        // update costs
        var foundVmr = false;
        var foundExpl = false;
        foreach (var item in items)
        {
          // MonthCost is rebuilt from the phase costs booked in this month, so any earlier value
          // is discarded.
          item.MonthCost = 0;
          if (item.IsEndVmr)
          {
            item.VmrCost = wellCost.VmrCost ?? default;
            item.MonthCost += item.VmrCost;
            foundVmr = true;
          }
          if (item.IsEndDrilling)
          {
            item.DrillingCost = wellCost.DrillingCost ?? default;
            item.MonthCost += item.DrillingCost;
          }
          if (item.IsEndExploration)
          {
            item.ExplorationCost = wellCost.ExplorationCost ?? default;
            item.MonthCost += item.ExplorationCost;
            foundExpl = true;
          }
          if (item.IsEndBuilding)
          {
            item.TotalCost = wellCost.TotalCost ?? default;
          }

          // If no VMR end has been seen by the time drilling begins, the VMR cost is booked in the
          // drilling start month instead.
          if (!foundVmr && item.IsBeginDrilling)
          {
            item.VmrCost = wellCost.VmrCost ?? default;
            item.MonthCost += item.VmrCost;
            foundVmr = true;
          }
          // If no exploration end has been seen, the exploration cost is booked in the
          // building-end month.
          if (!foundExpl && item.IsEndBuilding)
          {
            item.ExplorationCost = wellCost.ExplorationCost ?? default;
            item.MonthCost += item.ExplorationCost;
            foundExpl = true;
          }
        }

        // Any shortfall against the well's total cost is added to the building-end month and never
        // subtracted. A total of 100 with 85 already spread adds 15; with 110 already spread
        // nothing changes.
        var endBuilding = items.FirstOrDefault(f => f.IsEndBuilding);
        if (endBuilding != null)
        {
          var calcedCost = items.Sum(f => f.MonthCost);
          var fixCost = Math.Max(0, (wellCost.TotalCost ?? default) - calcedCost);
          if (!fixCost.IsZero() && fixCost > 0)
            endBuilding.MonthCost += fixCost;
        }
      }
      return result;
    }

    /// <summary>
    /// Skips wells without works and orders the rest by earliest work start. Each well's MonthData
    /// is expanded into rows, and all rows are sorted by year and month. OrderBy is stable, so
    /// within a month the wells keep their start order.
    /// </summary>
    [NotNull, ItemNotNull]
    public static DrillPlanWellMonth[] GetPlannedWellInfoByMonths(
      [NotNull, ItemNotNull] this IEnumerable<PlanWellInfo> wells)
    {
      var result = new List<DrillPlanWellMonth>();

      foreach (var well in wells.Where(f => f.Works != null && f.Works.Any()).OrderBy(w => w.Works.Min(f => f.BeginDate)))
      {
        var months = well.MonthData().ToArray();
        if (months.Length == 0)
          continue;

        var data = months
          .Select(f => GetDrillPlanWellMonth(f, well))
          .ToArray();
        result.AddRange(data);
      }

      return result
        .OrderBy(f => f.WellYear)
        .ThenBy(f => f.WellMonth)
        .ToArray();
    }

    /// <summary>
    /// Joins planned wells to their monthly drill statistics. Durations are converted to seconds by
    /// multiplying by 86400, so 1.5 gives 129600. A missing penetration becomes 0.
    /// </summary>
    public static IQueryable<DrillPlanWellMonth> GetPlannedWellInfoByMonthsQuery(
      IIdentity identity, CrsContext ctx)
    {
      var drillPlans = GetPlannedWellsQuery(ctx, identity);

      var drillStats = ctx.CRS_drill_stat;

      return
        from drillWell in drillPlans
        join drillStat in drillStats on drillWell.PlannedWellId equals drillStat.uidWell
        select new DrillPlanWellMonth
        {
          PlanId = drillWell.PlanId,
          PlanDrillType = drillWell.PlanDrillType,
          PlannedWellId = drillWell.PlannedWellId,

          WellYear = drillStat.year,
          WellMonth = drillStat.month,
          Months = new DateTime(drillStat.year, drillStat.month, 1),
          Penetration = drillStat.penetration ?? 0,
          VmrDuration = Convert.ToInt64(drillStat.vmrDuration * (24 * 60 * 60)),
          DrillingDuration = Convert.ToInt64(drillStat.drillingDuration * (24 * 60 * 60)),
          ExplorationDuration = Convert.ToInt64(drillStat.explorationDuration * (24 * 60 * 60)),
        };
    }

    /// <summary>
    /// Opens its own context; each filter applies only when its argument is non-null.
    /// </summary>
    [NotNull, ItemNotNull]
    public static DrillPlanWell[] GetPlannedWells(
      IIdentity identity,
      Guid? uidPlan = null,
      int? year = null,
      DrillTypeEnum? drillType = null,
      DrillPlanType? planType = null,
      DrillPlanStatusEnum? planStatus = null)
    {
      using (var ctx = CrsDataHelper.CreateWellsiteContext())
      {
        var query = GetPlannedWellsQuery(ctx, identity);
        return GetPlannedWells(uidPlan, year, drillType, planType, planStatus, query);
      }
    }

    /// <summary>
    /// Планы бурения ДЗО, доступных пользователю (действующие версии)
    /// </summary>
    public static IQueryable<DrillPlanItem> GetDrillPlansQuery(CrsContext ctx, IIdentity identity)
    {
      // The company list comes from the identity's allowed companies. The company id is exposed as
      // a string, and unknown kind codes map to DrillTypeEnum.Undefined.
      var dzos = CrsDataHelper.GetAllowedDzo(identity);
      return from p in ctx.CRS_v_drill_plan
             where p.timeObsolete == null && dzos.Contains(p.uidCompany)
             select new DrillPlanItem
             {
               PlanId = p.dbid,
               PlanName = p.name,
               PlanYear = p.year,
               PlanDzoId = p.uidCompany.ToString(),
               PlanTypeId = (DrillPlanType)p.status,
               PlanStatus = (DrillPlanStatusEnum)p.reviewStatus,
               PlanDrillType = p.uidKind == (int)DrillPlanKind.PlanCommon ? DrillTypeEnum.Bur
                 : p.uidKind == (int)DrillPlanKind.Krs ? DrillTypeEnum.Krs
                 : p.uidKind == (int)DrillPlanKind.Exploratory ? DrillTypeEnum.Exploratory
                 : DrillTypeEnum.Undefined,
             };
    }

    /// <summary>
    /// Скважины планов бурения; месторождение — по фактической скважине, с которой связана плановая
    /// </summary>
    public static IQueryable<DrillPlanWell> GetPlannedWellsQuery(CrsContext ctx, IIdentity identity)
    {
      // Left join to the actual well: without a match LocalityId is Guid.Empty. A missing dn7kind
      // is read as Gs.
      return from p in GetDrillPlansQuery(ctx, identity)
             join w in ctx.CRS_ref_well on p.PlanId equals w.uidDrillPlan
             from vw in ctx.CRS_velnenix_well.Where(v => v.uidVelnenixGtm == w.uidWSWell).DefaultIfEmpty()
             select new DrillPlanWell
             {
               PlanId = p.PlanId,
               PlannedWellId = w.dbid,
               PlanYear = p.PlanYear,
               PlanDrillType = p.PlanDrillType,
               PlanTypeId = p.PlanTypeId,
               PlanStatus = p.PlanStatus,
               PlanDzoId = p.PlanDzoId,
               Dn7WellType = (Dn7WellTypeEnum)(w.dn7kind ?? (int)Dn7WellTypeEnum.Gs),
               Dn7WellSubType = w.dn7type,
               LocalityId = vw == null ? Guid.Empty : vw.uidVelnenixLocality,
             };
    }

    /// <summary>
    /// Стоимость плановых скважин по наряд-заказу: ВМР, бурение, освоение и всего
    /// </summary>
    public static IEnumerable<DrillPlanWellCost> GetPlannedWells3Query(CrsContext ctx, IIdentity identity, Guid[] planIds)
    {
      // A null planIds keeps every visible plan. Only planned wells linked to a nar-zakaz well are
      // costed. Their complex costs are loaded in one query and grouped by nar-zakaz well.
      var wells = GetPlannedWellsQuery(ctx, identity);
      if (planIds != null)
        wells = wells.Where(f => planIds.Contains(f.PlanId));

      var nzWells = (from w in wells
                     join rw in ctx.CRS_ref_well on w.PlannedWellId equals rw.dbid
                     where rw.uidNarZakazWell != null
                     select new { w.PlannedWellId, NzWellId = rw.uidNarZakazWell.Value })
        .ToArray();
      var nzWellIds = nzWells.Select(f => f.NzWellId).Distinct().ToArray();
      var complexCosts = NzHelper.GetNzWellComplexCostQuery(ctx)
        .Where(f => nzWellIds.Contains(f.NzWellId))
        .ToArray()
        .ToLookup(f => f.NzWellId);

      return nzWells
        .Select(f =>
        {
          // The lookup indexer gives an empty group for a well without complexes, so all its costs
          // become 0. Phase costs sum complexes whose names match the phase pattern; the total
          // sums every complex, matched or not.
          var costs = complexCosts[f.NzWellId].ToArray();
          return new DrillPlanWellCost
          {
            PlannedWellId = f.PlannedWellId,
            VmrCost = costs.Where(c => c.NzComplexName.CrsVbLike(NzHelper.NzVbLikeВмр)).Sum(c => c.TotalNzComplexCost),
            DrillingCost = costs.Where(c => c.NzComplexName.CrsVbLike(NzHelper.NzVbLikeБурение)).Sum(c => c.TotalNzComplexCost),
            ExplorationCost = costs.Where(c => c.NzComplexName.CrsVbLike(NzHelper.NzVbLikeОсвоение)).Sum(c => c.TotalNzComplexCost),
            TotalCost = costs.Sum(c => c.TotalNzComplexCost),
          };
        })
        .ToArray();
    }

    /// <summary>
    /// Collapses drill works per plan and well into phase dates, using only works whose begin
    /// precedes their end. Drilling dates are non-nullable; the other phases are null when their
    /// work is absent.
    /// </summary>
    public static IQueryable<DrillPlanWellDates> GetPlannedWells2Query(CrsContext ctx,
      IIdentity identity, Guid[] planIds)
    {
      var planQuery = GetDrillPlansQuery(ctx, identity);
      if (planIds != null)
        planQuery = planQuery.Where(f => planIds.Contains(f.PlanId));

      var planIdsQuery = planQuery.Select(f => f.PlanId);
      return from work in ctx.CRS_drill_work
                           where planIdsQuery.Contains(work.uidDrillPlan.Value)
                             && work.beginDate < work.endDate
                           group work by new { work.uidDrillPlan, work.uidWell } into g
                           select new DrillPlanWellDates
                           {
                             PlanId = g.Key.uidDrillPlan.Value,
                             PlannedWellId = g.Key.uidWell.Value,
                             VmrTimeBegin = g.Where(f => f.uidWork == RefWorkItems.Монтаж).Select(f => (DateTime?)f.beginDate).FirstOrDefault(),
                             VmrTimeEnd = g.Where(f => f.uidWork == RefWorkItems.Монтаж).Select(f => (DateTime?)f.endDate).FirstOrDefault(),
                             DrillingTimeBegin = g.Where(f => f.uidWork == RefWorkItems.Бурение).Select(f => f.beginDate).First(),
                             DrillingTimeEnd = g.Where(f => f.uidWork == RefWorkItems.Бурение).Select(f => f.endDate).First(),
                             ExplorationTimeBegin = g.Where(f => f.uidWork == RefWorkItems.Освоение).Select(f => (DateTime?)f.beginDate).FirstOrDefault(),
                             ExplorationTimeEnd = g.Where(f => f.uidWork == RefWorkItems.Освоение).Select(f => (DateTime?)f.endDate).FirstOrDefault(),
                             ExploitationTimeBegin = g.Where(f => f.uidWork == RefWorkItems.ВводВЭксплуатацию).Select(f => (DateTime?)f.beginDate).FirstOrDefault(),
                           };
    }

    /// <summary>
    /// Costs for every visible plan, read through a context opened and disposed here.
    /// </summary>
    [NotNull, ItemNotNull]
    public static DrillPlanWellCost[] GetPlannedWellsCost([NotNull] IIdentity identity)
    {
      using (var ctx = CrsDataHelper.CreateWellsiteContext())
        return GetPlannedWells3Query(ctx, identity, null).ToArray();
    }

    /// <summary>
    /// Work dates for every visible plan, read through a context opened and disposed here.
    /// </summary>
    [NotNull, ItemNotNull]
    public static DrillPlanWellDates[] GetPlannedWellsDates([NotNull] IIdentity identity)
    {
      using (var ctx = CrsDataHelper.CreateWellsiteContext())
        return GetPlannedWells2Query(ctx, identity, null).ToArray();
    }

    /// <summary>
    /// For each row meeting the condition, a clone is made and its measures and costs are
    /// overwritten with sums over all rows of the same well. Three rows of 500, 700 and 300 m, with
    /// the drilling end on the last, become one row of 1500 m. Cloning leaves the source rows
    /// unchanged for later calls.
    /// </summary>
    private static IEnumerable<DrillPlanWellMonth> AsDrilledOrBuilded(this DrillPlanWellMonth[] src,
      Func<DrillPlanWellMonth, bool> condition)
    {
      var mdLookup = src.ToLookup(f => f.PlannedWellId);
      var result = src
        .Where(condition)
        .Select(t => (DrillPlanWellMonth)t.Clone())
        .ToList();

      foreach (var item in result)
      {
        item.Penetration = mdLookup[item.PlannedWellId].Sum(f => f.Penetration);
        item.VmrDuration = mdLookup[item.PlannedWellId].Sum(f => f.VmrDuration);
        item.DrillingDuration = mdLookup[item.PlannedWellId].Sum(f => f.DrillingDuration);
        item.ExplorationDuration = mdLookup[item.PlannedWellId].Sum(f => f.ExplorationDuration);

        item.VmrCost = mdLookup[item.PlannedWellId].Sum(f => f.VmrCost);
        item.DrillingCost = mdLookup[item.PlannedWellId].Sum(f => f.DrillingCost);
        item.ExplorationCost = mdLookup[item.PlannedWellId].Sum(f => f.ExplorationCost);
        item.TotalCost = mdLookup[item.PlannedWellId].Sum(f => f.TotalCost);
      }

      return result;
    }

    /// <summary>
    /// Returns null when the plan is not visible to the identity. Otherwise it fills names,
    /// whole-plan totals, and nine parameter sets: planned, drilled and built, each by month,
    /// quarter and year.
    /// </summary>
    private static DrillPlanItem GetDrillPlan(CrsContext ctx, IIdentity identity, Guid planId)
    {
      var data = GetDrillPlansQuery(ctx, identity).FirstOrDefault(f => f.PlanId == planId);
      if (data == null)
        return null;
      data.PlanTypeName = data.PlanTypeId.GetEnumDisplayName();
      data.PlanStatusName = data.PlanStatus.GetEnumDisplayName();
      data.PlanDrillTypeName = data.PlanDrillType.GetEnumDisplayName();

      // Monthly rows here come from PlanWellInfo through GetDrillPlanWellMonth, not from drill
      // statistics.
      var mdList = CrsAnaliticHelperEx.AssignPlanCosts(
          CrsDataHelper.GetPlannedWellInfos(ctx, identity, null, null, null, null, null, null, planId, null),
          ctx)
        .GetPlannedWellInfoByMonths();
      // Durations are summed in seconds and converted to days; BuildingDays covers drilling and
      // exploration only, not VMR.
      data.DrillingDays = TimeSpan.FromSeconds(mdList.Sum(f => f.DrillingDuration)).TotalDays;
      data.ExplorationDays = TimeSpan.FromSeconds(mdList.Sum(f => f.ExplorationDuration)).TotalDays;
      data.BuildingDays = data.DrillingDays + data.ExplorationDays;

      data.Penetration = mdList.Sum(f => f.Penetration);
      data.WellCount = mdList.Select(f => f.PlannedWellId).Distinct().Count();
      data.TotalCost = mdList.Sum(f => f.TotalCost);
      data.VmrCost = mdList.Sum(f => f.VmrCost);
      data.DrillingCost = mdList.Sum(f => f.DrillingCost);
      data.ExplorationCost = mdList.Sum(f => f.ExplorationCost);

      data.ParsByMonth = GetTimeRangeData(mdList, ParameterOut.PeriodGroupModeEnum.Месяца);
      data.ParsByQuarter = GetTimeRangeData(mdList, ParameterOut.PeriodGroupModeEnum.Квартала);
      data.ParsByYear = GetTimeRangeData(mdList, ParameterOut.PeriodGroupModeEnum.Года);

      data.DrilledWellsParsByMonth = GetTimeRangeData(
        mdList, ParameterOut.PeriodGroupModeEnum.Месяца, WellStateEnum.Drilled);
      data.DrilledWellsParsByQuarter = GetTimeRangeData(
        mdList, ParameterOut.PeriodGroupModeEnum.Квартала, WellStateEnum.Drilled);
      data.DrilledWellsParsByYear = GetTimeRangeData(
        mdList, ParameterOut.PeriodGroupModeEnum.Года, WellStateEnum.Drilled);

      data.BuildedWellsParsByMonth = GetTimeRangeData(
        mdList, ParameterOut.PeriodGroupModeEnum.Месяца, WellStateEnum.Builded);
      data.BuildedWellsParsByQuarter = GetTimeRangeData(
        mdList, ParameterOut.PeriodGroupModeEnum.Квартала, WellStateEnum.Builded);
      data.BuildedWellsParsByYear = GetTimeRangeData(
        mdList, ParameterOut.PeriodGroupModeEnum.Года, WellStateEnum.Builded);

      return data;
    }

    /// <summary>
    /// Builds one row for a well-month. Begin flags use the interval from the month start up to the
    /// next month start, excluding the end. End flags use the interval after the month start up to
    /// and including the next month start. A drilling end at midnight on the first day of a month
    /// therefore flags the previous month. IsEndBuilding follows the exploration end.
    /// </summary>
    private static DrillPlanWellMonth GetDrillPlanWellMonth(
      WellInfo.MonthStatItem monthState, PlanWellInfo planWell)
    {
      var tMonthBegin = new DateTime(monthState.Year, monthState.Month, 1);
      var tMonthEnd = tMonthBegin.AddMonths(1);

      var data = new DrillPlanWellMonth
      {
        PlanId = planWell.PlanId,
        PlannedWellId = planWell.VelnenixGtmId,
        DzoId = planWell.VelnenixDzoId,
        LocalityId = planWell.VelnenixLocalityId,
        WellType = planWell.Dn7WellType,
        Dn7Subtype = planWell.Dn7Code ?? default,
        PlanDrillType = planWell.DrillType,

        WellYear = monthState.Year,
        WellMonth = monthState.Month,
        Months = new DateTime(monthState.Year, monthState.Month, 1),
        DrillingDuration = monthState.DrillingDuration,
        ExplorationDuration = monthState.ExplorationDuration,
        VmrDuration = monthState.VmrDuration,
        Penetration = monthState.Penetration,

        IsBeginVmr = planWell.VmrBegin >= tMonthBegin && planWell.VmrBegin < tMonthEnd,
        IsEndVmr = planWell.VmrEnd > tMonthBegin && planWell.VmrEnd <= tMonthEnd,

        IsBeginDrilling = planWell.DrillBegin >= tMonthBegin && planWell.DrillBegin < tMonthEnd,
        IsEndDrilling = planWell.DrillEnd > tMonthBegin && planWell.DrillEnd <= tMonthEnd,

        IsBeginExploration =
          planWell.ExplorationBegin >= tMonthBegin && planWell.ExplorationBegin < tMonthEnd,
        IsEndExploration = planWell.ExplorationEnd > tMonthBegin && planWell.ExplorationEnd <= tMonthEnd,

        IsBeginExploitation =
          planWell.ExploitationBegin >= tMonthBegin && planWell.ExploitationBegin < tMonthEnd,
        IsEndBuilding = planWell.ExplorationEnd > tMonthBegin && planWell.ExplorationEnd <= tMonthEnd,
      };

      // Wells without a nar-zakaz link carry no costs.
      if (planWell.NarZakazWellId == null)
        return data;

      // Each phase cost is booked in that phase's end month, and TotalCost only in the
      // exploration-end month; MonthCost is the sum of the three phase costs.
      if (data.IsEndVmr)
        data.VmrCost = planWell.VmrCost;
      if (data.IsEndDrilling)
        data.DrillingCost = planWell.DrillingCost;
      if (data.IsEndExploration)
      {
        data.ExplorationCost = planWell.ExplorationCost;
        data.TotalCost = planWell.TotalCost;
      }
      data.MonthCost = data.VmrCost + data.DrillingCost + data.ExplorationCost;

      return data;
    }

    /// <summary>
    /// Each non-null argument adds one filter to the query; enum arguments are compared as
    /// integers. Display names are filled after the rows are read.
    /// </summary>
    private static T[] GetPlannedWells<T>(
      Guid? uidPlan,
      int? year,
      DrillTypeEnum? drillType,
      DrillPlanType? planType,
      DrillPlanStatusEnum? planStatus,
      IQueryable<T> query)
      where T : DrillPlanWell
    {
      if (uidPlan != null)
        query = query.Where(f => f.PlanId == uidPlan.Value);
      if (year != null)
        query = query.Where(f => f.PlanYear == year.Value);
      if (drillType != null)
        query = query.Where(f => (int)f.PlanDrillType == (int)drillType);
      if (planType != null)
        query = query.Where(f => (int)f.PlanTypeId == (int)planType);
      if (planStatus != null)
        query = query.Where(f => (int)f.PlanStatus == (int)planStatus);

      var data = query.ToArray();
      foreach (var item in data)
      {
        item.PlanTypeName = item.PlanTypeId.GetEnumDisplayName();
        item.PlanStatusName = item.PlanStatus.GetEnumDisplayName();
        item.PlanDrillTypeName = item.PlanDrillType.GetEnumDisplayName();
      }
      return data;
    }

    /// <summary>
    /// The cache key holds the identity name, drill type, the years of start and end, and withCost.
    /// Calls whose dates differ within the same years share one entry. Each read keeps the entry
    /// alive for another 30 seconds.
    /// </summary>
    internal static DrillPlanWellMonth[] GetDrillPlanWellMonths(CrsContext ctx, IIdentity identity,
      DrillTypeEnum drillType, DateTime start, DateTime end, bool withCost)
    {
      var key = "GetDrillPlanWellMonths$" + identity.Name + "$" + drillType + "$" + start.Year + "$" + end.Year + "$" + withCost;
      var result = MemoryCache.Default.CrsGetData<DrillPlanWellMonth[]>(key);
      if (result == null)
      {
        // Keeps development plans of the requested drill type and groups them by company. In each
        // group it takes the first accepted plan in GetDrillPlans order, and drops it when its
        // year is outside the start and end years. The result has at most one plan per company.
        var uidDrillPlan = GetDrillPlans(ctx, identity)
          .Where(f => f.PlanTypeId == DrillPlanType.Development)
          .Where(f => f.PlanDrillType == drillType)
          .GroupBy(f => f.PlanDzoId)
          .Select(g => g.FirstOrDefault(f => f.PlanStatus == DrillPlanStatusEnum.Accepted))
          .Select(f =>
          {
            if (f != null && (f.PlanYear < start.Year || f.PlanYear > end.Year))
              return null;
            return f;
          })
          .Where(f => f != null)
          .DistinctBy(f => f.PlanDzoId)
          .Select(f => f.PlanId)
          .ToArray();

        result = GetPlannedWellInfoByMonths(ctx, identity, withCost, uidDrillPlan);
        MemoryCache.Default.CrsAddSlidingTime(key, result, TimeSpan.FromSeconds(30));
      }

      return result;
    }

    /// <summary>
    /// Returns base parameters for each well type and period, each with AggregatedValues holding
    /// cumulative values for every time point over the covered years. wellState switches rows to
    /// whole-well totals at drilling or building end.
    /// </summary>
    private static DrillPlanItem.Parameter[] GetTimeRangeData(
      DrillPlanWellMonth[] monthData,
      ParameterOut.PeriodGroupModeEnum period,
      WellStateEnum wellState = WellStateEnum.Planned,
      Func<DrillPlanWellMonth, bool> filter = null)
    {
      // Empty input returns an empty array; the Min and Max below would throw on an empty
      // sequence.
      if (!monthData.Any())
        return new DrillPlanItem.Parameter[0];

      // Russian culture supplies the currency symbol used as the unit in cost breakdowns.
      var cultureInfo = CultureInfo.GetCultureInfo("ru-RU");
      // The covered span runs from 1 January of the earliest year to 31 December of the latest.
      var minYear = new DateTime(monthData.Min(f => f.WellYear), 1, 1);
      var maxYear = new DateTime(monthData.Max(f => f.WellYear), 12, 31);

      // Month and quarter selectors and the step between time points all come from the period
      // mode.
      CrsAnaliticHelperEx.GetPeriodFunctions(period, out var monthSelector, out var quarterSelector, out var iterate);

      // фильтрация данных
      if (filter != null)
        monthData = monthData.Where(filter).ToArray();

      // в зависимости от состояния скважин
      switch (wellState)
      {
        case WellStateEnum.Drilled:
          monthData = monthData.AsDrilledOrBuilded(f => f.IsEndDrilling).ToArray();
          break;
        case WellStateEnum.Builded:
          monthData = monthData.AsDrilledOrBuilded(f => f.IsEndBuilding).ToArray();
          break;
      }

      // One group per well type and period, used for the non-cumulative base values.
      var baseData = monthData
        .ToLookup(
          f => new WellTypePeriod
          {
            WellType = f.WellType,
            WellYear = f.WellYear,
            WellQuarter = quarterSelector(f.WellMonth),
            WellMonth = monthSelector(f.WellMonth),
          },
          WellTypePeriodEqualityComparer.Default);

      var baseValues = CalculatePlannedValues(baseData, cultureInfo);

      // периодические данные
      var timePoints = EnumerableHelper.Generate(minYear, f => f < maxYear, iterate, f => f).ToArray();

      // Time points start at the covered span's first day and advance by the period step while
      // before its last day; each gets its own parameter set.
      var timeRangeData = new List<DrillPlanItem.Parameter>();
      foreach (var timePoint in timePoints)
      {
        // Cumulative within the year: each point takes its year's rows whose month starts before
        // the next period begins. The rows are cloned and relabelled with the point's year and
        // month, so they all fall into one group. With a one-month step at March, rows from
        // January through March are summed.
        var nextPeriodBegin = iterate(timePoint);

        /* смещаем дату начала строительства к началу периода (месяца, квартала или года)
         * это необходимо, чтобы все что происходит до начала периода
         * не было отражено в текущем */
        var periodMonthData = monthData
          .Where(f => f.WellYear == timePoint.Year)
          .Where(f => new DateTime(f.WellYear, f.WellMonth, 1) < nextPeriodBegin)
          .ToList()
          .Select(f =>
          {
            var r = (DrillPlanWellMonth)f.Clone();
            r.WellYear = timePoint.Year;
            r.WellMonth = timePoint.Month;
            return r;
          })
          .ToLookup(
            f => new WellTypePeriod
            {
              WellType = f.WellType,
              WellYear = f.WellYear,
              WellQuarter = quarterSelector(f.WellMonth),
              WellMonth = monthSelector(f.WellMonth),
            },
            WellTypePeriodEqualityComparer.Default);

        // Each point adds a full parameter set, so timeRangeData holds one entry per parameter per
        // point.
        var tmpParams = CalculatePlannedValues(periodMonthData, cultureInfo);
        timeRangeData.AddRange(tmpParams);
      }

      // Дополняем общие параметры данными по периодам
      foreach (var item in baseValues)
      {
        // Each base parameter collects the values of all period parameters with the same Id, in
        // time-point order.
        item.AggregatedValues = timeRangeData
          .Where(f => f.Id == item.Id)
          .SelectMany(f => f.Values)
          .ToArray();
      }
      return baseValues;
    }

    /// <summary>
    /// Splits each selected interval into pieces at midnight, groups the pieces by well and the
    /// calendar month of their start, and returns each group's span in seconds. An interval from
    /// 18:00 on 30 January to 06:00 on 2 February gives 30 hours (108000 s) for January and 30
    /// hours for February.
    /// </summary>
    private static IDictionary<Tuple<Guid, int, int>, long> GetWellDurations(
      IEnumerable<DrillPlanWellDates> dates,
      Func<DrillPlanWellDates, bool> predicate,
      Func<DrillPlanWellDates, WellBeginEnd> selector)
    {
      return dates
        .Where(predicate)
        .Select(selector)
        .SelectMany(f =>
        {
          var timeBegin = f.TimeBegin;
          var timeEnd = f.TimeEnd;

          var byDays = new List<WellBeginEnd>();
          // After the first piece, t jumps to the next midnight, so every later piece starts on a
          // day boundary.
          for (var t = timeBegin; t < timeEnd; t = t.Date.AddDays(1))
          {
            var tMax = t.Date.AddDays(1);
            // The last piece is clipped to the interval end, so a phase ending mid-day counts only
            // up to its end.
            if (tMax > timeEnd)
              tMax = timeEnd;
            var data = new WellBeginEnd { UidWell = f.UidWell, TimeBegin = t, TimeEnd = tMax };
            byDays.Add(data);
          }
          return byDays;
        })
        .ToLookup(f => new
        {
          uidWell = f.UidWell,
          year = f.TimeBegin.Year,
          month = f.TimeBegin.Month,
        })
        .Select(f => new
        {
          f.Key,
          duration = Convert.ToInt64((f.Max(x => x.TimeEnd) - f.Min(x => x.TimeBegin)).TotalSeconds),
        })
        .ToDictionary(f => Tuple.Create(f.Key.uidWell, f.Key.year, f.Key.month), f => f.duration);
    }
  }
}
