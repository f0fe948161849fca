/*
 * Builds the inputs for well analytics: an hourly depth series from drilling operations, well
 * display names, period stepping and grouping selectors, filtered well lists and clamped or
 * shifted date ranges. GetPeriodFunctions relies on GetMonthDelta to turn a grouping mode into a
 * month step and month/quarter key functions. GetVelnenixWellsCollection2 narrows the cached well
 * list by each supplied filter, applies the state filter, and for completed cost data adds back
 * wells that have SAP transactions in the range. WapmUp only preloads caches so that later calls
 * start warm.
 */
using Crs.Db;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using crs.Api;
using System.Security.Principal;
using static crs.Api.ParameterOut;

namespace crs.Helpers
{
	public static partial class CrsAnaliticHelperEx
	{
		/// <summary>
		/// Returns one point per hour of operation end time, preceded by a starting point taken
		/// from the earliest operation's MdTop. Each point also carries a running count of how
		/// often the depth direction flipped.
		/// </summary>
		private static crs.Api.DayDepthItem[] GetDayDepthItems(ICollection<OperationInfo> ops)
		{
			var isDeltaDepthPositive = true;
			var cntDeltaDepth = 0;
			var lastDepth = 0d;

			// Sorting first lets the overlap pass compare each operation only with the last kept
			// one.
			ops = ops.OrderBy(f => f.TimeBegin).ToList();
			var remOps = new List<OperationInfo>();
			var prevOp = ops.FirstOrDefault();
			if (prevOp != null)
			{
				lastDepth = prevOp.MdBottom.GetValueOrDefault();
			}
			foreach (var op in ops.Skip(1))
			{
				// An operation that starts before the last kept one ends is dropped, and the kept
				// operation stays the reference for the next comparison.
				if (op.TimeBegin < prevOp.TimeEnd)
				{
					remOps.Add(op);
				}
				else
				{
					prevOp = op;
				}
			}
			// Groups are keyed by end time truncated to the hour and follow the order in which
			// each hour first appears among the kept, sorted operations.
			var res = ops.Except(remOps).Where(f => f.TimeEnd != null).ToLookup(f => new DateTime(f.TimeEnd.Value.Year, f.TimeEnd.Value.Month, f.TimeEnd.Value.Day, f.TimeEnd.Value.Hour, 0, 0))
				.Select(g =>
				{
					// The lambda updates captured state, so it depends on ToList running the
					// groups in order. Each group is represented by its latest-starting operation.
					var opMaxTimeBegin = g.OrderByDescending(f => f.TimeBegin).FirstOrDefault(f => f != null);
					// Operations with a lost-time reason or no bottom depth do not affect the
					// direction count. Example: with a first bottom of 100 and group depths of 150
					// and then 120, the 150 keeps the direction positive and the 120 flips it to
					// negative, so the count becomes 1.
					if (opMaxTimeBegin != null && opMaxTimeBegin.MdBottom != null && opMaxTimeBegin.UidLostTimeReason == null)
					{
						if (isDeltaDepthPositive != (opMaxTimeBegin.MdBottom - lastDepth >= 0))
						{
							isDeltaDepthPositive = opMaxTimeBegin.MdBottom - lastDepth >= 0;
							cntDeltaDepth++;
						}
					}
					var rr = new DayDepthItem
					{
						Day = g.Key,
						Depth = opMaxTimeBegin?.MdBottom ?? 0,
						Name = g.Select(f => f.WellName).FirstOrDefault(f => !String.IsNullOrWhiteSpace(f)),
						CntDeltaDepth = cntDeltaDepth,
						IsDeltaDepthPositive = isDeltaDepthPositive
					};
					// The reference moves even when the group was skipped above, in which case the
					// depth is 0.
					lastDepth = rr.Depth;
					return rr;
				}).ToList();
			var firstOp = ops.FirstOrDefault();
			if (firstOp != null)
			{
				var o = new DayDepthItem
				{
					Day = firstOp.TimeBegin.Value,
					Depth = firstOp.MdTop.GetValueOrDefault(),
					Name = firstOp.WellName
				};
				res.Insert(0, o);
			}

			return res.ToArray();
		}
		
		private static string GetWellName(CrsContext ctx, IIdentity identity, Guid uidWell)
		{
			// If no well matches, an empty string is returned. Otherwise the non-blank locality,
			// cluster and well names are joined, for example "A, B".
			var tblWell = DomainQueryHelper.GetTableVelnenixWell(ctx, identity, null).FirstOrDefault(f => f.uidVelnenixGtm == uidWell);
			if (null == tblWell)
				return "";
			return string.Join(", ", new[] { tblWell.localityName, tblWell.clusterName, tblWell.wellName }.Where(f => !String.IsNullOrWhiteSpace(f)));
		}

