/*
 * Removes contract rows that share a Lotus document ID, keeping only the newest row per ID along
 * with its matching object row. All duplicate rows, including the survivor, are deleted inside one
 * transaction. The kept rows are buffered in memory and written back with batched merges before
 * commit. Progress and errors go into a text buffer that is logged once at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Crs.Db;
using CodeJam;
using CodeJam.Collections;
using LinqToDB;
using LinqToDB.Data;
using NLog;
using Newtonsoft.Json;


namespace crs.Helpers
{
    public static partial class CrsIntegrationHelper
    {

        // ReSharper disable once UnusedMember.Local
        private static void TryRemoveLotusDuplicates() {
            var sb = new StringBuilder();
            try {
                using (var db = CrsDataHelper.CreateWellsiteContext(null)) {
                    var keepObjects = new List<CRS_doc_object>();
                    var keepContracts = new List<CRS_doc_contract>();
                    // Null IDs are skipped, and grouping in the query returns each ID held by two
                    // or more contract rows exactly once.
                    var lotusDocumentIds = db.CRS_doc_contract.Where(f => f.lotusDocumentID != null).Select(f => f.lotusDocumentID).
                        GroupBy(f => f).Having(g => g.Count() > 1).Select(g => g.Key).ToArray();
                    if (lotusDocumentIds.Any()) {
                        db.BeginTransaction();
                        sb.AppendLine($"Начало транзакции ({lotusDocumentIds.Length} дублей)");
                        foreach (var item in lotusDocumentIds.WithIndex()) {
                            var lotusDocumentId = item.Item;
                            var docs = db.CRS_doc_contract.Where(f => f.lotusDocumentID == lotusDocumentId).ToArray();
                            var dbids = docs.Select(f => f.dbid).ToArray();
                            var objs = db.CRS_doc_object.Where(f => dbids.Contains(f.dbid)).ToArray();
                            // If two rows are dated A and then a later B, B is kept; ties go to
                            // whichever row the query returned first.
                            var keepDoc = docs.OrderByDescending(f => f.lotusUpdateDate).First();
                            // Single throws unless exactly one object row has the kept dbid, which
                            // sends control to the catch before any commit.
                            var keepObj = objs.Single(f => f.dbid == keepDoc.dbid);
                            // The survivor is deleted too, since it is restored by the merge after
                            // the loop.
                            db.CRS_doc_contract.Where(f => dbids.Contains(f.dbid)).Delete();
                            db.CRS_doc_object.Where(f => dbids.Contains(f.dbid)).Delete();
                            keepContracts.Add(keepDoc);
                            keepObjects.Add(keepObj);
                            if (Environment.UserInteractive) {
                                Console.Write($"{item.Index + 1} of {lotusDocumentIds.Length}");
                                // Returning the cursor to column 0 lets the next count overwrite
                                // this one.
                                Console.CursorLeft = 0;
                            }
                        }
                        // Kept rows are merged in chunks of 100, objects before contracts.
                        foreach (var f in keepObjects.Split(100))
                            db.Merge(f);
                        foreach (var f in keepContracts.Split(100))
                            db.Merge(f);
                        sb.AppendLine("Фисация транзакции...");
                        db.CommitTransaction();
                        sb.AppendLine("Готово!");
                    }
                }
            } catch (Exception ex) {
                sb.AppendLine("Error:").AppendLine(ex.ToDiagnosticString());
            } finally {
                // Runs on success, on failure and when no duplicates exist, so every run leaves
                // one log entry.
                CrsHelper.WriteEntry(Log, sb.ToString());
            }
        }
    }
}
