/*
 * Imports XML packet files from a per-table folder into the database. ProcessSapTable lists the
 * table's .xml files in name order and copies each one to a sibling archive folder. It then
 * processes each file in turn: it renames the XML elements to the target type, deserializes an
 * array, optionally aggregates it, stamps each item through the initNew callback and merges the
 * items in batches of 100 through one shared context. A file that succeeds is deleted; a file that
 * fails is renamed with an "error_" prefix, so the listing filter excludes it afterwards. The Init
 * methods are the stamping callbacks, and GetTableFileName builds timestamped names inside the
 * same folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using CodeJam.Collections;
using Crs.Db;
using LinqToDB;
using LinqToDB.Data;
using NLog;

namespace crs.Helpers
{
    public static partial class CrsIntegrationHelper
    {
        /// <summary>
        /// Returns true once any file has been attempted, even if that file failed, and false only
        /// when no eligible file exists.
        /// </summary>
        private static bool ProcessSapTable<TTable>(Action<TTable, DateTime, IIdentity> initNew, Action<TTable, DateTime, IIdentity> initEdit, Func<TTable[], TTable[]> aggregate, Action<TTable[], CrsContext> operationOnBuffer = null) where TTable : class
        {
            var result = false;
            var windowsIdentity = WindowsIdentity.GetCurrent();
            var dir = GetTblSapDir<TTable>();
            var fileNames = Directory.GetFiles(dir)
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Where(f => !Path.GetFileName(f).StartsWith("error_", StringComparison.InvariantCultureIgnoreCase))
                .Where(f => string.Equals(Path.GetExtension(f), ".xml", StringComparison.InvariantCultureIgnoreCase))
                .OrderBy(f => f)
                .ToArray();

            if (!fileNames.Any()) return result;

            // захват всех пришедших пакетов
            var allPackets = dir + "_ALL_PACKETS";
            // The archive folder sits beside the table folder, for example
            // FilesRoot/CRS_SapContract_ALL_PACKETS. Same-named copies overwrite earlier ones.
            if (!Directory.Exists(allPackets)) Directory.CreateDirectory(allPackets);
            foreach (var fileName in fileNames)
            {
                var copyPath = Path.Combine(allPackets, Path.GetFileName(fileName));
                File.Copy(fileName, copyPath, true);
            }

            var logMessage = new StringBuilder();
            logMessage.AppendFormat("Обнаружены новые файлы в папке {0}:", dir)
                .AppendLine();
            fileNames.Aggregate(logMessage, (b, s) => b.AppendLine(s));
            CrsHelper.WriteEntry(Log, logMessage.ToString());
            using (var db = CrsDataHelper.CreateWellsiteContext())
            {
                foreach (var fileName in fileNames)
                {
                    // Set before the try, so a failed file still counts as processed.
                    result = true;
                    try
                    {
                        // Packets may use TblSapContract or TblSapTransaction element names, which
                        // are rewritten to TTable's name so the serializer maps them. For example,
                        // ArrayOfTblSapContract becomes ArrayOfCRS_SapContract.
                        var xmlString = File.ReadAllText(fileName);
                        //Разбор массива контрактов
                        if (xmlString.Contains("ArrayOfTblSapContract"))
                            xmlString =
                                xmlString.Replace("ArrayOfTblSapContract", "ArrayOf" + typeof(TTable).Name)
                                    .Replace("TblSapContract", typeof(TTable).Name);
                        //Разбор массива транзакций
                        if (xmlString.Contains("ArrayOfTblSapTransaction"))
                            xmlString =
                                xmlString.Replace("ArrayOfTblSapTransaction", "ArrayOf" + typeof(TTable).Name)
                                    .Replace("TblSapTransaction", typeof(TTable).Name);
                        var items = CrsHelper.DeserializeFromXmlString<TTable[]>(xmlString);
                        if (aggregate != null) items = aggregate.Invoke(items);
                        // For each batch, items are stamped first, so operationOnBuffer sees
                        // stamped items together with the open context before the merge. For
                        // example, 250 items give batches of 100, 100 and 50.
                        foreach (var buffer in items.Split(100))
                        {
                            foreach (var item in buffer)
                                initNew(item, DateTime.Now, windowsIdentity);
                            operationOnBuffer?.Invoke(buffer, db);
                            db.Merge(buffer);
                        }
                        // Reached only after every batch of the file has been merged.
                        File.Delete(fileName);
                    }
                    catch (Exception ex)
                    {
                        CrsHelper.SafeExecute(() =>
                        {
                            var fileNameOnly = Path.GetFileName(fileName);
                            var destFileName = Path.Combine(dir, "error_" + fileNameOnly);
                            // An earlier error copy with the same name is replaced, so only the
                            // latest failure is kept.
                            if (File.Exists(destFileName)) File.Delete(destFileName);
                            File.Move(fileName, destFileName);
                        });
                        
                        CrsHelper.WriteException(Log, ex);
                        // Flushed after each failure, so the entry is written even while the loop
                        // continues with other files.
                        CrsHelper.FlushLog();
                    }
                }
            }

            return result;
        }
        
        private static void InitNewContract(CRS_SapContract item, DateTime dateTime, IIdentity identity)
        {
            // A new row gets the same user and time in both its creator and editor fields.
            item.creatorName = item.editorName = identity.Name;
            item.timeCreation = item.timeEditing = dateTime;
        }

        private static void InitNewDocContract(CRS_doc_contract item, DateTime dateTime, IIdentity identity)
        {
            // The update date is always set. The creation date is set as well only when dbid is
            // the empty Guid.
            item.lotusUpdateDate = dateTime;
            if (item.dbid == Guid.Empty)
                item.lotusUpdateDate = item.lotusCreationDate = dateTime;
        }

        private static void InitEditContract(CRS_SapContract item, DateTime dateTime, IIdentity identity)
        {
            item.editorName = identity.Name;
            item.timeEditing = dateTime;
        }

        private static void InitEditDocContract(CRS_doc_contract item, DateTime dateTime, IIdentity identity)
        {
            item.lotusUpdateDate = dateTime;
        }

        private static void InitNewTransaction(CRS_SapTransaction item, DateTime dateTime, IIdentity identity)
        {
            // Empty strings replace nulls so that key columns never hold null during the merge.
            item.creatorName = item.editorName = identity.Name;
            item.timeCreation = item.timeEditing = dateTime;
            //Список в PK которых могут выступать нулевые значения
            if (item.SourceDocument == null)
                item.SourceDocument = string.Empty;
            if (item.DocumentNumber == null)
                item.DocumentNumber = string.Empty;
            if (item.PositionCode == null)
                item.PositionCode = string.Empty;
        }

        private static void InitEditTransaction(CRS_SapTransaction item, DateTime dateTime, IIdentity identity)
        {
            item.editorName = identity.Name;
            item.timeEditing = dateTime;
        }
        
        private static string GetTblSapDir<T>()
        {
            // One folder per type name under FilesRoot, created on demand so that listing and
            // writing into it always work.
            var dir = Path.Combine(FilesRoot, typeof(T).Name);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetTableFileName<T>(string extension = ".xml") where T : class
        {
            // The round-trip "O" timestamp has "+" turned into "plus" and ":" into "-" so that it
            // is valid as a file name. With the default ".xml" extension the name passes
            // ProcessSapTable's filter, and within one UTC offset names sort in time order.
            return Path.Combine(GetTblSapDir<T>(), DateTime.Now.ToString("O").Replace("+", "plus").Replace(':', '-')) +
                   extension;
        }
    }
}
