/*
 * Turns a batch of SAP BW contract records into CRS_doc_contract rows and writes the whole batch
 * to an XML file for a later insert step; nothing is saved to the database here. Each record is
 * matched against existing contracts by document number so that an existing dbid is reused. Text
 * fields are parsed to dates and numbers with invariant culture, and a field that fails to parse
 * becomes null; a VAT amount is computed from the rate and the net cost. Every problem found is
 * added to one log message, which is written out on both success and failure. The file also holds
 * lookups between company ids and SAP codes, and a budget-planning entry point that opens its own
 * context for well matching.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Xml.Serialization;

using CodeJam;

using LinqToDB;

using crs.model.Integration.Sap;

using Crs.Db;

using Newtonsoft.Json.Linq;

namespace crs.Helpers
{
	public static partial class CrsIntegrationHelper
	{
        #region SAP BW

        /// <summary>
        /// Принять контракты/доп. соглашения из SAP BW в CRS.
        /// </summary>
        /// <param name="items">Входной пакет полученных данных SAP BW.</param>
        public static void InsertOrUpdate2(BwModel[] items)
        {
            // Taken before the try so that both the success branch and the catch branch can record
            // the event under the caller's identity.
            var identity = WindowsIdentity.GetCurrent();
            var sbLogMsg = new StringBuilder (); // Сообщение, записываемое в журнал и Windows Event Viewer.
            try
            {
                // The header holds an invariant-culture timestamp and the record count, taken
                // through CrsEmptyIfNull in the same way as the loop below.
                sbLogMsg
                    .AppendLine(DateTime.Now.ToString(CultureInfo.InvariantCulture))
                    .AppendFormat("Диапазон загрузки проводок SAP BW")
                    .AppendLine()
                    .AppendLine("Полученные данные, записей: " + items.CrsEmptyIfNull().Count())
                    .AppendLine();

                // Пакет с данными (со всеми записями в CRS), который будем передавать на обработку и вставку в БД.
                List<CRS_doc_contract> addContractRows = new List<CRS_doc_contract>();

                // The context lives only while rows are built; serialization happens after it is
                // disposed.
                using(var db = CrsDataHelper.CreateWellsiteContext())
                {
                    foreach (var item in items.CrsEmptyIfNull())
                    {
                        // Проверки полей входного объекта.
                        if (string.IsNullOrEmpty (item.ZZDOG_NUM))
                        {
                            // This is only logged and the record is still processed. The ?? below
                            // replaces only null, so an empty ZZDOG_NUM is kept as an empty
                            // string.
                            sbLogMsg.AppendLine($"RequestId {item.RequestId}: Поле ZZDOG_NUM пустое. Будет указано значение [Не установлено].");
                        }

                        var uidVelnenixCompany = CrsDataHelper.GetCompanyId (db, item.ZZBUKRS);
                        if (!uidVelnenixCompany.HasValue)
                        {
                            // The record is not skipped; its row is built with a null company id.
                            sbLogMsg.AppendLine ($"RequestId {item.RequestId}: Поле ZZBUKRS не найдено. Текущее значение: {item.ZZBUKRS}.");
                        }

                        // Уже существующий объект; получаем его DbId, если есть, чтобы потом изменить его, а не добавить новую запись.
                        var doc = db.CRS_doc_contract.Where (x => x.lotusDocumentID == item.DOKNR);
                        // Count runs as its own query before FirstOrDefault. Duplicates are only
                        // logged, and the first match is used.
                        if (doc.Count () > 1)
                        {
                            sbLogMsg.AppendLine ($"В БД найдено больше одного договора с lotusDocumentID=={item.DOKNR}.");
                        }

                        // When no contract matches, the row gets Guid.Empty as its dbid.
                        var arrivalObject = doc.FirstOrDefault ();

                        // Every field is mapped from its text form. For example, ZZDOG_COST_N
                        // "1000.5" becomes 1000.5, and a date that is not in yyyy-MM-dd form
                        // becomes null. IsDeleted is true only for exactly "X".
                        CRS_doc_contract addContractRow = new CRS_doc_contract
                        {
                            dbid = arrivalObject?.dbid ?? Guid.Empty,
                            externalID = item.ZZDOG_NUM ?? "[Не указан]",
                            uidVelnenixCompany = uidVelnenixCompany,
                            uidLotusContractor = item.ZZLIFNR,
                            lotusContractorName = item.ZZLIFNR_NAME,
                            lotusDocumentTypeName = item.ZZVID_DOP_T,
                            lotusInnerID = item.DOKNR,
                            lotusSignatureDate = ParseDateTimeOrNull (item.ZDATUM_SIGNER),
                            lotusStartDate = ParseDateTimeOrNull (item.ZBEGIN),
                            lotusFinalDate = ParseDateTimeOrNull (item.ZEND),
                            lotusPriceVAT = ParseDoubleOrNull (item.ZZDOG_COST),
                            lotusPrice = ParseDoubleOrNull (item.ZZDOG_COST_N),
                            lotusVATvalue = GetVatValue (item),
                            lotusDocumentID = item.DOKNR,
                            uidParent = CrsDataHelper.GetParentId (db, item.PRENR),
                            ContractCurrency = item.WAERS, // Валюта договора
                            PaymentCurrency = item.WAERS_PAY, // Валюта расчетов
                            IsDeleted = item.LOEDK == "X"
                        };

                        // Every input record yields a row, whatever problems were logged for it.
                        addContractRows.Add (addContractRow);
                    }
                }

                // Сериализовать полученный пакет данных и потом передать его обработчику вставки.

                string fileName = GetTableFileName<CRS_doc_contract>(".xml");
                // The file name comes from the contract type with an .xml extension.
                CrsHelper.SerializeAsXml(addContractRows.ToArray(), fileName);
                // On success the collected message goes to the event log without exception
                // details.
                CrsDataHelper.LogEvent (identity, CeresModule.SapTransactionServiceAppId, "Веб-служба интеграции САПФИР",
                    sbLogMsg.ToString());
            }
            catch (Exception ex)
            {
                CrsHelper.WriteException(Log, ex, ex.ToDiagnosticString ());
                // The same message is logged, this time with the exception diagnostics attached.
                CrsDataHelper.LogEvent (identity, CeresModule.SapTransactionServiceAppId, "Веб-служба интеграции САПФИР",
                    sbLogMsg.ToString (),
                    ex.ToDiagnosticString ());
                // The exception is rethrown so the caller still sees the failure; the XML file may
                // not have been written.
                throw;
            }
            finally
            {
                // Runs on both paths, so the collected message always reaches Log.
                CrsHelper.WriteEntry (Log, sbLogMsg.ToString ());
            }
        }

        /// <summary>
        /// Парсит дату и время, иначе Null.
        /// </summary>
        /// <param name="stringValue">Строковое представление даты и времени в формате "yyyy-MM-dd".</param>
        /// <returns>Распарсенный объект даты и времени. Если не получилось распарсить, то Null.</returns>
        private static DateTime? ParseDateTimeOrNull (string stringValue)
        {
            //"yyyy-MM-dd"
            if (DateTime.TryParseExact (stringValue, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out DateTime result))
            {
                // With AssumeLocal the result is treated as local time at midnight, because the
                // format has no time part.
                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// NumberStyles.Number with invariant culture reads "." as the decimal point and allows a
        /// sign and group separators. Null or unparsable text gives null.
        /// </summary>
        private static double? ParseDoubleOrNull (string stringValue)
        {
            if (double.TryParse (stringValue, NumberStyles.Number, CultureInfo.InvariantCulture, out double result))
            {
                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// NDS * 0.01 * ZZDOG_COST_N
        /// </summary>
        private static double GetVatValue (BwModel bwModel)
        {
            // Gives 0 rather than null when either field fails to parse.
            double vatValue = 0;
            if (double.TryParse (bwModel.ZSTAVKA_NDS, NumberStyles.Number, CultureInfo.InvariantCulture, out double nds) &&
               double.TryParse(bwModel.ZZDOG_COST_N, NumberStyles.Number, CultureInfo.InvariantCulture, out double costN))
            {
                // The rate is a percentage. For example, ZSTAVKA_NDS "20" and ZZDOG_COST_N "1000"
                // give 0.2 * 1000 = 200.
                vatValue = (nds * 0.01) * costN;
            }

            return vatValue;
        }

        /// <summary>
        /// Получить ID ДЗО по SAP ID ДЗО.
        /// </summary>
        /// <param name="sapBe">SAP идентификатор ДЗО.</param>
        /// <returns>Идентификатор ДЗО СМБ или Null.</returns>
        public static Guid? TryGetVelnenixCompanyFromSapBe(string sapBe)
        {
            // ProjectDzos pairs a company id (Item1) with a SAP code (Item2). The cast to Guid?
            // makes a missing code return null rather than Guid.Empty.
            return CrsDataHelper.ProjectDzos.Where(f => f.Item2 == sapBe).Select(f => (Guid?) f.Item1).FirstOrDefault();
        }

        /// <summary>
        /// Получить SAP ID ДЗО по ID ДЗО СМБ.
        /// </summary>
        /// <param name="uidVelnenixCompany">Идентификатор ДЗО СМБ.</param>
        /// <returns><see cref="string"/>[]</returns>
        public static string[] GetSapBeFromVelnenixCompany(Guid uidVelnenixCompany)
        {
            // One company may map to several SAP codes; the array is empty when there is no match.
            return CrsDataHelper.ProjectDzos.Where(f => f.Item1 == uidVelnenixCompany).Select(f => f.Item2).ToArray();
        }
        #endregion // SAP BW

        #region Планирование бюджета

        /// <summary>
        /// Opens a context only for the overload that takes one, passing updatedRows through by
        /// reference.
        /// </summary>
        public static bool MatchSapWells(object state, ref int updatedRows)
        {
            using (var context = CrsDataHelper.CreateWellsiteContext())
            {
                MatchSapWells(context, ref updatedRows);
            }

            // Returns true whenever the overload returns; any exception propagates after the
            // context is disposed.
            return true;
        }

        #endregion // Планирование бюджета
    }
}
