/*
 * Profile-related queries for the static partial CrsDataHelper.
 * GetCompanyReportsForVelnenixPending combines the operator profiles and company cards from
 * CmsHelper into EdsItem records. Each record is one profile that holds a wellsite admin, operator
 * or checker role and has an email with sending turned on. GetOperProfileHosts reads udp_Profiles
 * directly and turns each profile's Be list into (company, host) pairs. ProcessProfileAsync
 * filters a profile and queues a category check on the supplied pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Crs.Db;
using CodeJam;
using CodeJam.Collections;
using Crs.Db.Integration;
using Crs.Db.Integration.Velnenix;
using LinqToDB;
using LinqToDB.Data;
using NLog;
using System.Diagnostics;
using Crs.Db.Integration.Models;
using crs.Api;

namespace crs.Helpers
{
    /// <summary>
    /// Методы работы с данными из таблиц Crs.Db
    /// </summary>
    public static partial class CrsDataHelper
    {
        /// <summary>
        /// Получить список сотрудников компаний для всех подготовленных в CMS заявок на отправку в СМБ балльного заключения
        /// </summary>
        public static IEnumerable<EdsItem> GetCompanyReportsForVelnenixPending(CancellationToken? cancellationToken = null)
        {
            // The token is passed only when one is given; otherwise the overload without it is
            // called, and the card query below does the same.
            var operPermissions = cancellationToken != null
                ? CmsHelper.GetOperProfiles(Crs.Db.RefOperator.СМБ, rootCompanyId: RootCompany, operActionCode: "get", cancellationToken: cancellationToken.Value)
                : CmsHelper.GetOperProfiles(Crs.Db.RefOperator.СМБ, rootCompanyId: RootCompany, operActionCode: "get");

            // Cards that are not company profiles are dropped, and each remaining card is joined
            // to profiles by uidCompany. DistinctBy then keeps the first item per DocId, so a
            // document found under several profiles is returned once.
            return (cancellationToken != null
                ? CmsHelper.GetCompanyCards(rootCompanyId: RootCompany, cancellationToken: cancellationToken.Value)
                : CmsHelper.GetCompanyCards(rootCompanyId: RootCompany))
                .Where(card => card.profileType.Equals(RefProfileType.Company, StringComparison.InvariantCultureIgnoreCase))
                .SelectMany(card => (operPermissions.Where(p => p.uidCompany == card.uidCompany)
                    .SelectMany(p =>
                    {
                        // если у пользователя нет искомых ролей - ничего не отправляем
                        var isWellsiteAdmin = p.gr != null && p.gr.Any(f => f.Equals(WellsiteRole.WELLSITE_SITEADMIN.ToString(), StringComparison.InvariantCultureIgnoreCase));
                        // A null role list fails all three checks, so such a profile is skipped.
                        // Role names are compared case-insensitively with the enum member names.
                        var isWellsiteOperator = p.gr != null && p.gr.Any(f => f.Equals(WellsiteRole.WELLSITE_OPERATOR.ToString(), StringComparison.InvariantCultureIgnoreCase));
                        var isWellsiteChecker = p.gr != null && p.gr.Any(f => f.Equals(WellsiteRole.WELLSITE_CHECKER.ToString(), StringComparison.InvariantCultureIgnoreCase));
                        if (!(isWellsiteAdmin || isWellsiteOperator || isWellsiteChecker))
                            return new EdsItem[0];

                        // если нет электронного адреса или с него не отправляем - ничего не отправляем
                        if (string.IsNullOrWhiteSpace(p.EmailAddress) || !p.EmailSending)
                            return new EdsItem[0];

                        // Exactly one item is built per surviving profile. Roles can call
                        // p.gr.ToArray() because the role check has already ruled out a null list.
                        var items = new List<EdsItem>();

                        items.Add(new EdsItem()
                        {
                            DocId = p.DocId,
                            DocNumber = p.DocNumber,
                            DocDate = p.DocDate,
                            FullName = p.uname,
                            Emails = p.EmailAddress,
                            CompanyId = p.uidCompany,
                            CompanyName = card.name,
                            Roles = p.gr.ToArray(),
                            ProfileChangeTime = p.timeChanged,
                            ProfileCreateTime = p.timeCreation,
                            ProfileInfo = p.uname,
                        });

                        return items.ToArray();
                    })))
                .DistinctBy(f => f.DocId)
                .ToArray();
        }

        /// <summary>
        /// Получить массив кортежей (идентификатор компании, хост) из профилей пользователей
        /// </summary>
        public static Tuple<Guid, string>[] GetOperProfileHosts()
        {
            try
            {
                using (var db = CrsDataHelper.CreateUdpsysContext())
                {
                    // Be is split in memory after ToList, and rows missing a company or Be are
                    // excluded beforehand.
                    return db
                        .GetTable<udp_Profiles>()
                        .Where(f => f.uidCompany != null && f.Be != null)
                        .Select(f => new { f.uidCompany.Value, f.Be })
                        .ToList()
                        .SelectMany(p =>
                        {
                            // For example, Be "h1, h2;h1" yields h1, h2 and h1 for that company,
                            // and Distinct reduces these to two, since tuples compare by value. A
                            // trailing separator leaves an empty host string.
                            return p.Be.Split(new char[] { ',', ';' }).Select(o => new Tuple<Guid, string>(p.Value, o.Trim()));
                        })
                        .Distinct()
                        .ToArray();
                }

            }
            catch (Exception ex)
            {
                // Any failure is written to the console and an empty array is returned, so callers
                // see the same result as when there are no rows.
                Console.WriteLine($"Ошибка при попытке выполнить SELECT к таблице udp_Profiles: {ex.ToDiagnosticString()}");

                return new Tuple<Guid, string>[0];
            }
        }

        /// <summary>
        /// Метод обработки профиля пользователя (задача 86208)
        /// </summary>
        /// <returns>Асинхронную задачу</returns>
        /// <param name="profile">Профиль пользователя</param>
        /// <param name="pool">Пул параллельных задач</param>
        public static async Task<Response> ProcessProfileAsync(ThreadQueuePool pool, Profile profile)
        {
            // Every path returns null, and nothing is awaited, so the task completes
            // synchronously.
            if (profile.Company == null)
                return null;
            if (profile.source != "udp")
                return null;
            // The queued work does not receive the profile. It runs CheckRootSapCategories through
            // SafeExecute with the Error trace level.
            pool.QueueTask(f => CrsHelper.SafeExecute(CrsIntegrationHelper.CheckRootSapCategories, TraceEventType.Error, null));
            return null;
        }
    }
}
