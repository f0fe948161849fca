/*
 * Assembles parts of a well card for one well, identified by its GTM uid and restricted to what
 * the given identity may see. GetWellCardAsync finds the well through role filtering, passes it to
 * GetWellInfo to gather contractors per line and non-productive time grouped by reason and causer,
 * then toWellCardItem maps that into a card whose documents, agreements and financial sections are
 * left empty. GetCardAgreementItemsMergedResult and GetFinValuesResult fill those other sections
 * separately. Every data-reading helper opens its own wellsite context instead of using the
 * caller's context.
 */
using Crs.Db;
using LinqToDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using crs.Api;
using crs.model.MergedResult;
using CodeJam.Collections;

namespace crs.Helpers
{
    public static partial class CrsAnaliticHelperEx
    {
        #region Календарное время скважины
        /// <summary>
        /// Unpacks the tuple range into its start and end before delegating to
        /// WellInfoCalculator.Calculate.
        /// </summary>
        private static WellInfoCalculator.CalculationResult Calculate(this IEnumerable<WellInfo> items, WellStateEnum wellState, Tuple<DateTime, DateTime> range, IDictionary<Guid, Guid> rltr2Root)
        {
            return WellInfoCalculator.Calculate(items, wellState, range.Item1, range.Item2, rltr2Root);
        }
        #endregion

        #region WELLINFO
        /// <summary>
        /// Информация по одной скважине.
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="identity"></param>
        /// <param name="uidGtm"></param>
        /// <returns></returns>
        public static async Task<WellCardItem> GetWellCardAsync(this CrsContext ctx, IIdentity identity, Guid uidGtm)
        {
            // The well is filtered by the roles of the identity on its company; if no visible well
            // matches, the method returns null and no further reads are made.
            CRS_velnenix_well well = ctx.CRS_velnenix_well_v.Where(f => f.uidVelnenixGtm == uidGtm).FilterByRoles(identity, f => f.uidVelnenixCompany).FirstOrDefault();
            return well == null ? null : GetWellInfo(identity, well).toWellCardItem();
        }

