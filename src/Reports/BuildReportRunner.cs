/*
 * Polls the database on a timer for report requests whose type is in the allowed list and that
 * have not yet started, and builds each one on its own thread task. A tick first reaps finished
 * tasks and logs faulted ones. It then stamps each new row's start time inside a transaction and
 * launches EndCreateDbReport, which calls CreateCrsReportFn and writes the result or the error
 * text back to the row. The static timer, ActiveTasks and _lastCheckTime are shared by all ticks.
 * Both function properties must be set before ticks do any work.
 */
using LinqToDB;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

using Crs.Db;
using crs.Helpers;
using crs.Api;
using crs.model.Reports;

namespace crs.Reports
{
    public static class BuildReportRunner
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Ticks take this lock with TryEnter, so a tick that overlaps a running one returns at
        /// once instead of queuing.
        /// </summary>
        private static readonly object TimerLocker = new object();
        private static Timer _checkNewReportTimer;

        /// <summary>
        /// Defaults to 2 s. RunCheckNewReportTimer raises smaller values to 2 s, but
        /// SetCheckInterval accepts any positive value.
        /// </summary>
        private static TimeSpan _checkInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Receives the request and its creator name. The returned Body and Format are stored in
        /// reportBytes and reportExtension.
        /// </summary>
        public static Func<ReportData, string, ReportInfo> CreateCrsReportFn { get; set; }
        /// <summary>
        /// Supplies the report type GUIDs this runner picks up; rows of other types are left
        /// untouched.
        /// </summary>
        public static Func<Guid[]> GetAllowedReportsFn { get; set; }

        /// <summary>
        /// Активные задания на создание отчетов
        /// </summary>
        private static readonly IDictionary<Task<bool>, ReportData> ActiveTasks
            = new ConcurrentDictionary<Task<bool>, ReportData>();

        /// <summary>
        /// Time of the last tick that passed the throttle. It is set before the lock is tried, so a
        /// tick that loses the lock still resets it.
        /// </summary>
        private static DateTime? _lastCheckTime;

        #region Timer methods
        public static void RunCheckNewReportTimer()
        {
            // Only one timer may run; a second start throws, and so does a stop without a start.
            if (_checkNewReportTimer != null)
                throw new InvalidOperationException("_checkNewReportTimer");

            // The first tick fires immediately (zero due time).
            if (_checkInterval < TimeSpan.FromSeconds(2))
                _checkInterval = TimeSpan.FromSeconds(2);

            _checkNewReportTimer = new Timer(
                CheckForNewReportTasks,
                null,
                TimeSpan.Zero,
                _checkInterval);
        }

        public static void StopCheckNewReportTimer()
        {
            if (_checkNewReportTimer == null)
                throw new InvalidOperationException("_checkNewReportTimer");

            _checkNewReportTimer.Dispose();
            _checkNewReportTimer = null;
        }

