/*
 * Builds contractor statistics for a main well and its offset wells. Wells are grouped by brigade,
 * base, drilling company or cluster, and each group is aggregated by WellInfoCalculator.Calculate.
 * NPV balance items are grouped by causer company and company line to give two figures: NPV time
 * as a percent of the wells' working days, and NPV days per 1000 m drilled. Every set is wrapped
 * in a ParameterOut, and only those whose Parameter code appears in the requested statistics are
 * returned. For the Drilling well state, data is limited to the window from the start of the
 * current year to today.
 */
using CodeJam;
using CodeJam.Collections;
using crs.Api;
using Crs.Db;
using LinqToDB;
using System;
using System.Collections.Generic;
using System.Linq;
using static crs.Helpers.AgreementHelpers;


namespace crs.Helpers
{
	public static partial class CrsAnaliticHelperEx
	{

		public static ParameterOut[] GetContractors(
			Crs.Db.CrsContext ctx,
			crs.model.MergedResult.CardAgreementMergedResult cardAgreementInfos,
			crs.model.MergedResult.CardDeviationsMergedResult deviationsInfos,
            int monthDelta,
			string[] statistics,
			WellStateEnum wellState,
			bool showMonthRegime = false)
		{
			// With no merged agreement result there are no wells, so the answer is an empty array
			// rather than a set of empty statistics.
			if (cardAgreementInfos == null)
				return new ParameterOut[0];

			// This window is applied only when wellState is Drilling; otherwise month data and NPV
			// items are taken unbounded.
			var dateStart = new DateTime(DateTime.Now.Year, 1, 1);
			var end = DateTime.Now.Date;

			// Maps each non-deleted child company line to its root and is passed to every
			// Calculate call; ToDictionary throws if two non-deleted rows share the same child.
			IDictionary<Guid, Guid> rltr2Root = ctx.REF_merged_company_line
				.Where(f => !f.is_deleted)
				.Select(f => new { f.child, f.root })
				.ToDictionary(f => f.child, f => f.root)
				;

			// The main well comes first and offset wells follow; null entries are dropped, so a
			// missing main well or offset list does not fail here.
			var totalWells = new[] { cardAgreementInfos.MainWell }.Concat(cardAgreementInfos.AllOffsetWells ?? new WellInfo[0]).Where(f => f != null).ToArray();

			// Collects only the causer company ids actually referenced by NPV items, so the
			// company cache lookup below stays small.
			var companyArrayIds = totalWells.Where(w => w.NpvItems2 != null).SelectMany(w => w.NpvItems2).SelectMany(w => w.Causers).Where(w => w.CauserId.HasValue).Select(f => f.CauserId.Value).Distinct().ToArray();

			var lineArrayIds = totalWells.Where(w => w.NpvItems2 != null).SelectMany(w => w.NpvItems2).SelectMany(w => w.Causers).Where(w => w.CauserLineId.HasValue).Select(f => f.CauserLineId.Value).Distinct().ToArray();

			// A display name prefers abbrName over name; the tuple keeps the id beside the name so
			// fallback entries built later have the same shape.
			IDictionary<Guid, Tuple<Guid, string>> companyMap = CrsDataHelper.GetCompaniesFromCache(ctx)
				.Where(f => companyArrayIds.Contains(f.dbid))
				.Select(f => new { f.dbid, name = f.abbrName ?? f.name })
				.ToDictionary(f => f.dbid, f => Tuple.Create(f.dbid, f.name));

			var lineMap = ctx.REF_company_line
				.Where(f => lineArrayIds.Contains(f.dbid))
				.Select(f => new { f.dbid, name = f.value })
				.ToDictionary(f => f.dbid, f => f.name);

			// A well is kept only if every causer has both a company and a line id; All is true on
			// an empty sequence, so a well whose NPV items list no causers is kept too.
			var npvCauserWells = totalWells.Where(w => w.NpvItems2 != null).Select(w => new { w, causers = w.NpvItems2.SelectMany(f => f.Causers).ToArray() })
				.Where(f => f.causers.All(c => c.CauserId.HasValue && c.CauserLineId.HasValue))
				.ToList()
				;

			DateTime[] GetAllMonths(DateTime i) => Enumerable.Range(0, Math.Max(0, (end.Year - i.Year) * 12 + end.Month - i.Month + 1)).Select(delta => i.AddMonths(delta)).ToArray();

			// These NPV items from the kept wells are grouped below by causer company and line.
			var npvBalanceItems = npvCauserWells
				.SelectMany(f => wellState == WellStateEnum.Drilling ? f.w.GetNpvItems(dateStart, end) : f.w.GetNpvItems())
				.ToArray()
				;

			// The key includes the drilling company, so one brigade working for two drilling
			// companies yields two groups; wells without a drilling company share Guid.Empty.
			var megabrigadedmergedResult = totalWells
				.GroupBy(f => new
				{
					brigadeid = ControllerHelpers.GetGuidOrDefault(f.BrigadeId),
					bazoilId = f.BazOilId,
					mainDrillOrg = f.DrillCompanyId ?? Guid.Empty,
					clusterid = (string)null,
				}).Select(g => new { g.Key, Result = WellInfoCalculator.Calculate(g, wellState, dateStart, end, rltr2Root) })
				.ToArray()
				;

			// The drilling company is fixed to Guid.Empty, so wells group only by brigade and
			// base.
			var megabrigadenomainOrgmergedResult = totalWells
				.GroupBy(f => new
				{
					brigadeid = ControllerHelpers.GetGuidOrDefault(f.BrigadeId),
					bazoilId = f.BazOilId,
					mainDrillOrg = Guid.Empty,
					clusterid = (string)null,
				}).Select(g => new { g.Key, Result = WellInfoCalculator.Calculate(g, wellState, dateStart, end, rltr2Root) })
				.ToArray()
				;

			// Grouped the same way as the previous set; the result feeds a different parameter
			// code below.
			var megabrigadedwithbazoilmergedResult = totalWells
				.GroupBy(f => new
				{
					brigadeid = ControllerHelpers.GetGuidOrDefault(f.BrigadeId),
					bazoilId = f.BazOilId,
					mainDrillOrg = Guid.Empty,
					clusterid = (string)null,
				}).Select(g => new { g.Key, Result = WellInfoCalculator.Calculate(g, wellState, dateStart, end, rltr2Root) })
				.ToArray()
				;

			// Groups by base and drilling company with no brigade, for the management-level
			// statistic.
			var bazOilsmergedResult = totalWells
				.GroupBy(f => new
				{
					bazOilId = f.BazOilId,
					drillOrgId = f.DrillCompanyId ?? Guid.Empty,
					clusterid = (string)null,
				}).Select(g => new { g.Key, Result = WellInfoCalculator.Calculate(g, wellState, dateStart, end, rltr2Root) })
				.ToArray()
				;

			var bazOilsnomainOrgmergedResult = totalWells
				.GroupBy(f => new
				{
					bazOilId = f.BazOilId,
					drillOrgId = Guid.Empty,
					clusterid = (string)null,
				}).Select(g => new { g.Key, Result = WellInfoCalculator.Calculate(g, wellState, dateStart, end, rltr2Root) })
				.ToArray()
				;

			// Clusters are keyed by the string form of VelnenixClusterId together with the
			// drilling company, with no base.
			var clustersmergedResult = totalWells
				.GroupBy(f => new
				{
					bazOilId = (string)null,
					drillOrgId = f.DrillCompanyId ?? Guid.Empty,
					clusterid = f.VelnenixClusterId.ToString(),
				}).Select(g => new { g.Key, Result = WellInfoCalculator.Calculate(g, wellState, dateStart, end, rltr2Root) })
				.ToArray()
				;

			// Each causer pair gets NPV time as a percent of the working time of its wells: 2 NPV
			// days over wells with 40 days of month data gives 5; zero well days gives 0 instead
			// of dividing.
			var npvmergedResult = npvBalanceItems.GroupBy(f => new
			{
				f.CauserCompanyId,
				f.CauserCompanyLineId,
			}).Select(g =>
			{
				var duration = TimeSpan.FromSeconds(g.Sum(f => f.Duration));
				var period = duration.TotalDays;

				// With both ids known, the wells are those whose LineContractors for that line
				// contain the company; otherwise they are the wells with an NPV item that has no
				// causers or an incomplete causer.
				var cwells = g.Key.CauserCompanyId.HasValue && g.Key.CauserCompanyLineId.HasValue
					? totalWells.Where(f => f.LineContractors[g.Key.CauserCompanyLineId.Value].Contains(g.Key.CauserCompanyId.Value)).ToArray()
					: totalWells.Where(w => w.NpvItems2.Any(n => !n.Causers.Any() || n.Causers.Any(c => !c.CauserId.HasValue || !c.CauserLineId.HasValue))).ToArray()
					;

				var wells = cwells.SelectMany(f => wellState == WellStateEnum.Drilling ? f.MonthData(dateStart, end) : f.MonthData());
				var monthDuration = TimeSpan.FromSeconds(wells.Sum(f => f.Duration));

				var wellDays = monthDuration.TotalDays;

				// The name comes from the prefetched map, then from the full company cache, then
				// falls back to the НеЗаведеноВСмб constant.
				var company = companyMap.CrsGetValueOrDefault(g.Key.CauserCompanyId ?? Guid.Empty) ??
					Tuple.Create(g.Key.CauserCompanyId ?? Guid.Empty, CrsDataHelper.GetCompaniesFromCache(ctx).Where(f => f.dbid == (g.Key.CauserCompanyId ?? Guid.Empty)).Select(f => f.abbrName ?? f.name).FirstOrDefault() ??
					НеЗаведеноВСмб);

				var lineName = lineMap.CrsGetValueOrDefault(g.Key.CauserCompanyLineId ?? Guid.Empty);

				return new ParameterOut.ContractorResult
				{
					ObjId = company.Item1.ToString().ToUpper(),
					LineId = (g.Key.CauserCompanyLineId ?? Guid.Empty).ToString().ToUpper(),
					DisplayName = company.Item2 ?? НеЗаведеноВСмб,
					LineName = lineName,
					Value = FloatHelper.IsZero(wellDays) ? 0 : period / wellDays * 100
				};
			}
			).ToArray();

			// Same grouping and well selection as above, but the value is NPV days per 1000 m:
			// penetration is passed in thousands, so 2500 m becomes 2.5 with the summed NPV
			// duration.
			var netmergedResult = npvBalanceItems.GroupBy(f => new
			{
				f.CauserCompanyId,
				f.CauserCompanyLineId,
			}).Select(g =>
			{
				var duration = TimeSpan.FromSeconds(g.Sum(f => f.Duration));

				var cwells = g.Key.CauserCompanyId.HasValue && g.Key.CauserCompanyLineId.HasValue
					? totalWells.Where(f => f.LineContractors[g.Key.CauserCompanyLineId.Value].Contains(g.Key.CauserCompanyId.Value)).ToArray()
					: totalWells.Where(w => w.NpvItems2.Any(n => !n.Causers.Any() || n.Causers.Any(c => !c.CauserId.HasValue || !c.CauserLineId.HasValue))).ToArray()
					;

				var mwells = cwells.SelectMany(f => wellState == WellStateEnum.Drilling ? f.MonthData(dateStart, end) : f.MonthData());

				var metres = mwells.Sum(f => f.Penetration);

				var company = companyMap.CrsGetValueOrDefault(g.Key.CauserCompanyId ?? Guid.Empty) ??
					Tuple.Create(g.Key.CauserCompanyId ?? Guid.Empty, CrsDataHelper.GetCompaniesFromCache(ctx).Where(f => f.dbid == (g.Key.CauserCompanyId ?? Guid.Empty)).Select(f => f.abbrName ?? f.name).FirstOrDefault() ??
					НеЗаведеноВСмб);

				var lineName = lineMap.CrsGetValueOrDefault(g.Key.CauserCompanyLineId ?? Guid.Empty);

				return new ParameterOut.ContractorResult
				{
					ObjId = company.Item1.ToString().ToUpper(),
					LineId = (g.Key.CauserCompanyLineId ?? Guid.Empty).ToString().ToUpper(),
					DisplayName = company.Item2 ?? НеЗаведеноВСмб,
					LineName = lineName,
					Value = WellInfoCalculator.CalculateNpvDaysPer1000m(metres / 1000, duration),
				};
			}
			).ToArray()
			;

			// All eight sets are built every time; monthDelta goes only to the brigade sets, and
			// the sets that ignore the drilling company or split by base pass the extra true flag.
			var presults = new[]
			{
				ParameterOut.CreateContractors2(ParameterCodes.Managments, Профуровни, bazOilsmergedResult),
				ParameterOut.CreateContractors2(ParameterCodes.ManagmentsByBazOils, Профуровни, bazOilsnomainOrgmergedResult, true),
				ParameterOut.CreateContractors3(ParameterCodes.BrigadeByBazOils, СменныеБригады, megabrigadedmergedResult, monthDelta),
				ParameterOut.CreateContractors3(ParameterCodes.BrigadeWithBazOilsByBazOils, СменныеБригады, megabrigadedwithbazoilmergedResult, monthDelta),
				ParameterOut.CreateContractors3(ParameterCodes.BrigadeByBazOilsWithoutMain, СменныеБригады, megabrigadenomainOrgmergedResult, monthDelta, true),
				ParameterOut.CreateContractors(ParameterCodes.Clasters, Кластеры, clustersmergedResult),

				ParameterOut.CreateContractors(ParameterCodes.ContractorByDays, ПроцентНорматива, npvmergedResult),
				ParameterOut.CreateContractors(ParameterCodes.ContractorByDaysPenetration, ПроцентНорматива, netmergedResult),
			};

			// Only the sets whose Parameter code is in statistics are kept, in the order listed
			// above.
			return presults
				.Where(f => statistics.Contains(f.Parameter))
				.ToArray()
				;
		}
	}
}
