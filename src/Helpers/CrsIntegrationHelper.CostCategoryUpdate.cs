/*
 * Recomputes derived categories on SAP transaction rows. It first deletes calculation-set items
 * whose set no longer exists, then finds each distinct category, item and service combination
 * whose stored calculated category or subcategory differs from what GetCostCategory returns, and
 * bulk-updates every matching row.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web.Services;
using Crs.Db;
using LinqToDB;
using LinqToDB.Data;
using Microsoft.VisualBasic.FileIO;
using Newtonsoft.Json.Linq;
using NLog;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using File = System.IO.File;

namespace crs.Helpers
{
    public static partial class CrsIntegrationHelper
    {

        private static void UpdateCostCategories(CrsContext ctx, IIdentity identity, ref int updatedRows)
        {
            var setQuery = ctx.CRS_sap_calculation_set.Select(f => f.dbid);
            // The orphan delete runs in the database as a single statement with a subquery, before
            // any transaction rows are touched.
            ctx.CRS_sap_calculation_set_items.Where(f => !setQuery.Contains(f.uidSet)).Delete();

            var costCategories = ctx.CRS_SapTransaction.Select(f =>
                    new { f.CostCategory, f.CostItem, f.EkubrdService, f.calculatedCategory, f.calculatedSubCategory }).Distinct()
                .ToArray().Where(i => {
                    var catRes = GetCostCategory(ctx, i.CostCategory, i.CostItem, i.EkubrdService);
                    // Only Item1 and Item3 of the result are compared and stored; Item2 is ignored
                    // here.
                    return i.calculatedCategory != catRes.Item1 || i.calculatedSubCategory != catRes.Item3;
                }).ToArray();

            foreach (var i in costCategories)
            {
                var catRes = GetCostCategory(ctx, i.CostCategory, i.CostItem, i.EkubrdService);

                if (i.calculatedCategory != catRes.Item1 || i.calculatedSubCategory != catRes.Item3)
                {
                    // The count of affected rows is added to the caller's running total, which is
                    // not reset here.
                    updatedRows += ctx.CRS_SapTransaction
                        .Where(f =>
                            f.CostCategory == i.CostCategory && f.CostItem == i.CostItem &&
                            f.EkubrdService == i.EkubrdService)
                        .Set(f => f.calculatedCategory, catRes.Item1)
                        .Set(f => f.calculatedSubCategory, catRes.Item3)
                        .Update();
                }
            }
        }
    }
}
