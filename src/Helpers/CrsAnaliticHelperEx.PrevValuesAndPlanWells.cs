/*
 * Compares current analytic parameter results with earlier-period results, and loads plan-well
 * data and costs. RoundAndAssignPrevValues first rounds and normalises both result sets, then
 * pairs each current parameter and monthly object with its counterpart from the previous set to
 * fill previous values, deltas, percentages and a trend colour. CalculatePc supplies those
 * percentages. AssignPlanCosts moves plan stage dates so they do not overlap drilling, then sums
 * cost rows fetched in one query per call. The remaining helpers map dates, periods and line
 * identifiers to values used for grouping and sorting.
 */
using CodeJam;
using CodeJam.Collections;
using Crs.Db;
using crs.model;
using crs.Api;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Principal;
using NLog;
using System.Collections.Concurrent;
using LinqToDB;
using LinqToDB.Data;
using NzHelper = crs.Helpers.NzHelper;

namespace crs.Helpers
{
	public static partial class CrsAnaliticHelperEx
	{
		private static void RoundAndAssignPrevValues(IList<ParameterOut> result, ParameterOut[] prevResult, int decimals = 1)
		{
			// First pass over both sets: it sets rounding, sorts objects by year then month, and
			// swaps null ComputedFrom and Contractors for empty arrays, so the second pass can
			// enumerate them without null checks.
			foreach (var po in result.CrsEmptyIfNull().Concat(prevResult).AsParallel())
			{
				// Precision comes from ParPrecisionMap for the parameter, or falls back to
				// decimals.
				po.RoundTo = CrsHelper.CrsGetValueOrDefault(ParPrecisionMap, po.Parameter, decimals);
				po.TrendDeltaPc = FloatHelper.Round(po.TrendDeltaPc, decimals);

				po.Objects = po.Objects
					.CrsEmptyIfNull()
					.OrderBy(f => f.Year)
					.ThenBy(f => f.Month).ToArray();

				foreach (var od in po.Objects.CrsEmptyIfNull())
				{
					if (od.ComputedFrom == null) od.ComputedFrom = new ParameterOut.NameValuePair[0];
					od.PlanValue = FloatHelper.Round(od.PlanValue, decimals);
					od.PrevValue = FloatHelper.Round(od.PrevValue, decimals);
					od.DeltaValue = FloatHelper.Round(od.DeltaValue, decimals);
					// Percentages keep one decimal whatever decimals is.
					od.DeltaPc = FloatHelper.Round(od.DeltaPc, 1);
				}
				if(po.Contractors == null) po.Contractors = new ParameterOut.ContractorResult[0];
				foreach (var od in po.Contractors)
				{
					od.Value = FloatHelper.Round(od.Value, decimals);
					od.PlanValue = FloatHelper.Round(od.PlanValue, decimals);
					od.PrevValue = FloatHelper.Round(od.PrevValue, decimals);
				}
			}

			foreach (var po in result.AsParallel())
			{
				// Previous values are matched by parameter name, and a current parameter with no
				// match keeps its first-pass values.
				var prevPo = prevResult.FirstOrDefault(f => f.Parameter == po.Parameter);
				if (prevPo == null) continue;

				po.PrevTrendValue = prevPo.TrendValue;
				po.TrendDeltaValue = po.TrendValue - po.PrevTrendValue;
				po.TrendDeltaPc = CalculatePc(po.Parameter, po.TrendValue, po.PrevTrendValue, -9999999d);

				foreach (var od in po.Objects.CrsEmptyIfNull().AsParallel())
				{
					// An object's counterpart has the same ObjId, quarter and month, one year
					// earlier, so March 2023 pairs with March 2022.
					var prevOd = prevPo.Objects.FirstOrDefault(f => f.ObjId == od.ObjId && f.Year == od.Year - 1 && f.Quarter == od.Quarter && f.Month == od.Month);
					if (prevOd == null) continue;
					od.PrevValue = FloatHelper.Round(prevOd.Value, decimals);
					od.DeltaValue = FloatHelper.Round(od.Value - prevOd.Value, decimals);
					od.DeltaPc = FloatHelper.Round(CalculatePc(po.Parameter, od.Value, prevOd.Value, -9999999d), 1);
				}
				// Missing map entries fall back to green for a falling trend and red for a rising
				// one.
				if (!ParMin2ColorMap.TryGetValue(po.Parameter, out var min))
				{
					min = ColorGreen;
				}

				if (!ParMax2ColorMap.TryGetValue(po.Parameter, out var max))
				{
					max = ColorRed;
				}

				// A zero trend delta gets no colour, so the sign of the delta picks the colour
				// only when it is nonzero.
				if (FloatHelper.IsZero(po.TrendDeltaValue))
				{
					po.Color = ColorNone;
				}
				else
				{
					po.Color = po.TrendDeltaValue > 0 ? max : min;
				}
			}
		}


