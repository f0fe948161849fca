/*
 * Builds a contractor card for one company over a date window. The company is first resolved to
 * its root in the company hierarchy, and the card then gathers the cached wells worked by that
 * root or any descendant. From those wells it derives summaries per drill type and service line:
 * drilling time, non-productive time by reason, rig equipment, and monthly parameters set against
 * the preceding window of equal length. Costs are summed from transactions filtered by the
 * company's vendor codes and the same user filters, then attached to every line together with
 * agreements, bench items, contract currencies and VAT prices. As a last step, any section the
 * identity may not read is replaced with an empty array.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Web;
using CodeJam;
using CodeJam.Collections;
using crs.Api;
using Crs.Db;
using Crs.Db.Integration.Velnenix;
using LinqToDB;
using LinqToDB.DataProvider;
using LinqToDB.Linq;
using NLog;

namespace crs.Helpers
{
    public static partial class CrsAnaliticHelperEx
    {
        /// <summary>
        /// The window is half-open, [start, end): end is pushed to a month boundary below, while
        /// start is used exactly as given. Each filter array narrows the result only when it is
        /// non-null and non-empty, so an empty array means no filter.
        /// </summary>
        public static ContractorCard GetContractorCard2(this CrsContext ctx, IIdentity identity,Guid uidVelnenixContractor, DateTime start, DateTime end, string uidSapContractor = null, DrillTypeEnum[] drillType = null, Guid[] line = null, Guid[] branchIds = null, Guid[] localityIds = null, Guid[] clusterIds = null, Guid[] wellIds = null)
        {
            try
            {
                //получение списка компаний дочек, чтобы учитывать в расчете скважин в том числе работы дочек головного подрядчика
                var sw = new Stopwatch();
                // One Guid is passed to every LogCheckPoint call of this invocation, so
                // checkpoints from concurrent requests can be told apart.
                var guid = Guid.NewGuid();
                LogCheckPoint(sw, "Начало формирования карточки подрядчика.", guid.ToString());


                // Only the day is checked, so an end of 15 March becomes 1 April, and an end of 1
                // March is kept, time of day included.
                if (end.Day != 1)
                    end = new DateTime(end.Year, end.Month, 1).AddMonths(1);

                LogCheckPoint(sw, "Получение кэша компаний.", guid.ToString());
                var companiesArr = CrsDataHelper.GetCompaniesFromCache(ctx).ToArray();


                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());
                var company2ParentMap = CrsDataHelper.CreateCompany2RootMap(companiesArr);
                // В некоторых случаях случается так, что получаем переподчинение компаниии на кого-то
                var parentTuple = company2ParentMap.CrsGetValueOrDefault(uidVelnenixContractor, null as Tuple<Guid, string>);
                // When the contractor maps to a hierarchy root, the card is built for that root,
                // so its subsidiaries' work is counted. The fixed REF_well_owner root is excluded,
                // and a contractor under it keeps its own id.
                if (parentTuple != null && parentTuple.Item1 != REF_well_owner.ПАО_ГАЗПРОМ_НЕФТЬ)
                {
                    uidVelnenixContractor = parentTuple.Item1;
                }

                var company = companiesArr.Where(f => f.dbid == uidVelnenixContractor)
                    .Select(f => new {name = f.name, abbrName = f.abbrName}).FirstOrDefault();
                

                // An unknown company yields a card whose arrays are empty rather than null, so
                // callers can iterate them without checks; CompanyName and totals keep their
                // defaults.
                if (company == null)
                    return new ContractorCard
                    {
                        LineInfos = new ContractorCard.LineInfo[0],
                        BenchSummary = new BenchItem[0],
                        BenchWells = new WellBenchItem[0],
                        Localities = new ContractorCard.LocalityInfo[0],
                    };

                var ret = new ContractorCard
                {
                    CompanyName = company.abbrName ?? company.name,
                };

                // Flatten follows uidParent links downwards to any depth, so the set holds the
                // contractor and all of its descendants.
                var selfAndChild = companiesArr
                    .Where(f => f.dbid == uidVelnenixContractor)
                    .Flatten(f => companiesArr.Where(c => c.uidParent == f.dbid))
                    .Select(f => f.dbid).ToHashSet();

                // The HashSet ignores this if the root was already yielded above; it only matters
                // when the id is absent from the company cache.
                selfAndChild.Add(uidVelnenixContractor);

                LogCheckPoint(sw, "Получение данных из базы по скважинам.", guid.ToString());
                // Only finished wells (DrillEnd set) with at least one contractor in the set are
                // kept; the filters below stay deferred until the ToArray call.
                IEnumerable<WellInfo> wellsQ = CrsDataHelper
                    .GetTblVelnenixWellFromCache(ctx, identity, true, false, true)
                    .Where(w => w.DrillEnd.HasValue && w.AllContractors.Any(selfAndChild.Contains));
                if (drillType != null && drillType.Any())
                    wellsQ = wellsQ.Where(f => drillType.Contains(f.DrillType));
                if (branchIds != null && branchIds.Any())
                    wellsQ = wellsQ.Where(f => branchIds.Contains(f.VelnenixDzoId));
                if (localityIds != null && localityIds.Any())
                    wellsQ = wellsQ.Where(f => localityIds.Contains(f.VelnenixLocalityId));
                if (clusterIds != null && clusterIds.Any())
                    wellsQ = wellsQ.Where(f => clusterIds.Contains(f.VelnenixClusterId));
                if (wellIds != null && wellIds.Any())
                    wellsQ = wellsQ.Where(f => wellIds.Contains(f.VelnenixGtmId));
                var wells = wellsQ.ToArray();

                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());
                // LineContractors is keyed by service-line id; the keys across all wells limit the
                // reference query below to lines that actually occur.
                var ids = wells.SelectMany(f => f.LineContractors).Select(f => f.Key).ToHashSet();
                var refCompanyLine = ctx.REF_company_line
                    .Where(f => ids.Contains(f.dbid))
                    .Select(f => new { f.dbid, f.value, f.abbrValue })
                    .ToDictionary(f => f.dbid);

                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());
                // скважина может числиться и за подрядчиком и дочкой
                var refCompanyLine2 = wells
                    .SelectMany(w => w.LineContractors.Select(f => new { w.DrillType, w.DrillBegin, uidContractorLine = f.Key, items = f.ToArray() }))
                    .SelectMany(t => t.items.Select(uidContractor => new { t.DrillType, t.DrillBegin, t.uidContractorLine, uidContractor }));
                // Each row is (drill type, line, contractor). Only rows whose contractor belongs
                // to the set and whose line exists in the reference table are kept, and grouping
                // yields one LineInfo per drill type and line pair. A line that serves both a
                // horizontal and a vertical drill type therefore appears twice, with the same
                // LineId.
                var lineInfos = refCompanyLine2
                    .Where(f => selfAndChild.Contains(f.uidContractor) && refCompanyLine.ContainsKey(f.uidContractorLine))
                    .GroupBy(f => new { f.DrillType, f.uidContractorLine })
                    .Select(g => new ContractorCard.LineInfo
                    {
                        LineId = g.Key.uidContractorLine,
                        DrillType = g.Key.DrillType.ToString(),
                        LineAbbr = refCompanyLine[g.Key.uidContractorLine].abbrValue,
                        LineName = refCompanyLine[g.Key.uidContractorLine].value,
                    });


                ret.LineInfos = lineInfos.ToArray();

                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());
                // These are the wells of the selected window, keyed by well id; they feed the
                // equipment list, monthly parameters, locality list and bench query.
                var currentTimeRangeWells = CrsHelper.CrsToKeyedCollection(
                    wells.Where(f => f.Between(start, end)),
                    f => f.VelnenixGtmId);


                var currentDrilledWells = CrsHelper.CrsToHashSet(currentTimeRangeWells.Select(f => f.VelnenixGtmId));
                
                // предыдущий интервал той же длины, что выбран пользователем, сразу перед ним
                var prevStart = start.AddDays(-(end - start).TotalDays);
                // The previous window is [prevStart, start) and is not month-aligned. For start 1
                // Jan and end 1 Apr, the window is 90 days long, so prevStart is 3 Oct.
                var prevEnd = start;

                var prevPeriodWells = CrsHelper.CrsToKeyedCollection(
                    wells.Where(f => f.Between(prevStart, prevEnd)),
                    f => f.VelnenixGtmId);
                
                
                var prevPeriodWellIds = CrsHelper.CrsToHashSet(prevPeriodWells.Select(f => f.VelnenixGtmId));

                LogCheckPoint(sw, "Получение данных из базы.", guid.ToString());
                var rltrTable = CrsDataHelper.CrsGetRltrTable(ctx);
                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());

                foreach (var i in ret.LineInfos)
                {
                    if (i.LineId != null)
                    {
                        // Wells are picked by line alone, ignoring drill type and the time window,
                        // so two LineInfos sharing a LineId receive identical totals.
                        var ws = wells.Where(f => f.LineContractors.Contains(i.LineId.Value)).ToArray();
                        // DrillingDuration is summed in seconds over each well's month data and
                        // converted to days.
                        i.TotalDurationDays = TimeSpan.FromSeconds(ws.SelectMany(f => f.MonthData()).Sum(f => f.DrillingDuration)).TotalDays;
                        // Both the well and each of its non-productive items must allow balance
                        // accounting, and items with no causer company are dropped.
                        var npvs = ws.Where(f => f.IsNptBalanceAllowed)
                            .SelectMany(f => f.GetNpvItems())
                            .Where(f => f.IsNptBalanceAllowed)
                            .Where(f => f.CauserCompanyId != null);
                        // Only non-productive time attributed to this very service line is
                        // counted.
                        var npv2 = npvs.Where(f => f.CauserCompanyLineId == i.LineId).ToArray();
                        i.TotalNpvDays = TimeSpan.FromSeconds(npv2.Sum(f => f.Duration)).TotalDays;


                        i.Npv = npv2.Select(f => new { f.LostTimeReasonId, f.Duration }).GroupBy(f => f.LostTimeReasonId).Select(f =>
                        {
                            // In the tuple from the reason table, Item1 is used as the
                            // abbreviation and Item4 as the display name.
                            var lostTimeReason = rltrTable.GetNpvTuple(f.Key);

                            return new ContractorCard.LineInfo.NpvItem()
                            {
                                LostTimeReasonId = f.Key,
                                ReasonAbbrValue = lostTimeReason.Item1,
                                ReasonName = lostTimeReason.Item4,
                                Duration = f.Sum(l => l.Duration)
                            };
                        }).ToArray();
                    }
                }
                
                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());
                // Distinct rigs are counted across every well in the window, regardless of line;
                // only the drilling line receives this count and the equipment list.
                var drillRigCount = wells.Where(f => f.Between(start, end)).Select(f => f.DrillRigId).Distinct().Count();
                foreach (var i in ret.LineInfos)
                {
                    if (i.LineId == ref_company_line.бурение_скважин)
                    {
                        i.DrillRigCount = drillRigCount;
                        // Equipment is counted as wells per rig name and locality pair within the
                        // selected window.
                        i.Equipment = currentTimeRangeWells
                            .GroupBy(f => new { f.DrillRig, localityName = f.LocalityName })
                            .Select(g => new ContractorCard.LineInfo.EquipmentInfo
                            {
                                EquipmentName = g.Key.DrillRig,
                                LocalityName = g.Key.localityName,
                                Count = g.Count()
                            }).ToArray();
                    }
                }

                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());
                foreach (var i in ret.LineInfos)
                {
                    // A null LineId is passed as Guid.Empty, which InnerGetMonthParams treats as
                    // "all lines".
                    var parameters = InnerGetMonthParams(currentTimeRangeWells, i.DrillType, i.LineId ?? Guid.Empty, start, end);

                    var prevParameters = InnerGetMonthParams(prevPeriodWells,
                        i.DrillType, i.LineId ?? Guid.Empty,
                        prevStart,
                        prevEnd);
// 7863 as of 19.11.2024
// новым положением, не явно взятом из кода является:
// Период для расчет среднемесячных показателей за предыдущий интервал должен быть равным периоду,  величина которого выбирается в фильтре пользователем.
                    RoundAndAssignPrevValues(parameters, prevParameters, 1);
                    i.Parameters = parameters.ToArray();

                    // Identities that are not physical readers get no parameters; further down,
                    // their whole line list is emptied as well.
                    if (!CrsDataHelper.IsPhysicReader(identity))
                    {
                        i.Parameters = new ParameterOut[0];
                    }
                }




                LogCheckPoint(sw, "Получение данных из базы.", guid.ToString());
                // These are the vendor codes of the contractor and all its descendants, used to
                // select transactions and agreements.
                var vendorIds = CrsDataHelper.BranchVendorCodeSet(ctx, selfAndChild).ToArray();


                LogCheckPoint(sw, "Получение данных из базы.", guid.ToString());
                var sapCatMap = CrsDataHelper.CrsGetTableFromCache<TblSapCalculationSet>(ctx).ToDictionary(f => f.dbid, f => f.name);

                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());

                // This holds the ids of every filtered well, whatever its dates, and is used only
                // by the location filter further down.
                var velnenixGtmIds = CrsHelper.CrsToHashSet(wells.Select(f => f.VelnenixGtmId));
                LogCheckPoint(sw, "Получение данных из базы.", guid.ToString());
                // Project elements are taken only for wells drilled within the selected window.
                var uidSpps = CrsDataHelper.CrsGetTableFromCache<CRS_sap_spp>(ctx).Where(f => f.uidVelnenixGtm.HasValue).Where(f => currentDrilledWells.Contains(f.uidVelnenixGtm!.Value)).Select(f => f.uidSpp).ToArray();

                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());

                var sapTransactionsQ = CrsDataHelper.GetTableSapTransaction(ctx, identity);


                sapTransactionsQ = sapTransactionsQ.Where(f => vendorIds.Contains(f.Contractor));
                // The transaction date range is half-open, matching the [start, end) window.
                sapTransactionsQ = sapTransactionsQ.Where(f =>((f.TransactionDate >= start) && (f.TransactionDate < end)));
                
                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());
                if (drillType?.Any() ?? false)
                {
                    // Enum values are cast to int so the comparison with the integer DrillType
                    // column can be translated into the query.
                    var intArr = drillType.Select(f => (int) f).ToArray();
                    sapTransactionsQ = sapTransactionsQ.Where(f => intArr.Contains((Int32)f.DrillType));
                }
                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());
                if (branchIds?.Any() ?? false)
                {
                    // разбивка аммортизации по дочкам
                    var dzoIds = branchIds.SelectMany(CrsIntegrationHelper.GetSapBeFromVelnenixCompany).Distinct()
                        .ToArray();
                    sapTransactionsQ = sapTransactionsQ.Where(f => dzoIds.Contains(f.DzoCode));
                }
                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());
                // Transactions are narrowed to the filtered wells only when a locality, cluster or
                // well filter is set; otherwise rows tied to no well stay in.
                if ((localityIds?.Any() ?? false) || (clusterIds?.Any() ?? false) || (wellIds?.Any() ?? false))
                {
                    sapTransactionsQ = sapTransactionsQ.Where(f => velnenixGtmIds.Contains(f.uidVelnenixGtm!.Value));
                }

                // EkubrdService is a constant null key, so grouping is effectively by contract,
                // category and subcategory; the query runs at the ToArray call below.
                var costPerCategory = sapTransactionsQ
                    .GroupBy(f => new
                    {
                        f.InternalContract,
                        f.calculatedCategory,
                        f.calculatedSubCategory,
                        EkubrdService = (string) null
                    })
                    .Select(g => new
                    {
                        g.Key.InternalContract,
                        g.Key.calculatedCategory,
                        g.Key.calculatedSubCategory,
                        g.Key.EkubrdService,
                        Ammount = (double) g.Sum(f => f.Ammount)
                    });


                LogCheckPoint(sw, "Получение данных из базы.", guid.ToString());
                var costRows = costPerCategory
                    .ToArray();
                var costPerCategory2 = costRows.Select(f => InnerGetCostItem(f.InternalContract, f.calculatedCategory, f.calculatedSubCategory, f.EkubrdService, f.Ammount, sapCatMap))
                    .ToArray();

                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());
                // The same array instance is shared by every line, so the currency assignment made
                // further down reaches all of them at once.
                foreach (var lineInfo in ret.LineInfos)
                {
                    lineInfo.FinParameters = costPerCategory2;
                }
                
                LogCheckPoint(sw, "Получение данных из базы.", guid.ToString());

                // Agreements are looked up by the project elements of wells drilled in the window,
                // restricted to the contractor's vendor codes.
                var cardAgreements = GetCardAgreementInfos(ctx, identity, uidSpps, vendorIds).ToArray();


                LogCheckPoint(sw, "Получение данных из базы.", guid.ToString());
                var allAgreements = GetAgreementItems();

                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());


                // к карточке привязаны
                foreach (var i in ret.LineInfos)
                {
                    // Contract ids are normalised on both sides so that differently formatted ids
                    // still match; the resulting set is the same for every line.
                    var agreementIds = costPerCategory2.Select(f=>CrsIntegrationHelper.NormalizeContractId(f.ContractId)).ToHashSet();
                    i.Agreements = allAgreements.Where(f => agreementIds.Contains(CrsIntegrationHelper.NormalizeContractId(f.externalID))).ToArray();
                    i.CardAgreements = cardAgreements;
                    // An agreement counts as active when the current time falls within its start
                    // and end dates, both inclusive.
                    var actualAgreements = i.CardAgreements.Where(f => f.StartDate <= DateTime.Now && DateTime.Now <= f.EndDate).ToArray();
                    i.ActualAgreementCount = actualAgreements.Length;
                    // The count covers every filtered well carrying this line, whatever its dates
                    // or drill type.
                    i.DrilledWellsCount = wells.Count(f => i.LineId != null && f.LineContractors.Contains(i.LineId.Value));
                }

                // The total is the sum of all cost rows, taken once, since every line holds the
                // same rows.
                ret.AmountTotal = (decimal)costPerCategory2.Sum(f => f.Ammount);


                // The externalIDs of deleted contracts are loaded into memory for the bench filter
                // below.
                var removedContractIds = ctx.CRS_doc_contract.Where(x => x.IsDeleted == true).Select(x => x.externalID).ToList();

                LogCheckPoint(sw, "Получение данных из базы.", guid.ToString());
                var benchQuery = CrsDataHelper.GetWellBenchQuery(ctx, identity, currentDrilledWells.ToArray());
                // A bench item is dropped only when its contract is deleted and its type is ДС;
                // items of other contract types are kept even if their contract is deleted.
                var benchWithoutRemoved = benchQuery.Where(f => !removedContractIds.Contains(f.ContractId!) || f.ContractType != ContractType.ДС);
                var benchWithLotusLinks = AssignLotusLink(benchWithoutRemoved);
                var benchItems = AssignSapVelnenixRelation(benchWithLotusLinks).ToArray();
                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());

                ret.BenchSummary = benchItems;
                // Each bench item is copied field by field into a per-well view, in the order of
                // the WellBenchItem constructor.
                ret.BenchWells = benchItems.Select(f => new WellBenchItem(f.WellId, f.BranchId, f.ClusterId, f.CompanyId, f.DepthStart, f.DepthFinish, f.Distance, f.DistanceOrig, f.DistanceOrigExceptVpbDistance, f.DrillBegin, f.DrillEnd, f.DrillingDuration, f.IsMnoGis, f.IsOilWell, f.IsOilWellDynamic, f.CanSpread, f.CatInternalContract, f.CatNumber, f.CatWorkType, f.Contractor, f.DrillingLineId, f.DrillRig, f.DrillRigId, f.DrillType, f.DzoId, f.DzoName, f.DzoShortName, f.CompanyName, f.CompanyShortName, f.FieldField, f.FieldId, f.LocalityId, f.LocalityName, f.RigNumber, f.RoundTripSpeed, f.VelnenixGtmId, f.BranchCatWorkType, f.Wellbore, f.WorkType, f.YearOfDrilling, f.PositionDepth, f.PositionLatitude, f.PositionLongitude, f.PositionLatitude2, f.PositionLongitude2, f.PositionLogging, f.DepthActual, f.TransactionDocType, f.TransactionDate, f.ContractId, f.SpreadId, f.DzoCode, f.CostAvg, f.TransactionSum, f.ContractorName, f.Category, f.CompanyInn, 
                    f.GPNSPPosition,f.StartDate,f.EndDate,f.BalanceHolder,f.AttributionYear,f.TotalDrillingDepth,f.KSGF
                )).ToArray();

                // Contract ids from cost rows, bench items and bench wells are merged into one
                // set, so each currency is requested once; nulls are removed before the lookup.
                var contractIds = new HashSet<string?>();
                contractIds.CrsAddRange(ret.LineInfos.SelectMany(x => x.FinParameters).Select(x => x.ContractId));
                contractIds.CrsAddRange(ret.BenchSummary.Select(x => x.ContractId));
                contractIds.CrsAddRange(ret.BenchWells.Select(x => x.ContractId));
                var ccd = GetContractCurrencies(contractIds.Where(x => x != null).ToList());

                // Because the cost rows are shared, the same objects come up once per line, and
                // the repeated assignment gives the same value each time.
                var finParams = ret.LineInfos.SelectMany(x => x.FinParameters).ToList();
                foreach (var fp in finParams)
                {
                    if (fp.ContractId != null && ccd.ContainsKey(fp.ContractId))
                        fp.ContractPaymentCurrency = ccd[fp.ContractId];
                }

                foreach (var b in ret.BenchSummary.ToList())
                {
                    if (b.ContractId != null && ccd.ContainsKey(b.ContractId))
                        b.ContractPaymentCurrency = ccd[b.ContractId];
                }

                foreach (var b in ret.BenchWells.ToList())
                {
                    if (b.ContractId != null && ccd.ContainsKey(b.ContractId))
                        b.ContractPaymentCurrency = ccd[b.ContractId];
                }

                // цены с НДС
                var bs = ret.BenchSummary.Where(x => x.ContractId != null).ToList();
                var csts = bs.Select(x => x.ContractId).ToList();
                // Prices with VAT are requested once per distinct contract id and then assigned to
                // every bench item carrying that id.
                var commercialOffers = GetContractPricesVAT(new HashSet<string>(csts).ToList());
                foreach (var benchSummary in bs)
                {
                    benchSummary.ContractPriceCurrencyPairsVAT = commercialOffers[benchSummary.ContractId].ToArray();
                }

                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());
                // Anonymous objects compare by value, so Distinct yields one LocalityInfo per
                // subsidiary and locality pair among wells in the window.
                ret.Localities = currentTimeRangeWells.Select(f => new { dzoShortName = f.DzoShortName, uidVelnenixCompany = f.VelnenixDzoId, uidVelnenixLocality = f.VelnenixLocalityId, localityName = f.LocalityName })
                    .Distinct().Select(f => new ContractorCard.LocalityInfo()
                    {
                        LocalityName = f.localityName,
                        DzoName = f.dzoShortName,
                        LocalityId = f.uidVelnenixLocality,
                        DzoId = f.uidVelnenixCompany
                    }).ToArray();

                // Access trimming happens after everything is computed: physical readers keep the
                // lines and localities, and financial readers keep the bench data.
                if (!CrsDataHelper.IsPhysicReader(identity))
                {
                    ret.LineInfos = new ContractorCard.LineInfo[0];
                    ret.Localities = new ContractorCard.LocalityInfo[0];
                }

                if (!CrsDataHelper.IsFinReader(identity))
                {
                    ret.BenchSummary = new BenchItem[0];
                    ret.BenchWells = new WellBenchItem[0];
                }

                LogCheckPoint(sw, "Обработка данных на стороне кода.", guid.ToString());
                // For identities that are not physical readers, LineInfos is already empty here,
                // so this loop does nothing for them.
                foreach (var i in ret.LineInfos)
                {
                    if (!CrsDataHelper.IsFinReader(identity))
                    {
                        i.ActualAgreementCost = 0;
                        i.FinParameters = new ContractorCard.LineInfo.CostItem[0];
                    }

                    if (!CrsDataHelper.IsAgreementReader(identity))
                    {
                        i.Agreements = new Api.AgreementItem[0];
                        i.ActualAgreementCount = 0;
                        i.CardAgreements = new CardAgreementInfo[0];
                    }
                }

                LogCheckPoint(sw, "Окончание формирования карточки субподрядчика.", guid.ToString());


                return ret;
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown with throw, keeping its original stack
                // trace.
                Log.Error(ex);
                throw;
            }



        }

        /// <summary>
        /// Среднемесячные показатели линии сервиса (lineId, Guid.Empty - все линии) по скважинам цели бурения drillType
        /// за период [start, end): значения по месяцам (Objects) и за период (TrendValue) - пробурено скважин,
        /// проходка и буровые бригады в среднем за месяц, скорость бурения (сут/1000 м) и доля НПВ (%) за весь период
        /// </summary>
        private static ParameterOut[] InnerGetMonthParams(System.Collections.ObjectModel.KeyedCollection<Guid, WellInfo> wells, string drillType, Guid lineId, DateTime start, DateTime end)
        {
            // The drill type is compared by enum name, because LineInfo.DrillType was filled with
            // ToString() above.
            var lineWells = wells
                .Where(f => f.DrillType.ToString() == drillType)
                .Where(f => lineId == Guid.Empty || f.LineContractors.Contains(lineId))
                .ToArray();
            // A single timestamp is used, so every brigade count in one call uses the same "now".
            var now = DateTime.Now;

            var months = new List<Tuple<DateTime, WellInfoCalculator.CalculationResult>>();
            // Months run from the first day of start's month up to, but not including, end. A
            // previous window from 3 Oct to 1 Jan gives October, November and December.
            for (var t = new DateTime(start.Year, start.Month, 1); t < end; t = t.AddMonths(1))
                months.Add(Tuple.Create(t, lineWells.Calculate(WellStateEnum.Drilling, t, t.AddMonths(1), null)));
            // среднемесячные — по длине [start, end) в месяцах
            var monthCount = Math.Max(Math.Round((end - start).TotalDays * 12 / 365.25), 1);
            // Whole-window totals are computed once and feed each parameter's TrendValue.
            var total = lineWells.Calculate(WellStateEnum.Drilling, start, end, null);

            // Each parameter shares the month list; monthValue takes the month start and that
            // month's result and produces the month's value. Quarter is computed as (month-1)/3+1,
            // so May gives 2.
            ParameterOut Create(string parameter, string displayName, string uom, double trendValue,
                Func<DateTime, WellInfoCalculator.CalculationResult, double> monthValue) => new ParameterOut
            {
                Parameter = parameter,
                DisplayName = displayName,
                Uom = uom,
                TrendValue = trendValue,
                Objects = months.Select(m => new ParameterOut.ObjResult
                {
                    ObjId = lineId.ToString(),
                    Year = m.Item1.Year,
                    Quarter = (m.Item1.Month - 1) / 3 + 1,
                    Month = m.Item1.Month,
                    Value = monthValue(m.Item1, m.Item2),
                }).ToArray(),
                Contractors = new ParameterOut.ContractorResult[0],
            };

            // Only drilled wells and penetration are divided by monthCount; brigades, drilling
            // speed and non-productive share come from whole-window calculations and are not
            // averaged.
            return new[]
            {
                Create("drilledWells", "Пробурено скважин", "шт", (double)total.DrilledWellCount / monthCount,
                    (t, r) => r.DrilledWellCount),
                Create("penetration", "Проходка", "м", total.Penetration / monthCount,
                    (t, r) => r.Penetration),
                Create("drillingBrigades", "Буровые бригады", "шт", total.CalcDrillingBrigadesCount(start, end, now),
                    (t, r) => r.CalcDrillingBrigadesCount(t, t.AddMonths(1), now)),
                Create("rop", "Скорость бурения", "сут/1000 м", total.CalculateDayPer1000M(),
                    (t, r) => r.CalculateDayPer1000M()),
                Create("npv", "НПВ", "%", total.CalculateNpvPc(),
                    (t, r) => r.CalculateNpvPc()),
            };
        }

        /// <summary>
        /// Затраты SAP по внутреннему договору и категории (подкатегории) расчетного набора
        /// </summary>
        private static ContractorCard.LineInfo.CostItem InnerGetCostItem(string internalContract, Guid calculatedCategory, Guid calculatedSubCategory, string ekubrdService, double ammount, Dictionary<Guid, string> sapCatMap)
        {
            // Category and subcategory names come from the calculation set map by id; an id
            // missing from the map yields the map's default value.
            return new ContractorCard.LineInfo.CostItem
            {
                ContractId = internalContract,
                CategoryId = calculatedCategory,
                CategoryName = sapCatMap.CrsGetValueOrDefault(calculatedCategory),
                SubCategoryId = calculatedSubCategory,
                SubCategoryName = sapCatMap.CrsGetValueOrDefault(calculatedSubCategory),
                EkubrdService = ekubrdService,
                Ammount = ammount,
            };
        }

        /// <summary>
        /// Договоры SAP (позиции документов закупки) по элементам СПП, видимые пользователю;
        /// vendorIds - только договоры этих поставщиков (null - всех). Договор - документ закупки:
        /// поставщик, СПП, начало и окончание действия по его позициям.
        /// </summary>
        public static CardAgreementInfo[] GetCardAgreementInfos(CrsContext ctx, IIdentity identity, string[] spps, string[] vendorIds = null)
        {
            // spps must not be null, since it is used directly in the query's Contains filter.
            var query = CrsDataHelper.GetTableSapContract(ctx, identity)
                .Where(f => spps.Contains(f.WorkBreakdownStructure));
            // A null vendorIds adds no vendor filter, while an empty array excludes every row.
            if (vendorIds != null)
                query = query.Where(f => vendorIds.Contains(f.Vendor));

            // A contract is one purchase document, vendor and project element; its dates span the
            // earliest start and latest end of its positions. The query runs at the first ToArray,
            // and the sorting is done in memory.
            return query
                .GroupBy(f => new { f.PurchaseDocument, f.Vendor, f.WorkBreakdownStructure })
                .Select(g => new CardAgreementInfo
                {
                    AgreementId = g.Key.PurchaseDocument,
                    ContractorId = g.Key.Vendor,
                    SppId = g.Key.WorkBreakdownStructure,
                    StartDate = g.Min(f => f.StartDate),
                    EndDate = g.Max(f => f.EndDate),
                })
                .ToArray()
                .OrderBy(f => f.SppId)
                .ThenBy(f => f.AgreementId)
                .ToArray();
        }
    }
}
