/*
 * Builds day-versus-depth series for a well. GetBitDepthPoints takes the actual series (built from
 * GetActualOpsQuery through GetDayDepthItems when none is passed), turns it into intervals with
 * DayDepthItems2Activities and MergeSameDepthActivities, and for each flat interval of a day or
 * more reads bit-depth samples from each wellbore database that exists. GetExtrapolatedPoints
 * continues the last actual depth forward by resampling the plan hourly with GetInterpolatedValue
 * and following it from the first sample that reaches that depth. CreateDayDepthResult fills the
 * header names of a DayDepth for a work record.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Security.Principal;
using CodeJam.Collections;
using crs.Api;
using Crs.Db;
using Crs.Db.Rdts;
using NLog;

namespace crs.Helpers
{
	public static partial class CrsAnaliticHelperEx
	{
		#region GetBitDepthPoints

		/// <summary>
		/// Any exception is logged and swallowed, so the caller gets the points gathered before the
		/// failure, possibly none.
		/// </summary>
		public static DayDepthItem[] GetBitDepthPoints(CrsContext ctx, IIdentity identity, Guid uidWell, DayDepthItem[] actual)
		{
			var result = new List<DayDepthItem>();
			try
			{
				using (var rdtsCtx = CrsDataHelper.CreateRdtsContext())
				{
					// Вычисляем GTM скважины
					var wbList = from sw in DomainQueryHelper.GetTableVelnenixWell(ctx, identity)
						join wb in ctx.CRS_velnenix_well_stady_wellbore on sw.uidVelnenixGtm equals wb.uidVelnenixGtm
						where sw.uidVelnenixGtm == uidWell
						select wb.uidVelnenixWellbore;

					// выбираем только те, для которых есть таблица в ГТМ.
					var wellboresWithDb = wbList.ToList().Where(f => rdtsCtx.IsDbExists(f));

					// если у скважины есть БД рисования, то вычисляем глубину долота по факту
					if (wellboresWithDb.Any())
					{
						// 1. Выбрать все завершенные суточные сводки скважины за периоды.
						if (actual == null)
							actual = GetDayDepthItems(GetActualOpsQuery(ctx, uidWell).ToList().OrderBy(f => f.TimeBegin).ToArray()).ToArray();

						// Kept intervals have equal positive start and end depths and span at
						// least a day; e.g. points (day 1, 1500) and (day 3, 1500) give one
						// two-day interval that is kept.
						if (actual.CrsEmptyIfNull().Any())
						{
							// Только работы длительностью не менее одних суток
							var acts = actual
								.DayDepthItems2Activities()
								.MergeSameDepthActivities()
								.Where(f => f.mdStart > 0 && f.mdFinal > 0)
								.Where(f => FloatHelper.IsZero(f.mdStart - f.mdFinal))
								.Where(f => f.timeEnd - f.timeBegin >= TimeSpan.FromDays(1))
								.ToList();

							if (acts.Any())
							{
								foreach (var uidVelnenixWellbore in wellboresWithDb)
								{
									foreach (var w in acts)
									{
										if (!rdtsCtx.IsDbExists(uidVelnenixWellbore))
											continue;

										// Switches the rdts context to this wellbore's database;
										// the query below reads whichever database is set, so this
										// must come first.
										rdtsCtx.SetDefaultDatabase(uidVelnenixWellbore);

										// Bounds are inclusive on both ends; only seek rows with
										// IdFile 1001 and a non-null OtherPoint count, rounded to
										// 0.1.
										var queryResult = from i in rdtsCtx.DATA_TIMEINDEX
											join s in rdtsCtx.DATA_TIMESEEK on i.IdIndex equals s.IdIndex
											where i.TimePoint >= w.timeBegin && i.TimePoint <= w.timeEnd
											      && s.IdFile == 1001 && s.OtherPoint != null
											select new {i.TimePoint, bitDepth = Math.Round(s.OtherPoint.Value, 1)};

										// ToList moves the work into memory before Distinct; runs
										// of consecutive samples equal under BitDepthComparer keep
										// only their earliest sample.
										var days = queryResult
											.ToList()
											.Distinct()
											.OrderBy(f => f.TimePoint)
											.GroupWhileEquals(f => f.bitDepth, BitDepthComparer.Default)
											.Select(f => f.First())
											.Select(f => new DayDepthItem
											{
												Day = f.TimePoint,
												Depth = f.bitDepth
											})
											.ToList();

										result.AddRange(days);
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				CrsHelper.WriteException(Log, ex);
			}

			// Points from all intervals and wellbores are merged by time, and adjacent points with
			// the same depth to 0.1 collapse to the earliest.
			return result
				.OrderBy(f => f.Day)
				.GroupWhileEquals(f => FloatHelper.Round(f.Depth, 1))
				.Select(f => f.First())
				.ToArray();
		}

		/// <summary>
		/// Turns n points into n-1 intervals from each point to the next; one point gives a
		/// zero-length interval, null or empty gives nothing. E.g. (d1,100),(d2,120),(d3,120) give
		/// d1–d2 100→120 and d2–d3 120→120.
		/// </summary>
		private static IEnumerable<wsr_v_drill_base_work> DayDepthItems2Activities(this IList<DayDepthItem> items)
		{
			if (items?.Count > 0)
			{
				if (items.Count == 1)
				{
					yield return new wsr_v_drill_base_work
					{
						timeBegin = items[0].Day,
						timeEnd = items[0].Day,
						mdStart = (float) items[0].Depth,
						mdFinal = (float) items[0].Depth
					};
				}

				var prev = items[0];
				foreach (var cur in items.Skip(1))
				{
					yield return new wsr_v_drill_base_work
					{
						timeBegin = prev.Day,
						timeEnd = cur.Day,
						mdStart = (float) prev.Depth,
						mdFinal = (float) cur.Depth
					};

					prev = cur;
				}
			}
		}


		/// <summary>
		/// Joins consecutive flat intervals (start equals end within 0.001) that continue at the
		/// same depth by stretching timeEnd of the earlier one, which changes the input objects;
		/// e.g. d2–d3 and d3–d5 at 120 become d2–d5. Other intervals pass through.
		/// </summary>
		private static IEnumerable<wsr_v_drill_base_work> MergeSameDepthActivities(this IEnumerable<wsr_v_drill_base_work> items)
		{
			// Materialized once so FirstOrDefault and Skip do not enumerate a lazy source twice.
			var arr = items as wsr_v_drill_base_work[] ?? items.ToArray();

			var current = arr.FirstOrDefault();
			if (current == null)
				yield break;

			var currentDelta = current.mdFinal - current.mdStart;
			foreach (var item in arr.Skip(1))
			{
				var delta = item.mdFinal - item.mdStart;
				// Checks that the next interval starts at the depth where the current one ends.
				var currentItemDelta = current.mdFinal - item.mdStart;
				if (FloatHelper.IsZero(currentDelta, 0.001f)
					&& FloatHelper.IsZero(delta, 0.001f)
					&& FloatHelper.IsZero(currentItemDelta, 0.001f))
					current.timeEnd = item.timeEnd;
				else
				{
					yield return current;
					current = item;
					currentDelta = current.mdFinal - current.mdStart;
				}
			}

			yield return current;
		}

		#endregion

		#region GetExtrapolatedPoints

		/// <summary>
		///     "Докрашивает" линию фактической глубины до конца сводки
		/// </summary>
		private static List<DayDepthItem> GetExtrapolatedPoints(DayDepthItem[] actual, DayDepthItem[] plan)
		{
			// 1. Определяем последнюю и предыдущую точку отображения
			var lastActualItem = actual.Last();
			// actual and plan must be non-empty, otherwise Last and plan[0] throw.
			var planItems = new List<DayDepthItem>();

			// 1a Докрашиваем план до часовой точки
			var day = plan[0].Day;
			// Samples the plan every hour from its first day up to, not including, its last day;
			// counters and direction come from the right neighbour, or the left when there is
			// none.
			while (day < plan.Last().Day)
			{
				// When day falls exactly on a plan point, left and right are the same item and
				// GetInterpolatedValue returns its depth.
				var left = plan.LastOrDefault(f => f.Day <= day);
				var right = plan.FirstOrDefault(f => f.Day >= day);

				var item = new DayDepthItem
				{
					Day = day,
					Depth = GetInterpolatedValue(day.ToOADate(), left, right, f => f.Day.ToOADate(), f => f.Depth),
					CntDeltaDepth = (right ?? left).CntDeltaDepth,
					IsDeltaDepthPositive = (right ?? left).IsDeltaDepthPositive
				};
				planItems.Add(item);
				day = day.AddHours(1);
			}

			var extrapolatedActual = new List<DayDepthItem>
			{
				// Добавляем первый выведенный экстраполированный день
				new DayDepthItem {Day = lastActualItem.Day, Depth = lastActualItem.Depth}
			};

			// Ищем точку пересечения плана
			var cntDeltaDepth = lastActualItem.CntDeltaDepth;
			var extrapolatedDay = lastActualItem.Day;

			// First hourly sample with CntDeltaDepth at least the last actual one, the same
			// direction, and a depth that has reached the last actual depth in that direction;
			// falls back to the last sample, so intersect is null only for an empty plan.
			var intersect = planItems.SkipWhile(
					f =>
					{
						return !(
							cntDeltaDepth <= f.CntDeltaDepth &&
							lastActualItem.IsDeltaDepthPositive == f.IsDeltaDepthPositive
						) ||
							(
								(f.IsDeltaDepthPositive && f.Depth < lastActualItem.Depth)
								||
								(!f.IsDeltaDepthPositive && f.Depth > lastActualItem.Depth)
							);
					}).FirstOrDefault()
				?? planItems.LastOrDefault();

			// Если есть данные в плане, индексируем до точки пересечения
			// и продолжаем по плану
			var lastEarlyEntry = actual
				.Reverse()
				.AsEnumerable()
				.Skip(1)
				.TakeWhile(l => l.Depth == lastActualItem.Depth) // Выбираем точки с одинаковой глубиной
				.LastOrDefault();

			// Days the actual depth has stayed at its final value; for
			// ...(d5,1500),(d6,1500),(d7,1500) the earliest such entry is d5 and daysDelta is 2.
			var daysDelta = 0D;

			// Смещаем на время, в течение которого глубина неизменна
			if (lastEarlyEntry != null)
				daysDelta = (lastActualItem.Day - lastEarlyEntry.Day).TotalDays;

			if (intersect != null)
			{
				var startPlanDelta = planItems.IndexOf(intersect);

				// Проверка на выход за левую границу если неверно выбрали point.Depth из планового графика
				// когда бурение идет вверх
				if (startPlanDelta > 0
				    && intersect.IsDeltaDepthPositive == lastActualItem.IsDeltaDepthPositive)
				{
					startPlanDelta--;
					intersect = planItems[startPlanDelta];
				}

				// Если фактическое начало экстраполяции совпадало по глубие с точкой пересечения
				// то экстраполируем его меняя только глубину на последнюю фактическую
				// и сдвигаем время экстраполяции на количество часов,
				// в течение которого бурение на текущей глубине не велось
				var hasNepromer = false;
				// Walks back to the start of a flat plan stretch at the intersect depth.
				while (startPlanDelta > 0 && planItems[startPlanDelta - 1].Depth == intersect.Depth)
				{
					startPlanDelta--;
					hasNepromer = true;
				}

				var startIndex = startPlanDelta;
				// Then skips forward by daysDelta within that stretch; e.g. a flat stretch
				// starting at index 10 with daysDelta 0.125 (3 hours) starts output at index 13.
				while (hasNepromer && startPlanDelta < planItems.Count &&
				       (planItems[startPlanDelta].Day - planItems[startIndex].Day).TotalDays < daysDelta)
					startPlanDelta++;

				var planDepth = intersect.Depth;
				extrapolatedActual.AddRange(planItems.Skip(startPlanDelta)
					.Select(f =>
					{
						// Output keeps the plan's hourly spacing but is placed on the actual
						// timeline, an hour after the last actual point and onward; the lambda
						// runs in order during AddRange.
						extrapolatedDay = extrapolatedDay.AddHours(1);
						var res = new DayDepthItem
						{
							Depth = hasNepromer && f.Depth == planDepth ? lastActualItem.Depth : f.Depth,
							Day = extrapolatedDay
						};
						// Once output leaves the flat depth, later samples at that same depth use
						// the plan value.
						if (hasNepromer && res.Depth != lastActualItem.Depth)
							hasNepromer = false;
						return res;
					}));
			}

			// Rounding to whole units also applies to the first, copied actual point.
			foreach (var item in extrapolatedActual)
				item.Depth = Math.Round(item.Depth, 0);

			return extrapolatedActual;
		}

		/// <summary>
		/// Linear interpolation between two points; null keys or values count as 0, equal keys
		/// return curStn's value, and keys outside the pair are extrapolated. E.g. keys 0 and 4,
		/// values 1000 and 1100, key 1: k=0.25, result 1025.
		/// </summary>
		private static double GetInterpolatedValue<T>(double key, T prevStn, T curStn, Func<T, double?> keySelector,
			Func<T, double?> valueSelector)
		{
			var delta = keySelector(curStn).GetValueOrDefault() - keySelector(prevStn).GetValueOrDefault();
			if (FloatHelper.IsZero(delta))
				return valueSelector(curStn).GetValueOrDefault();

			var k = (key - keySelector(prevStn).GetValueOrDefault()) / delta;
			var valueDelta = valueSelector(curStn).GetValueOrDefault() - valueSelector(prevStn).GetValueOrDefault();
			return valueSelector(prevStn).GetValueOrDefault() + valueDelta * k;
		}

		#endregion

		#region GetActualOpsQuery

		/// <summary>
		/// Фактические операции бурения скважины (ГТМ) с глубинами начала и конца
		/// </summary>
		private static IQueryable<OperationInfo> GetActualOpsQuery(CrsContext ctx, Guid uidWell)
		{
			// The join with CRS_velnenix_well uses DefaultIfEmpty, so operations with no matching
			// well row are still returned.
			return from w in ctx.wsr_v_drill_base_work
				where w.uidVelnenixGtm == uidWell
				from sw in ctx.CRS_velnenix_well.Where(f => f.uidVelnenixGtm == w.uidVelnenixGtm).DefaultIfEmpty()
				select new OperationInfo
				{
					UidOp = w.dbid,
					UidWell = w.uidVelnenixGtm,
					WellName = sw.wellName,
					TimeBegin = w.timeBegin,
					TimeEnd = w.timeEnd,
					MdTop = w.mdStart,
					MdBottom = w.mdFinal,
					RefStage = w.uidStage,
					UidLostTimeReason = w.uidLostTimeReason
				};
		}

		#endregion

		#region CreateDayDepthResult

		private static DayDepth CreateDayDepthResult(Guid uidGtm, CrsContext ctx)
		{
			// Yields an empty DayDepth when no work record matches; the cluster name is set only
			// for clusters, and the company short name is preferred.
			return ctx.wsr_well_work.Where(f => f.dbid == uidGtm).Select(gtm => new DayDepth
			{
				WellName = gtm.well.name,
				ClusterName = gtm.well.well_cluster.isCluster ? gtm.well.well_cluster.name : "",
				LocalityName = gtm.well.well_cluster.locality.name,
				CompanyName = gtm.@operator.company.abbrName ?? gtm.@operator.company.name
			}).FirstOrDefault() ?? new DayDepth();
		}

		#endregion
	}
}
