/*
 * Loads drill plans stored as serialized documents and, where a plan's wells are linked to
 * Velnenix wells, adds actual (fact) drilling data to them. The mass reader takes only rows with
 * content and no obsolete time, deserializes them in parallel, then runs AfterLoadProcessing with
 * the reference-well data sequentially. Plans with no linked wells are returned unchanged. For the
 * rest, one database query collects the daily drilling and technological-break statistics for all
 * linked wells at once. These are grouped by well id and fed per well to ProcessDrilling and then
 * OtherWorks, which append fact works to the plan.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;
using CodeJam;
using Crs.Db;
using crs.model.DrillPlanEditor.Plan;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using LinqToDB;
using Crs.Db.Integration.Velnenix;
using crs.model.DrillPlanEditor.Base;

namespace crs.Helpers
{
    public static partial class CrsDataHelper
    {
        /// <summary>
        /// Reads one plan through the mass reader, so a single plan gets the same filtering and
        /// fact enrichment as a batch. The whole CRS_ref_well table is loaded on every call.
        /// </summary>
        public static DrillPlanDatas ReadDrillPlanDatasWithFactData(this CrsContext ctx, Guid planId,
            IIdentity identity)
        {
            // Kept as a query so the mass reader can add its own filters before anything is
            // executed.
            var drillPlansQueryWorkedUp =
                ctx.CRS_v_drill_plan.Where(plan => plan.dbid == planId);

            // ToArray loads all reference wells into memory once; the same array is passed to
            // AfterLoadProcessing for every plan.
            var refWellPlanAdditionalData = 
                ctx.CRS_ref_well
                    .Select(f => new CrsRefWellPlanAuxData(
                        f.dbid,
                        f.name,
                        f.uidWSWell,
                        f.dn7kind,
                        f.dn7type,
                        f.uidFluidType,
                        f.uidNarZakazWell,
                        f.uidKind,
                        f.uidCategory,
                        f.offset,
                        f.hasPilot,
                        f.hydrofracturing,
                        f.uidFormation
                        ))
                    .ToArray();

            var result = ctx.ReadDrillPlanDatasWithFactDataMass(drillPlansQueryWorkedUp, identity,refWellPlanAdditionalData).ToList();

            // A count of zero means the id does not exist, or its row has null dataContent or a
            // set timeObsolete, because the mass reader drops such rows.
            if (result.Count != 1)
                throw new InvalidOperationException(string.Format("Количество планов с ID: {0} не равно 1", planId));

            return result.First();
        }

        /// <summary>
        /// Читаем массово планы
        /// </summary>
        public static IEnumerable<DrillPlanDatas> ReadDrillPlanDatasWithFactDataMass(this CrsContext ctx,
            IQueryable<CRS_v_drill_plan> plansQuery, IIdentity identity, IEnumerable<CrsRefWellPlanAuxData> refWellPlanAuxDataItems)
        {
            // Only plans with stored content that are not marked obsolete take part.
            var plansQueryPosted =
                plansQuery.Where(f => f.dataContent != null && f.timeObsolete == null);

            // The first ToArray runs the database query on one thread; only deserialization runs
            // in parallel. Without AsOrdered, PLINQ does not keep the query's row order, so plans
            // may come back in any order.
            var plan4Data =
                plansQueryPosted
                    .Select(f =>
                        new
                        {
                            f.dataContent,
                            f.dbid
                        })
                    .ToArray()
                    .AsParallel()
                    .Select(xmlData =>
                            new
                            {
                                xml = DeserializeXml<DrillPlanDatas>(xmlData.dataContent),
                                planId = xmlData.dbid
                            })
                    .ToArray();

            // AfterLoadProcessing runs one plan at a time, after parallel deserialization, and
            // PlanId is set from the row's dbid.
            foreach (var item in plan4Data)
            {
                AfterLoadProcessing(item.xml, refWellPlanAuxDataItems);
                item.xml.PlanId = item.planId;
            }

            //получаем все собственно GUID скважин в планах
            var planIdWithVelnenixWells =
                plan4Data
                    .Select(planData => new
                    {
                        planData,
                        //Подготавливаем массивы доступных GUID смб-скважин
                        velnenixWellIds = planData.xml.DrillWell
                            .Where(drillWell => drillWell.VelnenixWellId != null)
                            .Select(drillWell => drillWell.VelnenixWellId)
                            .Distinct()
                            .ToArray()
                    })
                    .ToArray();

            // Plans with no linked wells go into the result first, without fact data. Enriched
            // plans are appended after them.
            var result = new List<DrillPlanDatas>(planIdWithVelnenixWells
                .Where(x => !x.velnenixWellIds.Any())
                .Select(x => x.planData.xml));

            var planDatas =
                planIdWithVelnenixWells
                    .Where(x => x.velnenixWellIds.Any())
                    .ToArray();

            //Получаем все GUID-ы скважин из всех планов
            var drillPlansWithNotEmptyWellsIds =
                planDatas
                .SelectMany(x => x.velnenixWellIds);

            // Получаем скважины из БД
            var velnenixWells = ctx
                    .GetTableVelnenixWell(identity, null)
                    .Where(well => drillPlansWithNotEmptyWellsIds.Contains(well.uidVelnenixGtm));

            //Теоретически, операций получается не особо много... тысячи десятки... Поэтому вся нижележащая конструкция терпима по скорости, однако при увеличении количества операций - может занимать порядочное время.
            //верхнеуровневые
            var factOperations = 
                ctx
                .GetWellBalanceDataItems(velnenixWells)
                .ToLookup(i => i.UidVelnenixGtm);

            // The lookup holds operations for the wells of all plans together. If two plans link
            // the same well id, both get that well's operations.
            foreach (var planData in planDatas)
            {
                var planId = planData.planData.planId;
                var res = planData.planData.xml;
                // Penetration statistics are collected across all wells of one plan and stored on
                // that plan when its loop ends.
                var penetrationStats = new List<VelnenixPenetrationStat>();
                // Distinct was used only to gather ids for the query. Here every DrillWell with an
                // id is processed, so two entries sharing an id are each processed.
                foreach (var drillWell in res.DrillWell.Where(i => i.VelnenixWellId != null))
                {
                    // The fact work returned here decides which milestone works OtherWorks adds.
                    // OtherWorks adds nothing when this is null.
                    var factWork = ProcessDrilling(factOperations, res, penetrationStats, drillWell);

                    OtherWorks(res, drillWell, factWork);
                }

                res.PlanId = planId;
                res.VelnenixPenetration = penetrationStats.ToArray();
                result.Add(res);
            }

            return result;
        }

        /// <summary>
        /// Фактические операции бурения скважин по суткам (бурение и технологические перерывы) со сведениями о скважине
        /// </summary>
        internal static IEnumerable<FactOperation> GetWellBalanceDataItems(this CrsContext ctx, IQueryable<CRS_velnenix_well> wells)
        {
            // Only these two calculation sets are read; other statistics rows for the same wells
            // are ignored.
            var sets = new[] { calculation_set.Бурение, calculation_set.ТехнологическийПерерыв };
            // The join and filter run in the database, and ToArray fetches all matching daily rows
            // in one round trip.
            var rows = (
                    from w in wells
                    join s in ctx.CRS_well_stat_by_set on w.uidVelnenixGtm equals s.uidGtm
                    where sets.Contains(s.uidCalculationSet)
                    select new { w, s.year, s.month, s.day, s.uidCalculationSet, s.duration, s.penetration })
                .ToArray();

            // Each daily row becomes an operation starting at midnight of its year/month/day. For
            // example, a duration of 5400 seconds gives an operation ending at 01:30 that day, and
            // a null duration gives zero length. Results are sorted by well, then by start time.
            return rows
                .Select(f =>
                {
                    var timeBegin = new DateTime(f.year, f.month, f.day);
                    return new FactOperation(f.w.uidVelnenixGtm, f.w.localityName, f.w.clusterName, f.w.wellName,
                        f.w.vmrBeginActual, f.w.vmrEndActual, f.w.drillBeginActual, f.w.drillEndActual,
                        f.w.explorationBeginActual, f.w.explorationEndActual, f.w.vnrBeginActual, f.w.vnrEndActual,
                        f.w.exploitationBeginActual, timeBegin, timeBegin.AddSeconds(f.duration ?? 0),
                        (float?)f.penetration, f.uidCalculationSet);
                })
                .OrderBy(f => f.UidVelnenixGtm)
                .ThenBy(f => f.TimeBegin)
                .ToArray();
        }

        /// <summary>
        /// Adds fact works to the plan's VelnenixWorks for one well. They are attached to the part
        /// well with the highest Dn7Type. Each call appends new entries with new ids, so calling
        /// twice for the same well adds them twice.
        /// </summary>
        private static void OtherWorks(DrillPlanDatas result, DrillPlanWell drillWell, FactOperation factWork)
        {
            var partWell = result.WellGtms[drillWell.Id].OrderBy(f => f.Dn7Type).LastOrDefault();
            //добавление фактивного гтд
            if (partWell != null && factWork != null)
            {
                // A milestone is added only when both its begin and end dates are present. For
                // example, a begin at 10:00 and an end at 22:00 the next day give DurationDays
                // 1.5.
                if (factWork.VmrBeginActual.HasValue && factWork.VmrEndActual.HasValue)
                {
                    result.VelnenixWorks.Add(new DrillPlanWork
                    {
                        Id = Guid.NewGuid(),
                        PartWellId = partWell.Id,
                        Kind = DrillPlanWorkKind.BuildingMerge,
                        BeginDate = factWork.VmrBeginActual,
                        EndDate = factWork.VmrEndActual,
                        DurationDays = (factWork.VmrEndActual - factWork.VmrBeginActual)?.TotalDays
                    });
                }
                if (factWork.ExplorationBeginActual.HasValue && factWork.ExplorationEndActual.HasValue)
                {
                    result.VelnenixWorks.Add(new DrillPlanWork
                    {
                        Id = Guid.NewGuid(),
                        PartWellId = partWell.Id,
                        Kind = DrillPlanWorkKind.BuildingGis,
                        BeginDate = factWork.ExplorationBeginActual,
                        EndDate = factWork.ExplorationEndActual,
                        DurationDays = (factWork.ExplorationEndActual - factWork.ExplorationBeginActual)?.TotalDays
                    });
                }
                if (factWork.VnrBeginActual.HasValue && factWork.VnrEndActual.HasValue)
                {
                    result.VelnenixWorks.Add(new DrillPlanWork
                    {
                        Id = Guid.NewGuid(),
                        PartWellId = partWell.Id,
                        Kind = DrillPlanWorkKind.BuildingTest,
                        BeginDate = factWork.VnrBeginActual,
                        EndDate = factWork.VnrEndActual,
                        DurationDays = (factWork.VnrEndActual - factWork.VnrBeginActual)?.TotalDays
                    });
                }

                // Only the begin date is needed here. The work covers the calendar day of that
                // date, from midnight to the next midnight, so DurationDays is always 1.
                if (factWork.ExploitationBeginActual.HasValue)
                {
                    var dt = factWork.ExploitationBeginActual.Value.Date;
                    var dt2 = dt.AddDays(1);

                    result.VelnenixWorks.Add(new DrillPlanWork
                    {
                        Id = Guid.NewGuid(),
                        PartWellId = partWell.Id,
                        Kind = DrillPlanWorkKind.DevelopmentStart,
                        BeginDate = dt,
                        EndDate = dt2,
                        DurationDays = (dt2 - dt).TotalDays
                    });
                }

            }
        }
    }
}
