/*
 * Builds API items from database views and cached reference tables: project documents (PSD) with
 * their expertise dates, permit documents (RD) other than project ones, a flattened lost-time
 * reason tree with per-well lost-time items resolved against it, and SAP vendor codes for
 * companies. GetPsdItemsQuery loads the filtered PSD view rows and a lookup of the RD documents
 * attached to those PSDs. It groups the rows by DocId and passes each group, with the lookup, to
 * GetPsdItem. CrsGetRltrTable builds the table that callers pass into GetRCDTrees as rltrTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using crs.Api;
using Crs.Db;
using Crs.Entity;
using LinqToDB;
using LinqToDB.Data;

namespace crs.Helpers
{
    public static partial class CrsDataHelper
    {
#region API PSD glue
        /// <summary>
        /// Builds one PsdItem from all view rows that share a DocId; every scalar field is read
        /// from the first row, so values in later rows are ignored. Eco and industrial expertise
        /// dates come from RD documents whose ObjectId is this PSD's DocId; the ILookup indexer
        /// yields an empty sequence for a missing key, so those dates are then null. Each interval
        /// is built only when its sign column is non-null, and its value is read with .Value, so
        /// that value must be set whenever the sign is. The vertical depth value is cast to float.
        /// </summary>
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

        /// <summary>
        /// Проектные документы (ПСД) объекта (скважины, видимой пользователю) или один документ uidPsd;
        /// без объекта и документа - все ПСД. Даты заключений эко- и промэкспертизы берутся из
        /// разрешительных документов, привязанных к ПСД.
        /// </summary>
        public static IEnumerable<crs.Api.PsdItem> GetPsdItemsQuery(this CrsContext ctx, IIdentity identity, Guid? uidObject = null, Guid? uidPsd = null)
        {
            // With neither uidObject nor uidPsd given, every row of the view is returned.
            var query = ctx.VBgePsdxfi.AsQueryable();
            if (uidObject != null)
            {
                // objIds is a query of the wells visible to identity, not a list, so Contains is
                // translated into the SQL of the row query. A well the user cannot see therefore
                // gives no rows even when its uidObject matches.
                var objIds = DomainQueryHelper.GetTableVelnenixWell(ctx, identity).Select(f => f.uidVelnenixGtm);
                query = query.Where(f => f.uidObject == uidObject && objIds.Contains(f.uidObject.Value));
            }

            // Both filters can apply at once, which narrows the result to one document of one
            // well.
            if (uidPsd != null)
                query = query.Where(f => f.DocId == uidPsd);

            // Rows are loaded here, and query is then reused as a sub-select of document ids, so
            // the RD query sees exactly the same filters.
            var rows = query.ToArray();
            // The lookup is built from an array that is already loaded, so GetPsdItem reads it in
            // memory and makes no further database calls.
            var rd4PsdLookup = ctx.GetRdDocsQuery(query.Select(f => f.DocId)).ToArray().ToLookup(f => f.ObjectId);

            // The view can return several rows for one document, so rows are grouped by DocId to
            // give one PsdItem per document.
            return rows.GroupBy(f => f.DocId).Select(g => GetPsdItem(g, rd4PsdLookup)).ToArray();
        }
#endregion

#region API RD glue
        /// <summary>
        /// Разрешительные документы скважины (ГТМ), видимой пользователю: документы с реквизитами
        /// разрешительного документа, кроме проектных (ПСД)
        /// </summary>
        public static IQueryable<RdItem> GetRdItemsQuery(this CrsContext ctx, IIdentity identity, Guid uidObject)
        {
            // This yields the well id only if the well is visible to identity; otherwise it is
            // empty and no documents are returned.
            var objIds = DomainQueryHelper.GetTableVelnenixWell(ctx, identity)
                .Where(f => f.uidVelnenixGtm == uidObject)
                .Select(f => f.uidVelnenixGtm);

            // Documents listed in CRS_doc_project (PSD) are excluded. The inner join drops RD rows
            // with no CRS_doc_object row. The document type is left-joined, so DocTypeName is null
            // when the type is missing. The query runs only when the caller enumerates it.
            return from rd in ctx.GetRdDocsQuery(objIds)
                   where !ctx.CRS_doc_project.Any(p => p.dbid == rd.DocId)
                   join o in ctx.CRS_doc_object on rd.DocId equals o.dbid
                   from t in ctx.CRS_ref_doc_type.Where(t => t.dbid == o.uidDocType).DefaultIfEmpty()
                   select new RdItem
                   {
                       DocId = rd.DocId,
                       ObjectId = rd.ObjectId,
                       DocName = o.name,
                       FileType = o.fileType,
                       DocTypeId = rd.DocTypeId,
                       DocTypeName = t.value,
                       ProjectNumber = rd.ProjectNumber,
                       DocDate = rd.DocDate,
                       DocSize = rd.DocSize,
                   };
        }
#endregion

#region NPV reasons
        /// <summary>
        /// Дерево причин НПВ (REF_losttime_reason) строками по уровням L1..L4: строка на каждую причину,
        /// L1 - корневая причина, L4 - сама причина; недостающие уровни повторяют последний.
        /// </summary>
        public static IList<RltrTable> CrsGetRltrTable(DataConnection ctx)
        {
            // ToDictionary throws if the cached table holds two reasons with the same dbid.
            var reasons = ctx.CrsGetTableFromCache<REF_losttime_reason>().ToDictionary(f => f.dbid);

            var result = new List<RltrTable>();
            // Every reason gets its own row, including roots and intermediate nodes, not only
            // leaves.
            foreach (var reason in reasons.Values)
            {
                // путь от корня к причине
                var path = new List<REF_losttime_reason> { reason };
                // The climb stops at a null parent, at a parent id not found in the cache, or when
                // a parent is already in the path. The last check keeps a cycle from looping
                // forever.
                var parent = reason.uidParent;
                while (parent != null && reasons.TryGetValue(parent.Value, out var p) && !path.Contains(p))
                {
                    // Each ancestor is inserted at the front, so path[0] ends up as the topmost
                    // ancestor found.
                    path.Insert(0, p);
                    parent = p.uidParent;
                }

                // Returns path[i] only for a true ancestor; otherwise it returns the reason
                // itself. For a chain R→A: L1=R, and L2, L3 and L4 are all A. For R→B→C→D→E: L1=R,
                // L2=B, L3=C, L4=E, so D is not shown. A root alone fills every level with itself.
                REF_losttime_reason Level(int i) => i < path.Count - 1 ? path[i] : reason;

                result.Add(new RltrTable
                {
                    L1Dbid = path[0].dbid,
                    L1Value = path[0].value,
                    L2Dbid = Level(1).dbid,
                    L2Value = Level(1).value,
                    L3Dbid = Level(2).dbid,
                    L3Value = Level(2).value,
                    L4Dbid = reason.dbid,
                    L4Value = reason.value,
                });
            }

            return result;
        }

        /// <summary>
        /// НПВ скважины по причине (с уровнями дерева причин), виновнику и его линии сервиса;
        /// duration - продолжительность, с
        /// </summary>
        public static WellCardItem.WellNpvItem GetRCDTrees(DataConnection ctx, Guid reasonId, Guid? causerCompanyId, Guid? causerCompanyLineId, IList<RltrTable> rltrTable, long duration)
        {
            // The four tree levels for reasonId are taken from rltrTable through GetNpvTuple, with
            // Item1..Item4 mapped to levels 1..4.
            var levels = rltrTable.GetNpvTuple(reasonId);
            // A null id or an id not found in the cached companies leaves causer null, and then
            // CauserCompanyName is null. Otherwise the abbreviated name is preferred and the full
            // name is used when it is null.
            var causer = causerCompanyId == null ? null : GetCompaniesFromCache(ctx).FirstOrDefault(f => f.dbid == causerCompanyId.Value);
            // The service line is resolved the same way; a missing line gives a null name but
            // keeps the id.
            var line = causerCompanyLineId == null ? null : GetCompanyLinesFromCache(ctx).FirstOrDefault(f => f.dbid == causerCompanyLineId.Value);

            return new WellCardItem.WellNpvItem
            {
                LostTimeReasonId = reasonId,
                ReasonLevel1 = levels.Item1,
                ReasonLevel2 = levels.Item2,
                ReasonLevel3 = levels.Item3,
                ReasonLevel4 = levels.Item4,
                CauserCompanyId = causerCompanyId,
                CauserCompanyName = causer == null ? null : causer.abbrName ?? causer.name,
                CauserCompanyLineId = causerCompanyLineId,
                CauserCompanyLineName = line?.value,
                Duration = TimeSpan.FromSeconds(duration).TotalDays,
            };
        }
#endregion

#region SAP vendors
        /// <summary>
        /// Коды поставщиков SAP, сопоставленных с компаниями (подрядчиком и его дочерними обществами)
        /// </summary>
        public static HashSet<string> BranchVendorCodeSet(DataConnection ctx, IEnumerable<Guid> companyIds)
        {
            // The ids are put in a set for fast membership checks. Vendors with no linked company
            // are skipped, and the returned set removes duplicate codes.
            var ids = companyIds.CrsToHashSet();
            return ctx.CrsGetTableFromCache<CRS_SapVendor>()
                .Where(f => f.uidVelnenixCompany != null && ids.Contains(f.uidVelnenixCompany.Value))
                .Select(f => f.code)
                .CrsToHashSet();
        }
#endregion
    }
}