		/// <summary>
		/// Classifies the span by its day count, checking month, then quarter, then year within
		/// growing tolerances. For example, 1 January to 1 February is 31 days and gives Month. A
		/// span that fits none of them gives Undefined.
		/// </summary>
		private static ParameterOut.PeriodGroupModeEnum GetPeriod(DateTime t1, DateTime t2)
		{
			var days = (t2 - t1).TotalDays;
			if (FloatHelper.SameValue(days, 30, 3))
			{
				return ParameterOut.PeriodGroupModeEnum.Month;
			}
			if (FloatHelper.SameValue(days, 91, 6))
			{
				return ParameterOut.PeriodGroupModeEnum.Quarter;
			}
			if (FloatHelper.SameValue(days, 365, 12))
			{
				return ParameterOut.PeriodGroupModeEnum.Year;
			}
			return ParameterOut.PeriodGroupModeEnum.Undefined;
		}

		/// <summary>
		/// Gives a sort key for a line: one fixed line id sorts first with -1, known lines use
		/// their index in the ordered list, and unknown lines sort last with int.MaxValue.
		/// </summary>
		private static int GetLineOrder(Guid uidLine)
		{
			if (uidLine == Guid.Parse("BE9D0819-5B82-4216-A94D-3663B8857AFE"))
			{
				return -1;
			}
			var orderedLines = Crs.Db.Integration.Velnenix.ref_company_line.OrderedLines;

			var res = orderedLines.IndexOf(uidLine);
			return res < 0 ? int.MaxValue : res;
		}


		/// <summary>
		/// For "npv" the delta is returned as is. Otherwise it is a percentage of the previous
		/// value, so a delta of 5 on 20 gives 25, and a zero previous value gives 0.
		/// </summary>
		private static double CalculateDeltaPc(string parameterName, double deltaValue, double prevValue)
		{
			if (parameterName == "npv") return deltaValue;

			if (!FloatHelper.IsZero(prevValue)) return deltaValue / prevValue * 100;

			return 0;
		}

		/// <summary>
		/// For "npv" the plain difference is returned. Otherwise 12 against 10 gives 20 percent,
		/// and a zero previous value returns nullValue, or 0 when none is given.
		/// </summary>
		private static double CalculatePc(string parameterName, double currentValue, double prevValue,
			double? nullValue = null)
		{
			if (parameterName == "npv") return currentValue - prevValue;
			if (!FloatHelper.IsZero(prevValue)) return (currentValue - prevValue) / prevValue * 100;
			return nullValue ?? default;
		}

		public static IEnumerable<string> GetPhysParams()
		{
			return new[]
			{
				"npv",
				"npv_days_per_1000m",
				"rop",
				"ropGs",
				"ropNns",
				"penetration",
				"penetrationGs",
				"penetrationNns",
				"drillingDuration",
				"drillingDurationGs",
				"drillingDurationNns",
				"explorationDuration",
				"explorationDurationGs",
				"explorationDurationNns",
				"buildingDuration",
				"buildingDurationGs",
				"buildingDurationNns",
				"drillingBrigades",
				"explorationBrigades",
				//Инциденты
				"incident_per_1000m", //Количество инцидентов в расчете на 1000м
				"hours_per_incident", //Часы в расчете на 1 инцидент
				"incident_hours_per_1000m", //Часы в расчете на 1 000 м проходки

				"drilledWells", 
				"buildedWells",
				"enteredWells"
			};
		}

		private class StageCostData
		{
			public double Napr { get; set; }
			public double Cond { get; set; }
			public double Tech { get; set; }
			public double Expl { get; set; }
			public double Tail { get; set; }
			public double Casing { get; set; }
		}

