/*
 * Builds the card for one well operation identified by uidGtm. It finds the well row visible to
 * the identity and loads the well info, agreement items and financial values in parallel. It then
 * adds reference dictionaries, document items and physical parameters, and maps everything into a
 * WellCardItem. Callers for whom IsPhysicReader is true get the full card. All others get the same
 * card with its NPV data emptied and its parameters replaced by zero-valued placeholders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Threading.Tasks;
using crs.Api;
using Crs.Db;
using CodeJam;
using crs.model.MergedResult;
using LinqToDB;
using LinqToDB.Data;
using WellNpvItem = crs.Api.WellCardItem.WellNpvItem;
using WellContractorInfo = crs.Api.WellCardItem.WellContractorInfo;
using WellContractorLineInfo = crs.Api.WellCardItem.WellContractorLineInfo;

namespace crs.Helpers
{
    public static partial class CrsAnaliticHelperEx
    {
        public static async Task<WellCardItem> GetWellCard(CrsContext ctx, IIdentity identity, Guid uidGtm)
        {
            // Returns null early when no well visible to this identity has the given operation id,
            // so callers must handle a null card.
            var velnenixWell = DomainQueryHelper.GetTableVelnenixWell(ctx, identity).FirstOrDefault(t=> t.uidVelnenixGtm == uidGtm);
            if (velnenixWell == null) return null;

            CrsDataHelper.GetTblVelnenixWellFromCache(ctx, identity, true, false, true);
            // The three loads are started together and awaited one after another; all three
            // results are ready before the code below reads them.
            var taskWellInfo = Task.Run(() => ctx.GetWellInfoMergedResultJson(velnenixWell, identity));

            var taskCardGtm = Task.Run(() => ctx.GetCardAgreementItemsMergedResult(null, identity, uidGtm));
            var taskFinValues = Task.Run(() => ctx.GetFinValuesResult(identity, uidGtm));
            var wellInfo = await taskWellInfo.ConfigureAwait(false);
            var cardGtm = await taskCardGtm.ConfigureAwait(false);
            var finValues = await taskFinValues.ConfigureAwait(false);

            var drillTypeDict =
                ctx.CrsGetTableFromCache<CRS_ref_drill_type>().ToDictionary(f => f.id, f => f.value);
            var categoryTypeDict =
                ctx.CrsGetTableFromCache<CRS_ref_category_type>().ToDictionary(f => f.id, f => f.value);

            var rduItems = ctx.GetRdItemsQuery(identity, uidGtm).ToArray();
            var psdItems = ctx.GetPsdItemsQuery(identity, uidGtm).ToArray();
            var edsItems = ctx.GetEdsItems(identity, uidGtm).ToArray();

            // A missing drill begin or end falls back to fixed wide bounds, so the parameter query
            // still gets a closed period.
            var timeBegin = wellInfo.Well.DrillBegin ?? new DateTime(2010, 1, 1);
            var timeEnd = wellInfo.Well.DrillEnd ?? new DateTime(2099, 12, 31);

            // Total period mode with VelnenixGtm grouping and wellId gives one total per parameter
            // for this operation only.
            var parameters = GetParameterOuts(
                identity, wellInfo.Well.DrillType, WellStateEnum.All,
                timeBegin, timeEnd, GetPhysParams().ToArray(), ParameterOut.PeriodGroupModeEnum.Total, ParameterOut.ObjectGroupModeEnum.VelnenixGtm, wellId:uidGtm
            );

            var ret = CrsVelnenixWellMappers.GetWellCardItem(
                wellInfo.Well.LocalityName, wellInfo.Well.ClusterName, wellInfo.Well.WellName,
                wellInfo, rduItems, psdItems, edsItems, parameters, drillTypeDict, finValues, categoryTypeDict,
                cardGtm
            );
            var isPhysicReader = CrsDataHelper.IsPhysicReader(identity);
            if (isPhysicReader)
                return ret;

            // Keeps the card's shape but hides economics: NPV fields are emptied and each physical
            // parameter gets a zero trend, no objects or contractors, and rounding to 2 places.
            ret.Npv = new List<WellCardItem.WellNpvItem>();
            ret.NpvDuration = 0;
            ret.NpvPc = 0;
            ret.Parameters = GetPhysParams().Select(f => new ParameterOut
            {
                Parameter = f,
                DisplayName = f,
                TrendValue = 0,
                Objects = new ParameterOut.ObjResult[0],
                Contractors = new ParameterOut.ContractorResult[0],
                RoundTo          = 2
            }).ToArray();

            return ret;
        }
    }
}
