/*
 * Totals the SAP transactions returned for an identity per calendar day, grouped by WBS, cost
 * category and item, contractor, contract, DZO code, calculated set and subset, and linked GTM.
 * The private method builds the grouped query. The public method composes optional filters onto
 * it, runs it once, and hands the rows to InitIvSapAmmountBySets with the same context and
 * identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crs.Db;
using LinqToDB;

namespace crs.Helpers
{
    public static partial class CrsDataHelper
    {
        /// <summary>
        /// Grouping on year, month and day drops the time of day, so every transaction from one day
        /// in one key falls into a single row. A missing GTM link becomes Guid.Empty so that
        /// unlinked groups can be filtered out later.
        /// </summary>
        private static IQueryable<IvSapAmmountBySet> GetIvSapAmmountBySetQuery(
            this CrsContext ctx,
            System.Security.Principal.IIdentity identity)
        {
            return ctx.GetTableSapTransaction(identity)
                .GroupBy(f =>
                    new
                    {
                        f.DzoCode,
                        f.WorkBreakdownStructureName,
                        f.WorkBreakdownStructure,
                        f.CostCategoryName,
                        f.CostItemName,
                        f.uidVelnenixGtm,
                        f.calculatedCategory,
                        f.calculatedSubCategory,
                        f.Contractor,
                        f.InternalContract,
                        Year = f.TransactionDate.Value.Year,
                        Month = f.TransactionDate.Value.Month,
                        Day = f.TransactionDate.Value.Day
                    })
                .Select(g => new IvSapAmmountBySet
                {
                    VelnenixGtmId = g.Key.uidVelnenixGtm ?? Guid.Empty,
                    WorkBreakdownStructure = g.Key.WorkBreakdownStructure,
                    WorkBreakdownStructureName = g.Key.WorkBreakdownStructureName,
                    CostCategoryName = g.Key.CostCategoryName,
                    CostItemName = g.Key.CostItemName,
                    SapContractorId = g.Key.Contractor,
                    ContractId = g.Key.InternalContract,
                    SapDzoCode = g.Key.DzoCode,
                    UidSet = g.Key.calculatedCategory,
                    UidSubSet = g.Key.calculatedSubCategory,
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    Day = g.Key.Day,
                    Ammount = (double)g.Sum(f => f.Ammount)
                });
        }

        public static IvSapAmmountBySet[] GetIvSapAmmountBySet(
            this CrsContext ctx,
            System.Security.Principal.IIdentity identity,
            ICollection<Guid> uidVelnenixWells = null,
            DateTime? inclusiveMinTime = null,
            DateTime? exclusiveMaxTime = null,
            System.Linq.Expressions.Expression<Func<IvSapAmmountBySet, bool>> predicate = null,
            bool includeWithoutVelnenix = false
            )
        {
            var q = GetIvSapAmmountBySetQuery(ctx, identity);

            // Unless the caller opts in, groups with no GTM link, carried as Guid.Empty, are
            // dropped.
            if (!includeWithoutVelnenix)
                q = q.Where(f => f.VelnenixGtmId != Guid.Empty);

            if (predicate != null)
                q = q.Where(predicate);

            // The group's date is rebuilt at midnight, so a lower bound carrying a time of day
            // excludes the group for that same day.
            if (inclusiveMinTime != null)
                q = q.Where(f => Sql.MakeDateTime(f.Year, f.Month, f.Day) >= inclusiveMinTime.Value);

            // The upper bound is exclusive: passing midnight of the following day keeps the whole
            // last day.
            if (exclusiveMaxTime != null)
                q = q.Where(f => Sql.MakeDateTime(f.Year, f.Month, f.Day) < exclusiveMaxTime.Value);

            if (uidVelnenixWells != null)
                q = q.Where(f => uidVelnenixWells.Contains(f.VelnenixGtmId));

            // The query executes only here, with all the filters above applied inside it.
            var arr = q.ToArray();

            return InitIvSapAmmountBySets(ctx, identity, arr);
        }
    }
}