        /// <summary>
        /// Opens and disposes its own wellsite context, so it does not depend on the caller's
        /// context being alive.
        /// </summary>
        private static WellInfoMergedResult GetWellInfo(IIdentity identity, CRS_velnenix_well well)
        {
            using (var ctx = CrsDataHelper.CreateWellsiteContext())
            {
                // Only the first WellInfo produced for this well is used.
                WellInfo item = CrsDataHelper.GetWellInfos(ctx, identity, true, true, null, well, true).FirstOrDefault();

                // справочник контрактор id -> name
                var companyDict = (
                    from f in CrsDataHelper.GetCompaniesFromCache(ctx)
                    select new { f.dbid, name = f.abbrName ?? f.name })
                    .ToDictionary(f => f.dbid, f => f.name);

                // справочник линия бурения id -> name
                var companyLineDict = (
                    from f in CrsDataHelper.GetCompanyLinesFromCache(ctx)
                    select new { f.dbid, name = f.value })
                    .ToDictionary(f => f.dbid, f => f.name);

                var monthData = item.MonthData();
                IEnumerable<WellInfo.NpvBalanceItem> npvItems = item.GetNpvItems();

                // Month durations are in seconds and are converted to days, e.g. 172800 seconds
                // gives 2.0 days.
                var totalDurationSeconds = monthData.Sum(f => f.Duration);
                double totalDuration = TimeSpan.FromSeconds(totalDurationSeconds).TotalDays;

                // Items with the same lost time reason, causer company and causer line fall into
                // one group with their durations summed, e.g. 3600 and 7200 seconds under the same
                // key give one group of 10800.
                var npvGroups =
                    from s in npvItems
                    group s by new { s.LostTimeReasonId, CauserCompanyId = s.CauserCompanyId, CauserCompanyLineId = s.CauserCompanyLineId } into g
                    select new { g.Key, duration = g.Sum(f => f.Duration) };

                // Loaded once and passed to every GetRCDTrees call below rather than read per
                // group.
                var rltrTable = CrsDataHelper.CrsGetRltrTable(ctx);

                // The grouping is materialized first, then GetRCDTrees turns each group into one
                // WellNpvItem.
                List<WellCardItem.WellNpvItem> wellNpvItems =
                    npvGroups.ToList()
                    .Select(e => CrsDataHelper.GetRCDTrees(ctx, e.Key.LostTimeReasonId, e.Key.CauserCompanyId, e.Key.CauserCompanyLineId, rltrTable, e.duration)).ToList();

                double totalNpvDuration = wellNpvItems.Sum(f => f.Duration);
                // Percentage of the total calendar time in days; when that total is zero the
                // percentage is 0 instead of dividing by zero.
                double totalNpvDurationPc = totalDuration > 0 ? totalNpvDuration * 100 / totalDuration : 0;

                // Drilling durations are summed and divided by SecsPerDay to express the total in
                // days.
                double npvDrillingDurationTotal = item.MonthStatItems.Sum(it => it.DrillingDuration) / SecsPerDay;

                var refLineMap = ctx.REF_company_line.Select(f => new { f.dbid, f.value }).ToDictionary(f => f.dbid, f => f.value);
                // LineContractors is keyed by line id with contractor ids as elements; the ids are
                // flattened so only those companies are read from REF_company.
                var ids = item.LineContractors.SelectMany(g => g).ToArray();
                // reducedName falls back from the abbreviated name to the name and then to the
                // full name.
                var refCompany = ctx.REF_company.Where(f => ids.Contains(f.dbid))
                    .Select(f => new { f.dbid, f.name, f.abbrName, reducedName = f.abbrName ?? f.name ?? f.fullName })
                    .ToDictionary(f => f.dbid, f => new { f.name, f.abbrName, f.reducedName });

                // Each line takes only its first contractor, and the result is sorted by
                // GetLineOrder and then by line name. Every contractor id must be present in
                // refCompany, and every non-empty line id must be present in refLineMap, because
                // both are read with the indexer.
                var contractors = item.LineContractors.Select(f =>
                {
                    var contractorId = f.First();
                    var company = refCompany[contractorId];
                    // Guid.Empty stands for a contractor with no line and gets an empty line name
                    // without a lookup.
                    var lineName = f.Key == Guid.Empty ? "" : refLineMap[f.Key];
                    return new WellCardItem.WellContractorLineInfo
                    {
                        LineId = f.Key,
                        LineName = lineName,
                        ContractorId = contractorId,
                        ContractorName = company.name,
                        ContractorAbbrName = company.abbrName,
                        ContractorReducedName = company.reducedName,
                    };
                }).OrderBy(f => GetLineOrder(f.LineId)).ThenBy(f => f.LineName).ToArray();

                return new WellInfoMergedResult
                {
                    Contractors = contractors,
                    Well = item,
                    WellNpvItems = wellNpvItems,
                    TotalNpvDuration = totalNpvDuration,
                    TotalNpvPc = totalNpvDurationPc,
                    NpvDrillingDurationTotal = npvDrillingDurationTotal,
                };
            }
        }

        /// <summary>
        /// Карточка скважины по сведениям о скважине (без документов, договоров, фин. и физ. показателей)
        /// </summary>
        internal static WellCardItem toWellCardItem(this WellInfoMergedResult wellResult)
        {
            // Drill type and category type reference tables are read from the cache as id to
            // display value maps for the mapper.
            var refDrillType = CrsDataHelper.CrsGetTableFromCache((CRS_ref_drill_type f) => f).ToDictionary(f => f.id, f => f.value);
            var refCategoryType = CrsDataHelper.CrsGetTableFromCache((CRS_ref_category_type f) => f).ToDictionary(f => f.id, f => f.value);

            // Documents, parameters, financial values and agreements are passed as empty arrays,
            // so the card carries only the well information.
            return CrsVelnenixWellMappers.GetWellCardItem(
                wellResult.Well.LocalityName, wellResult.Well.ClusterName, wellResult.Well.WellName,
                wellResult, new RdItem[0], new PsdItem[0], new EdsItem[0], new ParameterOut[0], refDrillType,
                new FinValuesResult { FinParameters = new ParameterOut[0], BenchItems = new BenchItem[0] }, refCategoryType,
                new CardAgreementMergedResult { Cards = new CardAgreementInfo[0], UidSapWells = new string[0] });
        }