		/// <summary>
		/// Goes over wells twice and returns the same collection, so it can be chained.
		/// </summary>
		public static TCollection AssignPlanCosts<TCollection>(this TCollection wells, DataConnection ctx)
		where TCollection : IEnumerable<PlanWellInfo>
		{
			foreach (var w in wells)
			{
				// A VMR stage ending after drilling starts is shifted to end at drilling start
				// with its length kept. For example, 1–20 January with drilling on 15 January
				// becomes 27 December–15 January.
				if (w.VmrEnd > w.DrillBegin)
				{
					var vmrPeriod = w.VmrEnd - w.VmrBegin;
					w.VmrEnd = w.DrillBegin;
					w.VmrBegin = w.VmrEnd - vmrPeriod;
				}

				// An exploration stage starting before drilling ends is moved to start at drilling
				// end, keeping its length.
				if (w.ExplorationBegin < w.DrillEnd)
				{
					var explorationPeriod = w.ExplorationEnd - w.ExplorationBegin;
					w.ExplorationBegin = w.DrillEnd;
					w.ExplorationEnd = w.ExplorationBegin + explorationPeriod;
				}
			}

			var nzWells = wells.Where(f => f.NarZakazWellId != null).Select(f=>f.NarZakazWellId.Value).ToArray();

			// Cost rows for all linked wells are fetched in one query and grouped by well id.
			var complexData = NzHelper.GetNzWellComplexCostQuery(ctx).Where(f=>nzWells.Contains(f.NzWellId)).ToLookup(f => f.NzWellId);
			foreach (var w in wells)
			{
				// A lookup returns an empty group for a missing key, so wells without matching
				// rows get zero costs.
				var jobData = complexData[w.NarZakazWellId ?? Guid.Empty].ToArray();

				w.VmrCost = jobData.Where(f => f.NzComplexName.CrsVbLike("*ВМР*")).Sum(f => f.TotalNzComplexCost);
				w.DrillingCost = jobData.Where(f => f.NzComplexName.CrsVbLike("*бурени*")).Sum(f => f.TotalNzComplexCost);
				w.ExplorationCost = jobData.Where(f => f.NzComplexName.CrsVbLike("*освоени*")).Sum(f => f.TotalNzComplexCost);
				// TotalCost sums every row, including rows that match none of the three name
				// patterns.
				w.TotalCost = jobData.Sum(f=>f.TotalNzComplexCost);
			}

			return wells;
		}

		/// <summary>
		/// Дата периода по плану вскрытия
		/// </summary>
		public static DateTime Date(this DrillPlanWellMonth setItem)
		{
			var m = setItem.WellMonth;
			// A month of 0 is read as January, so a row for a whole year dates to 1 January.
			if (m == 0) m = 1;
			return new DateTime(setItem.WellYear, m, 1);
		}

		public static Guid? GetNzWellIdFromActualWell(this CrsContext ctx, IIdentity identity, Guid uidWell, DrillTypeEnum drillType)
		{
			// A direct link row that has no drill plan wins; plan wells are searched only when
			// there is none.
			var velnenixLink = ctx.CRS_ref_well.FirstOrDefault(i =>
				i.uidDrillPlan == null && i.uidWSWell == uidWell &&
				i.uidNarZakazWell != null);
			if (velnenixLink != null) return velnenixLink.uidNarZakazWell;

			var planInfo = GetPlanWellsFromActualWell(ctx, identity, null, uidWell, drillType);

			return planInfo.FirstOrDefault(i => i.NarZakazWellId != null)?.NarZakazWellId;
		}
		public class OperationInfo
		{
			public double? MdBottom;
			public double? MdTop;
			public Guid? RefStage;
			public DateTime? TimeBegin;
			public DateTime? TimeEnd;
			public Guid? UidLostTimeReason;
			public Guid UidOp;
			public Guid UidWell;
			public string WellName;
		}

		/// <summary>
		/// Only Bur and Krs map to a plan kind; other drill types search with Unknown. Only active
		/// plans are read, and the company filter applies only when companyId is given.
		/// </summary>
		public static List<PlanWellInfo> GetPlanWellsFromActualWell(this CrsContext ctx, IIdentity identity, Guid? companyId, Guid uidWell, DrillTypeEnum drillType)
		{
			var kind = DrillPlan.DrillPlanKind.Unknown;
			switch (drillType)
			{
				case DrillTypeEnum.Bur:
					kind = DrillPlan.DrillPlanKind.PlanCommon;
					break;
				case DrillTypeEnum.Krs:
					kind = DrillPlan.DrillPlanKind.Krs;
					break;
			}

			return CrsDataHelper.GetPlannedWellInfos(ctx, identity, null, null, kind, null, DrillPlan.DrillPlanStatus.Active,
				companyId == null ? null : new[] { companyId.Value },
				null,
				f => (companyId == null || f.PlanCompanyId == companyId) && f.ActualVelnenixWellId == uidWell
				).ToList();
		}


		private class CasingInfo
		{
			public Guid CasingKind;
			public double? MdBase;
			public double? MdTop;
			public string NameCasing;
			public string NameStage;
			public Guid StageKind;
			public DateTime TimeBegin;

			public Guid UidWell;
		}


		#region Внутренние классы
		private class BitDepthComparer : IEqualityComparer<double>
		{
			public static readonly BitDepthComparer Default = new BitDepthComparer();
			private const double Epsilon = 1;
			public bool Equals(double x, double y) => x.SameValue(y, Epsilon);

			/// <summary>
			/// Values within Epsilon must compare equal but could hash differently, so a constant
			/// hash sends every pair to Equals.
			/// </summary>
			public int GetHashCode(double obj) => 0;
		}
		#endregion
	}
}
