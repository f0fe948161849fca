/*
 * Helpers for drilling data. One turns a well's actual drilling operations into plan works and
 * monthly penetration statistics. Others read a task's stored XML, build a document query joined
 * with sanction data, and resolve company and contract ids from codes. Another projects
 * role-filtered PSD items into OData items, and one collects EDS items with duplicates removed by
 * DocId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

using crs.Api;
using crs.model.DrillPlanEditor.Plan;
using crs.model.DrillTask.Task;

using CodeJam;
using CodeJam.Collections;

using Crs.Db;

using LinqToDB;

namespace crs.Helpers
{
	public static partial class CrsDataHelper
	{
		/// <summary>
		/// Appends one DrillWell plan work to result.VelnenixWorks for each merged run of
		/// operations, and adds per-month rows to penetrations; returns the well's first operation,
		/// or null when it has none.
		/// </summary>
		private static FactOperation ProcessDrilling(ILookup<Guid, FactOperation> factOperations, DrillPlanDatas result, List<VelnenixPenetrationStat> penetrations, DrillPlanWell drillWell)
		{
			// A lookup returns an empty sequence for a key it lacks, so a well without operations
			// falls through to the early return rather than throwing.
			var works = factOperations[drillWell.VelnenixWellId ?? Guid.Empty].ToArray();
			// Taken before sorting, so this is the first operation in lookup order, not
			// necessarily the earliest by TimeBegin.
			var firstWork = works.FirstOrDefault(); // drill started
			if (!works.Any()) return firstWork;  // no starts

			// merge works
			var worksMerged = works
				.OrderBy(i => i.TimeBegin)
				.GroupAdjacent(i => i.UidSet)
				.Where(i => i.Key != Crs.Db.Integration.Velnenix.calculation_set.ТехнологическийПерерыв)
				.ToList();

			// well-kind work of first part-well
			var partWells = result.DrillPartWell
				.Join(result.DrillWork, wellPart => wellPart.Id, work => work.PartWellId, (wellPart, work) => new { wellPart, work })
				.Where(a => a.wellPart.WellId == drillWell.Id && a.work.IsActive && a.work.Kind == DrillPlanWorkKind.DrillWell)
				.OrderBy(a => a.work.BeginDate)
				.Select(a => a.work.PartWellId)
				.Distinct()
				.ToList();

			// merged works to plan works
			if (worksMerged.Any() && partWells.Any())
			{
				var iPartWells = 0;
				var partWellId = partWells[iPartWells];
				// Compared by reference below to single out the final merged group.
				var lastWorksGroup = worksMerged.LastOrDefault(); // find dirilling-work (well is exists, but not drill'ed yet)
				foreach (var worksGroup in worksMerged)
				{
					// Each group takes the next active part-well in BeginDate order; once they run
					// out, later groups keep the last one. With 3 groups and 2 part-wells, groups
					// 1 and 2 get part-wells 1 and 2, and group 3 reuses part-well 2.
					if (iPartWells <= partWells.Count - 1)
						partWellId = partWells[iPartWells++]; // set next part-well

					var beginDate = worksGroup.Min(i => i.TimeBegin);
					var endDate = worksGroup.Max(i => i.TimeEnd);
					// Negative penetrations are left out of the group's metrage.
					var metrage = worksGroup.Where(i => i.Penetration >= 0).Sum(i => i.Penetration);
					var planWork = new DrillPlanWork {
						Id = Guid.NewGuid(),
						PartWellId = partWellId,
						Kind = DrillPlanWorkKind.DrillWell,
						BeginDate = beginDate,
						EndDate = endDate,
						DurationDays = (endDate - beginDate)?.TotalDays,
						Metrage = metrage,
					};

					result.VelnenixWorks.Add(planWork);

					if (worksGroup == lastWorksGroup)
					{
						// The last group's work is left open-ended when the first operation has an
						// actual drilling start but no actual end.
						if (firstWork?.DrillBeginActual != null && (firstWork == null || firstWork.DrillEndActual == null))
						{
							planWork.EndDate = null; // если текущая скважина как бы бурится.
						}
					}

					// calc total penetration by month
					foreach (var byYear in worksGroup
						.Where(i => i.TimeEnd != null && i.Penetration >= 0)
						.GroupBy(i => i.TimeBegin.Value.Year))
					{
						// Only operations with a TimeEnd and non-negative penetration count. Each
						// is booked to the year and month of its TimeBegin, so an operation
						// running from 30 March to 2 April falls entirely in March.
						foreach (var byMonth in byYear
							.GroupBy(i => i.TimeBegin.Value.Month))
						{
							metrage = byMonth.Sum(i => i.Penetration);
							// Effective and total penetration get the same monthly sum; the
							// Velnenix well id comes from the month's first operation.
							var stat = new VelnenixPenetrationStat {
								PartWellId = partWellId,
								VelnenixWellId = byMonth.First().UidVelnenixGtm,
								Year = byYear.Key,
								Month = byMonth.Key,
								EffectivePenetration = metrage ?? 0,
								TotalPenetration = metrage ?? 0,
							};

							penetrations.Add(stat);
						}
					}
				}
			}

			return firstWork;
		}

		/// <summary>
		/// Reads the first non-null XML content stored for the task id and deserializes it.
		/// </summary>
		public static DrillTaskDatas ReadTaskDatas(this CrsContext ctx, Guid taskId, IIdentity identity)
		{
			return DeserializeXml<DrillTaskDatas>(
				ctx.CRS_v_drill_task.Where(f => f.dbid == taskId && f.dataContent != null)
				.Select(f => f.dataContent).FirstOrDefault());
		}

		public static IQueryable<RdDocInfo> GetRdDocsQuery(this CrsContext ctx, IQueryable<Guid> objIdsQuery)
		{
			// A null query selects every document-object link; otherwise links are restricted to
			// the given object ids. Both joins below are inner joins, so documents without a
			// sanction row are dropped.
			var docs = objIdsQuery == null ? ctx.CRS_document2object : ctx.CRS_document2object.Where(f => objIdsQuery.Contains(f.uidObject));
			return docs
				.Join(ctx.CRS_doc_object, d2O => d2O.uidDocument, d => d.dbid, (d2O, d) => new { d2O, d })
				.Join(ctx.CRS_doc_sanction, h_ => h_.d.dbid, ds => ds.dbid, (h_, ds) => new RdDocInfo {
					DocId = h_.d.dbid,
					ObjectId = h_.d2O.uidObject,
					DocTypeId = h_.d.uidDocType,
					ProjectNumber = ds.projectNumber,
					DocSize = h_.d.size,
					DocDate = ds.developmentDate,
				});
		}

		public static Guid? GetCompanyId(this CrsContext ctx, string code)
		{
			if (string.IsNullOrWhiteSpace(code)) return null;
			// Non-numeric codes yield null, as does a numeric code with no matching company.
			if (!int.TryParse(code, out var codeInt)) return null;
			return ctx.CRS_ref_structure_company2be.FirstOrDefault(c => c.code == codeInt)?.uidCompany;
		}

		public static Guid? GetParentId(this CrsContext ctx, string prenr)
		{
			if (string.IsNullOrWhiteSpace(prenr)) return null;
			// Matches the contract by exact lotusInnerID equality and returns its dbid, or null if
			// none.
			return ctx.CRS_doc_contract.FirstOrDefault(d => d.lotusInnerID == prenr)?.dbid;
		}

		public static PsdOdataItem[] GetPsdOdataItems(this CrsContext ctx, IIdentity identity, Guid? uidPsd)
		{
			var psd = GetPsdItemsQuery(ctx, identity, null, uidPsd);

			// Items are filtered to branches allowed for the user's roles before projection.
			// Numeric category and drill type values are cast to their enums and turned into
			// display names.
			return psd
				.FilterByRoles(identity, f => f.BranchId) // filter only user's items
				.Select(f => new PsdOdataItem {
					objUID = f.DocId,
					branchId = f.BranchId.ToString().ToUpper(),
					developmentDate = f.DocDate,
					documentName = f.DocName,
					documentType = f.DocumentTypeName,
					profileType = f.profileType,
					localityId = f.localityId.ToString().ToUpperInvariant(),
					branchName = f.BranchName,
					localityName = f.LocalityName,
					UploadDate = f.UploadDate,
					UploaderUserName = f.UploaderUserName,

					projectNumber = f.ProjectNumber,
					inspectionFileDate = f.InspectionFileDate,
					ecoInspectionFileDate = f.ecoInspectionFileDate,
					ecoInspectionFileRequired = f.ecoInspectionFileRequired,
					inspectionFileRequired = f.inspectionFileRequired,

					promInspectionFileDate = f.promInspectionFileDate,
					promInspectionFileRequired = f.promInspectionFileRequired,

					ProfileTypeId = f.ProfileTypeId,
					OffsetActualInterval = f.OffsetActualInterval,
					OffsetActual = f.OffsetActual,
					CategoryType = f.CategoryType,
					CategoryTypeEnum = f.CategoryType == null ? null : ((WellCategoryEnum)f.CategoryType.Value).GetEnumDisplayName(),
					DrillType = f.DrillType,
					DrillTypeEnum = f.DrillType == null ? null : ((DrillTypeEnum)f.DrillType.Value).GetEnumDisplayName(),
					MeasuredDepthActualInterval = f.MeasuredDepthActualInterval,
					MeasuredDepthActual = f.MeasuredDepthActual,
					VerticalDepthActualInterval = f.VerticalDepthActualInterval,
					VerticalDepthActual = f.VerticalDepthActual,
					CasingDiameterActualInterval = f.CasingDiameterActualInterval,
					CasingDiameterActual = f.CasingDiameterActual,
					CasingShoeDepthActualInterval = f.CasingShoeDepthActualInterval,
					CasingShoeDepthActual = f.CasingShoeDepthActual,
					GeoHorizonNames = f.GeoHorizonNames,
					GeoHorizonUids = f.GeoHorizonUids,
				})
				.ToArray();
		}

		internal static IEnumerable<EdsItem> GetEdsItems(this CrsContext ctx, IIdentity identity, Guid uidGtm)
		{
			var result = new List<EdsItem>();
			// Only identities passing IsPhysicReader run the well query; others get an empty
			// result.
			if (IsPhysicReader(identity))
			{
				var swQuery = DomainQueryHelper.GetTableVelnenixWell(ctx, identity).Where(f => f.uidVelnenixGtm == uidGtm);
				CrsHelper.SafeExecute(() => {
					foreach (var item in swQuery)
					{
					}
				});
			}

			// Keeps one item per DocId, the first encountered.
			return result.DistinctBy(f => f.DocId).ToArray();
		}
	}
}
