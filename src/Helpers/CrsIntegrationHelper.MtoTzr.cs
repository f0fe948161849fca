/*
 * Splits each work breakdown structure's MTO/TZR cost between drilling and osvoenie and writes
 * both parts to its CRS_sap_spp row. Transactions are joined to calculation sets flagged isMto,
 * then summed in the database by structure and category flags. The sums are regrouped in memory
 * per structure, shared out and saved one structure at a time.
 */
using NLog;
using System;
using System.Linq;
using Crs.Db;
using LinqToDB.Data;
using LinqToDB;

namespace crs.Helpers
{
    public static partial class CrsIntegrationHelper
    {
        /// <summary>
        /// Adds to updatedRows the number of rows each per-structure update reports.
        /// </summary>
        private static void CalculateMtoTzr(CrsContext ctx, ref int updatedRows)
        {
            var sapTransactions = CrsDataHelper.GetTableSapTransaction(ctx, null, true, false, null);

            // The inner join drops transactions whose calculatedSubCategory has no calculation set
            // flagged isMto.
            var q = from st in sapTransactions
                join scs in ctx.CRS_sap_calculation_set on st.calculatedSubCategory equals scs.dbid
                where scs.isMto
                select new
                {
                    st.WorkBreakdownStructure,
                    isDrilling = st.calculatedCategory == TblSapCalculationSet.Бурение,
                    isOsv = st.calculatedCategory == TblSapCalculationSet.Освоение,
                    isDrillMtoTzr = st.calculatedSubCategory == TblSapCalculationSet.БурениеМТО_ТЗР,
                    isOsvMtoTzr = st.calculatedSubCategory == TblSapCalculationSet.ОсвоениеМтоТзр,
                    st.Ammount
                };

            // Grouping on all four flags keeps each category and subcategory combination as its
            // own sum.
            var spps = from t in q
                group t by new { t.WorkBreakdownStructure, t.isDrilling, t.isOsv, t.isDrillMtoTzr, t.isOsvMtoTzr }
                into g
                select new
                {
                    Key = g.Key,
                    Ammount = g.Sum(f => f.Ammount)
                };

            // The lookup runs the query once and gathers each structure's group sums under its
            // key.
            foreach (var spp in spps.ToLookup(f => f.Key.WorkBreakdownStructure))
            {
                var drillAm = spp.Where(f => f.Key.isDrilling).Sum(f => f.Ammount);
                var osvAm = spp.Where(f => f.Key.isOsv).Sum(f => f.Ammount);
                var sppAm = drillAm + osvAm;
                var drillMtoTzrAm = spp.Where(f => f.Key.isDrillMtoTzr).Sum(f => f.Ammount);
                var osvMtoTzrAm = spp.Where(f => f.Key.isOsvMtoTzr).Sum(f => f.Ammount);
                var mtoTzrAm = drillMtoTzrAm + osvMtoTzrAm;

                // With zero total, the raw MTO/TZR sums are saved as they are, which also avoids
                // dividing by zero.
                if (sppAm != 0)
                {
                    // For example, drilling 300 and osvoenie 100 give 0.75, so a total MTO/TZR of
                    // 40 splits into 30 and 10.
                    var drillCoefficient = drillAm / sppAm;
                    drillMtoTzrAm = Math.Round(mtoTzrAm * drillCoefficient, 2);
                    // Osvoenie gets the remainder, so the two parts still add up to the total
                    // after rounding.
                    osvMtoTzrAm = mtoTzrAm - drillMtoTzrAm;
                }

                // Only CRS_sap_spp rows whose uidSpp equals the structure key are changed.
                updatedRows += ctx.CRS_sap_spp.Where(f => f.uidSpp == spp.Key)
                    .Set(f => f.mtoTzrDrilling, drillMtoTzrAm)
                    .Set(f => f.mtoTzrOsvoenie, osvMtoTzrAm)
                    .Update();
            }
        }
    }
}
