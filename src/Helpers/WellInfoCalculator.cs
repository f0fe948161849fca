/*
 * Filters wells by activity within a half-open period [inclusiveMin, exclusiveMax) and adds up
 * their monthly statistics, NPV items and incidents into a CalculationResult. FilterByState
 * chooses the filter for a well state, and Calculate sums the selected wells. The remaining
 * methods turn those sums into rates, percentages and per-well averages. Result durations are
 * seconds and are turned into TimeSpan before the rate helpers divide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using crs.Api;
using Crs.Db;

namespace crs.Helpers
{
	public static partial class WellInfoCalculator
	{
		/// <summary>
		/// Keeps wells whose drilling or exploration overlaps the period, or that began
		/// exploitation inside it. A missing end date counts as running through exclusiveMax.
		/// Drilling that ends exactly at inclusiveMin still counts; exploration that ends exactly
		/// there does not.
		/// </summary>
		internal static IEnumerable<WellInfo> WithDrillingOrExplorationOpsOrEntering(this IEnumerable<WellInfo> items, DateTime inclusiveMin, DateTime exclusiveMax)
		{
			return items.Where(f =>
				f.DrillBegin < exclusiveMax && (f.DrillEnd ?? exclusiveMax) >= inclusiveMin ||
				f.ExplorationBegin < exclusiveMax && (f.ExplorationEnd ?? exclusiveMax) > inclusiveMin ||
				f.ExploitationBegin >= inclusiveMin && f.ExploitationBegin < exclusiveMax);
		}

		/// <summary>
		/// A well with no DrillEnd fails the lifted comparison and is excluded.
		/// </summary>
		public static IEnumerable<WellInfo> Drilled(this IEnumerable<WellInfo> items, DateTime inclusiveMin, DateTime exclusiveMax)
		{
			return items.Where(f => f.DrillEnd >= inclusiveMin && f.DrillEnd < exclusiveMax);
		}

		public static IEnumerable<WellInfo> Builded(this IEnumerable<WellInfo> items, DateTime inclusiveMin, DateTime exclusiveMax)
		{
			return items.Where(f => f.ExplorationEnd >= inclusiveMin && f.ExplorationEnd < exclusiveMax);
		}

		public static IEnumerable<WellInfo> Entered(this IEnumerable<WellInfo> items, DateTime inclusiveMin, DateTime exclusiveMax)
		{
			return items.Where(f => f.ExploitationBegin >= inclusiveMin && f.ExploitationBegin < exclusiveMax);
		}

		/// <summary>
		/// Visits each well once and adds its month data and NPV items into one result. For
		/// DRILLING, the overloads taking the period restrict that data to it; for any other state
		/// the well's full data is used.
		/// </summary>
		public static CalculationResult Calculate(this IEnumerable<WellInfo> items,
			WellStateEnum wellState, DateTime inclusiveMin, DateTime exclusiveMax, IDictionary<Guid, Guid> npvReason2Root)
		{
			var res = new CalculationResult();

			foreach (var f in items.AsParallel())
			{
				res.TotalWellCount++;

				var npvData    = wellState == WellStateEnum.DRILLING ? f.GetNpvItems(inclusiveMin, exclusiveMax).ToArray() : f.GetNpvItems().ToArray();
				var monthData  = wellState == WellStateEnum.DRILLING ?  f.MonthData(inclusiveMin, exclusiveMax).ToArray() : f.MonthData().ToArray();

				var hasDrilling    = false;
				var hasExploration = false;

				// A well counts as having drilling or exploration once any month shows a positive
				// duration; after a flag becomes true it stays true.
				foreach (var monthItem in monthData)
				{
					if (!hasDrilling)
						hasDrilling = monthItem.DrillingDuration > 0;
					if (!hasExploration)
						hasExploration = monthItem.ExplorationDuration > 0;

					res.VmrDuration += monthItem.VmrDuration;
					res.DrillingDuration += monthItem.DrillingDuration;
					res.ExplorationDuration += monthItem.ExplorationDuration;

					// Only penetration that passes IsEffectivePenetration enters Penetration,
					// while TotalPenetration takes every month.
					if (monthItem.IsEffectivePenetration())
						res.Penetration += monthItem.Penetration;

					res.TotalPenetration += monthItem.TotalPenetration;
				}

				// Recomputed from the running total after each well, so it ends as the total over
				// all wells divided by 1000, and stays 0 when there are no wells.
				res.Penetration1000 = res.Penetration/1e3d;

				foreach (var npvItem in npvData)
				{
					res.NpvDuration += npvItem.Duration;

					if (npvItem.IsIncident)
					{
						res.IncidentDuration += npvItem.Duration;
					}
				}

				var incidentsDates = f.IncidentsDates.ToArray();
				// Incident dates are limited to the period only for DRILLING, matching how month
				// and NPV data are chosen above.
				var iCount = wellState == WellStateEnum.DRILLING
					? incidentsDates.Count(f1 => f1 >= inclusiveMin && f1 < exclusiveMax)
					: incidentsDates.Length;

				res.IncidentCount += iCount;

				if (hasDrilling)
					res.HasDrillingWellCount++;

				if (hasExploration)
					res.HasExplorationWellCount++;

				if (hasDrilling || hasExploration)
					res.HasDrillingOrExplorationWellCount++;

				// These counts use the same half-open tests as Drilled, Builded and Entered.
				if (f.DrillEnd >= inclusiveMin && f.DrillEnd < exclusiveMax)
					res.DrilledWellCount++;
				if (f.ExplorationEnd >= inclusiveMin && f.ExplorationEnd < exclusiveMax)
					res.BuildedWellCount++;

				if (f.ExploitationBegin >= inclusiveMin && f.ExploitationBegin < exclusiveMax)
					res.EnteredWellCount++;
			}

			return res;
		}

		/// <summary>
		/// True for positive penetration, or when penetration matches the month's total within the
		/// default epsilon. For example, -5 with a total of -5 is effective; -5 with a total of 10
		/// is not.
		/// </summary>
		public static bool IsEffectivePenetration(this WellInfo.MonthStatItem item)
		{
			return item.Penetration > 0 || item.Penetration.SameValue(item.TotalPenetration);
		}

		/// <summary>
		/// Non-negative penetration is returned as is; a negative value is kept only when it equals
		/// the total, and otherwise 0 is returned.
		/// </summary>
		public static double GetEffectivePenetration(this WellInfo.MonthStatItem item)
		{
			if (item.Penetration >= 0)
				return item.Penetration;

			return !item.Penetration.SameValue(item.TotalPenetration) ? 0 : item.Penetration;
		}

		/// <summary>
		/// Any state other than DRILLING, DRILLED or READY returns the sequence unfiltered.
		/// </summary>
		public static IEnumerable<WellInfo> FilterByState(this IEnumerable<WellInfo> wellsArr, WellStateEnum wellState, DateTime start, DateTime end)
		{
			switch (wellState)
			{
				case WellStateEnum.DRILLING:
					wellsArr = wellsArr.WithDrillingOrExplorationOpsOrEntering(start, end);
					break;
				case WellStateEnum.DRILLED:
					wellsArr = wellsArr.Drilled(start, end);
					break;
				case WellStateEnum.READY:
					wellsArr = wellsArr.Builded(start, end);
					break;
			}

			return wellsArr;
		}

		/// <summary>
		/// Incident hours per 1000 of penetration; penetration within the default epsilon of zero
		/// yields 0 rather than a division by it.
		/// </summary>
		private static double CalculateIncidentHoursPer1000M(double totalPenetration, TimeSpan totalIncidentDuration)
		{
			if (totalPenetration.IsZero(0))
				return 0;

			return totalIncidentDuration.TotalHours/(totalPenetration/1000);
		}

		private static double CalculateIncidentPer1000M(double totalPenetration, int incidentCount)
		{
			if (totalPenetration.IsZero(0))
				return 0;

			return incidentCount/(totalPenetration/1000);
		}

		private static double CalculateDurationPerWell(int wellCount, TimeSpan duration)
		{
			return wellCount > 0 ? duration.TotalDays/wellCount : 0;
		}

		/// <summary>
		/// NPV days as a percentage of drilling days: 10 drilling days with 2 NPV days give 20.
		/// </summary>
		public static double CalculateNpvPc(TimeSpan drillingDuration, TimeSpan npvDuration)
		{
			return drillingDuration.TotalDays.IsZero(0) ? 0 : npvDuration.TotalDays*100.0/drillingDuration.TotalDays;
		}

		public static double CalculateNpvDaysPer1000m(double penetration1000, TimeSpan npvDuration)
		{
			return penetration1000 > 0 ? npvDuration.TotalDays/penetration1000 : 0;
		}

		/// <summary>
		/// Drilling days per 1000 of penetration: 5 days over 2500 gives 5 / 2.5 = 2.
		/// </summary>
		public static double CalculateDayPer1000M(double penetration, TimeSpan drillingDuration)
		{
			return !penetration.IsZero(0) ? drillingDuration.TotalDays/(penetration/1000) : 0;
		}

		/// <summary>
		/// Drilling days divided by the calendar days from t1 to t2, with t2 capped at now so that
		/// future time is not counted. For example, 60 drilling days over a 30-day span give 2. A
		/// span that is not positive yields 0.
		/// </summary>
		public static double CalcBrigadesCount(DateTime t1, DateTime t2, TimeSpan drillingDuration, DateTime now)
		{
			t2 = t2 > now ? now : t2;

			var ndays = (t2 - t1).TotalDays;
			return ndays > 0 ? drillingDuration.TotalDays/ndays : 0;
		}

		/// <summary>
		/// Treats each month as 30 days: 90 drilling days over 1.5 months give 90 / 1.5 / 30 = 2.
		/// </summary>
		public static double CalcBrigadesCount(TimeSpan drillingDuration, double monthCount)
		{
			return drillingDuration.TotalDays/monthCount/30;
		}

		public static double CalculateDayPer1000M(this CalculationResult result)
		{
			return CalculateDayPer1000M(result.Penetration, TimeSpan.FromSeconds(result.DrillingDuration));
		}

		public static double CalculateNpvPc(this CalculationResult result)
		{
			return CalculateNpvPc(TimeSpan.FromSeconds(result.DrillingDuration),
				TimeSpan.FromSeconds(result.NpvDuration));
		}

		public static double CalculateNpvDaysPer1000m(this CalculationResult result)
		{
			return CalculateNpvDaysPer1000m(result.Penetration1000, TimeSpan.FromSeconds(result.NpvDuration));
		}

		public static double CalcDrillingBrigadesCount(this CalculationResult result, DateTime t1, DateTime t2, DateTime now)
		{
			return CalcBrigadesCount(t1, t2, TimeSpan.FromSeconds(result.DrillingDuration), now);
		}

		public static double CalcExpolorationBrigadesCount(this CalculationResult result, DateTime t1, DateTime t2, DateTime now)
		{
			return CalcBrigadesCount(t1, t2, TimeSpan.FromSeconds(result.ExplorationDuration), now);
		}

		public static double CalculateIncidentPer1000M(this CalculationResult result)
		{
			return CalculateIncidentPer1000M(result.Penetration, result.IncidentCount);
		}

		public static double CalculateIncidentHoursPer1000M(this CalculationResult result)
		{
			return CalculateIncidentHoursPer1000M(result.Penetration, TimeSpan.FromSeconds(result.IncidentDuration));
		}

		/// <summary>
		/// Averages over the wells that had drilling, not over all wells, and gives 0 when there
		/// are none.
		/// </summary>
		public static double CalculateDrillingDurationPerWell(this CalculationResult result)
		{
			return CalculateDurationPerWell(result.HasDrillingWellCount, TimeSpan.FromSeconds(result.DrillingDuration));
		}

		public static double CalculateExplorationDurationPerWell(this CalculationResult result)
		{
			return CalculateDurationPerWell(result.HasExplorationWellCount, TimeSpan.FromSeconds(result.ExplorationDuration));
		}

		public static double CalculateBuildingDurationPerWell(this CalculationResult result)
		{
			return CalculateDurationPerWell(result.HasDrillingOrExplorationWellCount, TimeSpan.FromSeconds(result.BuildingDuration));
		}
	}
}
