/*
 * Loads contract records from the Lotus document system into the CRS_doc_contract and
 * CRS_doc_object tables, links supplementary agreements to their base contracts, and normalises
 * contract identifiers. InsertOrUpdate clamps each item's dates to the range the database accepts.
 * It then updates the row that matches the item's Lotus document ID, or inserts a new pair of rows
 * that share one Guid. It builds a text report and an integration log result, and writes both out
 * in its finally block. UpdateContractParents reads the stored rows and sets uidParent for
 * agreement-type rows, following the base document chain first and falling back on external ID
 * matching. DeleteLotusDuplicates passes the work to TryRemoveLotusDuplicates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text;
using crs.Common;
using crs.model.Integration.Lotus;
using Crs.Db;
using LinqToDB;

namespace crs.Helpers
{
    public static partial class CrsIntegrationHelper
    {
        public const string SapUserName = "svc_sap_user";
        public const string SapPassword = "<SAP_PASSWORD>";
        public const string KsuUserName = "svc_ksu_user";
        public const string KsuPassword = "<KSU_PASSWORD>";

        private static System.Threading.Timer _checkNewDataTimer;
        private static System.Threading.Timer _checkInProgressIntegrationsTimer;
        private static DateTime? _lastCheckTime;
        private static DateTime? _lastCheckInProgressTime;
        private static DateTime? _lastSetTableChangeTime;
        private static DateTime? _lastSppTableChangeTime;

        /// <summary>
        /// Each item is processed in its own try block, so one failing item is reported and the
        /// loop moves on. An outer failure, such as being unable to open the context, is caught
        /// further down. The reports are written in every case.
        /// </summary>
        public static void InsertOrUpdate(AgreementItem[] items, DateTime timeFrom, DateTime timeTo)
        {
            // The identity is captured at the start and passed to LogEvent in the finally block,
            // so the event is recorded under the calling account.
            var windowsIdentity = WindowsIdentity.GetCurrent();
            // sb collects the full report, including dumps and stack traces, while sbErr collects
            // only the error headlines. Whether sbErr is empty decides which summary line is
            // written at the end.
            var sb = new StringBuilder();
            var sbErr = new StringBuilder();
            var log = new IntegrationLogBuilder(CeresModule.AgreementServiceAppId, "Веб-служба интеграции СЭД");

            CrsDataHelper.FlushIntegrationLog(log);

            try
            {
                sb.AppendLine(DateTime.Now.ToString(CultureInfo.InvariantCulture))
                    .AppendFormat("Диапазон загрузки договоров Lotus: {0} - {1}", timeFrom, timeTo)
                    .AppendLine()
                    .AppendLine("Полученные данные:")
                    .AppendLine(CrsHelper.Dump(items.CrsEmptyIfNull().ToArray(), "\t"));
                
                using (var data = CrsDataHelper.CreateWellsiteContext())
                {
                    var newDocuments = new List<string>();
                    var updDocuments = new List<string>();
                    // Dates are accepted only between MidanoMinDate and 2099-01-01, inclusive.
                    var dbMinDate = CrsDataHelper.MidanoMinDate;
                    var dbMaxDate = new DateTime(2099, 01, 01);
                    // Existing contracts are read once, before the loop, and this snapshot is not
                    // refreshed. As a result, two items with the same DocumentId in one call both
                    // go down the insert path.
                    var dbData = data.CRS_doc_contract.ToArray();
                    foreach (var i in items)
                    {
                        try
                        {
                            // A date outside the accepted range becomes null. For example, a
                            // SignDate of DateTime.MinValue is stored as null rather than failing
                            // the insert.
                            var signDate = ((i.SignDate < dbMinDate) || (i.SignDate > dbMaxDate)) ? (DateTime?) null : i.SignDate;
                            var dzoSignDate = ((i.DzoSignDate < dbMinDate) || (i.DzoSignDate > dbMaxDate)) ? (DateTime?) null : i.DzoSignDate;
                            var contractorSignDate = ((i.ContractorSignDate < dbMinDate) || (i.ContractorSignDate > dbMaxDate)) ? (DateTime?) null : i.ContractorSignDate;
                            var beginDate = ((i.BeginDate >= dbMinDate) && (i.BeginDate <= dbMaxDate)) 
                                ? i.BeginDate 
                                : (DateTime?)null;
                            // Unlike the other dates, an out-of-range EndDate is replaced by the
                            // upper bound rather than null. For example, an EndDate of
                            // DateTime.MinValue is stored as 2099-01-01.
                            var endDate = (i.EndDate < dbMinDate) || (i.EndDate > dbMaxDate) ? dbMaxDate : i.EndDate;

                            data.BeginTransaction();

                            // An item without a branch code is only reported, and it is neither
                            // inserted nor updated.
                            if (string.IsNullOrWhiteSpace(i.BranchCode))
                            {
                                sb.AppendLine("Не задан код подразделения:")
                                    .AppendLine(CrsHelper.Dump(new[] { i }, "\t"))
                                    .AppendLine();
                                continue;
                            }
                            // When the branch code cannot be resolved, the company becomes
                            // Guid.Empty. The row is still written with that value, and only the
                            // report mentions the unknown code.
                            var uidCompany = TryGetVelnenixCompanyFromSapBe(i.BranchCode) ?? Guid.Empty;
                            if (uidCompany == Guid.Empty)
                            {
                                sb.AppendFormat("Неизвестный код подразделения: {0} ({1})", i.BranchCode, i.BranchName)
                                    .AppendLine();
                                
                                // В некоторых ситуациях (подразделение не опубликовано в СМБ) обнаружить ошибку довольно сложно.
                                // Если делать FAIL интеграции - то мы будем получать сообщения по почте каждый день.
                                // Если не сообщать - будет неясная постоянно технически недоступная информация обо всех договорах подразделения.
                            }

                            // The lookup runs in memory against the snapshot, keyed by Lotus
                            // document ID.
                            var dbItem = dbData.FirstOrDefault(f => f.lotusDocumentID == i.DocumentId);

                            if (dbItem != null)
                            {
                                updDocuments.Add(i.DocumentId);
                                    
                                // Every Lotus field is overwritten, and lotusUpdateDate is set to
                                // the current local time.
                                data.CRS_doc_contract.Where(f => f.dbid == dbItem.dbid)
                                    .Update(f => new CRS_doc_contract()
                                    {
                                        externalID = i.ExternalID,
                                        lotusDocumentID = i.DocumentId,
                                        uidVelnenixCompany = uidCompany, 
                                        lotusSignatureDate = signDate,
                                        lotusStartDate = beginDate,
                                        lotusFinalDate = endDate,
                                        lotusDurationType = i.DurationType,
                                        lotusIsClosed = i.IsClosed,
                                        lotusPrice = i.ValueNoNDS,
                                        lotusPriceVAT = i.ValueWithNDS,
                                        lotusServiceCode = i.Code_KT020,
                                        lotusServiceName = i.ServiceName,
                                        lotusBranchName = i.BranchName, 
                                        lotusContractorName = i.Contragent,
                                        lotusUpdateDate = DateTime.Now,
                                        lotusBranchCode = i.BranchCode,
                                        lotusBaseDocumentID = i.BaseDocumentId,
                                        lotusVATvalue = i.Nds,
                                        lotusDocumentTypeName = i.DocumentTypeName,
                                        lotusDzoSignatureDate = dzoSignDate, 
                                        lotusContractorSignatureDate = contractorSignDate
                                    });
                                // The matching document object shares the contract's dbid, and
                                // only its file link is refreshed.
                                data.CRS_doc_object.Where(f => f.dbid == dbItem.dbid)
                                    .Update(f => new CRS_doc_object()
                                    {
                                        fileLink = i.LotusUrl,
                                    });
                            }
                            else
                            {
                                newDocuments.Add(i.DocumentId);

                                // One Guid becomes the key of both the document object and the
                                // contract row, which ties the two tables together.
                                var dbid = Guid.NewGuid();
                                // The object row is inserted before the contract row that uses the
                                // same dbid.
                                data.CRS_doc_object.Insert(() => new CRS_doc_object()
                                {
                                    dbid = dbid,
                                    name = i.ExternalID,
                                    fileLink = i.LotusUrl,
                                });
                                data.CRS_doc_contract.Insert(() => new CRS_doc_contract()
                                {
                                    dbid = dbid,
                                    lotusDocumentID = i.DocumentId,
                                    externalID = i.ExternalID,
                                    uidVelnenixCompany = uidCompany, 
                                    lotusSignatureDate = signDate,
                                    lotusStartDate = beginDate,
                                    lotusFinalDate = endDate,
                                    lotusDurationType = i.DurationType,
                                    lotusIsClosed = i.IsClosed,
                                    lotusPrice = i.ValueNoNDS,
                                    lotusPriceVAT = i.ValueWithNDS,
                                    lotusServiceCode = i.Code_KT020,
                                    lotusServiceName = i.ServiceName,
                                    lotusBranchName = i.BranchName, 
                                    lotusContractorName = i.Contragent,
                                    lotusUpdateDate = DateTime.Now,
                                    lotusBranchCode = i.BranchCode,
                                    lotusBaseDocumentID = i.BaseDocumentId,
                                    lotusVATvalue = i.Nds,
                                    lotusDocumentTypeName = i.DocumentTypeName,
                                    lotusDzoSignatureDate = dzoSignDate,
                                    lotusContractorSignatureDate = contractorSignDate
                                });
                            }
                            data.CommitTransaction();
                        }
                        catch (Exception err)
                        {
                            // The failing item is dumped with the exception into the full report,
                            // and only the message goes to sbErr. Marking the log as failed here
                            // stops the success call after the loop.
                            sb.AppendLine("Ошибка при вставке:" + err.Message)
                                .AppendLine(CrsHelper.Dump(new[] { i }, "\t"))
                                .AppendLine(err.ToString());
                            sbErr.AppendLine("Ошибка при вставке:" + err.Message);
                            log.Fail(CrsDataHelper.GetAllMessages());
                        }
                    }

                    // Document IDs are sorted before joining, so the report lists them in a stable
                    // order.
                    if (newDocuments.Any())
                    {
                        sb.AppendLine("Добавлены договора: " +
                                      string.Join(";", newDocuments.OrderBy(f => f)));
                    }
                    if (updDocuments.Any())
                    {
                        sb.AppendLine("Обновлены договора: " +
                                      string.Join(";", updDocuments.OrderBy(f => f)));
                    }
                    // Success is reported with the number of inserted plus updated items, but only
                    // if no item failed.
                    if (!log.IsFail)
                        log.Success(newDocuments.Count + updDocuments.Count);
                }
            }
            catch (Exception err)
            {
                // An exception outside the per-item block, such as a null items array reaching the
                // foreach, ends up here.
                CrsHelper.WriteException(Log, err, err.ToString());
                log.Fail(CrsDataHelper.GetAllMessages());
            }
            finally
            {
                CrsHelper.WriteEntry(Log, sb.ToString());

                // The summary depends only on whether any per-item error was collected.
                var logInfo = sbErr.Length > 0
                    ? "[Интеграция] с СЭД Lotus выполнена с ошибками."
                    : "[Интеграция] с СЭД Lotus выполнена успешно.";
                CrsHelper.WriteEntry(Log, logInfo);
                CrsHelper.FlushLog();

                // The summary and the error lines are also stored as an event, and then the
                // database log and the integration log are flushed.
                CrsDataHelper.LogEvent(windowsIdentity, CeresModule.AgreementServiceAppId, "Веб-служба интеграции СЭД"
                    , logInfo, sbErr.ToString());
                CrsDataHelper.FlushDbLog();
                CrsDataHelper.FlushIntegrationLog(log);
            }
        }

        /// <summary>
        /// Returns an empty string for null, empty or whitespace input.
        /// </summary>
        public static string NormalizeContractId(string contractId)
        {
            if (string.IsNullOrWhiteSpace(contractId))
                return "";

            // Every occurrence of each symbol in AbnormalAgreementSymbols is removed in turn. A
            // null intermediate value is treated as empty.
            var result = AbnormalAgreementSymbols.Aggregate(contractId, (current, i) => (current ?? "").Replace(i, ""));
            foreach (var item in AbnormalAgreementSymbols)
            {
                result = result.Replace(item + item, item);
            }

            return result;
        }

        /// <summary>
        /// Returns false if any exception occurs, and true otherwise.
        /// </summary>
        public static bool UpdateContractParents(object obj)
        {
            try
            {
                using (var data = CrsDataHelper.CreateWellsiteContext())
                {
                    // Only the columns needed for parent matching are loaded, and all matching is
                    // then done in memory.
                    var allItems = data.CRS_doc_contract
                        .Select(f => new {f.dbid, f.lotusDocumentID, f.lotusBaseDocumentID, f.externalID
                            , f.lotusDocumentTypeName, f.lotusBranchCode})
                        .ToArray();

                    var agreementApplications = new[] { "Протокол разногласий", "Приложение", "Соглашение", "Доп. соглашение" };

                    // Candidates are rows with a document type name whose external ID contains one
                    // of the agreement words, ignoring case.
                    var dops = allItems
                        .Where(f=> !string.IsNullOrWhiteSpace(f.lotusDocumentTypeName))
                        .Where(f => agreementApplications.Any(o => f.externalID?.ToLower().Contains(o.ToLower()) == true))
                        .ToArray();

                    var counter = 0;
                    foreach (var dop in dops)
                    {
                        // A parent is searched for only within the same branch code, and the row
                        // itself is excluded.
                        var companyItems = allItems
                            .Where(f => f.lotusBranchCode == dop.lotusBranchCode && f.dbid != dop.dbid)
                            .ToArray();
                        // The first guess is the row whose Lotus document ID equals the
                        // candidate's base document ID.
                        var parentItem = companyItems.FirstOrDefault(f => f.lotusDocumentID == dop.lotusBaseDocumentID);

                        // Вложенные дополнительные соглашения. Что бы трудно было найти нормального родителя.
                        var current = dop;
                        // Visited IDs stop the walk when base references form a cycle.
                        var visited = new HashSet<string> { dop.lotusDocumentID };
                        while (!string.IsNullOrWhiteSpace(parentItem?.lotusBaseDocumentID))
                        {
                            // The walk starts from the candidate, so its first step finds the same
                            // parent again, and each later step climbs one base reference higher.
                            // The loop stops at a row whose base ID is empty, or at a base ID that
                            // is not found in the branch.
                            current = companyItems.FirstOrDefault(f => f.lotusDocumentID == current.lotusBaseDocumentID);
                            // The walk also stops at a row that refers to itself or one already
                            // seen, and the last valid row is kept as the parent.
                            if (current == null || current.lotusDocumentID == current.lotusBaseDocumentID || !visited.Add(current.lotusDocumentID))
                                break;
                            parentItem = current;
                        }

                        // Если ссылка на базовый документ ведет на протокол/допсоглашение - логично искать базу и дальше.
                        if (parentItem != null && agreementApplications.Contains(parentItem.lotusDocumentTypeName))
                            parentItem = null;

                        // Если базовый договор не записан. Пытаемся угадать его по внешнему Id.
                        if (parentItem == null)
                        {
                            // If no parent was found, the fallback matches an equal external ID,
                            // skipping IDs made only of digits and spaces.
                            parentItem = companyItems
                                .Where(f => !string.IsNullOrWhiteSpace(f.externalID))
                                .Where(f => !f.externalID.All(a => char.IsDigit(a) || a == ' '))
                                .FirstOrDefault(f => f.externalID == dop.externalID);
                        }
                        if (parentItem == null)
                        {
                            // A second try compares the candidate's normalised external ID with
                            // the stored external IDs.
                            parentItem = companyItems
                                .Where(f => !string.IsNullOrWhiteSpace(f.externalID))
                                .Where(f => !f.externalID.All(a => char.IsDigit(a) || a == ' '))
                                .FirstOrDefault(f => f.externalID == NormalizeContractId(dop.externalID));
                        }
                        // When nothing matched, parentId is null, which clears any existing
                        // uidParent.
                        var parentId = parentItem?.dbid;
                        
                        counter += data.CRS_doc_contract.Where(f=> f.dbid == dop.dbid)
                            .Set(f => f.uidParent, parentId)
                            .Update();
                    }
                }
            }
            catch (Exception err)
            {
                // The exception is only written to the console, and the caller sees false.
                Console.WriteLine(err);
                return false;
            }

            Console.WriteLine("UpdateContractParents return true.");
            return true;
        }

        public static void DeleteLotusDuplicates()
        {
            TryRemoveLotusDuplicates();
        }
    }
}