		public static void GetPeriodFunctions(PeriodGroupModeEnum period, out Func<int, int> monthSelector, out Func<int, int> quarterSelector, out Func<DateTime, DateTime> addPeriodFunc)
		{
			var periodByMonthDelta = GetMonthDelta(period, out monthSelector, out quarterSelector);
			addPeriodFunc = f => f.AddMonths(periodByMonthDelta);
		}

		/// <summary>
		/// Month gives a step of 1 and uses the month itself as the key. Quarter gives 3 and sets
		/// the month key to 0. Year gives 12 and sets both keys to 0. Any other value falls back to
		/// the Month defaults.
		/// </summary>
		private static int GetMonthDelta(PeriodGroupModeEnum periodBy, out Func<int, int> monthCreateFunc, out Func<int, int> quarterCreateFunc)
		{
			var periodByMonthDelta = 1;
			monthCreateFunc = f => f;
			quarterCreateFunc = CrsDataHelper.GetQuarterFromMonth;
			switch (periodBy)
			{
				case PeriodGroupModeEnum.Month:
					break;
				case PeriodGroupModeEnum.Quarter:
					periodByMonthDelta = 3;
					monthCreateFunc = f => 0;
					quarterCreateFunc = CrsDataHelper.GetQuarterFromMonth;
					break;
				case PeriodGroupModeEnum.Year:
					periodByMonthDelta = 12;
					monthCreateFunc = f => 0;
					quarterCreateFunc = f => 0;
					break;
			}
			return periodByMonthDelta;
		}

		public static void WapmUp()
		{
			using (var ctx = CrsDataHelper.CreateWellsiteContext())
			{
				WapmUp(ctx);
			}
		}
		private static void WapmUp(CrsContext ctx)
		{
			CrsDataHelper.GetCompaniesFromCache(ctx);
			// The selectors copy only the listed columns into the cached rows.
			CrsDataHelper.CrsGetTableFromCache(ctx, selector: (REF_locality f) => new REF_locality { dbid = f.dbid, name = f.name, reducedName = f.reducedName, uidType = f.uidType });
			
			CrsDataHelper.CrsGetTableFromCache(ctx, selector: (REF_company_line f) => new REF_company_line { dbid = f.dbid, value = f.value, abbrValue = f.abbrValue});
			CrsIntegrationHelper.CheckRootSapCategories();
		}

		private static void GetSelectors(ObjectGroupModeEnum objectGroupMode, out Func<WellInfo, string> idSelector, out Func<WellInfo, string> nameSelector)
		{
			switch (objectGroupMode)
			{
				case ObjectGroupModeEnum.Company:
					// In Company mode every well maps to the same id and name, so everything ends
					// up in one group.
					idSelector = f => SolroniaНефтьString;
					nameSelector = f => MidanoName;
					break;
				case ObjectGroupModeEnum.VelnenixDzo:
					idSelector = f => f.VelnenixDzoId.ToString();
					nameSelector = f => f.DzoShortName;
					break;
				case ObjectGroupModeEnum.VelnenixLocality:
					idSelector = f => f.VelnenixLocalityId.ToString();
					nameSelector = f => f.LocalityName;
					break;
				case ObjectGroupModeEnum.VelnenixCluster:
					idSelector = f => f.VelnenixClusterId.ToString();
					nameSelector = f => f.ClusterName;
					break;
				case ObjectGroupModeEnum.VelnenixGtm:
					idSelector = f => f.VelnenixGtmId.ToString();
					nameSelector = f => f.WellName;
					break;
				case ObjectGroupModeEnum.Dn7:
					// Gs wells are keyed by their Gs classification and all other well types by
					// the Nns one. The name selector makes the same split.
					idSelector = f => f.Dn7WellType != Dn7WellTypeEnum.Gs ? CrsDataHelper.GetDn7NnsEnum(f).ToString() : CrsDataHelper.GetDn7GsEnum(f).ToString();
					nameSelector = f => f.Dn7WellType == Dn7WellTypeEnum.Gs ? CrsHelper.GetEnumDisplayName(CrsDataHelper.GetDn7GsEnum(f)) : CrsHelper.GetEnumDisplayName(CrsDataHelper.GetDn7NnsEnum(f));
					break;
				default:
					// The selector pair is the only output, so any mode not listed throws instead
					// of leaving the selectors unset.
					throw new ArgumentOutOfRangeException(nameof(objectGroupMode));
			}
		}

		/// <summary>
		/// The range is half-open: start is included and exclusiveEnd is not.
		/// </summary>
		internal static bool InRange(this WellInfo.NpvBalanceItem setItem, DateTime start, DateTime exclusiveEnd)
		{
			var d = setItem.Date;
			return d>=start && d < exclusiveEnd;
		}

		private static bool InRange(this IvSapAmmountBySet setItem, DateTime start, DateTime exclusiveEnd)
		{
			var d = setItem.Date;
			return d>=start && d < exclusiveEnd;
		}

