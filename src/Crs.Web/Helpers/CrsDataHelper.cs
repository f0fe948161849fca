using System;
using System.Linq;
using Crs.Entity;

namespace crs.Helpers
{
    public static partial class CrsDataHelper
    {
#region API PSD glue
        private static crs.Api.PsdItem GetPsdItem(IGrouping<Guid, VBgePsdxfi> g, ILookup<Guid, crs.Api.RdDocInfo> rd4PsdLookup) => new crs.Api.PsdItem
        {
            DocId = g.Key,
            DocFile = g.Select(f => f.DocFile).FirstOrDefault(),
            DocName = g.Select(f => f.DocName).FirstOrDefault(),
            UidDocType = g.Select(f => f.uidDocType).FirstOrDefault(),
            DocDate = g.Select(f => f.DocDate).FirstOrDefault(),
            ProfileTypeId = g.Select(f => f.profileTypeId).FirstOrDefault(),
            profileType = g.Select(f => f.profileType).FirstOrDefault(),
            LocalityName = g.Select(f => f.LocalityName).FirstOrDefault(),
            localityId = g.Select(f => f.projLocality).FirstOrDefault() ?? Guid.Empty,
            BranchId = g.Select(f => f.BranchId).FirstOrDefault(),
            BranchName = g.Select(f => f.BranchName).FirstOrDefault(),
            UploadDate = g.Select(f => f.UploadDate).FirstOrDefault(),
            UploaderUserName = CrsHelper.CrsGetValueOrDefault(UserName2DisplayName, g.Select(f => f.UploaderUserName).FirstOrDefault(),
                               g.Select(f => f.UploaderUserName).FirstOrDefault()),
            DocumentTypeName = g.Select(f => f.DocumentTypeName).FirstOrDefault(),
            ProjectNumber = g.Select(f => f.projectNumber).FirstOrDefault(),
            InspectionFileDate = g.Select(f => f.GgeDocDate).FirstOrDefault(),
            inspectionFileRequired = g.Select(f => f.requireGosExpertiza).FirstOrDefault(),
            ecoInspectionFileRequired = g.Select(f => f.requireEcoExpertiza).FirstOrDefault(),
            ecoInspectionFileDate = rd4PsdLookup[g.Key].Where(f => f.DocTypeId == Crs.Db.RefDocObject.ЭколЭкспертиза)
                .Where(f => f.DocDate.HasValue).Select(f => f.DocDate).FirstOrDefault(),
            promInspectionFileRequired = g.Select(f => f.requirePromExpertiza).FirstOrDefault(),
            promInspectionFileDate = rd4PsdLookup[g.Key].Where(f => f.DocTypeId == Crs.Db.RefDocObject.ПромЭкспертиза)
                .Where(f => f.DocDate.HasValue).Select(f => f.DocDate).FirstOrDefault(),
            CategoryType = g.Select(it => it.categoryType).FirstOrDefault(),
            DrillType = g.Select(it => it.drillType).FirstOrDefault(),
            OffsetActualInterval = g.Select(it => it.offsetActualSign).FirstOrDefault() is int osa
                ? new crs.model.Api.Range.Interval
                {
                    SignRange = (crs.model.Api.Range.SignRange)osa,
                    Value = g.Select(it => it.offsetActual).FirstOrDefault().Value,
                    IntervalGreaterValue = g.Select(it => it.offsetActualIntervalGreaterValue).FirstOrDefault()
                }
                : null,
            MeasuredDepthActualInterval = g.Select(it => it.measuredDepthActualSign).FirstOrDefault() is int mda
                ? new crs.model.Api.Range.Interval
                {
                    SignRange = (crs.model.Api.Range.SignRange)mda,
                    Value = g.Select(it => it.measuredDepthActual).FirstOrDefault().Value,
                    IntervalGreaterValue = g.Select(it => it.measuredDepthActualIntervalGreaterValue).FirstOrDefault()
                }
                : null,
            VerticalDepthActualInterval = g.Select(it => it.verticalDepthActualSign).FirstOrDefault() is int vda
                ? new crs.model.Api.Range.Interval
                {
                    SignRange = (crs.model.Api.Range.SignRange)vda,
                    Value = (float)g.Select(it => it.verticalDepthActual).FirstOrDefault().Value,
                    IntervalGreaterValue = g.Select(it => it.verticalDepthActualIntervalGreaterValue).FirstOrDefault()
                }
                : null,
            CasingDiameterActualInterval = g.Select(it => it.casingDiameterActualSign).FirstOrDefault() is int cda
                ? new crs.model.Api.Range.Interval
                {
                    SignRange = (crs.model.Api.Range.SignRange)cda,
                    Value = g.Select(it => it.casingDiameterActual).FirstOrDefault().Value,
                    IntervalGreaterValue = g.Select(it => it.casingDiameterActualIntervalGreaterValue).FirstOrDefault()
                }
                : null,
            CasingShoeDepthActualInterval = g.Select(it => it.casingShoeDepthActualSign).FirstOrDefault() is int csda
                ? new crs.model.Api.Range.Interval
                {
                    SignRange = (crs.model.Api.Range.SignRange)csda,
                    Value = g.Select(it => it.casingShoeDepthActual).FirstOrDefault().Value,
                    IntervalGreaterValue = g.Select(it => it.casingShoeDepthActualIntervalGreaterValue).FirstOrDefault()
                }
                : null,
        };
#endregion
    }
}
