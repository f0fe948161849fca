/*
 * Reads the company structure views to build oil-field, locality, cluster and well items, either
 * as flat lists or as one nested tree. The smaller methods each query one level.
 * GetCompanyStructure runs those queries itself, loads every level into memory, then links levels
 * by matching each child's uidParent to the parent's dbid. Before nesting, it derives a set of
 * allowed ids from complete, current holes, so that only localities and clusters tied to such
 * holes enter the tree. Every well query adds a " (ЗБС)" suffix to the names of wells of that
 * drill type.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web;
using CodeJam;
using crs.Api;
using crs.Common;
using LinqToDB;
using LinqToDB.Common;
using Crs.Db;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using NPOI.Util;

namespace crs.Helpers
{
	public static partial class CrsDataHelper
	{
		/// <summary>
		/// Oil fields come straight from the locality view with no grouping and are sorted by name.
		/// Each item's parent is the operator id.
		/// </summary>
		public static List<model.CompanyStructureItem> GetOilFields(this Crs.Db.CrsContext ctx)
		{
			
			return ctx.v_locality_CompanyStructure
				.Where(f => f.isOilField)
				.OrderBy(f => f.localityName)
				.Select(f => new model.CompanyStructureItem()
				{
					name = f.localityName,
					uidType = f.uidType,
					uidParent = f.uidOperator,
					timeCreation = f.timeCreation,
					dbid = f.uidLocality
				})
				.ToList();
		}

		public static IQueryable<IGrouping<Guid, Crs.Db.v_company_structure>> AllClusters(this Crs.Db.CrsContext ctx)
		{
			// Returns a deferred query. Rows are grouped by cluster id, so a cluster with several
			// wells yields one group holding all its rows. Clusters whose name starts with the
			// given prefix are left out.
			return ctx.v_company_structure
				.Where(f => f.isCluster && f.uidType == v_company_structure.well_cluster &&
				            !f.clusterName.StartsWith("Кусты скважин"))
				.GroupBy(f => f.uidCluster);
		}

		public static IQueryable<IGrouping<Guid, Crs.Db.v_company_structure>> AllLocalities(this Crs.Db.CrsContext ctx)
		{
			// Also deferred: each group is one locality and holds every oil-field structure row
			// that belongs to it.
			return ctx.v_company_structure
				.Where(w => w.oilField == v_company_structure.OilField)
				.GroupBy(f => f.uidLocality);
		}

		public static List<model.CompanyStructureItem> GetLocalities(this CrsContext ctx)
		{
			// AsEnumerable pulls every row of the view first, so the grouping runs in memory
			// rather than in SQL.
			var ctxAllLocalities = ctx.v_locality_None
				.AsEnumerable().GroupBy(f => f.uidLocality).ToArray();

			// A locality found in three rows collapses to one item. Its name and operator come
			// from the first row of the group, and its creation time is the earliest of the three.
			var allLocalities = ctxAllLocalities
				.Select(f => new
				{
					dbid = f.Key,
					name = f.Select(s=>s.localityName).First(),
					uidType = v_company_structure.OilField,
					uidParent = f.Select(s => s.uidOperator).FirstOrDefault(),
					timeCreation = f.Min(m=>m.timeCreation)
				})
				.ToArray();

			var l0 = allLocalities
				.Select(f => new model.CompanyStructureItem()
				{
					name = f.name,
					uidType = f.uidType,
					uidParent = f.uidParent,
					timeCreation = f.timeCreation,
					dbid = f.dbid
				}).ToList();

			return l0.OrderBy(f => f.name).ToList();
		}

		public static List<model.CompanyStructureItem> GetAllClusters(this CrsContext ctx)
		{


			// Same filter as AllClusters; here ToArray below sends the grouped projection to the
			// database.
			var ctxAllClusters = ctx.v_company_structure
				.Where(f => f.isCluster && f.uidType == v_company_structure.well_cluster && !f.clusterName.StartsWith("Кусты скважин"))
				.GroupBy(f => f.uidCluster);

			// Each cluster's parent is the combined locality id of its first row, which is what
			// links clusters to localities in the tree. The result is not sorted.
			var allClusters = ctxAllClusters
				.Select(f => new
				{
					dbid = f.Key,
					name = f.Select(s => s.clusterName).First(),
					uidType = v_company_structure.well_cluster,
					uidParent = f.Select(s => s.combinedLocalityId).FirstOrDefault(),
					timeCreation = f.Min(m => m.timeCreation)
				})
				.ToArray();

			var l0 = allClusters
				.Select(f => new model.CompanyStructureItem()
				{
					name = f.name,
					uidType = f.uidType,
					uidParent = f.uidParent,
					timeCreation = f.timeCreation,
					dbid = f.dbid
				}).ToList();

			return l0;
		}

		public static List<model.CompanyStructureItem> GetWellsInClusters(this CrsContext ctx)
		{
			// Wells come from two sources. Rows inside a cluster get the cluster as parent, and
			// rows outside any cluster hang directly under their combined locality.
			var q0 = ctx.v_company_structure.Where(f => f.isCluster);

			var clusters = (from f in q0
					select new model.CompanyStructureItem
					{
						dbid = f.dbid,
						uidParent = f.uidCluster,
						name = f.uidType == REF_drill_type.ЗБС ? f.wellName + " (ЗБС)" : f.wellName,
						uidType = v_company_structure.well,
						timeCreation = f.timeCreation
					})
				.Union
				(from f in ctx.v_company_structure
					where !f.isCluster && f.dbid != Guid.Empty
					select new model.CompanyStructureItem
					{
						// Rows outside clusters with an empty dbid are excluded. Union removes
						// items equal in every projected field, so a well listed twice in the view
						// appears once.
						dbid = f.dbid,
						uidParent = f.combinedLocalityId,
						name = f.uidType == REF_drill_type.ЗБС ? f.wellName + " (ЗБС)" : f.wellName,
						uidType = v_company_structure.well,
						timeCreation = f.timeCreation
					});

			return clusters.OrderBy(f => f.name).ToList();
		}
		
		public static List<model.CompanyStructureItem> CanonizeByOrganizationRecursive(
			Mud.Db.MudContext db
			, List<model.CompanyStructureItem> all )
		{
			return all;
		}
		public static List<model.CompanyStructureItem> GetWellsInClustersRecursive(this Crs.Db.CrsContext ctx
			, List<model.CompanyStructureItem> all)
		{
			// Builds the same well list as GetWellsInClusters, with the same parent rules.
			var q0 = ctx.v_company_structure.Where(f => f.isCluster);

			var clusters = (from f in q0
					select new model.CompanyStructureItem
					{
						dbid = f.dbid,
						uidParent = f.uidCluster,
						name = f.uidType == REF_drill_type.ЗБС ? f.wellName + " (ЗБС)" : f.wellName,
						uidType = v_company_structure.well,
						timeCreation = f.timeCreation
					})
				.Union
				(from f in ctx.v_company_structure
					where !f.isCluster && f.dbid != Guid.Empty
					select new model.CompanyStructureItem
					{
						dbid = f.dbid,
						uidParent = f.combinedLocalityId,
						name = f.uidType == REF_drill_type.ЗБС ? f.wellName + " (ЗБС)" : f.wellName,
						uidType = v_company_structure.well,
						timeCreation = f.timeCreation
						
					});

			return clusters.OrderBy(f => f.name).ToList();
		}

		public static List<CompanyStructureItem> GetCompanyStructureItems(this Crs.Db.CrsContext ctx)
		{
			// Flat list of three kinds of items: oil fields and clusters from the structure view,
			// both using the combined locality id as dbid, plus in-use owner organizations typed
			// as owner. No parent or creation time is set. Each structure row yields its own item,
			// so a locality repeated across rows is not collapsed.
			var l = ctx.v_company_structure
				.Where(f => f.uidType == v_company_structure.OilField
				            || f.uidType == v_company_structure.well_cluster)
				.Select(f => new crs.Api.CompanyStructureItem()
				{
					dbid = f.combinedLocalityId,
					name = f.uidType == v_company_structure.well_cluster ? f.clusterName : f.localityName,
					uidType = f.uidType
				}).ToList();

			var allCompanies = ctx.v_organization_LocalityOwner
				.Where(f => f.isUse)
				.Select(f => new crs.Api.CompanyStructureItem()
				{
					dbid = f.uidOrganization,
					name = f.name,
					uidType = Crs.Db.v_company_structure.owner
				})
				.ToList();
			l.AddRange(allCompanies);

			return l;
		}


		public static CompanyStructureResult GetCompanyStructure(this Crs.Db.CrsContext ctx)
		{
			// Top level of the tree; each oil field's uidParent is its operator.
			var oilFields = ctx.v_locality_CompanyStructure
				.Where(f => f.isOilField)
				.OrderBy(f => f.localityName)
				.Select(f => new CompanyStructureItem()
				{
					name = f.localityName,
					uidType = f.uidType,
					uidParent = f.uidOperator,
					timeCreation = f.timeCreation,
					dbid = f.uidLocality
				})
				.ToList();

			// Unlike GetLocalities, a locality's parent here is the ownership id of its first row,
			// and the database does the grouping.
			var ctxAllLocalities = ctx.v_company_structure
				.Where(w => w.oilField == v_company_structure.OilField)
				.GroupBy(f => f.uidLocality)
				.Select(f => new
				{
					dbid = f.Key,
					name = f.Select(s => s.localityName).First(),
					uidType = v_company_structure.OilField,
					uidParent = f.Select(s => s.uidOwnership).FirstOrDefault(),
					timeCreation = f.Min(m => m.timeCreation)
				});

			var localities = ctxAllLocalities.ToArray()
				.Select(f => new CompanyStructureItem()
					{
						name = f.name,
						uidType = f.uidType,
						uidParent = f.uidParent,
						timeCreation = f.timeCreation,
						dbid = f.dbid
					}
				).ToArray();

			var ctxAllClusters = ctx.v_company_structure
				.Where(f => f.isCluster && f.uidType == v_company_structure.well_cluster &&
				            !f.clusterName.StartsWith("Кусты скважин"))
				.GroupBy(f => f.uidCluster)
				.Select(f => new
				{
					dbid = f.Key,
					name = f.Select(s => s.clusterName).First(),
					uidType = v_company_structure.well_cluster,
					uidParent = f.Select(s => s.combinedLocalityId).FirstOrDefault(),
					timeCreation = f.Min(m => m.timeCreation)
				});


			var clusters = ctxAllClusters.ToArray()
				.Select(f => new CompanyStructureItem()
					{
						name = f.name,
						uidType = f.uidType,
						uidParent = f.uidParent,
						timeCreation = f.timeCreation,
						dbid = f.dbid
					}
				).ToArray();

			// Same two-source well query as GetWellsInClusters; it is materialized with
			// AsEnumerable and copied into items sorted by name.
			var ctxWells = ctx.v_company_structure.Where(f => f.isCluster)
				.Select(f => new model.CompanyStructureItem
				{
					dbid = f.dbid,
					uidParent = f.uidCluster,
					name = f.uidType == REF_drill_type.ЗБС ? f.wellName + " (ЗБС)" : f.wellName,
					uidType = v_company_structure.well,
					timeCreation = f.timeCreation
				})
				.Union
				(ctx.v_company_structure.Where(f =>
						!f.isCluster && f.dbid != Guid.Empty)
					.Select(f => new model.CompanyStructureItem
					{
						dbid = f.dbid,
						uidParent = f.combinedLocalityId,
						name = f.uidType == REF_drill_type.ЗБС ? f.wellName + " (ЗБС)" : f.wellName,
						uidType = v_company_structure.well,
						timeCreation = f.timeCreation
					}));

			var wells = ctxWells
				.AsEnumerable()
				.Select(f => new CompanyStructureItem()
					{
						name = f.name,
						uidType = f.uidType,
						uidParent = f.uidParent
						,
						timeCreation = f.timeCreation
						,
						dbid = f.dbid
					}
				).OrderBy(f => f.name).ToArray();


			#region -- фильтруем неиспользуемые объекты --

			// Hole entities with this value are excluded below.
			string uidNonProd = "-0--0--0--0--0";
			
			// Entity ids of holes that are both complete and current. The next four queries
			// compare them as strings against dbid or uidEntity.
			var validLocationsDbids = ctx.v_Hole_cui
				.Where(f => f.isComplete && f.isCurrent && f.uidEntity != uidNonProd)
				.Select(f => f.uidEntity)
				.Distinct()
				.ToList();
			
			// Each of the four lookups maps those entity ids to location ids through a different
			// view, and the results are merged below.
			var validLocationsParentUids = ctx.v_well_CompleteStatus
				.Where(f => validLocationsDbids.Contains(f.dbid.ToString()))
				.Select(f => f.uidLocation)
				.Distinct()
				.ToList();

			var validLocationsParentUids2 = ctx.v_well_WellByRigSchedule
				.Where(f => validLocationsDbids.Contains(f.dbid.ToString()))
				.Select(f => f.uidLocation)
				.Distinct()
				.ToList();
			
			var validLocationsParentUids3 = ctx.v_well_byRigSheduleOperation
				.Where(f => validLocationsDbids.Contains(f.dbid.ToString()))
				.Select(f => f.uidLocation)
				.Distinct()
				.ToList();
			
			var validLocationsParentUids4 = ctx.v_Hole
				.Where(f => validLocationsDbids.Contains(f.uidEntity.ToString()))
				.Select(f => f.uidLocation)
				.Distinct()
				.ToList();
			
			
			// Location ids arrive as strings. Values that do not parse as a Guid, including null,
			// are dropped before the structure filter.
			var allUids = validLocationsParentUids
				.Union(validLocationsParentUids2)
				.Union(validLocationsParentUids3)
				.Union(validLocationsParentUids4)
				.Where(f => Guid.TryParse(f, out _))
				.Select(f => Guid.Parse(f))
				.Distinct()
				.ToList();

			// Structure rows matching a valid id by well, own dbid or ownership each add four ids
			// to the allowed set, nulls included. Example: hole data points to location G, and a
			// row has dbid G. That row adds its ownership, G, its locality and its combined
			// locality cluster id, so the locality and cluster above G pass the tree filters.
			var validLocations = ctx.v_company_structure
				.Where(f => allUids.Contains(f.WellDBID.Value) || allUids.Contains(f.dbid) || allUids.Contains(f.uidOwnership))
				.AsEnumerable()
				.Aggregate<Crs.Db.v_company_structure, List<Guid?>>(
				new List<Guid?>()
				,(list, current) =>
				{
					list.Add(current.uidOwnership);
					list.Add(current.dbid);
					list.Add(current.uidLocality);
					list.Add(current.uidCombinedLocalityClusters);
					return list;
				}
				).Distinct();

			#endregion
			
			// First tree. A locality goes under every oil field whose uidParent equals its own, so
			// two fields with the same operator and ownership id share localities. Localities and
			// clusters must be in the allowed set. Every well under a kept cluster is listed, and
			// only wells carry uidType, set to their dbid.
			var o1 = oilFields
					.Select(f => new CompanyStructureResultItem()
				{
					name = f.name,
					value = new List<CompanyStructureResultItem>(
						localities
							.Where(l => l.uidParent == f.uidParent)
							.Where(l => validLocations.Contains(l.dbid))
							.Select(l => new CompanyStructureResultItem()
							{
								name = l.name,
								value = new List<CompanyStructureResultItem>(clusters
									.Where(cl => cl.uidParent == l.dbid)
									.Where(cl => validLocations.Contains(cl.dbid))
									.Select(c => new CompanyStructureResultItem()
									{
										name = c.name,
										value = new List<CompanyStructureResultItem>(wells
											.Where(w => w.uidParent == c.dbid)
											.OrderBy(o => o.name)
											.Select(w => new CompanyStructureResultItem()
											{
												name = w.name,
												value = new List<CompanyStructureResultItem>(),
												uidType = w.dbid.ToString()
											}))
									}))
							}))
				})
				.ToList();

			// Second tree: same shape, but wells are also filtered by the allowed set, and every
			// level stores its dbid as text in uidType.
			var o2 = oilFields
				.Select(f => new CompanyStructureResultItem()
					{
						name = f.name
						,
						value = new List<CompanyStructureResultItem>(
							localities
								.Where(l => l.uidParent == f.uidParent)
								.Where(l => validLocations.Contains(l.dbid))
								.Select(l => new CompanyStructureResultItem()
								{
									name = l.name
									,
									value = new List<CompanyStructureResultItem>(clusters
										.Where(cl => cl.uidParent == l.dbid)
										.Where(cl => validLocations.Contains(cl.dbid))
										.Select(c => new CompanyStructureResultItem()
										{
											name = c.name
											,
											value = new List<CompanyStructureResultItem>(wells
												.Where(w => w.uidParent == c.dbid)
												.OrderBy(o => o.name)
												.Where(w => validLocations.Contains(w.dbid))
												.Select(w => new CompanyStructureResultItem()
												{
													name = w.name
													,
													value = new List<CompanyStructureResultItem>()
													,
													uidType = w.dbid.ToString()
												}))
											,
											uidType = c.dbid.ToString()
										}))
									,
									uidType = l.dbid.ToString()
								}))
							,
							uidType = f.dbid.ToString()
						}
					)
					.ToList();

			// data carries the first tree and data2 the second.
			return new CompanyStructureResult()
			{
				buildTime = 45,
				data = o1
				,data2 = o2
			};
		}
	}
}
