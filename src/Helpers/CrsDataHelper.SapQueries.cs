/*
 * Builds query helpers over SAP cost data, drill plans and user profiles, plus XML round-trip
 * helpers, as extension methods on the CRS data contexts. Transaction, contract and SPP queries
 * start from role-filtered tables and narrow them with optional filters, so callers can chain
 * further extensions such as Dn7TransationOnly before running them. The aggregation methods group
 * transaction or SPP amounts by well or by position, splitting position totals into MTO and
 * non-MTO parts. The incident id set is built by walking the lost-time reason tree held in memory.
 */
namespace crs.Helpers
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Security.Principal;
	using CodeJam.Collections;
	using Crs.Db;
	using Crs.Db.Integration.Velnenix;
	using crs.Api;
	using crs.DrillPlan;
	using crs.model;
	using crs.model.DrillPlanEditor;
	using crs.model.DrillPlanEditor.Plan;
	using LinqToDB;
	using LinqToDB.Data;

	public static partial class CrsDataHelper
	{
		#region GetCostCategoryName
		/// <summary>
		/// Looks up both ids in the keyed collection and returns their names as a pair.
		/// </summary>
		public static Tuple<string, string> GetCostCategoryName(
			this KeyedCollection<Guid, TblSapCalculationSet> sapSets,
			Guid calculatedCategory,
			Guid calculatedSubCategory)
		{
			var categoryItem = sapSets.CrsGetValueOrDefault(calculatedCategory);
			var calculatedSubCategoryItem = sapSets.CrsGetValueOrDefault(calculatedSubCategory);
			// If either lookup misses, the fallback label is returned for both parts, so a known
			// category with an unknown subcategory is still reported as the fallback pair.
			return categoryItem == null || calculatedSubCategoryItem == null
					? Tuple.Create("Прочие", "Прочие")
					: Tuple.Create(categoryItem.name, calculatedSubCategoryItem.name);
		}
		#endregion


		#region GetTableSapTransaction


		/// <summary>
		/// Starts from the role-filtered view and narrows it; a null wellIds means no well filter,
		/// while an empty collection matches no rows.
		/// </summary>
		public static IQueryable<CRS_v_sap_transaction> GetTableSapTransaction(
			this CrsContext ctx,
			IIdentity identity = null,
			bool withCreditPc = false,
			bool withExcludedSpp = false,
			IEnumerable<Guid> wellIds = null)
		{
			var query = ctx.CRS_v_sap_transaction.FilterByRoles(identity);
			// Rows without a linked well are dropped whenever a well list is given.
			if (wellIds != null)
				query =
					query.Where(
						t => t.uidVelnenixGtm != null
							&& wellIds.Contains(t.uidVelnenixGtm.Value));

			// With the default false flags, credit PC rows and excluded SPP rows are removed.
			if (!withCreditPc)
				query = query.Where(f => !f.IsCreditPc);
			if (!withExcludedSpp)
				query = query.Where(f => !f.IsExcludedSpp);
			return query;
		}
		#endregion

		#region Dn7TransationOnly
		/// <summary>
		/// Repeats the credit PC and excluded SPP filters, so the result is the same even when the
		/// source query was built with those flags set to true; it also drops the ООНБ drill type.
		/// </summary>
		public static IQueryable<CRS_v_sap_transaction> Dn7TransationOnly(this IQueryable<CRS_v_sap_transaction> query)
		{
			return query
				.Where(f => TblSapCalculationSet.Dn7Categories.Contains(f.calculatedCategory))
				.Where(f => !f.IsExcludedSpp)
				.Where(f => !f.IsCreditPc)
				.Where(f => f.DrillType != DrillType.ООНБ)
				;
		}
		#endregion

		#region GetTableSapContract, GetTableSapSpp
		/// <summary>
		/// Контракты для ДЗО.
		/// Необходимо использовать вместо ctx.CRS_SapContract!
		/// </summary>
		public static IQueryable<CRS_SapContract> GetTableSapContract(
			this IDataContext ctx,
			IIdentity identity)
		{
			// The DZO restriction is applied before role filtering, so rows of DZOs outside
			// IncludedSapDzo never reach the caller whatever their roles allow.
			return ctx.GetTable<CRS_SapContract>()
				.Where(f => IncludedSapDzo.Contains(f.DzoCode))
				.FilterByRoles(identity);
		}

		/// <summary>
		/// СПП для ДЗО.
		/// Необходимо использовать вместо ctx.CRS_sap_spp!
		/// </summary>
		public static IQueryable<CRS_sap_spp> GetTableSapSpp(
			this IDataContext ctx,
			IIdentity identity)
		{
			return ctx.GetTable<CRS_sap_spp>()
				.Where(f => IncludedSapDzo.Contains(f.DzoCode))
				.FilterByRoles(identity);
		}
		#endregion

		public static IQueryable<CRS_sap_spp> GetSppWithVelnenixWellsQuery(
			this DataConnection ctx,
			IIdentity identity)
		{
			// Keeps only SPP rows that are not deleted, are linked to a well and are not flagged
			// as non-cost.
			return ctx.GetTableSapSpp(identity)
				.Where(f => !f.isDeleted)
				.Where(f => f.uidVelnenixGtm != null)
				.Where(f => !f.notCostSpp);
		}

		// ReSharper disable once UnusedMember.Global
		// ReSharper disable once UnusedMember.Local
		internal static Dictionary<Guid, double> GetCostByWells(
			this CrsContext ctx,
			IIdentity identity,
			Func<WellInfo, bool> velnenixPredicate = null)
		{
			// The two false arguments exclude credit PC and excluded SPP rows, and the grouped
			// sums run as one query before the dictionary is built; for example, amounts 100 and
			// 50 on the same well give an entry of 150.
			var query = ctx.GetTableSapTransaction(identity, false, false);
			return query.Where(f => f.uidVelnenixGtm != null)
				.Select(f => new { uidVelnenixGtm = f.uidVelnenixGtm.Value, f.Ammount })
				.GroupBy(f => f.uidVelnenixGtm)
				.Select(g => new { g.Key, Ammount = g.Sum(f => f.Ammount) })
				.ToDictionary(
					g => g.Key,
					g => (double)g.Ammount);
		}


		#region GetMtoTzr
		public static IEnumerable<Tuple<string, double, double>> GetMtoTzr(
			this CrsContext ctx,
			IEnumerable<IvSapAmmountBySet> spps)
		{
			// Loads the ids of MTO calculation sets into a hash set so the split below can run in
			// memory.
			var mtos =
				(from set in ctx.CRS_sap_calculation_set
				 where set.isMto
				 select set.dbid).ToHashSet();
#pragma warning disable SAF1004, S2094
			return GetMtoTzr(spps, mtos);
#pragma warning restore SAF1004, S2094
		}

		/// <summary>
		/// Groups rows by position and sums ammountWithComission into an MTO part and a remainder;
		/// for example, a position "A" with 10 on an MTO set and 5 on another set yields ("A", 10,
		/// 5). The result is deferred and is evaluated again each time it is enumerated.
		/// </summary>
		public static IEnumerable<Tuple<string, double, double>> GetMtoTzr(
			IEnumerable<IvSapAmmountBySet> spps,
			ICollection<Guid> mtos)
		{
			var query =
				from spp in spps
				group spp by spp.uidPosition
					into g
					select new
					{
						g.Key,
						Mto = (double)g
							.Where(f => mtos.Contains(f.uidCalculationSet))
							.Sum(f => f.ammountWithComission),
						Tzr = (double)g
							.Where(f => !mtos.Contains(f.uidCalculationSet))
							.Sum(f => f.ammountWithComission)
					};
			return query.OrderBy(f => f.Key)
				.Select(f => Tuple.Create(f.Key, f.Mto, f.Tzr));
		}
		#endregion

		#region IncidentIds

		public static Guid[] IncidentIds => LazyIncidentIds.Value;

		private static Guid[] GetIncidentIds()
		{
			using (var ctx = DataContextFactory.CreateCrsContext())
			{

				// The whole reason table is read once as id and parent pairs, so the tree walk
				// below runs in memory instead of querying per level.
				var childs = ctx.REF_losttime_reason
					.Select(f => new { f.dbid, f.uidParent })
					.ToArray();

				// Starts at the Аварии node and recursively expands children by matching uidParent
				// against the current id.
				var allIdAccidents =
					//Перебираем дочерние элементы АВАРИИ
					childs.Where(f => f.dbid == ref_losttime_reason.Аварии)
					.Flatten(
						p =>
						{
							//Ищем потомков текущего элемента
							return childs.Where(f => f.uidParent == p.dbid);
						})
					.Select(f => f.dbid)
					.ToHashSet();

				// Adds the root explicitly; the hash set keeps it from appearing twice if Flatten
				// already yielded it.
				allIdAccidents.Add(ref_losttime_reason.Аварии);

				return allIdAccidents.ToArray();
			}
		}

		#endregion


		#region GetUserProfilesQuery
		static IQueryable<udp_Profiles> GetUserProfilesQuery(DataConnection ctx, IIdentity identity)
		{
			var users =
				ctx.GetUdpTable<udp_Users>()
				.Where(f => f.name == identity.Name);

			var profiles = ctx.GetUdpTable<udp_Profiles>()
				.Where(f => f.uidCompany != null);

			return
				from p in profiles
				join up in ctx.GetUdpTable<udp_UserProfiles>() on p.id equals up.idProfile
				join u in users on up.idUser equals u.id
				select p;
		}
		#endregion

		#region GetRootCauserCompanyId
		/// <summary>
		/// Moves a causer up one level to the company in Item1 of its map entry, unless that entry
		/// points to company.PeldaNia; a null id or an id missing from the map is returned
		/// unchanged.
		/// </summary>
		static Guid? GetRootCauserCompanyId(Guid? causerCompanyId, IDictionary<Guid, Tuple<Guid, string>> companyMap)
		{
			if (causerCompanyId != null)
			{
				var companyInfo = companyMap.CrsGetValueOrDefault(causerCompanyId.Value);
				if (companyInfo != null)
					if (companyInfo.Item1 != company.PeldaNia)
						causerCompanyId = companyInfo.Item1;
			}
			return causerCompanyId;
		}
		#endregion

		#region GetPlannedWellInfos
		static PlanWellInfo[] GetPlannedWellInfos(IIdentity identity,
			int? yearBegin = null,
			int? yearEnd = null,
			DrillPlanKind? drillType = null,
			DrillPlanType? planType = DrillPlanType.PlanDrilling,
			DrillPlanStatus? planStatus = DrillPlanStatus.Approved,
			Guid[] companyIds = null,
			Guid? planId = null,
			Expression<Func<PlanWellInfo, bool>> whereExpression = null)
		{
			// The context is disposed on return, which is only possible because the result is
			// already materialized as an array.
			using (var ctx = CreateWellsiteContext())
				return GetPlannedWellInfos(ctx, identity, yearBegin, yearEnd, drillType, planType, planStatus, companyIds, planId, whereExpression);
		}

		public static PlanWellInfo[] GetPlannedWellInfos(this Crs.Db.CrsContext ctx,
			IIdentity identity,
			int? yearBegin = null,
			int? yearEnd = null,
			DrillPlanKind? drillType = null,
			DrillPlanType? planType = DrillPlanType.PlanDrilling,
			DrillPlanStatus? planStatus = DrillPlanStatus.Approved,
			Guid[] companyIds = null,
			Guid? planId = null,
			Expression<Func<PlanWellInfo, bool>> whereExpression = null)
		{
			// Lifted comparison is false when either year is null, so this throws only when both
			// bounds are set and reversed.
			if (yearBegin > yearEnd)
				throw new ArgumentOutOfRangeException("yearBegin", "yearBegin > yearEnd");

			// Explicit companyIds replace the identity's allowed DZO list; an empty array yields
			// no plans.
			var dzos = companyIds ?? GetAllowedDzo(identity);
			IQueryable<Crs.Db.CRS_v_drill_plan> drillPlans = ctx
				.CRS_v_drill_plan
				.Where(f => f.year >= MidanoMinDate.Year)
				.Where(f => f.timeObsolete == null)
				.Where(f => dzos.Contains(f.uidCompany));

			if (yearBegin != null)
				drillPlans = drillPlans.Where(f => f.year >= yearBegin);

			if (yearEnd != null)
				drillPlans = drillPlans.Where(f => f.year <= yearEnd);

			if (planType != null)
				drillPlans = drillPlans.Where(f => f.status == (int)planType);

			if (planStatus != null)
				drillPlans = drillPlans.Where(f => f.reviewStatus == (int)planStatus);

			if (drillType != null)
				drillPlans = drillPlans.Where(f => f.uidKind == (int)drillType);

			if (planId != null)
				drillPlans = drillPlans.Where(f => f.dbid == planId);

			return GetXmlPlannedWellInfos(ctx, planId, whereExpression, drillPlans, identity);
		}

		/// <summary>
		/// Scans the public fields of RefWorkItems for a WorkKindAttribute whose Kind matches and
		/// returns that field's static value. SingleOrDefault throws if one field carries two such
		/// attributes. Guid.Empty means no field matched.
		/// </summary>
		private static Guid GetRefWorkId(DrillPlanWorkKind workKind)
		{
			foreach (var field in typeof(RefWorkItems).GetFields())
				// ReSharper disable once CoVariantArrayConversion
				if (field.GetCustomAttributes(typeof(WorkKindAttribute), true)
						.Cast<WorkKindAttribute>().SingleOrDefault()?.Kind == workKind)
					return (Guid)field.GetValue(null);

			return Guid.Empty;
		}
		#endregion


		#region Serialize/Deserialize
		public static T DeserializeXml<T>(string xml)
		{
			if (xml == null)
				throw new ArgumentNullException(nameof(xml));

			using (var reader = new System.IO.StringReader(xml))
			{
				var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
				// A new XmlSerializer is created on every call, and the cast throws if the XML
				// root does not map to T.
				return (T)serializer.Deserialize(reader);
			}
		}

		public static string SerializeXml<T>(this T data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));

			// The serializer is built for the static type T, not for the runtime type of data.
			var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
			using (var stream = new System.IO.StringWriter())
			{
				serializer.Serialize(stream, data);
				// StringWriter reports UTF-16, so the XML declaration in the returned string names
				// that encoding.
				return stream.ToString();
			}
		}
		#endregion
	}
}
