/*
 * Maps well records into the API's well models. A LINQ expression projects each database well row
 * into a WellInfo. A static builder then combines a merged WellInfo result with documents,
 * parameters, financial values, reference dictionaries and agreement data into a WellCardItem for
 * one well card. The builder only copies, rounds, formats and looks up values and loads nothing
 * itself, so the caller must supply every input already filled.
 */
using crs.Api;
using crs.model.MergedResult;
using Crs.Db;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace crs.Helpers
{
    /// <summary>
    /// Holds only static members, so it is used without creating an instance.
    /// </summary>
    public class CrsVelnenixWellMappers
    {
        /// <summary>
        /// Kept as an expression tree rather than a delegate, so it can be passed to a LINQ Select
        /// over a query for the provider to translate, or compiled for in-memory use. Integer
        /// columns are cast straight to enums with no range check, so an undefined code gives an
        /// enum value that has no named member. DzoShortName falls back to dzoName when the short
        /// name is null, and a null grpCount becomes 0.
        /// </summary>
        public static readonly Expression<Func<CRS_velnenix_well, WellInfo>> TblVelnenixWell2WellInfoExpression =
            well => new WellInfo
            {
                VelnenixGtmId = well.uidVelnenixGtm,
                VelnenixWellId = well.uidVelnenixWell,
                IsCurrentGtm = well.isActiveGtm,
                DrillType = (DrillTypeEnum)well.drillType,
                Dn7WellType = (Dn7WellTypeEnum)well.profileType,
                Dn7Code = well.dn7CodeActual,
                VelnenixDzoId = well.uidVelnenixCompany,
                VelnenixLocalityId = well.uidVelnenixLocality,
                VelnenixClusterId = well.uidVelnenixCluster,
                DzoShortName = well.dzoShortName ?? well.dzoName,
                LocalityName = well.localityName,
                ClusterName = well.clusterName,
                WellName = well.wellName,

                DrillRig = well.DrillRig,
                BrigadeId = well.brigadeId,
                BazOilId = well.bazOilId,
                WellCategory = (WellCategoryEnum)well.categoryType,

                DrillBegin = well.drillBeginActual,
                DrillEnd = well.drillEndActual,

                ExplorationBegin = well.explorationBeginActual,
                ExplorationEnd = well.explorationEndActual,

                VnrBegin = well.vnrBeginActual,
                VnrEnd = well.vnrEndActual,

                ExploitationBegin = well.exploitationBeginActual,

                DataVvodaVOsnovnyeFondy = well.dataVvodaVOsnovnyeFondy,

                DrillCompanyName = well.drillCompany,
                DrillCompanyId = well.uidDrillCompany,

                DrillRigId = well.uidDrillRig,

                MeasuredDepth = well.measuredDepthActual,
                OffsetActual = well.offsetActual,
                OffsetPlanned = well.offsetPlanned,
                Penetration = well.penetrationActual,
                PilotCount = well.pilotCount,

                GeoTarget = (GeoTargetEnum)well.uidGeoTarget,
                GrpCount = well.grpCount ?? 0,

                NarZakazWellId = well.uidNarZakazWell,
                ExplorationCompanyName = well.explorationCompanyName,
                DebitMass = well.debitMassActual,
                DebitVolume = well.debitVolumeActual,
                SpgVelnenixIdentity = well.spgVelnenixIdentity,
                SpgRank = well.spgRank,
                InvestProgName = well.investProgName,
                InvestProgArea = well.investProgArea,
            };

        /// <summary>
        /// The locality, cluster and well names come in as separate arguments instead of being read
        /// from wellResult.Well. Drill type and category labels are looked up in the reference
        /// dictionaries by the enum's integer value, while the DN7 type label comes from the enum's
        /// display name. wellResult, wellResult.Well, finValuesResult and cardAgreementsResult are
        /// dereferenced directly, so a null in any of them throws NullReferenceException.
        /// </summary>
        public static WellCardItem GetWellCardItem(
            string localityName, string clusterName, string wellName, WellInfoMergedResult wellResult,
            RdItem[] rdItems, PsdItem[] psdItems, EdsItem[] edsItems,
            ParameterOut[] parameterValues, Dictionary<int, string> refDrillType,
            FinValuesResult finValuesResult, Dictionary<int, string> refCategoryType,
            CardAgreementMergedResult cardAgreementsResult
        )
        {
            // FloatHelper.Round is given 1 digit for the NPV duration and 2 for the NPV percent
            // and the drilling duration total. SppId joins the SAP well ids with semicolons, so
            // ids A and B become "A;B" and a single id is kept with no separator.
            return new WellCardItem
            {
                LocalityName = localityName,
                ClusterName = clusterName,
                WellName = wellName,
                DrillBegin = wellResult.Well.DrillBegin,
                DrillEnd = wellResult.Well.DrillEnd,
                ExplorationBegin = wellResult.Well.ExplorationBegin,
                ExplorationEnd = wellResult.Well.ExplorationEnd,
                DrillRig = wellResult.Well.DrillRig,

                Contractors = wellResult.Contractors,
                DrillingContractor = wellResult.Well.DrillCompanyName,

                RdDocs = rdItems,
                PsdDocs = psdItems,
                EdsDocs = edsItems,
                Parameters = parameterValues,
                Npv = wellResult.WellNpvItems,
                NpvDuration = FloatHelper.Round(wellResult.TotalNpvDuration, 1),
                NpvPc = FloatHelper.Round(wellResult.TotalNpvPc, 2),
                DrillType = refDrillType.CrsGetValueOrDefault((int)wellResult.Well.DrillType),
                Dn7Type = wellResult.Well.Dn7WellType.GetEnumDisplayName(),

                Dn7SubType = finValuesResult.Dn7SubType,

                CategoryType = refCategoryType.CrsGetValueOrDefault((int)wellResult.Well.WellCategory),
                WellAgreements = cardAgreementsResult.Cards,
                FinParameters = finValuesResult.FinParameters,
                VnrBegin = wellResult.Well.VnrBegin,
                VnrEnd = wellResult.Well.VnrEnd,
                ExploitationBegin = wellResult.Well.ExploitationBegin,

                BenchItems = finValuesResult.BenchItems,
                SppId = string.Join(";", cardAgreementsResult.UidSapWells),
                NpvDrillingDurationTotal = FloatHelper.Round(wellResult.NpvDrillingDurationTotal, 2)
            };
        }
    }
}
