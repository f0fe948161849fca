/*
 * Builds the ParameterOut and ChartInfo arrays that feed the analytic views from SAP transaction
 * data. GetUncategorizedData totals the amounts of transactions with no linked uidVelnenixGtm and
 * counts their work breakdown structures. GetCalendarData sums the amounts for one drill type,
 * optionally narrowed by company, locality, cluster or well. GetParameterOuts calls
 * GetParameterOutsEx2 twice with the same filters: once for the requested range, once for a
 * preceding range from GetPrevStartEnd. It then passes both results to RoundAndAssignPrevValues.
 * Each query opens its own context from CreateWellsiteContext and disposes it before returning.
 */
using System;
using System.Linq;
using System.Security.Principal;
using static crs.Api.ChartInfo;
using crs.Api;
using Crs.Db;
using static Crs.Db.DomainQueryHelper;
using static crs.Helpers.CrsDataHelper;
using Sap = Crs.Db.CRS_v_sap_transaction;

namespace crs.Helpers
{
    /// <summary>
    /// Фунции интеграции с SAP, реализованные на базе представлений
    /// </summary>
    public static partial class CrsAnaliticHelperEx
    {
        /// <summary>
        /// Получить данные для неопределенных затрат
        /// </summary>
        public static ParameterOut[] GetUncategorizedData(IIdentity identity, DateTime start, DateTime end, string[] dzoCodes)
        {
            // The context is disposed at the end of this block, so the grouped query is
            // materialised with ToList inside it.
            using (var database = CreateWellsiteContext())
            {
                // The range is half-open: a transaction dated exactly at end is excluded. A null
                // dzoCodes applies no company filter.
                var dataTransactions = database
                    .GetTableSapTransaction(identity, true)
                    .Where(f => f.uidVelnenixGtm == null)
                    .Where(f => dzoCodes == null || dzoCodes.Contains(f.DzoCode))
                    .Where(f => start <= f.TransactionDate && f.TransactionDate < end);

                // Amounts are summed per work breakdown structure, so x has one row per distinct
                // structure. The second ParameterOut's count is therefore the number of rows in x.
                var x = dataTransactions.Select(f => new { f.WorkBreakdownStructure, f.Ammount })
                    .GroupBy(f => f.WorkBreakdownStructure)
                    .Select(g => new { WorkBreakdownStructure = g.Key, Ammount = g.Sum(f => f.Ammount) })
                    .ToList();

                // The amount is rounded to 2 decimals and then divided by 1000000. For example,
                // 1234567.891 becomes 1234567.89 and then 1.23456789 in UomMlnRub, which is shown
                // with RoundTo 3.
                return new[]
                {
                    new ParameterOut
                    {
                        DisplayName = НераспределенныеЗатраты,
                        Parameter = НераспределенныеЗатраты,
                        Uom = UomMlnRub,
                        TrendValue = Math.Round((double)x.Sum(f => f.Ammount), 2) / 1000000,
                        RoundTo = 3,
                    },
                    new ParameterOut
                    {
                        DisplayName = НераспределенныеСкважины,
                        Parameter = НераспределенныеСкважины,
                        Uom = "шт",
                        TrendValue = x.Select(f=> f.WorkBreakdownStructure).Distinct().Count(),
                        RoundTo = 0,
                    }
                };
            }
        }

