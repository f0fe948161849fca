/*
 * Builds per-user access flags from role membership, configures shared static state and offers
 * small helpers: environment detection, hierarchy-to-root maps, quarter lookup, a hashed file-tree
 * listing and well path names. The static constructor registers modules and global mapping
 * settings, then calls Init, which assigns the logger, the role lists and the Lazy fields. Those
 * Lazy fields read configuration or compute values only on first use, so a bad setting surfaces
 * when a property such as ProjectDzos is first read. GetUserInfo returns its result at once and
 * writes the login log entry on a thread-pool thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using crs.Api;
using crs.Common;
using Crs.Db.Integration;
using Crs.Db.Integration.Velnenix;
using Crs.Db;
using CodeJam;
using CodeJam.Collections;
using LinqToDB;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using NLog;

namespace crs.Helpers
{
    /// <summary>
    /// Экспортирует статические и вспомогательные функции.
    /// </summary>
    public static partial class CrsDataHelper
    {
        /// <summary>
        /// Возвращает сведения о пользователе и его правах.
        /// </summary>
        /// <param name="identity">Пользователь.</param>
        /// <returns>UserInfo</returns>
        public static UserInfo GetUserInfo(IIdentity identity)
        {
            // Every flag below is computed against this one role list; each adds
            // MidanoRoles.Admins to its listed role names, so a user holding an admin role gets
            // every Can* flag.
            var roles = GetRolesForUser(identity);
            var result = new UserInfo
            {
                Name = identity.Name,
                Roles = roles,
                CanEditRd = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, "CRS_RD_EDITOR")),
                CanEditPsd = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, "CRS_PSD_EDITOR")),
                CanAcceptPlan = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, "CRS_PLAN_ACCEPTOR")),
                CanViewFinData = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, new[] { "CRS_FIN_READER", "CRS_FIN_WRITER", "CRS_FIN_MANAGER" })),
                CanEditFinSettings = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, "CRS_FIN_MANAGER")),
                AllowedDzo = GetAllowedDzo(identity).Select(f => f.ToString().ToUpperInvariant()).ToArray(),
                CanDeleteRd = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, "CRS_RD_EDITOR")),
                CanDeletePsd = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, "CRS_PSD_EDITOR")),
                IsDzoUser = roles
                    .Except(HqRoles, StringComparer.InvariantCultureIgnoreCase)
                    .Intersect(DzoRoles, StringComparer.InvariantCultureIgnoreCase)
                    .Any(),
                CanViewAgreements = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, "CRS_AGREEMENT_READER")),
                CanViewPhysData = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, new[] { "CRS_PHYSIC_READER", "CRS_PHYSIC_WRITER" })),
                CanViewPlanData = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, new[] { "CRS_PLAN_READER", "CRS_PLAN_WRITER", "CRS_PLAN_ACCEPTOR" })),
                CanViewPsd = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, new[] { "CRS_PSD_READER", "CRS_PSD_EDITOR" })),
                CanViewRd = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, new[] { "CRS_RD_READER", "CRS_RD_EDITOR" })),
                CanViewReports = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, "CRS_REPORT_READER")),
                CanViewHelp = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, "CRS_HELP_READER")),
                CanViewMap = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, "CRS_MAP_READER")),
                CanViewNmd = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, "CRS_NMD_READER")),
                CanViewSettings = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, new[] { "CRS_PHYSIC_WRITER", "CRS_FIN_WRITER", "CRS_FIN_MANAGER" })),
                CanSearch = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, new[] { "CRS_PHYSIC_READER", "CRS_FIN_READER" })),
                CanViewDzoRating = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, new[] { "CRS_DZO_RATING_READER", "CRS_DZO_RATING_EDITOR" })),
                CanEditDzoRating = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, "CRS_DZO_RATING_EDITOR")),
                CanViewFinPivot = IsInRoles(roles, EnumerableHelper.Concat(MidanoRoles.Admins, "CRS_FIN_PIVOT_READER"))
            };

            // Login logging runs on a pool thread with the built UserInfo as state, so the caller
            // gets the result without waiting for the database log write.
            ThreadPool.QueueUserWorkItem(f =>
            {
                // The state arrives as object; dynamic binding reads the UserInfo Name and Roles
                // properties at run time.
                dynamic info = f;
                string userName = info.Name;
                string[] userRoles = info.Roles;
                var msg = "Пользователь [" + userName + "] вошел в систему.";
                // A null or empty role list counts as unauthorized access and switches the
                // message.
                var unauthorized = !CrsHelper.CrsEmptyIfNull(userRoles).Any();
                if (unauthorized)
                {
                    msg = "Попытка неавторизированного доступа. Пользователь [" + userName + "].";
                }
                var genericIdentity = new GenericIdentity(userName);
                // The log call and the flush run through CrsHelper.SafeExecute with error severity
                // instead of directly on the pool thread.
                CrsHelper.SafeExecute(() =>
                {
                    LogEvent(genericIdentity, CeresModule.WebId, CeresModule.WebName, msg, null, null, UDSLogAction.Login, null);
                    if (unauthorized)
                    {
                        // Only the unauthorized case flushes the log right away; ordinary logins
                        // leave the entry to the normal log write.
                        FlushDbLog();
                    }
                }, TraceEventType.Error, null);
            }, result);

            return result;
        }

        /// <summary>
        /// Runs last in the static constructor; the Lazy fields defer configuration reads,
        /// database-name lookup and expression compilation until first access, and the default Lazy
        /// mode runs each factory only once across threads.
        /// </summary>
        private static void Init()
        {
            Log = LogManager.GetCurrentClassLogger();
            LazyUdpDbName = new Lazy<string>(() => GetDatabaseName(SysDefaultConnectionStringName));
            LazyPersistentDictionary = new Lazy<IDictionary<DateTime, LogStruct>>(CreatePersistentLog);
            LazyIncidentIds = new Lazy<Guid[]>(GetIncidentIds);
            LazyProjectDzos = new Lazy<Tuple<Guid, string>[]>(ParseProjectDzos);
            LazyRootCompany = new Lazy<Guid>(GetRootCompany);
            Type2LockerDictionary = new ConcurrentDictionary<Type, object>();
            // The mapping expression is compiled once and the delegate is reused for every later
            // conversion.
            TblVelnenixWell2WellInfoFunc = new Lazy<Func<CRS_velnenix_well, WellInfo>>(
                () => CrsVelnenixWellMappers.TblVelnenixWell2WellInfoExpression.Compile());
            // Тип флюида «Газ» в плановых скважинах
            GasDbid = new Guid("A3D5E0B4-6C1F-4E2A-8B7D-9F0C1E2D3A4B");
            HqRoles = new[] { "MIDANO_HQ", "MIDANO_NTC" };
            DzoRoles = new[] { "MIDANO_DZO" };
            MidanoMinDate = new DateTime(2014, 1, 1);
            CrsMinDateTime = new DateTime(2013, 1, 1);
        }

        private static string GetDatabaseName(string connectionStringName)
        {
            // A missing connection-string name gives a null ConnectionString, so both lookups
            // below fail and the method returns null.
            var builder = new DbConnectionStringBuilder
            {
                ConnectionString = ConfigurationManager.ConnectionStrings[connectionStringName]?.ConnectionString
            };
            // Keys are tried in order and matched ignoring case; for "Server=s;Initial
            // Catalog=Crs" the first lookup fails, the second finds "Crs".
            return (builder.TryGetValue("Database", out var name) || builder.TryGetValue("Initial Catalog", out name))
                ? (string) name
                : null;
        }

        /// <summary>
        /// Gets a value indicating whether is running on MIDANO test server.
        /// </summary>
        public static bool IsRunningOnMidanoTestServer
        {
            // Substring match on the machine name, ignoring case, so any host whose name contains
            // the constant counts.
            get { return Environment.MachineName.IndexOf(Spb99TBurenie, StringComparison.InvariantCultureIgnoreCase) >= 0; }
        }

        /// <summary>
        /// Gets a value indicating whether is running on MIDANO prod server.
        /// </summary>
        public static bool IsRunningOnMidanoProdServer
        {
            // True when the machine name contains either of the two constants, ignoring case.
            get { return Environment.MachineName.IndexOf(Spb99Burenie, StringComparison.InvariantCultureIgnoreCase) >= 0 || Environment.MachineName.IndexOf(Spb99WebServer, StringComparison.InvariantCultureIgnoreCase) >= 0; }
        }

        /// <summary>
        /// Gets a value indicating whether is running on PV test server.
        /// </summary>
        public static bool IsRunningOnPvTestServer
        {
            get
            {
                // Any one of the four names found inside the machine name, ignoring case, is
                // enough.
                return new[] { Midano2014, MidanoTest, "devhost-a.example", "devhost-b.example" }.Any(f => Environment.MachineName.IndexOf(f, StringComparison.InvariantCultureIgnoreCase) >= 0);
            }
        }

        /// <summary>
        /// Список Uid дзо.
        /// </summary>
        public static Guid[] IncludedVelnenixDzo
        {
            get
            {
                // One project binding list can name the same uid several times; Distinct keeps
                // each uid once.
                return ProjectDzos
                    .Select(f => f.Item1)
                    .Distinct()
                    .ToArray();
            }
        }

        /// <summary>
        /// Список SAP-кодов дзо.
        /// </summary>
        public static string[] IncludedSapDzo
        {
            // An entry written without "=" contributes null here, so the array can hold a null
            // code.
            get { return ProjectDzos.Select(f => f.Item2).Distinct().ToArray(); }
        }

        static CrsDataHelper()
        {
            // Assigned before anything else in the static constructor.
            CallerRemoteHost = null;

            DomainQueryHelper.Acl.UseCeresWay = true;

            // The reader is added to the LinqToDB default MappingSchema, so it affects every
            // mapping that uses that schema, not only this class.
            MappingSchema.Default.AddMetadataReader(new MetadataReader());

            RegisterModule(CeresModule.WebId, CeresModule.WebName);
            RegisterModule(CeresModule.SvcId, CeresModule.SvcName);
            RegisterModule(CeresModule.AgreementServiceAppId, "Веб-служба интеграции СЭД");
            RegisterModule(CeresModule.SapTransactionServiceAppId, "Веб-служба интеграции САПФИР");
            RegisterModule(CeresModule.DrillProjectAppId, "Планирование пр. программы");

            // Init runs after module registration, so the Lazy fields and role lists exist before
            // any static member depending on them is read.
            Init();
        }

        #region ParseWebConfigProjectGuid2DzoBindings
        internal static IEnumerable<Tuple<Guid, string>> ProjectDzos
        {
            get { return LazyProjectDzos.Value; }
        }

        /// <summary>
        /// ДЗО проекта и их бизнес-единицы SAP из appSettings «ProjectGuid2DzoBindings»: «uid=код;uid=код».
        /// </summary>
        private static Tuple<Guid, string>[] ParseProjectDzos()
        {
            // A missing setting becomes an empty string, which yields an empty array.
            var bindings = ConfigurationManager.AppSettings["ProjectGuid2DzoBindings"] ?? "";
            // Empty segments between ";" are dropped; "A=1000;;B" gives (A, "1000") and (B, null),
            // any text after a second "=" is ignored, and an uid Guid.Parse cannot read throws,
            // which the Lazy wrapper then rethrows on each access.
            return bindings.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(f => f.Split('='))
                .Select(f => Tuple.Create(Guid.Parse(f[0].Trim()), f.Length > 1 ? f[1].Trim() : null))
                .ToArray();
        }
        #endregion

        #region Root Company 
        /// <summary>
        /// Gets the genesis company.
        /// </summary>
        public static Guid RootCompany
        {
            get { return LazyRootCompany.Value; }
        }

        private static Guid GetRootCompany()
        {
            return REF_well_owner.ПАО_ГАЗПРОМ_НЕФТЬ;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Создает объект WebClient c UTF8 Encoding и с текущими credentials.
        /// </summary>
        /// <returns>webClient</returns>
        public static WebClient CreateWebClient()
        {
            // UseDefaultCredentials sends the credentials of the current process identity, and
            // UTF8 governs string downloads and uploads.
            return new WebClientEx
            {
                UseDefaultCredentials = true,
                Encoding = Encoding.UTF8
            };
        }

        /// <summary>
        /// Create map of LostTimeReason dbid to RootReason dbid
        /// </summary>
        /// <param name="ctx"></param>
        public static IDictionary<Guid, Guid> CreateLostTimeReason2RootReasonMap(this CrsContext ctx)
        {
            // Only dbid and uidParent are projected, so the query loads two columns; ToArray runs
            // it before the tree walk, which scans the list many times.
            return CreateLostTimeReason2RootReasonMap(ctx.REF_losttime_reason
                .Select(f => new REF_losttime_reason { dbid = f.dbid, uidParent = f.uidParent })
                .ToArray());
        }

        /// <summary>
        /// Create map of LostTimeReason dbid to RootReason dbid
        /// </summary>
        /// <param name="refLosttimeReasons"></param>
        public static IDictionary<Guid, Guid> CreateLostTimeReason2RootReasonMap(IEnumerable<REF_losttime_reason> refLosttimeReasons)
        {
            // Copied into a list because the tree walk below filters it again for every node.
            var all = refLosttimeReasons.ToList();
            var result = new Dictionary<Guid, Guid>();
            // Each top-level reason maps to itself; every reason reached through parent links from
            // that root maps to the root.
            foreach (var root in all.Where(f => f.uidParent == null))
            {
                result.Add(root.dbid, root.dbid);
                var startNodes = all.Where(f => f.uidParent == root.dbid);
                // CodeJam's Flatten yields each direct child and then, through the selector, all
                // its descendants; a chain root, child, grandchild maps both lower nodes to the
                // root.
                var nodes = startNodes.Flatten(f => all.Where(ff => ff.uidParent == f.dbid)).ToArray();
                foreach (var node in nodes)
                {
                    // Dictionary.Add throws if a dbid occurs twice in the input; reasons whose
                    // parent chain never reaches a null parent are left out of the map.
                    result.Add(node.dbid, root.dbid);
                }
            }
            return result;
        }

        /// <summary>
        /// Create map of Company dbid to RootCompany dbid
        /// </summary>
        /// <param name="ctx"></param>
        public static IDictionary<Guid, Tuple<Guid, string>> CreateCompany2RootMap(this CrsContext ctx)
        {
            // The query is passed as an enumerable; the overload's ToArray loads every company
            // row.
            return CreateCompany2RootMap(ctx.REF_v_company);
        }

        /// <summary>
        /// Create map of Company dbid to RootCompany dbid
        /// </summary>
        /// <param name="companies"></param>
        public static IDictionary<Guid, Tuple<Guid, string>> CreateCompany2RootMap(this IEnumerable<REF_v_company> companies)
        {
            var companyArray = companies.ToArray();
            // Companies naming themselves as parent are turned into roots so the upward walk ends;
            // this changes the passed-in objects.
            foreach (var company in companyArray.Where(company => company.dbid == company.uidParent))
            {
                company.uidParent = null;
            }
            // ToDictionary throws when two rows share a dbid.
            var all = companyArray.ToDictionary(f => f.dbid);
            var result = new Dictionary<Guid, Tuple<Guid, string>>();
            foreach (var i in all)
            {
                // Walks parent links upward from each company until the next parent is missing or
                // equals company.PeldaNia; the company reached there becomes the mapped root.
                for (var com = i.Value; com != null;)
                {
                    var uidParent = com.uidParent ?? Guid.Empty;
                    var parent = all.GetValueOrDefault(uidParent);
                    if (parent == null || parent.dbid == company.PeldaNia)
                    {
                        // The root id comes from the walk, while the name is that of the starting
                        // company, abbrName first, name when it is null.
                        result.Add(i.Key, Tuple.Create(com.dbid, i.Value.abbrName ?? i.Value.name));
                        break;
                    }
                    com = parent;
                }
            }
            return result;
        }

        /// <summary>
        /// Gets quarter by month
        /// </summary>
        /// <param name="month"></param>
        public static int GetQuarterFromMonth(int month)
        {
            // Groups of three months: 5 returns 2, 11 returns 4; any value outside 1..12,
            // including 0, returns 0.
            switch (month)
            {
                case 1:
                case 2:
                case 3:
                    return 1;
                case 4:
                case 5:
                case 6:
                    return 2;
                case 7:
                case 8:
                case 9:
                    return 3;
                case 10:
                case 11:
                case 12:
                    return 4;
                default:
                    return 0;
            }
        }

        #endregion

        #region Fs Entry
        /// <summary>
        /// Parse folder.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <returns>Array</returns>
        public static IEnumerable<FsEntry> ParseDir(string path)
        {
            // A missing folder is logged and gives an empty listing rather than an exception.
            if (!Directory.Exists(path))
            {
                Log.Error("Путь " + path + " не найден.");
                return new FsEntry[0];
            }

            // One MD5 instance serves the whole recursion; ParseDir_ returns arrays, so every hash
            // is computed before the instance is disposed.
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return ParseDir_(md5, path, null);
            }
        }

        private static IEnumerable<FsEntry> ParseDir_(HashAlgorithm md5, string path, string parentId)
        {
            var tmpEntries = new List<FsEntry>();

            // Lists files and subfolders together; each subfolder is descended into, with its Id
            // passed as ParentId so children link back to it.
            var entries = Directory.EnumerateFileSystemEntries(path);
            foreach (var entry in entries)
            {
                var tmp = CreateFsi(md5, entry, parentId);
                tmpEntries.Add(tmp);
                if (tmp.IsDirectory)
                {
                    tmp.Entries = ParseDir_(md5, entry, tmp.Id)
                         .OrderBy(f => !f.IsDirectory)
                         .ThenBy(f => f.Name, NaturalStringComparer.Default)
                         .ToArray();
                }
            }

            // Folders come first because false sorts before true, then names in natural order, so
            // "file2" precedes "file10".
            return tmpEntries
                .OrderBy(f => !f.IsDirectory)
                .ThenBy(f => f.Name, NaturalStringComparer.Default)
                .ToArray();
        }

        private static FsEntry CreateFsi(HashAlgorithm md5, string i, string parentId)
        {
            // Id is the MD5 hex of the lower-cased path, so paths differing only in case get one
            // Id; ParentId ties the entry to the enclosing folder, and null marks the top level.
            var result = new FsEntry
            {
                Id = ComputeHash(md5, i.ToLowerInvariant()),
                ParentId = parentId,
                Name = Path.GetFileName(i),
                IsDirectory = Directory.Exists(i),
                Entries = new FsEntry[0]
            };
            // Size is read only for files; folders keep the default length.
            if (result.IsDirectory == false)
            {
                FileInfo fileInfo = new FileInfo(i);
                result.Lenght = fileInfo.Length;
            }
            return result;
        }

        /// <summary>
        /// Compute hash as string.
        /// </summary>
        /// <param name="hashAlgorithm">Hash algorithm.</param>
        /// <param name="buffer">Buffer.</param>
        /// <returns>string</returns>
        public static string ComputeHashAsString(this HashAlgorithm hashAlgorithm, byte[] buffer)
        {
            var hash = hashAlgorithm.ComputeHash(buffer);
            // Two upper-case hex digits per byte, so byte 10 becomes "0A" and an MD5 result gives
            // 32 characters.
            return string.Join("", hash.Select(a => a.ToString("X2")));
        }

        /// <summary>
        /// Compute hash as string.
        /// </summary>
        /// <param name="hashAlgorithm">Hash algorithm.</param>
        /// <param name="strValue">Input string.</param>
        /// <returns>string</returns>
        public static string ComputeHash(this HashAlgorithm hashAlgorithm, string strValue)
        {
            // The string is hashed as its UTF-8 bytes, so non-ASCII paths hash consistently.
            var buffer = Encoding.UTF8.GetBytes(strValue);
            return ComputeHashAsString(hashAlgorithm, buffer);
        }
        #endregion

        /// <summary>
        /// Well path names
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="wellIds"></param>
        public static string[] GetWellPathName(this CrsContext ctx, params Guid[] wellIds)
        {
            // The filter runs in the database on uidVelnenixGtm; results follow database row order
            // rather than wellIds order, an id without a row yields nothing and an id with several
            // rows yields several names.
            return
                ctx.CRS_velnenix_well.Where(f => wellIds.Contains(f.uidVelnenixGtm))
                    .Select(
                        f =>
                            new
                            {
                                f.dzoShortName,
                                f.localityName,
                                f.clusterName,
                                f.wellName
                            })
                    .ToList().Select(f =>
                    {
                        // Blank or whitespace parts are dropped before joining, so ("DZ", "Field",
                        // "", "W1") becomes "DZ, Field, W1".
                        var q = new[]
                        {
                                    f.dzoShortName, f.localityName,
                                    f.clusterName,
                                    f.wellName
                                }.Where(a => !string.IsNullOrWhiteSpace(a))
                            .ToArray();
                        return String.Join(", ", q);
                    })
                    .ToArray();
        }
    }
}