        public static void SetCheckInterval(TimeSpan interval)
        {
            if (interval <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException("interval");

            _checkInterval = interval;

            // If the timer is running, it is restarted with an immediate tick at the new period.
            _checkNewReportTimer?.Change(TimeSpan.Zero, _checkInterval);
        }

        private static void CheckForNewReportTasks(object state)
        {
            if (CreateCrsReportFn == null || GetAllowedReportsFn == null)
                return;

            var timeNow = DateTime.Now;
            // A tick runs only when more than one interval has passed since the last accepted
            // tick. For example, with a 2 s interval and the last accepted tick at 10:00:00, a
            // tick at 10:00:02.0 returns and the next one runs.
            var diff = _lastCheckTime.HasValue ? timeNow - _lastCheckTime.Value : (TimeSpan?) null;

            // Не выполняем в так часто
            if (diff.HasValue && diff.Value <= _checkInterval)
                return;
            _lastCheckTime = DateTime.Now;

            // Returning here, before the try, keeps the finally block from calling Exit on a lock
            // it does not hold.
            if (!Monitor.TryEnter(TimerLocker))
                return;

            try
            {
                // Проверяем завершенные задания
                foreach (var task in ActiveTasks.Where(f => f.Key.IsCompleted || f.Key.IsFaulted).ToArray())
                {
                    // A task that returned false is not faulted, because EndCreateDbReport already
                    // logged its error and recorded it on the row.
                    if (task.Key.IsFaulted)
                    {
                        var reportLog = JsonConvert.SerializeObject(task.Value, Formatting.Indented);
                        CrsHelper.WriteException(Log, task.Key.Exception.Flatten(), reportLog);
                    }

                    ActiveTasks.Remove(task);
                }

                // Проверка новых заявок на построения отчетов
                using (var db = CrsDataHelper.CreateWellsiteContext())
                {
                    db.BeginTransaction();

                    // The delegate was checked above but may still return null, so that case
                    // becomes an empty list.
                    var reportTypes = GetAllowedReportsFn?.Invoke() ?? Enumerable.Empty<Guid>();

                    var q = from f in db.GetTable<CRS_report>()
                        where reportTypes.Contains(f.uidReport) && f.timeCreationBegin == null
                        select new
                        {
                            dbid = f.dbid,
                            uidReport = f.uidReport,
                            dateFrom = f.dateFrom,
                            inclusiveDateTo = f.inclusiveDateTo,
                            objectsType = f.objectsType,
                            objects = f.objects,
                            creatorName = f.creatorName,
                            name = f.name,
                            reportArgs = f.reportArgs
                        };

                    // Objects holds GUIDs separated by ',' or ';'; blank pieces are dropped, so
                    // "a;,b" yields two GUIDs. A malformed GUID throws and ends the whole tick in
                    // the catch block.
                    var reports = q.ToList().Select(f => new ReportData
                    {
                        Dbid = f.dbid,
                        ReportID = f.uidReport,
                        DateFrom = f.dateFrom,
                        InclusiveDateTo = f.inclusiveDateTo,
                        ObjectsType = f.objectsType,
                        Objects = f.objects.Split(',', ';').Where(a => !string.IsNullOrWhiteSpace(a))
                            .Select(Guid.Parse).ToArray(),
                        CreatorName = f.creatorName,
                        ReportName = f.name,
                        Args = f.reportArgs
                    }).ToArray();

                    foreach (var report in reports)
                    {
                        CrsHelper.WriteEntry(Log, $"Отчет: {report.ReportName} {DateTime.Now}");

                        // At most one task per report type runs at a time. This also covers
                        // duplicates within this batch, since each launch is added to ActiveTasks
                        // below. A skipped row keeps a null start time and is selected again on a
                        // later tick.
                        if (ActiveTasks.Values.Any(f => f.ReportID == report.ReportID))
                            continue;

                        // Setting timeCreationBegin takes the row out of the null-start filter
                        // above, so later polls do not launch it again.
                        db.GetTable<CRS_report>()
                            .Where(f => f.dbid == report.Dbid)
                            .Set(f => f.timeCreationBegin, DateTime.Now)
                            .Update();

                        // Создание отчета
                        var task = CrsHelper.StartNewThreadTask(() => EndCreateDbReport(report, report.CreatorName), ApartmentState.STA);

                        ActiveTasks.Add(task, report);
                    }

                    // The start stamps become visible only at commit; the tasks already run on
                    // their own connections.
                    db.CommitTransaction();
                }
            }
            catch (Exception ex)
            {
                CrsHelper.WriteException(Log, ex, ex.ToString());
            }
            finally
            {
                Monitor.Exit(TimerLocker);
            }
        }
        #endregion

        /// <summary>
        /// Uses its own connection, separate from the poller's transaction, and overwrites the
        /// start time with the actual start of the build. On success it stores the body and format
        /// and writes one end time to both timeEditing and timeCreationEnd, then returns true. On
        /// failure it logs and flushes, records the end time and the exception text, and returns
        /// false. The task therefore faults only if that error update itself throws.
        /// </summary>
        private static bool EndCreateDbReport(ReportData report, string userName)
        {
            try
            {
                using (var db = CrsDataHelper.CreateWellsiteContext())
                {
                    CrsHelper.WriteEntry(Log, "Начало построения отчета " + report.ReportName + ": " + DateTime.Now);

                    db.GetTable<CRS_report>()
                        .Where(f => f.dbid == report.Dbid)
                        .Set(f => f.timeCreationBegin, DateTime.Now)
                        .Update();

                    var reportResult = CreateCrsReportFn(report, userName);

                    var endTime = DateTime.Now;
                    db.GetTable<CRS_report>()
                        .Where(f => f.dbid == report.Dbid)
                        .Set(f => f.reportBytes, reportResult.Body)
                        .Set(f => f.reportExtension, reportResult.Format)
                        .Set(f => f.timeEditing, endTime)
                        .Set(f => f.timeCreationEnd, endTime)
                        .Update();

                    // Dropping the result reference before the forced collection lets the report
                    // body be reclaimed.
                    reportResult = null;
                    GC.Collect();

                    CrsHelper.WriteEntry(Log, "Окончание построения отчета " + report.ReportName + ": " + DateTime.Now);

                    return true;
                }
            }
            catch (Exception ex)
            {
                CrsHelper.WriteException(Log, ex, ex.ToString());
                CrsHelper.FlushLog();

                using (var db = CrsDataHelper.CreateWellsiteContext())
                {
                    db.GetTable<CRS_report>()
                        .Where(f => f.dbid == report.Dbid)
                        .Set(f => f.timeCreationEnd, DateTime.Now)
                        .Set(f => f.errorMessage, ex.ToString())
                        .Update();
                }

                return false;
            }
        }
    }
}