        /// <summary>
        /// Получить Календарный план
        /// </summary>
        public static ParameterOut[] GetCalendarData(IIdentity identity, DrillTypeEnum drillType, 
            DateTime start, DateTime end, Guid? branchId = null, 
            Guid? localityId = null, Guid? clusterId = null, Guid? wellId = null)
        {
            // A null branchId leaves dzoCodes null, and the filter below then keeps transactions
            // of every company.
            string[] dzoCodes = null;
            if (branchId != null) dzoCodes = CrsIntegrationHelper.GetSapBeFromVelnenixCompany(branchId.Value);

            using (var database = CreateWellsiteContext())
            {
                // Unlike GetUncategorizedData, this query does not exclude transactions by
                // uidVelnenixGtm; it filters by drill type instead.
                var dataTransactions = database.
                    GetTableSapTransaction(identity, false)
                    .Where(f => dzoCodes == null || dzoCodes.Contains(f.DzoCode))
                    .Where(f => start <= f.TransactionDate && f.TransactionDate < end)
                    .Where(f => f.DrillType == (int)drillType);
                
                // Any one of the three location ids switches on the well-based filter. Inside it,
                // each id that is null imposes no condition.
                if (localityId != null || clusterId != null || wellId != null)
                {
                    // SAP structures are joined to wells through uidVelnenixGtm, and the resulting
                    // uidSpp values are collected into a set used in the next filter.
                    var spps = CrsHelper.CrsToHashSet(database.CRS_sap_spp
                        .Join(
                            database.GetTableVelnenixWell(identity), spp => spp.uidVelnenixGtm.Value, sw => sw.uidVelnenixGtm,
                            (spp, sw) => new { spp, sw }
                        )
                        .Where(h => localityId == null || h.sw.uidVelnenixLocality == localityId)
                        .Where(h => clusterId == null || h.sw.uidVelnenixCluster == clusterId)
                        .Where(h => wellId == null || h.sw.uidVelnenixGtm == wellId)
                        .Select(h => h.spp.uidSpp));
                    // Only transactions whose WorkBreakdownStructure is in the set are kept.
                    dataTransactions = dataTransactions.Where(f => spps.Contains(f.WorkBreakdownStructure));
                }

                // One total for the whole filtered range; nothing is grouped by structure here.
                var amount = dataTransactions.Sum(f => f.Ammount);

                return new[]
                {
                    new ParameterOut
                    {
                        DisplayName = ВсегоОсвоено,
                        Parameter = ВсегоОсвоено,
                        Uom = UomMlnRub,
                        TrendValue = Math.Round((double)amount,2)/ 1000000,
                        RoundTo = 3,
                    }
                };
            }
        }

        /// <summary>
        /// Получить информацию о графиках специально для обработки физических данных для Рабочей программы.
        /// </summary>
        public static ChartInfo[] GetPhysChartInfos(IIdentity identity)
        {
            // Order is set to 0, 1, 2… in enumeration order on the PhysChartInfos items before
            // they are copied into the returned array.
            var chartInfos = PhysChartInfos; int j = 0;
            foreach (var chartInfo in chartInfos)
                chartInfo.Order = j++;
            return chartInfos.ToArray();
        }

        /// <summary>
        /// Метод для считывания таблиц из БД и предоставления их интерфейсу в нужном формате.
        /// Используется для вывода таблиц уже после обработки всех расчетов и логики
        /// </summary>
        public static ParameterOut[] GetParameterOuts(IIdentity identity, DrillTypeEnum drillType,
            WellStateEnum wellState,
            DateTime start, DateTime end, string[] parameters,
            ParameterOut.PeriodGroupModeEnum periodBy,
            ParameterOut.ObjectGroupModeEnum targetObject,
            Guid? branchId = null, Guid? localityId = null, Guid? clusterId = null, Guid? wellId = null,
            Dn7GsEnum? dn7Gs = null, Dn7NnsEnum? dn7Nns = null,
            WellCategoryEnum? categories = null, Dn7WellTypeEnum? profiles = null,
            bool? lastParValueOnly = null)
        {
            // start and end are passed by ref, so every call below uses the values as
            // CheckStartEndDates leaves them.
            CheckStartEndDates(ref start, ref end);

            Func<int, int> getStart, getEnd;
            // deltaMonths, derived from periodBy, is used below to shift the loading date for the
            // previous period.
            var deltaMonths = GetMonthDelta(periodBy, out getStart, out getEnd);

            // The current period is loaded with DateTime.Now as its date argument.
            var parameterOuts = GetParameterOutsEx2(
                identity, drillType, wellState, start, end, parameters, DateTime.Now,
                dn7Gs, dn7Nns, categories, profiles, periodBy, targetObject,
                branchId, localityId, clusterId, wellId);

            GetPrevStartEnd(start, end, periodBy, lastParValueOnly, out var prevMonthsStart, out var prevMonthsEnd);

            // The previous period's date argument is end moved back by deltaMonths. For example, a
            // deltaMonths of 3 gives a date three months before end.
            var checkLoadingDateTime = end.AddMonths(-deltaMonths); //  получение данных для загрузки от началов временного интервала

            // The filters are identical to the first call; only the range and the date argument
            // differ, so the two results describe the same objects.
            var prevValues = GetParameterOutsEx2(
                identity, drillType, wellState, prevMonthsStart, prevMonthsEnd, parameters, checkLoadingDateTime,
                dn7Gs, dn7Nns, categories, profiles, periodBy, targetObject,
                branchId, localityId, clusterId, wellId);

            // The current results are passed together with the previous ones and the value 1, and
            // the updated parameterOuts array is returned.
            RoundAndAssignPrevValues(parameterOuts, prevValues, 1);

            return parameterOuts;
        }
    }
}