		private static WellInfo[] GetVelnenixWellsCollection2(IIdentity identity, DrillTypeEnum drillType, WellStateEnum wellState, DateTime start, DateTime end, DateTime now, Dn7GsEnum? dn7Gs, Dn7NnsEnum? dn7Nns, WellCategoryEnum? categories, Dn7WellTypeEnum? profiles, Guid? branchId, Guid? localityId, Guid? clusterId, Guid? wellId, CrsContext ctx, bool forCostData)
		{
			// A null filter, or Guid.Empty for the branch, leaves that criterion unrestricted.
			var wells = CrsDataHelper.GetTblVelnenixWellFromCache(ctx, identity, true, true, true, null, null).Where(f=>CrsDataHelper.IncludedVelnenixDzo.Contains(f.VelnenixDzoId))
				.Where(f => drillType == DrillTypeEnum.Undefined || f.DrillType == drillType)
				.Where(f => (!profiles.HasValue || profiles.Value == f.Dn7WellType))
				.Where(f => (!categories.HasValue || categories.Value == f.WellCategory))
				.Where(f => !branchId.HasValue || branchId.Value == Guid.Empty || f.VelnenixDzoId == branchId.Value)
				.Where(f => !localityId.HasValue || f.VelnenixLocalityId == localityId.Value)
				.Where(f => !clusterId.HasValue || f.VelnenixClusterId == clusterId.Value)
				.Where(f => !wellId.HasValue || (wellId.HasValue && f.VelnenixGtmId == wellId.GetValueOrDefault(Guid.Empty)))
				.Where(f => !dn7Gs.HasValue || (int)dn7Gs.Value == (f.Dn7Code ?? -1))
				.Where(f => !dn7Nns.HasValue || (int)dn7Nns.Value == (f.Dn7Code ?? -1)).ToArray();
			//выбранный список
			var resHash = (!wellId.HasValue ? WellInfoCalculator.FilterByState(wells, wellState, start, end).ToArray() : wells).CrsToKeyedCollection(f => f.VelnenixGtmId);
			// The state filter is skipped when one specific well is requested.
			if (forCostData && wellState == WellStateEnum.Completed)
			{
				//список скважин, по которым плановые данные
				var plannedHash = wells.Select(f => f.VelnenixGtmId).CrsToHashSet();
				// Only wells that passed the attribute filters can be added back, and only when a
				// transaction falls inside [start, end).
				var sapWells = CrsDataHelper.GetTableSapTransaction(ctx, identity, true, false, null)
					.Where(st => st.uidVelnenixGtm != null)
					.Where(st => st.TransactionDate >= start && st.TransactionDate < end)
					.Where(st => plannedHash.Contains(st.uidVelnenixGtm.Value))
					.Select(st => st.uidVelnenixGtm.Value).ToArray().CrsToHashSet();
				var dicWells = wells.ToDictionary(f => f.VelnenixGtmId);
				foreach (var w in sapWells)
				{
					// Wells are keyed by VelnenixGtmId, so wells already present are not added
					// twice.
					if (!resHash.Contains(w))
					{
						var well = dicWells.CrsGetValueOrDefault(w);
						if (well != null)
						{
							resHash.Add(well);
						}
					}
				}
			}

			return resHash.ToArray();
		}

		private static void CheckStartEndDates(ref DateTime start, ref DateTime end)
		{
			// Start is raised to 1 January 2013 at the earliest, and end is capped at 31 December
			// of the current year.
			if (start.Year < 2013) start = new DateTime(2013, 1, 1);
			if (end.Year > DateTime.Now.Year) end = new DateTime(DateTime.Now.Year, 12, 31);
			if (end.Day != 1)
			{
				// End becomes an exclusive month boundary. For example, 15 March 2020 becomes 1
				// April 2020, and 31 December becomes 1 January of the next year.
				end = new DateTime(end.Year, end.Month, 1).AddMonths(1);
			}
		}

		private static void GetPrevStartEnd(DateTime start, DateTime end, PeriodGroupModeEnum periodBy,
			bool? lastParValueOnly, out DateTime prevStart, out DateTime prevEnd)
		{
			prevStart = start.AddYears(-1);
			prevEnd = end.AddYears(-1);
			// Unless lastParValueOnly is true, the comparison window is the same range one year
			// earlier.
			if(lastParValueOnly!=true)return;

			switch (periodBy)
			{
				// A quarter window from 1 April to 1 July shifts to 1 January to 1 April.
				case PeriodGroupModeEnum.Quarter:
					prevStart = start.AddMonths(-3);
					prevEnd = end.AddMonths(-3);
					return;
				case PeriodGroupModeEnum.Month:
					prevStart = start.AddMonths(-1);
					prevEnd = end.AddMonths(-1);
					return;
				// Year and any other mode shift back by 12 months.
				default:
					prevStart = start.AddMonths(-12);
					prevEnd = end.AddMonths(-12);
					return;
			}
		}
	}
}