        /// <summary>
        /// Сведения о скважине для карточки: подрядчики по линиям, НПВ по причинам и виновникам.
        /// Читает в своем контексте (вызывается параллельно с другими частями карточки).
        /// </summary>
        public static WellInfoMergedResult GetWellInfoMergedResultJson(this CrsContext ctx, CRS_velnenix_well well, IIdentity identity)
        {
            // The passed context is not used; GetWellInfo reads through its own context.
            return GetWellInfo(identity, well);
        }
        #endregion

        /// <summary>
        /// СПП скважины и договоры SAP по ним (vendorIds - только договоры этих поставщиков, null - все).
        /// Читает в своем контексте (вызывается параллельно с другими частями карточки).
        /// </summary>
        public static CardAgreementMergedResult GetCardAgreementItemsMergedResult(this CrsContext ctx, string[] vendorIds, IIdentity identity, Guid uidGtm)
        {
            var result = GetAgreementInfos(identity, uidGtm);
            // A null vendorIds keeps all cards, while an empty array removes them all.
            if (vendorIds != null)
                result.Cards = result.Cards.Where(f => vendorIds.Contains(f.ContractorId)).ToArray();
            return result;
        }

        /// <summary>
        /// Фин. показатели, подтип ДН-7 и затраты SAP скважины (ГТМ), видимой пользователю.
        /// Читает в своем контексте (вызывается параллельно с другими частями карточки).
        /// </summary>
        public static FinValuesResult GetFinValuesResult(this CrsContext ctx, IIdentity identity, Guid uidGtm)
        {
            CRS_velnenix_well velnenixWell;
            // The context used for the lookup is disposed before GetFinValues opens its own.
            using (var ctx0 = CrsDataHelper.CreateWellsiteContext())
            {
                velnenixWell = DomainQueryHelper.GetTableVelnenixWell(ctx0, identity).FirstOrDefault(f => f.uidVelnenixGtm == uidGtm);
            }

            // Returns null when the identity cannot see a well with this GTM uid.
            return velnenixWell == null ? null : GetFinValues(identity, velnenixWell);
        }

        private static CardAgreementMergedResult GetAgreementInfos(IIdentity identity, Guid uidGtm)
        {
            using (var ctx = CrsDataHelper.CreateWellsiteContext())
            {
                // SPP uids linked to this GTM and visible to the identity; they select the
                // agreement cards and are also returned with them.
                var uidSapWells = CrsDataHelper.GetSppWithVelnenixWellsQuery(ctx, identity).Where(f => f.uidVelnenixGtm == uidGtm).Select(f => f.uidSpp).ToArray();

                var cards = GetCardAgreementInfos(ctx, identity, uidSapWells);

                return new CardAgreementMergedResult()
                {
                    Cards = cards,
                    UidSapWells = uidSapWells
                };
            }
        }

