/*
 * Finds the report builder classes, hands them to BuildReportRunner through two delegates, then
 * starts the report queue timer and the integration data timer. Main then blocks until Ctrl+C or
 * the end of standard input. On shutdown it stops the report timer, flushes the database log and
 * then the file log, and returns 0. The delegates are assigned before the report timer starts.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using crs.Helpers;
using crs.model.Reports;
using crs.Reports;

namespace crs.Service
{
    /// <summary>
    /// Служба CRS: очередь построения отчетов (CRS_report) и загрузка пакетов интеграции.
    /// Работает до Ctrl+C или конца стандартного ввода.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var reports = FindReports();
            // The lambda captures the dictionary built once at startup, so the allowed list is the
            // set of report GUIDs found there.
            BuildReportRunner.GetAllowedReportsFn = () => reports.Keys.ToArray();
            BuildReportRunner.CreateCrsReportFn = (data, userName) => CreateReport(reports, data, userName);

            using (var stop = new ManualResetEventSlim())
            {
                Console.CancelKeyPress += (s, e) =>
                {
                    // Cancelling the event keeps the process alive, so Main can reach the shutdown
                    // steps after stop.Wait.
                    e.Cancel = true;
                    stop.Set();
                };
                // ReadLine returns null only at the end of input. A background thread does not
                // keep the process alive after Main returns.
                new Thread(() =>
                {
                    while (Console.In.ReadLine() != null)
                    {
                    }
                    stop.Set();
                }) { IsBackground = true }.Start();

                BuildReportRunner.RunCheckNewReportTimer();
                // пакеты SAP/Lotus из папки обмена Integration_Tmp
                Directory.CreateDirectory(ConfigurationManager.AppSettings["Integration_Tmp"]);
                CrsIntegrationHelper.RunCheckNewDataTimer();
                Console.WriteLine("crs.service: запущена, отчеты: " + string.Join(", ", reports.Keys));
                // Blocks until either the Ctrl+C handler or the stdin thread sets the event.
                stop.Wait();
                BuildReportRunner.StopCheckNewReportTimer();
            }

            CrsDataHelper.FlushDbLog();
            CrsHelper.FlushLog();
            Console.WriteLine("crs.service: остановлена");
            return 0;
        }

        /// <summary>
        /// Классы отчетов (наследники ReportBuilderBase) по их [ReportGuid]
        /// </summary>
        public static IDictionary<Guid, Type> FindReports()
        {
            // Takes only non-abstract subclasses from ReportBuilderBase's own assembly that carry
            // ReportGuid directly (inherit is false). ToDictionary throws if two classes share a
            // GUID.
            return typeof(ReportBuilderBase).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(ReportBuilderBase).IsAssignableFrom(t))
                .Select(t => new { t, attr = t.GetCustomAttributes(typeof(ReportGuidAttribute), false).Cast<ReportGuidAttribute>().FirstOrDefault() })
                .Where(f => f.attr != null)
                .ToDictionary(f => f.attr.Guid, f => f.t);
        }

        /// <summary>
        /// Строит отчет заявки от имени ее автора
        /// </summary>
        public static ReportInfo CreateReport(IDictionary<Guid, Type> reports, ReportData data, string userName)
        {
            // An unknown ReportID throws KeyNotFoundException. Activator needs a public
            // parameterless constructor.
            var builder = (ReportBuilderBase) Activator.CreateInstance(reports[data.ReportID]);
            builder.Identity = new GenericIdentity(userName);
            // Both bounds drop the time of day, and the end gets one extra day. An end of day 31
            // at 15:00 becomes 00:00 of the following day, exclusive. An empty Objects array is
            // passed as null.
            return builder.BuildReport(new ReportBuilderArg
            {
                DtMinInclusive = data.DateFrom.Date,
                DtMaxExclusive = data.InclusiveDateTo.Date.AddDays(1),
                Objects = data.Objects == null || data.Objects.Length == 0 ? null : data.Objects,
                ObjectType = data.ObjectsType,
            });
        }
    }
}
