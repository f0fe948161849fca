/*
 * Builds SAP transaction totals for analytics from the rows that
 * CrsDataHelper.GetTableSapTransaction returns for the given identity. The rows are narrowed by
 * drill type, by the caller's predicate and by the list of well ids. Each row's transaction date
 * is split into year, month and day. The rows are then grouped by DZO code, WBS element, well,
 * category, subcategory and contractor, plus the date parts that groupBy asks for, and amounts are
 * summed per group. Nothing runs until the final ToArray. The materialised sets are then passed to
 * CrsDataHelper.InitIvSapAmmountBySets.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using CodeJam;
using static crs.Api.ParameterOut;
using Crs.Db;

namespace crs.Helpers
{
    public static partial class CrsAnaliticHelperEx
    {
        /// <summary>
        /// Возвращает агрегированные суммы по sap-операциям (из CRS_v_sap_transaction) для вывода в аналитику
        /// </summary>
        private static IvSapAmmountBySet[] GetIvSapAmmountBySet4Analitics(this CrsContext ctx, IIdentity identity, DrillTypeEnum drillType, PeriodGroupModeEnum groupBy, Expression<Func<CRS_v_sap_transaction, bool>> sapPredicate, Guid[] velnenixWellIds, int year4None)
        {
            // The three Where calls only build up the query, so sapPredicate can use any
            // CRS_v_sap_transaction column. An empty velnenixWellIds array matches no rows, and
            // the method then returns whatever InitIvSapAmmountBySets makes of an empty array.
            var subQuery = CrsDataHelper.GetTableSapTransaction(ctx, identity)
                .Where(f => f.DrillType == (int)drillType)
                .Where(sapPredicate)
                .Where(f => velnenixWellIds.Contains(f.uidVelnenixGtm.Value));

            // Only the grouping keys and the amount are kept, and TransactionDate is split into
            // Year, Month and Day so that each grouping below can key on just the parts it needs.
            // The code reads TransactionDate.Value, so it expects every row to have a date.
            var transactionRows = subQuery
                .Select(f => new
                {
                    f.DzoCode,
                    f.WorkBreakdownStructure,
                    f.uidVelnenixGtm,
                    f.calculatedCategory,
                    f.calculatedSubCategory,
                    f.Contractor,
                    Year = f.TransactionDate.Value.Year,
                    Month = f.TransactionDate.Value.Month,
                    Day = f.TransactionDate.Value.Day,
                    f.Ammount
                });

            IQueryable<IvSapAmmountBySet> query;
            // Every branch builds the same IvSapAmmountBySet shape, and date parts that are not in
            // the key are set to 1. Example: two rows with equal keys in month 5, dated day 3 and
            // day 20, with amounts 100 and 50. Month mode gives one set with Month 5, Day 1 and
            // Ammount 150. Day mode gives two sets, one with Day 3 and 100 and one with Day 20 and
            // 50.
            switch (groupBy)
            {
                // None keys on Year and Month, exactly as the Month branch does, so its results
                // are monthly totals with Day 1.
                case PeriodGroupModeEnum.None:
                    query = from d in transactionRows

                            group d by new
                            {
                                d.DzoCode,
                                d.WorkBreakdownStructure,
                                d.uidVelnenixGtm,
                                d.calculatedCategory,
                                d.calculatedSubCategory,
                                d.Contractor,
                                d.Year, 
                                d.Month
                            }
                        into g

                            select new IvSapAmmountBySet
                            {
                                // A null well id in the key comes out as Guid.Empty rather than
                                // null.
                                VelnenixGtmId = g.Key.uidVelnenixGtm ?? Guid.Empty,
                                WorkBreakdownStructure = g.Key.WorkBreakdownStructure,
                                SapContractorId = g.Key.Contractor,
                                SapDzoCode = g.Key.DzoCode,
                                UidSet = g.Key.calculatedCategory,
                                UidSubSet = g.Key.calculatedSubCategory,
                                Year = g.Key.Year,
                                Month = g.Key.Month,
                                Day = 1,
                                Ammount = (double)g.Sum(f => f.Ammount)
                            };
                    break;

                // Year mode drops Month from the key, so all months of a year fold into one set
                // with Month 1 and Day 1.
                case PeriodGroupModeEnum.Year:
                    query = from d in transactionRows

                            group d by new
                            {
                                d.DzoCode,
                                d.WorkBreakdownStructure,
                                d.uidVelnenixGtm,
                                d.calculatedCategory,
                                d.calculatedSubCategory,
                                d.Contractor,
                                d.Year
                            }
                        into g
                            
                            select new IvSapAmmountBySet
                            {
                                VelnenixGtmId = g.Key.uidVelnenixGtm ?? Guid.Empty,
                                WorkBreakdownStructure = g.Key.WorkBreakdownStructure,
                                SapContractorId = g.Key.Contractor,
                                SapDzoCode = g.Key.DzoCode,
                                UidSet = g.Key.calculatedCategory,
                                UidSubSet = g.Key.calculatedSubCategory,
                                Year = g.Key.Year,
                                Month = 1,
                                Day = 1,
                                Ammount = (double)g.Sum(f => f.Ammount)
                            };
                    break;

                // Quarter shares the Month branch, so no quarter buckets are formed here. It
                // yields one set per month, like Month.
                case PeriodGroupModeEnum.Quarter:
                case PeriodGroupModeEnum.Month:
                    query = from d in transactionRows

                        group d by new
                        {
                            d.DzoCode,
                            d.WorkBreakdownStructure,
                            d.uidVelnenixGtm,
                            d.calculatedCategory,
                            d.calculatedSubCategory,
                            d.Contractor,
                            d.Year,
                            d.Month
                        }
                        into g

                            select new IvSapAmmountBySet
                            {
                                VelnenixGtmId = g.Key.uidVelnenixGtm ?? Guid.Empty,
                                WorkBreakdownStructure = g.Key.WorkBreakdownStructure,
                                SapContractorId = g.Key.Contractor,
                                SapDzoCode = g.Key.DzoCode,
                                UidSet = g.Key.calculatedCategory,
                                UidSubSet = g.Key.calculatedSubCategory,
                                Year = g.Key.Year,
                                Month = g.Key.Month,
                                Day = 1,
                                Ammount = (double)g.Sum(f => f.Ammount)
                            };
                    break;

                // Day mode is the only branch that adds Day to the key and copies it into the
                // result instead of fixing it at 1.
                case PeriodGroupModeEnum.Day:
                    query = from d in transactionRows

                        group d by new
                        {
                            d.DzoCode,
                            d.WorkBreakdownStructure,
                            d.uidVelnenixGtm,
                            d.calculatedCategory,
                            d.calculatedSubCategory,
                            d.Contractor,
                            d.Year,
                            d.Month,
                            d.Day
                        }
                        into g

                        select new IvSapAmmountBySet
                        {
                            VelnenixGtmId = g.Key.uidVelnenixGtm ?? Guid.Empty,
                            WorkBreakdownStructure = g.Key.WorkBreakdownStructure,
                            SapContractorId = g.Key.Contractor,
                            SapDzoCode = g.Key.DzoCode,
                            UidSet = g.Key.calculatedCategory,
                            UidSubSet = g.Key.calculatedSubCategory,
                            Year = g.Key.Year,
                            Month = g.Key.Month,
                            Day = g.Key.Day,
                            Ammount = (double)g.Sum(f => f.Ammount)
                        };
                    break;
                // Any groupBy value not handled above throws before any query runs.
                default: throw new ArgumentOutOfRangeException(nameof(groupBy), groupBy, null);
            }

            // ToArray runs the query and materialises the grouped sets. The method returns
            // whatever InitIvSapAmmountBySets produces from that array, ctx and identity.
            return CrsDataHelper.InitIvSapAmmountBySets(ctx, identity, query.ToArray());
        }
    }
}
