/*
 * Builds a query over the well records returned for the caller's identity and reduces it to their
 * GTM ids for reports. The private query method chooses a date filter based on the well state. It
 * then narrows the results by drill type and by objects. GetGtmIds is the entry point that runs
 * the query. Date windows are half-open: tMin is included and tMaxExclusive is not.
 */
using System;
using System.Linq;
using System.Security.Principal;
using Crs.Db;
using crs.Api;
using crs.Helpers;
using crs.model.Reports;
using LinqToDB;

namespace crs.Reports
{
    public abstract class CrsReportBase : ReportBuilderBase
    {
        protected static string GetDn7DisplayName(Dn7WellTypeEnum profileType, int? dn7CodeActual)
        {
            if (dn7CodeActual == null) return null;

            // A null code yields null. The Gs profile reads the code as Dn7GsEnum, and every other
            // profile type reads it as Dn7NnsEnum.
            return profileType != Dn7WellTypeEnum.Gs
                ? ((Dn7NnsEnum)dn7CodeActual.Value).GetEnumDisplayName(true)
                : ((Dn7GsEnum)dn7CodeActual.Value).GetEnumDisplayName(true);
        }

        protected static Guid[] GetGtmIds(CrsContext ctx, IIdentity identity, DateTime tMinInclusive, DateTime tMaxExclusive,
            WellStateEnum wellState, Guid[] objects = null, Guid? objectType = null, DrillTypeEnum? drillType = null, bool calendarAnyEvent = true)
        {
            // The query executes here through ToArray, with one id per matching well row.
            return GetTblVelnenixWellQuery(ctx, identity, tMinInclusive, tMaxExclusive, wellState, objects, objectType, drillType, calendarAnyEvent)
                 .Select(f => f.uidVelnenixGtm)
                 .ToArray();
        }

        private static IQueryable<CRS_velnenix_well> GetTblVelnenixWellQuery(
              CrsContext ctx
            , IIdentity identity
            , DateTime tMin
            , DateTime tMaxExclusive
            , WellStateEnum wellState
            , Guid[] objects
            , Guid? objectType
            , DrillTypeEnum? drillType
            , bool calendarAnyEvent
        )
        {
            // The state filters below are added to this identity-based query. A wellState other
            // than the four handled cases leaves it without a date filter.
            var wellQuery = ctx.GetTableVelnenixWell(identity);
            switch (wellState)
            {
                case WellStateEnum.Drilled:
                    wellQuery = wellQuery.Where(f => f.drillEndActual >= tMin && f.drillEndActual < tMaxExclusive);
                    break;
                case WellStateEnum.LiquidationAbandoned:
                    wellQuery = wellQuery.Where(f => f.explorationEndActual >= tMin && f.explorationEndActual < tMaxExclusive);
                    break;
                case WellStateEnum.Drilling:
                    {
                        // This query is left deferred, so it becomes a subquery inside the
                        // Contains calls below. It yields the GTM ids of daily statistics rows
                        // dated within the window.
                        var gtmIdsQuery = CrsDataHelper.get_stat_iv_well_stat_by_set_new(ctx, GroupPeriodEnum.Day)
                            .Where(f => Sql.MakeDateTime(f.year, f.month, f.day) >= tMin)
                            .Where(f => Sql.MakeDateTime(f.year, f.month, f.day) < tMaxExclusive)
                            .Select(f => f.uidGtm);

                        if (calendarAnyEvent)
                        {
                            // Transactions without a GTM id are dropped first, so reading .Value
                            // cannot fail. The ids are materialized into an array at this point,
                            // which runs a separate database query before the well query executes.
                            var transactionsWells = CrsDataHelper.GetTableSapTransaction(ctx, identity, true, false, null)
                                .Where(st => st.uidVelnenixGtm != null)
                                .Where(st => st.TransactionDate >= tMin)
                                .Where(st => st.TransactionDate < tMaxExclusive)
                                .Select(st => st.uidVelnenixGtm.Value)
                                .ToArray();

                            // A well qualifies if any one condition holds. The exploration overlap
                            // test catches periods that span the window. For example, exploration
                            // from 1 Jan to 1 Mar matches a 1–2 Feb window, even though neither
                            // its start nor its end falls inside it.
                            wellQuery = wellQuery.Where(f =>
                                       gtmIdsQuery.Contains(f.uidVelnenixGtm)
                                    || (f.drillEndActual >= tMin && f.drillEndActual < tMaxExclusive)
                                    || (f.explorationBeginActual >= tMin && f.explorationBeginActual < tMaxExclusive)
                                    || (f.explorationBeginActual < tMaxExclusive && f.explorationEndActual > tMin)
                                    || (f.explorationEndActual >= tMin && f.explorationEndActual < tMaxExclusive)
                                    || (f.vnrBeginActual >= tMin && f.vnrBeginActual < tMaxExclusive)
                                    || (f.vnrEndActual >= tMin && f.vnrEndActual < tMaxExclusive)
                                    || (f.exploitationBeginActual >= tMin && f.exploitationBeginActual < tMaxExclusive)
                                    || (f.dataVvodaVOsnovnyeFondy >= tMin && f.dataVvodaVOsnovnyeFondy < tMaxExclusive)
                                    || transactionsWells.Contains(f.uidVelnenixGtm));
                        }
                        else
                        {
                            wellQuery = wellQuery.Where(f => gtmIdsQuery.Contains(f.uidVelnenixGtm));
                        }
                    }
                    break;
                case WellStateEnum.Active:
                    {
                        // The supplied range is overwritten. If today is the 10th, the window runs
                        // from the 9th at 00:00 up to, but not including, the 11th at 00:00, using
                        // local time.
                        tMin = DateTime.Today.AddDays(-1);
                        tMaxExclusive = DateTime.Today.AddDays(1);

                        var activeGtmIdsQuery = CrsDataHelper.get_stat_iv_well_stat_by_set_new(ctx, GroupPeriodEnum.Day)
                            .Where(f => Sql.MakeDateTime(f.year, f.month, f.day) >= tMin)
                            .Where(f => Sql.MakeDateTime(f.year, f.month, f.day) < tMaxExclusive)
                            .Select(f => f.uidGtm);

                        wellQuery = wellQuery.Where(f => activeGtmIdsQuery.Contains(f.uidVelnenixGtm));
                    }
                    break;
            }
            // The enum value is compared as an int against the stored drillType column.
            if (drillType != null)
                wellQuery = wellQuery.Where(f => f.drillType == (int)drillType.Value);

            // Объекты или кусты
            wellQuery = CrsDataHelper.FilterByObjects(wellQuery, objects, objectType);

            // The query returned here is still deferred. It executes only when a caller enumerates
            // it, as GetGtmIds does.
            return wellQuery;
        }
    }
}
