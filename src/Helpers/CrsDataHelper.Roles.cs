/*
 * Deletes documents with their links and stored files, narrows Velnenix well queries to a chosen
 * company-structure level, and answers role and company-access questions for a user.
 * GetRolesForUser builds the role list and caches it per user name. Every CrsIsInRole-based check
 * (the Is* methods) goes through it, so a single request may reuse the cached list many times.
 * GetAllowedDzo and GetUserAcl turn UDP profiles into the company ids and SAP business units a
 * user may see, and FilterByRoles applies that list to in-memory sequences.
 */
namespace crs.Helpers
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Runtime.Caching;
	using System.Security.Principal;
	using System.Text;

	using Api;

	using Crs.Db;
	using Crs.Db.Integration.Velnenix;


	using LinqToDB;
	using LinqToDB.Data;

	using Microsoft.VisualBasic.FileIO;

	public static partial class CrsDataHelper
	{
		/// <summary>
		/// Runs the deletions in one transaction. The document's folder under PsdRoot is removed
		/// only after the commit, so files are not lost if the database work fails first.
		/// </summary>
		public static void DeleteDocumentById(CrsContext ctx, Guid key, StringBuilder logBuilder)
		{
			ctx.BeginTransaction();
			// The lookups below only feed the log text, so they are skipped when no builder is
			// given.
			if (logBuilder != null)
			{
				// Resolves the document type name through link row, document object and type
				// reference. FirstOrDefault gives null when there is no link row, and the name is
				// then formatted as empty.
				var q = from f in ctx.CRS_document2object where f.uidDocument == key select f;
				var docTypeName = q.Join(
					ctx.CRS_doc_object,
					d2o => d2o.uidDocument,
					d => d.dbid,
					(d2o, d) => new { d2o, d }).Join(
						ctx.CRS_ref_doc_type,
						h => h.d.uidDocType,
						rdt => rdt.dbid,
						(h, rdt) => rdt.value).FirstOrDefault();
				logBuilder.AppendFormat("Удаление документа {0}", docTypeName);
				var wellId = (from f in ctx.CRS_document2object where f.uidDocument == key select f.uidObject).FirstOrDefault();
				var well = GetWellPathName(ctx, new[] { wellId }).FirstOrDefault();
				if (well != null)
				{
					logBuilder.AppendFormat(" из скважины {0}", well);
				}

				logBuilder.AppendLine();
			}

			ctx.CRS_document2object.Delete(f => f.uidDocument == key);
			// The owned rows are deleted only when no link row for the key remains after the
			// delete above.
			if (!ctx.CRS_document2object.Any(f => f.uidDocument == key))
			{
				ctx.CRS_doc_sanction.Delete(f => f.dbid == key);
				ctx.CRS_doc_project_ref_horizon.Delete(x => x.uidDocProject == key);
				ctx.CRS_doc_project.Delete(f => f.dbid == key);
				ctx.CRS_doc_object.Delete(f => f.dbid == key);
			}

			ctx.CommitTransaction();

			// The "B" format wraps the GUID in braces, e.g.
			// {00000000-0000-0000-0000-000000000000}, so the folder name must use that exact form.
			var docFolder = Path.Combine(PsdRoot, key.ToString("B"));

			if (Directory.Exists(docFolder))
			{
				FileSystem.DeleteDirectory(docFolder, DeleteDirectoryOption.DeleteAllContents);
			}
		}


		/// <summary>
		/// A null objects array means no filtering. An objectType that matches none of the branches
		/// also returns the query unchanged.
		/// </summary>
		internal static IQueryable<CRS_velnenix_well> FilterByObjects(this IQueryable<CRS_velnenix_well> query, Guid[] objects, Guid? objectType)
		{
			if (objects == null)
			{
				return query;
			}

			// When this company id is among the selected objects, the filter uses the whole
			// IncludedVelnenixDzo list instead of the given ids.
			if (objectType == v_company_structure.company && objects.Contains(company.PeldaNia))
			{
				query = query.Where(f => IncludedVelnenixDzo.Contains(f.uidVelnenixCompany));
			}
			else if (objectType == v_company_structure.company)
			{
				query = query.Where(f => objects.Contains(f.uidVelnenixCompany));
			}
			else if (objectType == v_company_structure.Field || objectType == v_company_structure.OilField)
			{
				query = query.Where(f => objects.Contains(f.uidVelnenixLocality));
			}
			else if (objectType == v_company_structure.well_cluster)
			{
				query = query.Where(f => objects.Contains(f.uidVelnenixCluster));
			}
			else if (objectType == v_company_structure.well)
			{
				query = query.Where(f => objects.Contains(f.uidVelnenixGtm));
			}

			return query;
		}

		/// <summary>
		/// Each entry is matched as a pattern against the user name in GetRolesForUser; a match
		/// grants the extended role set below.
		/// </summary>
		private static string[] MagicUsers
		{
			get { return new[] { @"*\admin_a*", "*\\admin_b*", "*\\admin_c*", "*\\admin_d*", "CORP\\dev_user" }; }
		}

		public static bool AddCrsPhysicReader2Roles { get; set; }
		public static bool UseStdObjAccess { get; set; }

		public static string[] GetRolesForUser(IPrincipal principal)
		{
			return GetRolesForUser(principal.Identity);
		}

		public static string[] GetRolesForUser(IIdentity identity)
		{
			return GetRolesForUser(identity.Name);
		}
		
		/// <summary>
		/// On either test server a fixed role list is returned without touching the database or the
		/// cache.
		/// </summary>
		public static string[] GetRolesForUser(string userName)
		{
			if (IsRunningOnMidanoTestServer || IsRunningOnPvTestServer)
			{
				return new[]
					{
						"MIDANO_HQ",
						"CRS_FIN_READER",
						"CRS_PLAN_READER",
						"CRS_AGREEMENT_READER",
						"CRS_REPORT_READER",
						"CRS_PSD_READER",
						"CRS_RD_READER",
						"CRS_PHYSIC_READER",
						"CRS_FIN_READER",
						"CRS_MAP_READER",
						"CRS_NMD_READER",
						"CRS_HELP_READER"
					};
			}

			// The cache key is per user name, and results are stored for 10 seconds via
			// CrsAddSlidingTime, so profile changes show up only after the entry leaves the cache.
			var key = "GetRolesForUser$" + userName;
			var roles = CrsHelper.CrsGetData<string[]>(MemoryCache.Default, key);

			if (roles == null)
			{
				using (var db = CreateUdpsysContext())
				{
					var q = from u in db.GetActiveUsersQuery()
							where u.name == userName
							join u2P in db.GetTable<udp_UserProfiles>() on u.id equals u2P.idUser
							join p in db.GetTable<udp_Profiles>() on u2P.idProfile equals p.id
							select p.name;
					var profileRoles = q.ToList();
					// VelnenixGtmOperPlus is added here before the checks that follow, so a
					// matching user also receives MidanoRoles.AdvOpers.
					if (MagicUsers.Any(userName.CrsVbLike))
					{
						profileRoles.AddRange(HqRoles);
						profileRoles.AddRange(
							new[]
							{
								"CRS_FIN_MANAGER",
								"CRS_PLAN_ACCEPTOR",
								"CRS_FIN_READER",
								"CRS_FIN_WRITER",
								"CRS_PHYSIC_READER",
								"CRS_PHYSIC_WRITER",
								"CRS_PSD_EDITOR",
								"CRS_RD_EDITOR",
								"CRS_MAP_READER",
								"CRS_NMD_READER",
								"CRS_HELP_READER",
								WellsiteRole.VelnenixGtmOperPlus.ToString()
							});
					}

					// The profile role names are compared case-insensitively, so
					// "velnenixgtmoperplus" from the profile table still expands.
					if (profileRoles.Any(f => f.Equals(WellsiteRole.VelnenixGtmOperPlus.ToString(), StringComparison.InvariantCultureIgnoreCase)))
					{
						profileRoles.AddRange(MidanoRoles.AdvOpers);
					}

					if (profileRoles.Any(f => f.Equals(WellsiteRole.VelnenixGtmOper.ToString(), StringComparison.InvariantCultureIgnoreCase)))
					{
						profileRoles.AddRange(MidanoRoles.Opers);
					}

					if (profileRoles.Any(f => f.Equals(WellsiteRole.FinUser.ToString(), StringComparison.InvariantCultureIgnoreCase)))
					{
						profileRoles.AddRange(MidanoRoles.Users);
					}

					if (AddCrsPhysicReader2Roles)
					{
						profileRoles.Add("CRS_PHYSIC_READER");
					}

					// Distinct uses default ordinal comparison, so names differing only in case
					// both survive.
					roles = profileRoles.Distinct().ToArray();
					MemoryCache.Default.CrsAddSlidingTime(key, roles, TimeSpan.FromSeconds(10));
				}
			}

			return roles;
		}


		/// <summary>
		/// A null identity yields every operator id rather than none. On the PV test server, an
		/// authenticated caller gets IncludedVelnenixDzo without any ACL query.
		/// </summary>
		public static Guid[] GetAllowedDzo(IIdentity identity)
		{
			Guid[] result;
			if (identity == null)
			{
				using (var db = CreateWellsiteContext())
				{
					result = db.REF_operator.Select(f => f.dbid).ToArray();
				}
			}
			else
			{
				if (IsRunningOnPvTestServer)
				{
					return IncludedVelnenixDzo;
				}

				using (var db = CreateWellsiteContext())
				{
					result = db.GetUserAcl(identity).GetAllowedDzos().ToArray();
				}
			}

			return result;
		}

		public static string[] GetAllowedBusinesItem(IIdentity identity)
		{
			using (var db = CreateWellsiteContext())
			{
				return db.GetUserAcl(identity).GetAllowedSapBes().ToArray();
			}
		}

		/// <summary>
		/// Права пользователя: ДЗО и бизнес-единицы SAP из его профилей UDP.
		/// Пользователю головного офиса (способ CERES) доступны все ДЗО.
		/// </summary>
		internal static ACL GetUserAcl(this CrsContext ctx, IIdentity identity)
		{
			var profiles = GetUserProfilesQuery(ctx, identity)
				.Select(f => new { uidCompany = f.uidCompany.Value, f.Be })
				.ToArray();
			var dzos = profiles.Select(f => f.uidCompany).ToList();
			// Under the CERES mode, head-office users and admins get every operator added. This
			// can repeat ids already taken from the profiles.
			if (DomainQueryHelper.Acl.UseCeresWay && (IsHeadOfficeUser(identity) || IsAdmin(identity)))
			{
				dzos.AddRange(ctx.REF_operator.Select(f => f.dbid));
			}

			// Business units come from the profiles plus the second item of each ProjectDzos pair
			// whose company is in the allowed list.
			var sapBes = profiles.Select(f => f.Be)
				.Concat(ProjectDzos.Where(f => dzos.Contains(f.Item1)).Select(f => f.Item2));
			return new ACL(dzos, sapBes);
		}

		public static bool CrsIsInRole(this IIdentity identity, IEnumerable<string> roles)
		{
			return CrsIsInRole(identity, roles.ToArray());
		}
		
		/// <summary>
		/// A null identity throws, while empty roles or an unauthenticated identity return false.
		/// Otherwise the check is true when any requested role matches a cached user role, ignoring
		/// case.
		/// </summary>
		public static bool CrsIsInRole(this IIdentity identity, params string[] roles)
		{
			if (identity == null)
			{
				throw new ArgumentNullException("identity");
			}

			if (roles == null || roles.Length == 0)
			{
				return false;
			}

			if (!identity.IsAuthenticated)
			{
				return false;
			}

			return GetRolesForUser(identity).Intersect(roles, StringComparer.InvariantCultureIgnoreCase).Any();
		}

		public static bool IsHeadOfficeUser(this IIdentity identity)
		{
			return CrsIsInRole(identity, "MIDANO_HQ");
		}

		public static bool IsNtcUser(this IIdentity identity)
		{
			return CrsIsInRole(identity, "MIDANO_NTC");
		}

		/// <summary>
		/// This is true only for a user holding some DzoRoles role and none of HqRoles.
		/// </summary>
		public static bool IsDoUser(this IIdentity identity)
		{
			return CrsIsInRole(identity, DzoRoles) && !CrsIsInRole(identity, HqRoles);
		}

		/// <summary>
		/// Reader checks also accept the matching writer or editor roles, and every check here
		/// accepts the MidanoRoles.Admins roles.
		/// </summary>
		public static bool IsPhysicReader(this IIdentity identity)
		{
			return CrsIsInRole(identity, MidanoRoles.Admins.Concat(new[] { "CRS_PHYSIC_READER", "CRS_PHYSIC_WRITER" }));
		}

		public static bool IsPhysicWriter(this IIdentity identity)
		{
			return CrsIsInRole(identity, MidanoRoles.Admins.Concat("CRS_PHYSIC_WRITER"));
		}

		public static bool IsFinReader(this IIdentity identity)
		{
			var roles = MidanoRoles.Admins.Concat(new[] { "CRS_FIN_READER", "CRS_FIN_WRITER", "CRS_FIN_MANAGER" });
			return identity.CrsIsInRole(roles);
		}

		public static bool IsFinWriter(this IIdentity identity)
		{
			return CrsIsInRole(identity, MidanoRoles.Admins.Concat(new[] { "CRS_FIN_WRITER", "CRS_FIN_MANAGER" }));
		}

		public static bool IsFinManager(this IIdentity identity)
		{
			return CrsIsInRole(identity, MidanoRoles.Admins.Concat("CRS_FIN_MANAGER"));
		}

		public static bool IsAgreementReader(this IIdentity identity)
		{
			return CrsIsInRole(identity, MidanoRoles.Admins.Concat("CRS_AGREEMENT_READER"));
		}

		public static bool IsPsdReader(this IIdentity identity)
		{
			return CrsIsInRole(identity, MidanoRoles.Admins.Concat(new[] { "CRS_PSD_READER", "CRS_PSD_EDITOR" }));
		}

		public static bool IsRdReader(this IIdentity identity)
		{
			return CrsIsInRole(identity, MidanoRoles.Admins.Concat(new[] { "CRS_RD_READER", "CRS_RD_EDITOR" }));
		}

		public static bool IsReportReader(this IIdentity identity)
		{
			return CrsIsInRole(identity, MidanoRoles.Admins.Concat("CRS_REPORT_READER"));
		}

		public static bool IsPlanReader(this IIdentity identity)
		{
			return CrsIsInRole(identity, MidanoRoles.Admins.Concat(new[] { "CRS_PLAN_READER", "CRS_PLAN_WRITER" }));
		}

		public static bool IsPlanWriter(this IIdentity identity)
		{
			return CrsIsInRole(identity, MidanoRoles.Admins.Concat("CRS_PLAN_WRITER"));
		}

		public static bool IsPlanAcceptor(this IIdentity identity)
		{
			return CrsIsInRole(identity, MidanoRoles.Admins.Concat("CRS_PLAN_ACCEPTOR"));
		}

		public static bool IsAdmin(this IIdentity identity)
		{
			return identity.IsAuthenticated && identity.CrsIsInRole(MidanoRoles.Admins);
		}

		public static bool IsDeveloper(this IIdentity identity)
		{
			// This is a substring match ignoring case, so any name containing "dev_user" anywhere
			// qualifies.
			string[] developerLogins = new[] { "DEV-WORKSTATION", "dev_user" };
			return identity.IsAuthenticated && developerLogins.Any(f => identity.Name.IndexOf(f, 0, StringComparison.InvariantCultureIgnoreCase) >= 0);
		}

		/// <summary>
		/// Filters on VelnenixDzoId through the generic overload, so the filtering runs in memory.
		/// </summary>
		internal static IEnumerable<WellInfo> FilterByRoles(this IEnumerable<WellInfo> src, IIdentity identity)
		{
			return src.AsQueryable().FilterByRoles(identity, f => f.VelnenixDzoId);
		}

		/// <summary>
		/// The allowed list is fetched once, when this method is called, and not on each
		/// enumeration. A null identity allows all operators.
		/// </summary>
		public static IEnumerable<T> FilterByRoles<T>(this IEnumerable<T> src, IIdentity identity, Func<T, Guid> selector)
		{
			var allowedDzos = GetAllowedDzo(identity);
			return src.Where(f => allowedDzos.Contains(selector(f)));
		}

		private static bool IsInRoles(string[] userRoles, IEnumerable<string> roles)
		{
			return roles.Intersect(userRoles, StringComparer.InvariantCultureIgnoreCase).Any();
		}
	}
}