        private static FinValuesResult GetFinValues(IIdentity identity, CRS_velnenix_well velnenixWell)
        {
            using (var ctx = CrsDataHelper.CreateWellsiteContext())
            {
                // фин. показатели
                var finParameters = new List<ParameterOut>();

                // Any failure while reading financial parameters is logged and swallowed, so the
                // card still loads, keeping whatever parameters were added before the error.
                try
                {
                    // Financial parameters are read only for fin readers; others get an empty
                    // list.
                    if (CrsDataHelper.IsFinReader(identity))
                    {
                        // Only cost parameters of currency or decimal type are requested.
                        var costParams = CrsAnaliticHelperEx.GetCostParameters(identity)
                            .Where(p => p.strType == ParameterOut.ParamValueTypeEnum.Currency || p.strType == ParameterOut.ParamValueTypeEnum.Decimal)
                            .Select(f => f.Id).ToArray();

                        // Values run from CrsDataHelper.MidanoMinDate up to now for the drilling
                        // state, grouped by period over all child objects and restricted to this
                        // GTM; DistinctBy keeps the first value per parameter name.
                        var wellParamValues =
                            GetCostParametersValues2(identity, (DrillTypeEnum)velnenixWell.drillType, WellStateEnum.Drilling, CrsDataHelper.MidanoMinDate, DateTime.Now, costParams, ParameterOut.PeriodGroupModeEnum.Period, ParameterOut.ObjectGroupModeEnum.ВсеДочерниеОбъекты, DateTime.Now,
                                null, null, null, null, null, null, null, velnenixWell.uidVelnenixGtm)
                                .DistinctBy(f => f.Parameter).ToArray();

                        finParameters.AddRange(wellParamValues);

                        // Extra cost complexes are added only when the well is linked through
                        // uidNarZakazWell.
                        if (velnenixWell.uidNarZakazWell != null)
                        {
                            // Complex cost is divided by one million and rounded in SQL to three
                            // decimals, e.g. 12345678 becomes 12.346, and a null cost becomes 0.0.
                            var wellParamValues2 =
                                NzHelper.GetNzWellComplexCostQuery(ctx).Where(f => f.NzWellId == velnenixWell.uidNarZakazWell.Value)
                                .Select(f => new ParameterOut
                                {
                                    Parameter = f.NzComplexName,
                                    DisplayName = "Н-З: " + f.NzComplexName,
                                    TrendValue = Sql.Round((double?)(f.TotalNzComplexCost / 1000000.0), 3) ?? 0.0,
                                    Uom = UomMlnRub,
                                    Objects = new ParameterOut.ObjResult[] { },
                                    Contractors = new ParameterOut.ContractorResult[] { },
                                    RoundTo = 3,
                                }).ToArray();

                            finParameters.AddRange(wellParamValues2);
                        }

                    }
                }
                catch (Exception ex)
                {
                    CrsHelper.WriteException(Log, ex);
                }

                // Stays empty unless the profile type is Gs or Nns, each of which picks its own
                // subtype display name.
                var dn7SubType = "";
                switch ((Dn7WellTypeEnum)velnenixWell.profileType)
                {
                    case Dn7WellTypeEnum.Gs:
                        dn7SubType = CrsHelper.GetEnumDisplayName(CrsDataHelper.GetDn7GsEnum(velnenixWell));
                        break;
                    case Dn7WellTypeEnum.Nns:
                        dn7SubType = CrsHelper.GetEnumDisplayName(CrsDataHelper.GetDn7NnsEnum(velnenixWell));
                        break;
                }

                // Remains empty if the role check fails or the bench query throws before the
                // assignment.
                var benchItems = new BenchItem[0];

                try
                {
                    // Bench data is open to fin readers, writers and managers, a wider set than
                    // the financial parameters above.
                    if (CrsDataHelper.IsFinReader(identity) || CrsDataHelper.IsFinWriter(identity) || CrsDataHelper.IsFinManager(identity))
                    {
                        // Bench rows for this single GTM are enriched with Lotus links and SAP
                        // relations before being materialized.
                        benchItems = CrsDataHelper.GetWellBenchQuery(ctx, identity, new[] { velnenixWell.uidVelnenixGtm })
                            .AssignLotusLink()
                            .AssignSapVelnenixRelation()
                            .ToArray();
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is logged only, and the result still returns with an empty
                    // bench list.
                    CrsHelper.WriteException(Log, ex);
                }

                return new FinValuesResult
                {
                    FinParameters = finParameters.ToArray(),
                    Dn7SubType = dn7SubType,
                    BenchItems = benchItems
                };
            }
        }
    }
}
