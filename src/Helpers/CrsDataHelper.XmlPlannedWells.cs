/*
 * Builds a flat array of PlanWellInfo records from drill plans that carry data content: one record
 * per active part-well whose well, active cluster part, cluster and field all resolve. Reference
 * tables for wells, clusters, fields, companies and works are loaded once into dictionaries. Each
 * plan's DrillPlanDatas is then read through ReadDrillPlanDatasWithFactDataMass and walked. When a
 * part-well's well has no VelnenixWellId, later approved plans of the same year are searched for
 * wells whose PrevPlanWellId points back to it, and their id is borrowed. Every record gets a work
 * timeline padded with roads, mobilization and demobilization, plus delay reasons and monthly
 * statistics, and the optional whereExpression is applied in memory at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;
using Newtonsoft.Json;
using crs.Api;
using crs.DrillPlan;
using Crs.Db;
using CodeJam.Collections;
using LinqToDB;
using crs.model.DrillPlanEditor.Plan;
using crs.model.DrillPlanEditor.Reference;

namespace crs.Helpers
{
    public static partial class CrsDataHelper
    {
     /// <summary>
     /// planId does not select plans; the plans come only from plansQuery. whereExpression is
     /// evaluated against finished records, after every plan has been expanded.
     /// </summary>
     private static PlanWellInfo[] GetXmlPlannedWellInfos(
        CrsContext ctx,
        Guid? planId,
        System.Linq.Expressions.Expression<Func<PlanWellInfo, bool>> whereExpression,
        IQueryable<Crs.Db.CRS_v_drill_plan> plansQuery,
        IIdentity identity)
        {
            var list = new List<PlanWellInfo>();

            // This stays a query and is enumerated twice, once by the reader and once at the
            // ToArray call below. Both runs must return the same plans, or the Single lookup per
            // plan throws.
            var plans = plansQuery.Where(f => f.dataContent != null);

            // Materialised once and reused three ways: passed to the reader for this plan set,
            // turned into a lookup by dbid, and passed again when successor plans are read.
            var refWellData = ctx.CRS_ref_well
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
                    f.uidFormation))
                    .ToArray();

            // Holds one DrillPlanDatas per plan, matched back to its plan row by PlanId inside the
            // loop.
            DrillPlanDatas[] plannedData = ReadDrillPlanDatasWithFactDataMass(ctx, plans, identity, refWellData)
                .ToArray();


            // ToDictionary throws on a duplicate dbid. Records look wells up by well.Id, and a
            // missing entry yields null through GetValueOrDefault.
            var refWellMap = refWellData.ToDictionary(f => f.Dbid);

            // Cluster, field and company lookups are keyed by dbid. An absent key leaves the
            // matching actual id or name null instead of dropping the well.
            var refClusterMap = ctx.CRS_ref_cluster
                .Select(f => new ClusterPlanAuxData(f.dbid, f.name, f.uidWSCluster))
                .ToDictionary(f => f.Dbid);

            var refLocalityMap = ctx.CRS_ref_field
                .Select(f => new LocalityPlanAuxData(f.dbid, f.value, f.uidWSLocality))
                .ToDictionary(f => f.Dbid);

            var refCompanyMap = ctx.CRS_ref_structure_company
                .Select(f => new CompanyPlanAuxData(f.dbid, f.name))
                .ToDictionary(f => f.Dbid);

            // Maps work ids to display names, used only to title the synthetic roads, mobilization
            // and demobilization works.
            var workMap = ctx.CRS_ref_work.Select(f => new WorkPlanAuxData(f.dbid, f.value)).ToDictionary(f => f.Dbid, f => f.Value);

            var plansArray = plans.ToArray();

            for (var i = 0; i < plansArray.Length; i++)
            {
                var dp = plansArray[i];

                // Single throws if the reader returned no data, or more than one item, for this
                // plan.
                var data = plannedData.Single(x => x.PlanId == dp.dbid);
                var clusterPartMap = data.ClusterPartMap;
                var fieldMap = data.FieldMap;
                // These contractor and brigade maps throw on duplicate Ids. Lookups below pass
                // Guid.Empty when the cluster part has no id, which gives a null name unless a row
                // uses that Id.
                var drillcMap = data.RefContractorDrilling.ToDictionary(f => f.Id, f => f.Name);
                var completeMap = data.RefContractorCompletion.ToDictionary(f => f.Id, f => f.Name);
                var dBrigadeMap = data.RefBrigadeDrilling.ToDictionary(f => f.Id, f => f.Name);
                var completeBrigadeMap = data.RefBrigadeCompletion.ToDictionary(f => f.Id, f => f.Name);
                var drillStatistics = data.DrillStatistic;

                var gtmStatistic = drillStatistics.ToLookup(f => f.PartWellId);

                // When the plan has no stored statistics, they are computed from the plan data.
                // Either way, the lookup is keyed by part-well id and read per record further
                // down.
                if (gtmStatistic.Count == 0)
                {
                    gtmStatistic = data.CreateDrillPlanStatistics().ToLookup(f => f.PartWellId);
                }

                // DistinctBy keeps the first movement for a repeated Id, so ToDictionary cannot
                // throw on duplicates.
                var movementMap =
                    data.RefMovement.DistinctBy(f => f.Id)
                        .ToDictionary(f => f.Id, f => f.Distance);

                var planRigMap = data.RefRigModel
                    .ToDictionary(f => f.Id, f => f);

                var gtmWorks = data.GtmWorks;


                // Covers every part-well, inactive ones included, paired with its well's
                // VelnenixWellId. The id is null when the well is missing from WellMap or has no
                // id.
                var drillPlanPartWellsWithoutActualVelnenixWellIdQuery = data.DrillPartWell
                    .Select(dpw =>
                        new
                        {
                            ID = dpw.Id,
                            dpw.WellId,
                            actualVelnenixWell= data.WellMap.GetValueOrDefault(dpw.WellId)?.VelnenixWellId
                        });

                // Tuple layout: Item1 is the part-well id, Item2 the well id, Item3 the actual id
                // found and Item4 whether a successor supplied a non-null id. All entries start
                // with Item3 null and Item4 false.
                var drillPlanPartWellsWithoutActualVelnenixWellIdList =  drillPlanPartWellsWithoutActualVelnenixWellIdQuery
                    .Where(f=>!f.actualVelnenixWell.HasValue)
                    .ToArray()
                    .Select(f=> new Tuple<Guid,Guid,Guid?,bool>(f.ID,f.WellId,f.actualVelnenixWell,false))
                    .ToList();

                // Captured before any replacement, so successor wells are always matched against
                // the original well ids of this plan.
                var zeroDrillWells = drillPlanPartWellsWithoutActualVelnenixWellIdList.Select(f => f.Item2).ToArray();

                if (drillPlanPartWellsWithoutActualVelnenixWellIdList.Any())
                {
                    var allDrillPlans = CrsPlanHelperEx.GetDrillPlans(ctx,identity);
                    // Candidates are plans visible to identity that are not DocumentIn, have the
                    // same year and are Approved. If the current plan is not among them,
                    // currentPlan is null and no search happens.
                    var drillPlans = allDrillPlans
                        .Where(f => f.PlanTypeId != DrillPlanType.DocumentIn && f.PlanYear == dp.year && f.PlanStatus == DrillPlanStatusEnum.Approved)
                        .ToArray();

                    var currentPlan = drillPlans.FirstOrDefault(f => f.PlanId == dp.dbid);

                    if (currentPlan != null)
                    {
                        // Successors share the DZO and drill type and have a higher PlanTypeId.
                        // They are ordered ascending, so the nearest successor is processed first.
                        var nextDrillPlanArray = drillPlans
                            .Where(f=>f.PlanDzoId == currentPlan.PlanDzoId && f.PlanDrillType == currentPlan.PlanDrillType && f.PlanTypeId > currentPlan.PlanTypeId)
                            .OrderBy(f => f.PlanTypeId)
                            .ToArray();

                        if (nextDrillPlanArray.Any())
                        {
                            var nextPlanIds = nextDrillPlanArray.Select(x => x.PlanId);
                            var nextPlan = ctx.CRS_v_drill_plan.Where(x => nextPlanIds.Contains(x.dbid));

                            // All successor plans are read in one call and matched back by PlanId
                            // inside the loop.
                            var nextPlanDatas = ReadDrillPlanDatasWithFactDataMass(ctx, nextPlan, identity, refWellData);

                            for (var nextPlanNumber = 0; nextPlanNumber < nextDrillPlanArray.Length; nextPlanNumber++)
                            {
                                var nextPlanArrayElement = nextDrillPlanArray[nextPlanNumber];

                                var nextData = nextPlanDatas.Single(x => x.PlanId == nextPlanArrayElement.PlanId);

                                // Joins each successor well to its part-wells and keeps wells
                                // whose PrevPlanWellId is one of the unresolved original wells.
                                // Each link is (successor well id, original well id, successor
                                // VelnenixWellId or null). A well with two part-wells produces two
                                // links.
                                var links = nextData.DrillWell
                                    .Join(
                                        nextData.DrillPartWell,
                                        w => w.Id,
                                        prtW => prtW.WellId,
                                        (w, prtW) => new {w, prtW})
                                    .Where(a => a.w.PrevPlanWellId.HasValue && zeroDrillWells.Contains(a.w.PrevPlanWellId.Value))
                                    .Select(a =>
                                        new Tuple<Guid, Guid, Guid?>(a.w.Id, a.w.PrevPlanWellId.Value, nextData.WellMap.GetValueOrDefault(a.prtW.WellId)?.VelnenixWellId))
                                    .ToArray();

                                for (var i1 = 0; i1 < links.Length; i1++)
                                {
                                    var linkVal = links[i1];
                                    // Takes the first entry for that original well that no
                                    // successor has resolved yet. Each link consumes at most one
                                    // entry, so two part-wells on the same well can take ids from
                                    // two different successor part-wells.
                                    var item = drillPlanPartWellsWithoutActualVelnenixWellIdList
                                        .FirstOrDefault(f => f.Item2 == linkVal.Item2 && !f.Item4);
                                    if(item!=null)
                                    {
                                        // The part-well id is kept while Item2 becomes the
                                        // successor well id. Item4 is true only if an id was
                                        // actually found. The new tuple goes to the end of the
                                        // list.
                                        var value = new Tuple<Guid, Guid, Guid?, bool>(item.Item1, linkVal.Item1, linkVal.Item3, linkVal.Item3.HasValue);
                                        drillPlanPartWellsWithoutActualVelnenixWellIdList.Remove(item);
                                        drillPlanPartWellsWithoutActualVelnenixWellIdList.Add(value);
                                    }
                                }
                            }
                        }
                    }
                }

                // Maps part-well id to the borrowed actual id, which may still be null. DistinctBy
                // guards ToDictionary against a repeated part-well id. Part-wells whose own well
                // already had an id are absent.
                var yearWells = drillPlanPartWellsWithoutActualVelnenixWellIdList
                        .Select(f => new { ID = f.Item1, ActualWell = f.Item3 })
                        .DistinctBy(f => f.ID).ToDictionary(f => f.ID);

                // WithIndex marks IsFirst and IsLast across all active part-wells of the whole
                // plan in stored order, not per cluster. Only one record per plan gets the roads
                // and mobilization works, and only one gets demobilization.
                foreach (var gtm in data.DrillPartWell.Where(f => f.IsActive).WithIndex())
                {
                    // Stays null when the part-well was not in the unresolved list.
                    var it = yearWells.ContainsKey(gtm.Item.Id) ? yearWells[gtm.Item.Id] : null;

                    var well = data.WellMap.GetValueOrDefault(gtm.Item.WellId);

                    if (well == null) continue;

                    var clusterPart = clusterPartMap.GetValueOrDefault(gtm.Item.PartId);

                    // The log line says the well was excluded because its cluster is inactive. A
                    // missing cluster part is skipped without logging.
                    if (clusterPart != null && !clusterPart.IsActive)
                    {
                        CrsHelper.WriteEntry(Log, "Скважина № " + well.Name + " куста " + (data.ClusterMap.GetValueOrDefault(clusterPart.ClusterId)?.Name ?? clusterPart.ClusterId.ToString()) + " исключена, куст неактивен");
                    }

                    if (clusterPart == null || !clusterPart.IsActive) continue;

                    var cluster = data.ClusterMap.GetValueOrDefault(clusterPart.ClusterId);

                    if (cluster == null) continue;

                    var field = fieldMap.GetValueOrDefault(cluster.FieldId);

                    if (field == null) continue;

                    var refPlanWellData = refWellMap.GetValueOrDefault(well.Id);
                    var refClusterData = refClusterMap.GetValueOrDefault(cluster.Id);
                    var refLocalityData = refLocalityMap.GetValueOrDefault(field.Id);
                    var refCompany = refCompanyMap.GetValueOrDefault(dp.uidCompany);

                    // With no rig model, Guid.Empty is looked up, which normally leaves rig null
                    // and the rig fields empty.
                    var rig = planRigMap.GetValueOrDefault(clusterPart.RigModelId ?? Guid.Empty);

                    var plannedWellInfo = new PlanWellInfo()
                    {
                        PlanId = dp.dbid,

                        PlanCompanyId = dp.uidCompany,
                        PlanStatus = dp.status,
                        PlanYear = dp.year,

                        VelnenixGtmId = gtm.Item.Id,
                        VelnenixWellId = gtm.Item.WellId,

                        WellName = well.Name,

                        VelnenixClusterId = cluster.Id,
                        ClusterName = cluster.Name,

                        VelnenixLocalityId = field.Id,
                        LocalityName = field.Name
                    };

                    // Precedence for the actual id: the well's own VelnenixWellId, then the id
                    // borrowed from a successor plan, then UidWSWell from the reference well row.
                    plannedWellInfo.ActualVelnenixWellId = well.VelnenixWellId ?? it?.ActualWell ?? refPlanWellData?.UidWSWell;

                    plannedWellInfo.ActualVelnenixClusterId = refClusterData?.UidWSCluster;
                    plannedWellInfo.ActualVelnenixLocalityId = refLocalityData?.UidWSLocality;
                    plannedWellInfo.VelnenixDzoId = dp.uidCompany;
                    // A null Dn7Kind is cast from 1. This type and the Dn7Code below are replaced
                    // later when the part-well's well kind is found in RefWellKind.
                    plannedWellInfo.Dn7WellType = (Dn7WellTypeEnum)(gtm.Item.Dn7Kind ?? 1);
                    plannedWellInfo.Dn7Code = gtm.Item.Dn7Type;

                    plannedWellInfo.DurationDrillingPlanByCluster = gtm.Item.DurationDrillingPlan;


                    // Only FluidTypeId equal to GasDbid gives Gas; any other value, null included,
                    // gives Oil.
                    plannedWellInfo.WellCategory = gtm.Item.FluidTypeId == GasDbid
                        ? WellCategoryEnum.Gas
                        : WellCategoryEnum.Oil;

                    plannedWellInfo.DzoShortName = refCompany?.Name;

                    // Exploratory plans map to Exploratory and Krs plans to Horizontal. Every
                    // other uidKind maps to Directional.
                    plannedWellInfo.DrillType = dp.uidKind == (int) DrillPlanKind.Exploratory ? DrillTypeEnum.Exploratory : dp.uidKind == (int) DrillPlanKind.Krs ? DrillTypeEnum.Horizontal : DrillTypeEnum.Directional;

                    // The plan's own NzWellId takes precedence over the reference well's value.
                    plannedWellInfo.NarZakazWellId = gtm.Item.NzWellId ?? refPlanWellData?.UidNarZakazWell;

                    plannedWellInfo.Tag = dp.year;

                    plannedWellInfo.DpWellKind = gtm.Item.WellKindId;
                    plannedWellInfo.DpWellCategory = gtm.Item.WellCategoryId;
                    plannedWellInfo.DpIsGasWell = gtm.Item.FluidTypeId == GasDbid;
                    plannedWellInfo.DpFluidType = gtm.Item.FluidTypeId;
                    plannedWellInfo.OffsetActual = gtm.Item.ProfileOffset;

                    // Pilot count is 1 when pilot metrage is above zero, and 0 when it is zero,
                    // negative or null.
                    plannedWellInfo.PilotCount = (gtm.Item.MetragePilot ?? 0) > 0 ? 1 : 0;
                    plannedWellInfo.GrpCount = gtm.Item.HydrofracturingCount ?? 0;

                    plannedWellInfo.DrillRigId = clusterPart.RigModelId;
                    plannedWellInfo.DrillRig = rig?.Name;
                    plannedWellInfo.DrillCompanyId = clusterPart.ContractorDrillingId;
                    plannedWellInfo.DrillCompanyName = drillcMap.GetValueOrDefault(clusterPart.ContractorDrillingId ?? Guid.Empty);
                    plannedWellInfo.DrillBrigade = dBrigadeMap.GetValueOrDefault(clusterPart.BrigadeDrillingId ?? Guid.Empty);
                    plannedWellInfo.OsvContractor = completeMap.GetValueOrDefault(clusterPart.ContractorCompletionId ?? Guid.Empty);
                    plannedWellInfo.OsvBrigade = completeBrigadeMap.GetValueOrDefault(clusterPart.BrigadeCompletionId ?? Guid.Empty);

                    plannedWellInfo.DpGeoTarget = gtm.Item.FormationId;
                    plannedWellInfo.IdGeoTarget = gtm.Item.IdGeoTarget;

                    plannedWellInfo.DpNum = gtm.Item.SequenceOrder;
                    plannedWellInfo.NumInCluster = gtm.Item.SequenceOrder;

                    plannedWellInfo.PilotPenetration = gtm.Item.MetragePilot;

                    plannedWellInfo.ClusterDrillStartDate = clusterPart.DrillingBeginDate;

                    plannedWellInfo.AutonomyOnRoads = cluster.AutonomyOnRoads;
                    plannedWellInfo.AutonomyOnPower = cluster.IsAutonomyElectric;

                    plannedWellInfo.DrillWellId = gtm.Item.Id;

                    plannedWellInfo.CasingCount = gtm.Item.CasingCount ?? 0;
                    plannedWellInfo.ДиамЭксплКолонны = gtm.Item.CasingProductionDiameter;

                    // The record is added now and completed afterwards through the same reference,
                    // so the final filter sees the works, delays and statistics set below.
                    list.Add(plannedWellInfo);

                    var refWellKind = data.RefWellKind.FirstOrDefault(f => f.Id == gtm.Item.WellKindId);
                    if (planId == Guid.Parse("68e32700-92cc-4fef-975d-b90862182cd7"))
                    {
                        CrsHelper.WriteEntry(Log, "DUMP PLAN");
                        CrsHelper.WriteEntry(Log, plannedWellInfo.Dn7WellType.GetEnumDisplayName(true));    
                    }
                    if (refWellKind != null)
                    {
                        if (planId == Guid.Parse("68e32700-92cc-4fef-975d-b90862182cd7"))
                        {
                            CrsHelper.WriteEntry(Log,JsonHelper.FormatJson(refWellKind));
                        }
                        
                        // IsGs or IsMz gives Gs, otherwise Nns. Dn7Code is then recomputed,
                        // overriding the part-well's stored Dn7Type.
                        plannedWellInfo.Dn7WellType = refWellKind.IsGs || refWellKind.IsMz ? Dn7WellTypeEnum.Gs : Dn7WellTypeEnum.Nns;
                        var wellType = plannedWellInfo.Dn7WellType;

                        // Vends is the fallback for any formation other than Yura, Bazen or
                        // Paleoz, a null FormationId included.
                        var geoTarget = GeoTargetEnum.Vends;
                        if (gtm.Item.FormationId == GeoTarget.Yura)
                        {
                            geoTarget = GeoTargetEnum.Yura;
                        }
                        else if (gtm.Item.FormationId == GeoTarget.Bazen)
                        {
                            geoTarget = GeoTargetEnum.Bazen;
                        }
                        else if (gtm.Item.FormationId == GeoTarget.Paleoz)
                        {
                            geoTarget = GeoTargetEnum.Paleozoi;
                        }

                        // The pilot flag here comes from HasPilot, not from MetragePilot as
                        // PilotCount does. A null hydrofracturing count is passed as 0.
                        plannedWellInfo.Dn7Code = Dn7WellTypeEnumHelper.TryGetDn7DetailCode(
                            wellType,
                            false,
                            gtm.Item.HasPilot ? 1 : 0,
                            refWellKind.IsMz,
                            gtm.Item.HydrofracturingCount ?? 0,
                            geoTarget);
                        
                        if (planId == Guid.Parse("68e32700-92cc-4fef-975d-b90862182cd7"))
                        {
                            CrsHelper.WriteEntry(Log,plannedWellInfo.Dn7WellType.GetEnumDisplayName(true));
                        }
                    }

                    // Only active works with both dates are kept. Movement is filled only for
                    // MovementTurnKey, from the well's MovementId, and Metrage only for
                    // DrillClusterWell. Names are enum names, while synthetic works use workMap
                    // names. The list is sorted by BeginDate.
                    var ww = gtmWorks[gtm.Item.Id].Where(f => f.IsActive).Where(f => f.BeginDate.HasValue && f.EndDate.HasValue).Select(f => new PlanWellInfo.PlanWork
                    {
                        RefWorkId = GetRefWorkId(f.Kind),
                        BeginDate = f.BeginDate.Value,
                        EndDate = f.EndDate.Value,
                        WorkName = f.Kind.ToString(),
                        Movement = f.Kind == DrillPlanWorkKind.MovementTurnKey ? movementMap.GetValueOrDefault(well.MovementId ?? Guid.Empty) : null,
                        Metrage = f.Kind == DrillPlanWorkKind.DrillClusterWell ? f.Metrage : null
                    }).OrderBy(f => f.BeginDate).ToList();

                    if (gtm.IsFirst)
                    {
                        // Mobilization ends where the earliest work begins. Example: first work
                        // begins 10 March with MobilizationDuration 5, giving 5–10 March. Without
                        // dated works, nothing is added.
                        if (clusterPart.MobilizationDuration.HasValue)
                        {
                            var innerWork = ww.FirstOrDefault();

                            if (innerWork != null)
                            {
                                var mob = new PlanWellInfo.PlanWork()
                                {
                                    RefWorkId = RefWorkItems.Мобилизация,
                                    BeginDate = innerWork.BeginDate.AddDays(-clusterPart.MobilizationDuration.Value),
                                    EndDate = innerWork.BeginDate,
                                };

                                mob.WorkName = workMap.GetValueOrDefault(RefWorkItems.Мобилизация);
                                ww.Insert(0, mob);
                            }
                        }

                        // Roads need both dates and go to index 0 after mobilization was inserted,
                        // so they always come first. The list is not re-sorted after either
                        // insert.
                        if (cluster.RoadsBeginDate.HasValue)
                        {
                            if (cluster.RoadsEndDate.HasValue)
                            {
                                var mob = new PlanWellInfo.PlanWork()
                                {
                                    RefWorkId = RefWorkItems.СтроительствоДорог,
                                    BeginDate = cluster.RoadsBeginDate.Value,
                                    EndDate = cluster.RoadsEndDate.Value,
                                    WorkName = workMap.GetValueOrDefault(RefWorkItems.СтроительствоДорог)
                                };

                                ww.Insert(0, mob);
                            }
                        }
                    }

                    if (gtm.IsLast)
                    {
                        // Demobilization starts at the end of the list's last work, the one with
                        // the latest BeginDate. Example: that work ends 20 June with
                        // DemobilizationDuration 3, giving 20–23 June. A plan with one active
                        // part-well gets both the leading and trailing works.
                        if (clusterPart.DemobilizationDuration.HasValue)
                        {
                            var lastWork = ww.LastOrDefault();

                            if (lastWork != null)
                            {
                                var mob = new PlanWellInfo.PlanWork()
                                {
                                    RefWorkId = RefWorkItems.Демобилизация,
                                    BeginDate = lastWork.EndDate,
                                    EndDate = lastWork.EndDate.AddDays(clusterPart.DemobilizationDuration.Value),
                                    WorkName = workMap.GetValueOrDefault(RefWorkItems.Демобилизация)
                                };

                                ww.Add(mob);
                            }
                        }
                    }

                    // The cluster part's rig, drilling brigade and drilling contractor are stamped
                    // on every work, synthetic ones included.
                    ww.ForEach(f =>
                    {
                        f.RigName = rig?.Name;
                        f.RigId = rig?.Id;
                        f.BrigadeName = dBrigadeMap.GetValueOrDefault(clusterPart.BrigadeDrillingId ?? Guid.Empty);
                        f.BrigadeId = clusterPart.BrigadeDrillingId;
                        f.ContractorName = drillcMap.GetValueOrDefault(clusterPart.ContractorDrillingId ?? Guid.Empty);
                        f.ContractorId = clusterPart.ContractorDrillingId;
                    });

                    plannedWellInfo.Works = ww.ToArray();

                    // Passes the final works, synthetic ones included, grouped by RefWorkId.
                    InitFromWorks(plannedWellInfo, ww.ToLookup(f => f.RefWorkId));

                    var delay = new List<PlanWellInfo.DelayReason>();

                    // A core delay is added only when CoreCount is positive and CoreDays is set. A
                    // null CoreLength becomes 0.
                    var coreCount = gtm.Item.CoreCount;
                    if (coreCount != null && coreCount > 0)
                    {
                        if (gtm.Item.CoreDays != null)
                        {
                            delay.Add(new PlanWellInfo.DelayReason
                            {
                                Duration = TimeSpan.FromDays(gtm.Item.CoreDays.Value),
                                Length = gtm.Item.CoreLength ?? 0,
                                ReasonRefId = Guid.Parse("E60B9FCF-A2EC-427D-B868-6734799CFED9")
                            });
                        }
                    }

                    // The geological delay depends only on DrillingGeologicalDays being set,
                    // independent of the core delay.
                    if (gtm.Item.DrillingGeologicalDays != null)
                    {
                        delay.Add(new PlanWellInfo.DelayReason
                        {
                            Duration = TimeSpan.FromDays(gtm.Item.DrillingGeologicalDays.Value),
                            ReasonRefId = Guid.Parse("9FE0F5F9-2891-437D-975D-87CBC5F72DFC")
                        });
                    }

                    plannedWellInfo.Delays = delay.ToArray();
                    // Day-based durations become whole seconds, and null durations become 0.
                    // Example: VmrDuration 1.5 days becomes 129600 seconds.
                    plannedWellInfo.MonthStatItems = gtmStatistic[gtm.Item.Id].Select(f => new WellInfo.MonthStatItem()
                    {
                        Year = f.Year,
                        Month = f.Month,
                        Penetration = f.Metrage ?? 0.0,
                        VmrDuration = f.VmrDuration.HasValue ? Convert.ToInt64(TimeSpan.FromDays(f.VmrDuration.Value).TotalSeconds) : 0,
                        DrillingDuration = f.DrillingDuration.HasValue ? Convert.ToInt64(TimeSpan.FromDays(f.DrillingDuration.Value).TotalSeconds) : 0,
                        ExplorationDuration = f.CompletionDuration.HasValue ? Convert.ToInt64(TimeSpan.FromDays(f.CompletionDuration.Value).TotalSeconds) : 0
                    }).ToArray();

                    // If the first commissioning work starts in a month missing from the
                    // statistics, a zero item for that month is appended. Example: commissioning
                    // on 2 November with statistics covering January to October adds a November
                    // item at the end.
                    var firstWork = ww.FirstOrDefault(w => w.RefWorkId == RefWorkItems.ВводВЭксплуатацию);

                    if (firstWork != null)
                    {
                        var commissionYear = firstWork.BeginDate.Year;
                        var commissionMonth = firstWork.BeginDate.Month;

                        if (plannedWellInfo.MonthStatItems.All(f => f.Year != commissionYear || f.Month != commissionMonth))
                        {
                            var statItem = new WellInfo.MonthStatItem()
                            {
                                Year = commissionYear,
                                Month = commissionMonth,
                                Penetration = 0.0,
                                VmrDuration = 0,
                                DrillingDuration = 0,
                                ExplorationDuration = 0
                            };

                            var list2 = new List<WellInfo.MonthStatItem>(plannedWellInfo.MonthStatItems);
                            list2.Add(statItem);
                            plannedWellInfo.MonthStatItems = list2.ToArray();
                        }
                    }
                }
            }

            // A null whereExpression returns every record. Otherwise the filter is compiled
            // through LINQ and run in memory over the built list.
            return whereExpression == null
               ? list.ToArray()
               : list.AsQueryable().Where(whereExpression).ToArray();
        }
    }
}
