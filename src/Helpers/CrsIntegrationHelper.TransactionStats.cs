/*
 * Builds a summary query over SAP transactions from the table obtained for the given identity,
 * limited to that identity's allowed DZO codes. Each matching row is narrowed to the needed
 * columns and grouped by code, name and unit fields. Each group yields one TransactionStat with
 * its date range, total amount and row count. The query is returned unexecuted, so it runs only
 * when the caller enumerates it.
 */
using System.Linq;
using System.Security.Principal;


using Crs.Db;

using LinqToDB.Mapping;
using LinqToDB;

namespace crs.Helpers {
    public static partial class CrsIntegrationHelper {
        /// <exclude />
        private static IQueryable<TransactionStat> CreateTransactionsStatQuery(CrsContext ctx, IIdentity identity)
        {
            // An empty array makes the Contains filter match nothing, so the result is empty.
            string[] allowedDzo = CrsDataHelper.GetAllowedBusinesItem(identity);

            return from st in CrsDataHelper.GetTableSapTransaction(ctx, identity)
                    where allowedDzo.Contains( st.DzoCode)
                    select new {
                        st.DzoCode,
                        st.CostItem,
                        st.EkubrdService,
                        st.CostCategory,
                        st.CostItemName,
                        st.EkubrdServiceName,
                        st.CostCategoryName,
                        st.ContractorName,
                        st.TransactionDate,
                        st.Ammount,
                        st.UnitOfMeasure
                    } into t group t by new {
                        // Names and UnitOfMeasure are part of the key, so amounts in different
                        // units are never summed together.
                        t.DzoCode,
                        t.ContractorName,
                        t.CostItem,
                        t.EkubrdService,
                        t.CostCategory,
                        t.CostItemName,
                        t.EkubrdServiceName,
                        t.CostCategoryName,
                        t.UnitOfMeasure }
                into g
                    select new TransactionStat(true, false, false) {
                        // For example, three grouped transactions of 10, 20 and 5 give Ammount 35
                        // and TransactionCount 3.
                        DzoCode = g.Key.DzoCode,
                        ContractorName = g.Key.ContractorName,
                        CostItem = g.Key.CostItem,
                        EkubrdService = g.Key.EkubrdService,
                        CostCategory = g.Key.CostCategory,
                        CostItemName = g.Key.CostItemName,
                        EkubrdServiceName = g.Key.EkubrdServiceName,
                        CostCategoryName = g.Key.CostCategoryName,
                        UnitOfMeasure = g.Key.UnitOfMeasure,

                        MinDate = g.Min( f => f.TransactionDate),
                        MaxDate = g.Max(f => f.TransactionDate),
                        Ammount = g.Sum( f => f.Ammount ),
                        TransactionCount = g.Count()
                    };
        }
    }
}
