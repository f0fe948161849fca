/*
 * Keeps the default SAP calculation-set tree present in the database, maps cost category codes to
 * display names, and turns SAP transaction and contract payloads into entity records that are
 * written to an XML file. The category check compares the flattened default sets with the cached
 * table and writes only rows that are missing or have a different parent. Each InsertOrUpdate2
 * overload normalizes its input items in place, copies them into entity objects, and serializes
 * the array. It shares one log buffer across success, failure and finally, so partial progress is
 * logged even when an exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using Crs.Db;
using crs.model.Integration.Sap;
using Crs.Db.Integration.Velnenix;
using LinqToDB;
using LinqToDB.Data;
using CodeJam;
using CodeJam.Collections;
using LinqToDB.Linq;

namespace crs.Helpers
{
    public static partial class CrsIntegrationHelper
    {
        /// <summary>
        /// Opens a wellsite context and uses the current Windows account as creator and editor,
        /// then disposes the context when the check returns or throws.
        /// </summary>
        internal static void CheckRootSapCategories()
        {
            using (var ctx = CrsDataHelper.CreateWellsiteContext())
            {
                var identity = WindowsIdentity.GetCurrent();
                CheckRootSapCategories(ctx, identity);
            }
        }

        /// <summary>
        /// Flattens the default sets recursively through Sets, treating null children as empty, and
        /// returns early when every default (dbid, name) pair already exists. Otherwise it reads
        /// dbid and parent straight from the table, not the cache, and writes each default set
        /// whose row is missing or has a different parent.
        /// </summary>
        static void CheckRootSapCategories(DataConnection ctx, IIdentity identity)
        {
            // Tuple.Create gives value-equal tuples, so Except below compares dbid and name by
            // content rather than by reference.
            var tupleToCompare1 = TblSapCalculationSet.DefaultSets.Flatten(f => CrsHelper.CrsEmptyIfNull(f.Sets)).Select(f => Tuple.Create(f.dbid, f.name)).ToArray();
            var tupleToCompare2 = CrsDataHelper.CrsGetTableFromCache<TblSapCalculationSet>(ctx).Select(f => Tuple.Create(f.dbid, f.name));
            // For example, a default (5, "A") against a stored (5, "B") is left over after Except,
            // so the method goes on to the write loop.
            if (!tupleToCompare1.Except(tupleToCompare2).Any())
            {
                return;
            }

            var query1 = from f in ctx.GetTable<TblSapCalculationSet>()
                         select new
                         {
                             f.dbid,
                             f.uidParent
                         };
            // ToDictionary throws if the query returns two rows with the same dbid.
            var curTreeMap = query1.ToDictionary(f => f.dbid);

            foreach (var i in TblSapCalculationSet.DefaultSets.Flatten(f => CrsHelper.CrsEmptyIfNull(f.Sets)))
            {
                // A dbid absent from the table yields null, which falls through to the insert
                // path.
                var curVal = CrsHelper.CrsGetValueOrDefault(curTreeMap, i.dbid, null);
                // A row that exists with the same parent is skipped even if its name differs,
                // because the update branch below would change only the parent.
                if (curVal != null && curVal.uidParent == i.uidParent)
                {
                    continue;
                }

                // LinqToDB inserts the first projection when no row matches the table key, and
                // otherwise applies the second. So name, locName and isMto are written only on
                // insert, and each insert gets a fresh locName Guid.
                ctx.GetTable<TblSapCalculationSet>().InsertOrUpdate(
                    () => new TblSapCalculationSet
                    {
                        dbid = i.dbid,
                        name = i.name,
                        locName = Guid.NewGuid(),
                        uidParent = i.uidParent,
                        isMto = i.isMto,
                        creatorName = identity.Name,
                        editorName = identity.Name,
                        timeCreation = DateTime.Now,
                        timeEditing = DateTime.Now
                    },
                    f => new TblSapCalculationSet
                    {
                        uidParent = i.uidParent,
                        editorName = identity.Name,
                        timeEditing = DateTime.Now
                    });
            }
        }

        /// <summary>
        /// Null, empty or non-numeric input cannot be parsed and gets the fallback name.
        /// int.TryParse accepts leading zeros, so "042" parses to 42 and gets the same name as 43.
        /// </summary>
        public static string GetCategoryItemName(string costCategoryItem)
        {
            if (!int.TryParse(costCategoryItem, out var categoryNumber))
            {
                return "Прочие затраты";
            }

            switch (categoryNumber)
            {
                case 1:
                    return "Первичные затраты";
                case 22:
                    return "Расчетные затраты";
                case 42:
                case 43:
                    return "Вторичные затраты";
                default:
                    return "Прочие затраты";
            }
        }

        /// <summary>
        /// Writes no table rows directly. It builds CRS_SapTransaction objects, serializes them to
        /// an XML file, and records a service log event. A null items array is treated as empty,
        /// which logs a count of zero and serializes an empty array.
        /// </summary>
        public static void InsertOrUpdate2(SapTransaction[] items, DateTime timeFrom, DateTime timeTo)
        {
            var identity = WindowsIdentity.GetCurrent();
            // Declared outside the try block so the catch and finally blocks can report whatever
            // was logged before a failure.
            var logInfo = new StringBuilder();
            try
            {
                logInfo
                    .AppendLine(DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .AppendFormat("Диапазон загрузки проводок САП: {0} - {1}", timeFrom, timeTo).AppendLine()
                    .AppendLine("Полученные данные, записей: " + CrsHelper.CrsEmptyIfNull(items).Count())
                    .AppendLine();

                var sapTransactions = new List<CRS_SapTransaction>();
                // Trimming changes the caller's objects in place. "000123" becomes "123", and an
                // all-zero code such as "000" becomes an empty string, not null.
                foreach (var i in CrsHelper.CrsEmptyIfNull(items))
                {
                    if (i.Contractor != null)
                    {
                        i.Contractor = i.Contractor.TrimStart('0');
                    }

                    if (i.CostCategory != null)
                    {
                        i.CostCategory = i.CostCategory.TrimStart('0');
                    }

                    if (i.CostItem != null)
                    {
                        i.CostItem = i.CostItem.TrimStart('0');
                    }

                    if (i.EkubrdService != null)
                    {
                        i.EkubrdService = i.EkubrdService.TrimStart('0');
                    }

                    // Both timestamps come from DateTime.Now for each item, so records in one
                    // batch can differ slightly. DocumentNumber, PositionCode and SourceDocument
                    // turn null into "", and Ammount turns null into its type's default.
                    var item = new CRS_SapTransaction()
                    {
                        timeCreation = DateTime.Now,
                        creatorName = identity.Name,
                        timeEditing = DateTime.Now,
                        editorName = identity.Name,

                        WorkBreakdownStructure = i.WorkBreakdownStructure,
                        TransactionDate = i.TransactionDate,
                        DocumentNumber = i.DocumentNumber ?? "",
                        PositionCode = i.PositionCode ?? "",
                        RequestId = i.RequestId,
                        Period = i.Period,
                        Group = i.Group,
                        Well = i.Well,
                        Deposit = i.Deposit,
                        DepositName = i.DepositName,
                        Ammount = i.Ammount.GetValueOrDefault(),
                        Quantity = i.Quantity,
                        UnitOfMeasure = i.UnitOfMeasure,
                        CostCategory = i.CostCategory,
                        CostItem = i.CostItem,
                        EkubrdService = i.EkubrdService,
                        EkubrdServiceName = i.EkubrdServiceName,
                        DeletionMark = i.DeletionMark,
                        UnconfirmedPurchaseDocument = i.UnconfirmedPurchaseDocument,
                        ChargeDate = i.ChargeDate,
                        SourceDocument = i.SourceDocument ?? "",
                        DocumentDate = i.DocumentDate,
                        Contractor = i.Contractor,
                        ExternalContract = i.ExternalContract,
                        ChargeDocumentMark = i.ChargeDocumentMark,
                        ActDate = i.ActDate,
                        DeliveryDate = i.DeliveryDate,
                        DzoCode = i.DzoCode,
                        DzoName = i.DzoName,
                        WellType = i.WellType,
                        WellTypeName = i.WellTypeName,
                        CommissionMark = i.CommissionMark,
                        InternalContract = i.InternalContract,
                        Plant = i.Plant,
                        ContractorName = i.ContractorName,
                        CostItemName = i.CostItemName,
                        CostCategoryName = i.CostCategoryName,
                        PlantName = i.PlantName,
                        WorkBreakdownStructureName = i.WorkBreakdownStructureName,
                        orderText = i.OrderText,
                    };
                    sapTransactions.Add(item);
                }

                logInfo
                    .AppendLine("Подрядчики САП:");
                // Builds a deduplicated, alphabetically sorted contractor list for the log,
                // skipping null and whitespace-only names.
                foreach (var contractorName in sapTransactions.Select(f => f.ContractorName).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct().OrderBy(f => f))
                {
                    logInfo.AppendLine(contractorName);
                }

                // The serialized array goes to the path that GetTableFileName returns for the
                // CRS_SapTransaction type with an .xml extension.
                var file = GetTableFileName<CRS_SapTransaction>(".xml");
                CrsHelper.SerializeAsXml(sapTransactions.ToArray(), file);

                // This event is logged only after serialization succeeds. A failure earlier in the
                // try block is logged by the catch instead, with the diagnostic text added.
                CrsDataHelper.LogEvent(identity, CeresModule.SapTransactionServiceAppId, "Веб-служба интеграции САПФИР",
                    logInfo.ToString());
            }
            catch (Exception ex)
            {
                CrsHelper.WriteException(Log, ex, ex.ToDiagnosticString());
                CrsDataHelper.LogEvent(identity, CeresModule.SapTransactionServiceAppId, "Веб-служба интеграции САПФИР",
                    logInfo.ToString(),
                    ex.ToDiagnosticString());
                // A bare throw rethrows the exception with its original stack trace after both
                // failure logs are written.
                throw;
            }
            finally
            {
                // Runs on both success and failure, so the accumulated log text always reaches
                // Log.
                CrsHelper.WriteEntry(Log, logInfo.ToString());
            }
        }

        /// <summary>
        /// Follows the same flow as the transaction overload for contracts, but trims only Material
        /// and Vendor, turns null PurchaseDocument and PurchaseDocumentItem into "", and logs no
        /// per-vendor listing.
        /// </summary>
        public static void InsertOrUpdate2(SapContract[] items, DateTime timeFrom, DateTime timeTo)
        {
            var identity = WindowsIdentity.GetCurrent();
            var logInfo = new StringBuilder();
            try
            {
                logInfo
                    .AppendLine(DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .AppendFormat("Диапазон загрузки договоров САП: {0} - {1}", timeFrom, timeTo).AppendLine()
                    .AppendLine("Полученные данные, записей: " + CrsHelper.CrsEmptyIfNull(items).Count());

                var sapContracts = new List<CRS_SapContract>();
                foreach (var i in CrsHelper.CrsEmptyIfNull(items))
                {
                    // As with transactions, this mutates the caller's SapContract objects, and an
                    // all-zero code trims to an empty string.
                    if (i.Material != null)
                    {
                        i.Material = i.Material.TrimStart('0');
                    }

                    if (i.Vendor != null)
                    {
                        i.Vendor = i.Vendor.TrimStart('0');
                    }

                    var item = new CRS_SapContract()
                    {
                        timeCreation = DateTime.Now,
                        creatorName = identity.Name,
                        timeEditing = DateTime.Now,
                        editorName = identity.Name,

                        Customer = i.Customer,
                        Deposit = i.Deposit,
                        DepositName = i.DepositName,
                        DzoCode = i.DzoCode,
                        DzoName = i.DzoName,
                        EkubrdServiceName = i.EkubrdServiceName,
                        EndDate = i.EndDate,
                        Group = i.Group,
                        InternalCurrency = i.InternalCurrency,
                        Material = i.Material,
                        NetPrice = i.NetPrice,
                        Plant = i.Plant,
                        PrincipalContract = i.PrincipalContract,
                        PurchaseDocument = i.PurchaseDocument ?? "",
                        PurchaseDocumentItem = i.PurchaseDocumentItem ?? "",
                        Quantity = i.Quantity,
                        RequestId = i.RequestId,
                        StartDate = i.StartDate,
                        UnitOfMeasurement = i.UnitOfMeasurement,
                        Vendor = i.Vendor,
                        Well = i.Well,
                        WorkBreakdownStructure = i.WorkBreakdownStructure,
                        VendorName = i.VendorName,
                        ExternalContractNumber = i.ExternalContractNumber,
                    };
                    sapContracts.Add(item);
                }

                var file = GetTableFileName<CRS_SapContract>(".xml");
                CrsHelper.SerializeAsXml(sapContracts.ToArray(), file);
                // The success event carries only the header and record count, because no item
                // details are appended to logInfo in this overload.
                CrsDataHelper.LogEvent(identity, CeresModule.SapTransactionServiceAppId, "Веб-служба интеграции САПФИР", logInfo.ToString());

            }
            catch (Exception ex)
            {
                CrsHelper.WriteException(Log, ex, ex.ToDiagnosticString());
                CrsDataHelper.LogEvent(identity, CeresModule.SapTransactionServiceAppId, "Веб-служба интеграции САПФИР", logInfo.ToString(),
                    ex.ToDiagnosticString());
                // Rethrows after logging, so callers still see the failure. The finally block
                // below then writes the same text to Log.
                throw;
            }
            finally
            {
                CrsHelper.WriteEntry(Log, logInfo.ToString());
            }
        }
    }
}
