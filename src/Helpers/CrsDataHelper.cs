/*
 * Shared data-access helpers: role filters for SAP queries, data-context factories, table helpers,
 * and a buffered event log written to the udpsys database. LogEvent stores entries in a concurrent
 * dictionary keyed by UTC time. On first use it starts a 60-second timer that flushes the buffer.
 * It also queues a flush on the thread pool once the buffer holds more than 25 entries or its
 * oldest entry is at least 60 seconds old. A flush maps user names to ids, creating users and
 * modules that do not exist yet, and then inserts one udp_Log row per entry. GetOrCreateModule
 * keeps a module's rows in udp_Items, udp_Modules and udp_LocaleNames consistent.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Caching;
using System.Security.Principal;
using System.Threading;
using crs.Api;
using crs.Common;
using CodeJam.Collections;
using Crs.Db;
using Crs.Db.Integration.Velnenix;
using Crs.Db.Rdts;
using LinqToDB;
using LinqToDB.Data;
using NLog;

namespace crs.Helpers
{
    public static partial class CrsDataHelper
    {
        /// <summary>
        /// Database name used by UdpDb. It is computed on first access and reused afterwards.
        /// </summary>
        private static Lazy<string> LazyUdpDbName;
        /// <summary>
        /// Log buffer. PersistentLog casts its value to ConcurrentDictionary, so it must be the
        /// kind CreatePersistentLog returns.
        /// </summary>
        private static Lazy<IDictionary<DateTime, LogStruct>> LazyPersistentDictionary;
        /// <summary>
        /// Created at most once, inside the lock in the private LogEvent.
        /// </summary>
        private static Timer _flushLogTimer;
        private static ILogger Log;
        private static Lazy<Guid[]> LazyIncidentIds;
        private static Guid GasDbid;
        public static string[] HqRoles;
        public static string[] DzoRoles;

        public const string DefaultConnectionStringName = "DraledexDatabaseServer";
        private const string SysDefaultConnectionStringName = "DraledexDatabaseServer.Sys";
        private const string Spb99TBurenie = @"db-test.example";
        private const string Spb99Burenie = @"db-prod.example";
        private const string Spb99WebServer = @"app-server.example";
        private const string Midano2014 = @"legacy-server.example";
        private const string MidanoTest = @"test-server.example";
        public static DateTime MidanoMinDate;
        public static DateTime CrsMinDateTime;

        /// <summary>
        /// Each thread has its own value. LogEvent uses it as the host when no hostName is passed.
        /// </summary>
        [ThreadStatic]
        public static string CallerRemoteHost;

        private static Lazy<Tuple<Guid, string>[]> LazyProjectDzos;
        private static Lazy<Guid> LazyRootCompany;
        private static ConcurrentDictionary<Type, object> Type2LockerDictionary;

        private static Lazy<Func<CRS_velnenix_well, WellInfo>> TblVelnenixWell2WellInfoFunc;

        /// <summary>
        /// Callers who are not fin readers get a query that returns no rows. Otherwise rows are
        /// limited to the DZO codes returned by GetAllowedBusinesItem.
        /// </summary>
        private static IQueryable<CRS_SapContract> FilterByRoles(this
    IQueryable<CRS_SapContract> src, IIdentity identity)
        {
            if (!IsFinReader(identity))
            {
                CrsHelper.WriteEntry(Log, identity.Name + "is not FinReader");
                return src.Where(f => false);
            }

            var allowedDzos = GetAllowedBusinesItem(identity);

            return src.Where(f => allowedDzos.Contains(f.DzoCode));
        }

        /// <summary>
        /// Unlike the contract filter, a null identity here returns the query unfiltered.
        /// </summary>
        private static IQueryable<CRS_sap_spp> FilterByRoles(this
            IQueryable<CRS_sap_spp> src, IIdentity identity)
        {
            if (identity == null)
            {
                return src;
            }

            var allowedDzos = GetAllowedBusinesItem(identity);

            return src.Where(f => allowedDzos.Contains(f.DzoCode));
        }

        /// <summary>
        /// Same rule as the SPP filter: null identity means no filtering.
        /// </summary>
        private static IQueryable<CRS_v_sap_transaction> FilterByRoles(this
            IQueryable<CRS_v_sap_transaction> src, IIdentity identity)
        {
            if (identity == null)
            {
                return src;
            }

            var allowedDzos = GetAllowedBusinesItem(identity);

            return src.Where(f => allowedDzos.Contains(f.DzoCode));
        }

        /// <summary>
        /// Iterator method, so nothing is read until it is enumerated. DbEnumerator closes the
        /// reader after the last row only when closeReader is true.
        /// </summary>
        public static IEnumerable<DbDataRecord> AsEnumerable(
            this IDataReader rdr, bool closeReader = false)
        {
            var e = new DbEnumerator(rdr, closeReader);

            while (e.MoveNext())
            {
                yield return (DbDataRecord) e.Current;
            }
        }

        /// <summary>
        /// Do not select view columns from an indexed view, use this WITH (NOEXPAND) object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public static IQueryable<T> GetTableWithNoExpand<T>(this DataConnection ctx)
            where T : class
        {
            // {0} and {1} are filled with the table name and its alias, so the hint follows each
            // reference to the view.
            return ctx.GetTable<T>().WithTableExpression("{0} {1} WITH (NOEXPAND)");
        }

        [Obsolete]
        public static IQueryable<LogDataAndTable<T>> GetTableWithLogData<T>(this DataConnection ctx, Expression<Func<T, Guid>> keySelector)
            where T : class, IDbid
        {
            return ctx.GetTable<T>().WithLogData();
        }

        public static ITable<T> GetUdpTable<T>(this DataConnection ctx)where T : class
        {
            return ctx.GetTable<T>().UdpDb();
        }
        public static ITable<T> UdpDb<T>(this ITable<T> table)
        {
            // Points the table at the UDP database while keeping its own table name.
            return table.DatabaseName(LazyUdpDbName.Value);
        }

        public static CrsContext CreateWellsiteContext(IIdentity identity = null)
        {
            return DataContextFactory.CreateCrsContext(identity: identity);
        }

        public static RdtsContext CreateRdtsContext(Guid? wellboreId = null)
        {
            return DataContextFactory.CreateRdtsContext(wellboreId);
        }

        [Obsolete]
        private static DataContext CreateDataContext(string connectionString = DefaultConnectionStringName)
        {
            // An explicit null falls back to the default connection string name.
            return new DataContext(connectionString ?? DefaultConnectionStringName);
        }

        public static UdpContext CreateUdpsysContext()
        {
            return DataContextFactory.CreateUdpsysContext();
        }

        private static IDictionary<DateTime, LogStruct> PersistentLog => LazyPersistentDictionary.Value;

        /// <summary>
        /// Validates its input and records the module name in Modules.Items when the id is new, so
        /// a later flush can create the module row. The actual work runs inside SafeExecute.
        /// </summary>
        public static int LogEvent(IIdentity identity, Guid idModule,
            string moduleName, string message, string errorMessage = null,
            string hostName = null, UDSLogAction? action = null, UDSLogResult? msgType = null)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            if (moduleName != null && !Modules.Items.ContainsKey(idModule))
            {
                RegisterModule(idModule, moduleName);
            }

            return CrsHelper.SafeExecute(() => LogEvent(identity.Name, idModule, message, errorMessage, hostName,
                action, msgType));
        }

        public static string GetAllMessages()
        {
            // Each buffered entry becomes a line with its UTC key time, error text and message.
            // The buffer itself is left unchanged.
            var arr = PersistentLog.Select(t => $"{t.Key:yyyy-MM-dd HH:mm:ss} - "
                                                + $"{t.Value.ErrText} : {t.Value.MsgText}");

            return string.Join("\n", arr);
        }

        /// <summary>
        /// Adds one entry to the buffer and, when a threshold is reached, hands the whole buffer to
        /// a thread-pool flush. It returns the result code as an int.
        /// </summary>
        private static int LogEvent(string identityName, Guid idModule, string message, string errorMessage, string hostName,
                                                        UDSLogAction? action, UDSLogResult? msgType)
        {
            if (identityName == null)
            {
                throw new ArgumentNullException(nameof(identityName));
            }

            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // The lock makes sure only one timer is created even when several threads log their
            // first event at once.
            lock (LazyPersistentDictionary)
            {
                if (_flushLogTimer == null)
                {
                    // The first tick comes 60 seconds after creation, then every 60 seconds, each
                    // calling FlushDbLog with the timer's null state.
                    _flushLogTimer = new Timer(
                        f => CrsHelper.SafeExecute(() => FlushDbLog(f)), null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
                }
            }

            // A blank error text is treated as no error, so the default result below becomes
            // OperationSuccessful.
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                errorMessage = null;
            }

            // For example, with msgType null and errorMessage "timeout", the result becomes Error.
            // The action defaults to Notify.
            msgType = msgType ?? (errorMessage == null ? UDSLogResult.OperationSuccessful : UDSLogResult.Error);
            action = action ?? UDSLogAction.Notify;

            var logItem = new LogStruct
            {
                MsgText = message,
                ErrText = errorMessage,
                TimeEvent = DateTime.UtcNow,
                Host = string.IsNullOrWhiteSpace(hostName) ? CallerRemoteHost : hostName,
                IdModule = idModule,
                NameUser = identityName,
                Action = (int) action.Value,
                Result = (int) msgType.Value,
            };

            // ключ - время события; события одного такта времени получают следующие такты
            var key = logItem.TimeEvent;
            // The key is the event's UTC time. If another entry already has that exact time, the
            // key moves forward one tick until it is free, so no entry is dropped.
            while (!((ConcurrentDictionary<DateTime, LogStruct>) PersistentLog).TryAdd(key, logItem))
            {
                key = key.AddTicks(1);
            }

            var cnt = PersistentLog.Count;

            // The count can be zero only if another thread took the buffer between the add and
            // this check.
            if (cnt == 0)
            {
                return (int) msgType.Value;
            }

            // The smallest key is the oldest buffered entry; timeSpan is its age.
            var lastDt = PersistentLog.Keys.Min(f => (DateTime?) f);
            var dt = DateTime.UtcNow;
            var timeSpan = dt - lastDt;

            // For example, 10 entries with the oldest 30 seconds old stay buffered. A 26th entry,
            // or an entry older than 60 seconds, triggers a flush.
            if (cnt <= 25 && timeSpan < TimeSpan.FromSeconds(60))
            {
                return (int) msgType.Value;
            }

            var items = TakePersistentLog();

            // Writing happens on a thread-pool thread, so the caller is not blocked. Exceptions
            // are logged there instead of being thrown.
            ThreadPool.QueueUserWorkItem(
                f =>
                {
                    try
                    {
                        FlushDbLog((LogStruct[]) f);
                    }
                    catch (Exception e)
                    {
                        CrsHelper.WriteException(Log, e);
                    }
                },
                items);

            return (int) msgType.Value;
        }

        /// <summary>
        /// Timer callback and public entry point; state is not used. An empty buffer opens no
        /// database connection.
        /// </summary>
        public static void FlushDbLog(object state = null)
        {
            var arr = TakePersistentLog();

            if (!arr.Any())
            {
                return;
            }

            FlushDbLog( arr);
        }

        /// <summary>
        /// Забирает из буфера накопленные события; добавленные после снимка остаются до следующего сброса
        /// </summary>
        private static LogStruct[] TakePersistentLog()
        {
            // Takes a snapshot and removes exactly those keys, so entries added during the flush
            // stay for the next one.
            var items = PersistentLog.ToArray();
            foreach (var item in items)
            {
                PersistentLog.Remove(item);
            }

            return items.Select(f => f.Value).ToArray();
        }

        private static void FlushDbLog(LogStruct[] arr)
        {
            if (arr == null || !arr.Any())
            {
                return;
            }
            using (var udpsysCtx = CreateUdpsysContext())
            {
                // Maps user names to ids without regard to case. Names that differ only in case
                // keep the first id returned.
                var lookup = udpsysCtx.udp_Users.Where(f => f.name != null).Select(f => new {f.id, f.name}).ToArray()
                    .DistinctBy(f => f.name, StringComparer.InvariantCultureIgnoreCase)
                    .ToDictionary(f => f.name, f => f.id, StringComparer.InvariantCultureIgnoreCase);
                var modulesArr = arr.Select(f => f.IdModule).Distinct().ToArray();
                // Modules already known, keyed by their Guid idf. Missing ones are created and
                // added below, so every module in the batch can be found in the row loop.
                var modules = CrsGetTableFromCache<Guid, udp_Modules>(udpsysCtx, f => f.idf);

                foreach (var moduleId in modulesArr)
                {
                    if (modules.Contains(moduleId))
                    {
                        continue;
                    }

                    var idParentModule = 0;
                    // The name comes from the registry filled by LogEvent. The module is created
                    // with parent 0.
                    var moduleName = Modules.Items[moduleId];
                    var m = udpsysCtx.GetOrCreateModule(moduleId, idParentModule, moduleName, null, true);
                    modules.Add(m);
                }

                foreach (var i in arr)
                {
                    // Each entry stores the module's numeric id, not its Guid.
                    var m = modules[i.IdModule];
                    var log = new udp_Log
                    {
                        timeEvent = i.TimeEvent,
                        idUser = lookup.CrsGetValueOrDefault(i.NameUser, 0),
                        result = i.Result,
                        action = i.Action,
                        idModule = m.id,
                        host = i.Host,
                        msgText = i.MsgText,
                        errText = i.ErrText
                    };

                    // Unknown or empty user names first fall back to the user named
                    // INVALID_USER_NAME.
                    if (log.idUser == 0)
                    {
                        log.idUser = udpsysCtx.udp_Users
                            .Where(f => Sql.Like(f.name, "INVALID_USER_NAME"))
                            .Select(f => f.id)
                            .FirstOrDefault();
                    }

                    var forceSaveUser = string.IsNullOrWhiteSpace(i.NameUser) ? "INVALID_USER_NAME" : i.NameUser;

                    // If even that user is missing, a user is created inside a transaction with id
                    // one above the current maximum (1 when the table is empty).
                    if (log.idUser == 0)
                    {
                        udpsysCtx.BeginTransaction();

                        var userId = (udpsysCtx.udp_Users.Any() ?
                            udpsysCtx.udp_Users.Max(f => f.id) : 0) + 1;

                        udpsysCtx.udp_Users.Insert(() => new udp_Users
                            {
                                id = userId,
                                name = string.IsNullOrWhiteSpace(i.NameUser) ? "INVALID_USER_NAME" : i.NameUser
                            });
                          udpsysCtx.CommitTransaction();

                        log.idUser = userId;
                        // The new id is cached under that name (or INVALID_USER_NAME for a blank
                        // name), so later entries in this batch reuse it.
                        lookup[forceSaveUser] = userId;
                    }

                    // Each log row is inserted in its own SafeExecute call.
                    CrsHelper.SafeExecute(() =>
                    {
                        udpsysCtx.Insert(log);
                        return new object();
                    });
                }
            }
        }

        /// <summary>
        /// A null builder is ignored. Otherwise the builder's log row is upserted, and failures go
        /// through SafeExecute at Error level.
        /// </summary>
        public static void FlushIntegrationLog(IntegrationLogBuilder builder)
        {
            if (builder == null)
            {
                return;
            }
            using (var udpsysCtx = CreateUdpsysContext())
            {
                CrsHelper.SafeExecute(() =>
                {
                    udpsysCtx.InsertOrReplace(builder.Log);
                }, TraceEventType.Error);
            }
        }

        /// <summary>
        /// Both names are cut to 50 characters first. Guid.Empty returns null without a query. If
        /// moduleName is null, it is taken from Modules.Items. A missing module is created only
        /// when createIfNotExist is true. Without a name, creation throws NotSupportedException.
        /// Errors are traced, then rethrown.
        /// </summary>
        public static udp_Modules GetOrCreateModule(this DataConnection ctx,
            Guid idModule, int idParentModule = 0,
        string moduleName = null, string moduleNameEn = null, bool createIfNotExist = false)
        {
            if (moduleName != null && moduleName.Length > 50)
            {
                moduleName = moduleName.Substring(0, 50);
            }

            if (moduleNameEn != null && moduleNameEn.Length > 50)
            {
                moduleNameEn = moduleNameEn.Substring(0, 50);
            }

            try
            {
                if (idModule != Guid.Empty)
                {
                    var module = ctx.GetTable<udp_Modules>()
                        .FirstOrDefault(m => m.idf == idModule);

                    moduleName = moduleName ?? Modules.Items.CrsGetValueOrDefault(idModule);

                    if (module == null && createIfNotExist)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(moduleName))
                            {
                                ctx.BeginTransaction();

                                var item = new udp_Items
                                {
                                    name = moduleName,
                                    nameEn = moduleNameEn,
                                    annotation = string.Empty
                                };

                                // The udp_Items identity becomes the module id, tying the item,
                                // module and locale rows to the same number.
                                item.id = Convert.ToInt32(ctx.InsertWithIdentity(item));

                                module = new udp_Modules
                                {
                                    id = item.id,
                                    idf = idModule,
                                    idParent = idParentModule,
                                };

                                ctx.Insert(module);

                                var taskName = new udp_LocaleNames
                                {
                                    idObject = item.id,
                                    idLocale = 9,
                                    name = item.name.Length > 50 ? item.name.Substring(0, 50) : item.name,
                                    annotation = item.name
                                };

                                ctx.Insert(taskName);
                                ctx.CommitTransaction();

                                return module;
                            }
                            else
                            {
                                throw new NotSupportedException("Не верно заданы параметры авторизации " +
                                                                "moduleName == null  idModule  = " + idModule);
                            }
                        }
                        catch (Exception exc)
                        {
                            Trace.TraceError("Error Insert (Update)  idModule =" + idModule + "   moduleName = " +
                                             moduleName);
                            Trace.TraceError(exc.Message);
                            throw;
                        }
                    }

                    // For an existing module, the item's names and its locale name are updated to
                    // match the ones given.
                    if (module != null && !string.IsNullOrEmpty(moduleName))
                    {
                        var item = ctx.GetTable<udp_Items>()
                            .FirstOrDefault(i => i.id == module.id);

                        if (item != null)
                        {
                            // Each changed name is saved with its own Update, so up to two updates
                            // may hit the same item.
                            if (item.name != moduleName)
                            {
                                item.name = moduleName;
                                ctx.Update(item);
                            }

                            if (!string.IsNullOrWhiteSpace(moduleNameEn) && item.nameEn != moduleNameEn)
                            {
                                item.nameEn = moduleNameEn;
                                ctx.Update(item);
                            }

                            // Takes the first locale row for the item, whatever its locale.
                            var taskName = ctx.GetTable<udp_LocaleNames>()
                                .FirstOrDefault(i => i.idObject == item.id);

                            if (taskName != null && taskName.name != moduleName)
                            {
                                taskName.name = moduleName;
                                ctx.Update(taskName);
                            }
                        }
                    }

                    return module;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Error Insert (Update)  idModule =" + idModule + "   moduleName = " + moduleName);
                Trace.TraceError(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Overwrites any name already registered for the id.
        /// </summary>
        private static void RegisterModule(Guid id, string name)
        {
            Modules.Items[id] = name;
        }

        private static IDictionary<DateTime, LogStruct> CreatePersistentLog()
        {
            // LogEvent relies on this concrete type: its TryAdd loop casts to it.
            return new ConcurrentDictionary<DateTime, LogStruct>();
        }
    }
}
