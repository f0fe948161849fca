/*
 * Collapses duplicate SAP transaction rows that share work breakdown structure, document number
 * and position code and have no unconfirmed purchase document. Null document numbers and position
 * codes are first set to empty strings, so grouping and matching compare plain strings. Inside one
 * database transaction, each duplicate group's rows are loaded and the row with the longest
 * combined member text is kept. All rows of the group are then deleted, and the kept rows are
 * merged back in batches of 100 before commit. When the rows of a group differ in content, the
 * operator sees their amounts and dates and decides whether to proceed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CodeJam.Collections;
using Crs.Db;
using crs.Helpers;
using LinqToDB;
using LinqToDB.Reflection;

namespace crs.Helpers
{
    public static partial class CrsIntegrationHelper
    {

            private static void TryRemoveTransactionDuplicates()
            {
                using (var db = CrsDataHelper.CreateWellsiteContext()) {

                    db.CRS_SapTransaction.Where(f => f.DocumentNumber == null).Set(f => f.DocumentNumber, string.Empty)
                        .Update();

                    db.CRS_SapTransaction.Where(f => f.PositionCode == null).Set(f => f.PositionCode, string.Empty)
                        .Update();

                    var keptTransactions = new List<CRS_SapTransaction>();

                    // Only key groups with more than one row are fetched, so single rows are never
                    // touched.
                    var distTransactionGroups = db.CRS_SapTransaction
                        .Where(f => f.UnconfirmedPurchaseDocument == null)
                        .Select(f => new {f.WorkBreakdownStructure, f.DocumentNumber, f.PositionCode, f.Ammount})
                        .GroupBy(f => new { f.WorkBreakdownStructure, f.DocumentNumber, f.PositionCode }).Having(g => g.Count() > 1).Select(g =>
                            new
                            {
                                g.Key.WorkBreakdownStructure, g.Key.DocumentNumber, g.Key.PositionCode,
                                Ammount = g.Sum(f => f.Ammount)
                            })
                        .ToArray();


                    var ta = TypeAccessor.GetAccessor<CRS_SapTransaction>();

                    // The deletes and the later merge share this transaction and become visible
                    // together at commit.
                    db.BeginTransaction();
                    Console.WriteLine("Начало транзакции");
                    foreach (var dists in distTransactionGroups.WithIndex()) {
                        var duplicate = dists.Item;
                        var trans = db.CRS_SapTransaction.Where(f =>
                            f.WorkBreakdownStructure == duplicate.WorkBreakdownStructure &&
                            f.DocumentNumber == duplicate.DocumentNumber &&
                            f.PositionCode == duplicate.PositionCode &&
                            f.UnconfirmedPurchaseDocument == null);


                        var array = trans.ToArray();
                        // The row carrying the most text wins; on a tie, the first row in query
                        // order is kept.
                        var keepTransaction = array.OrderByDescending(f => GetMembersValuesLength(ta, f))
                            .First();

                        // If any row's ContentKey differs from the kept row's, deleting the group
                        // loses data, so the operator is asked first.
                        if (array.Any(f => keepTransaction.ContentKey() != f.ContentKey())) {
                            var datetimes = array.Select(f => f.TransactionDate.Value.ToShortDateString()).Distinct();
                            var docdatetimes = array.Select(f => f.DocumentDate.Value.ToShortDateString()).Distinct();

                            var sums = array.Select(f => f.Ammount.ToString()).Distinct();
                            Console.WriteLine($"Разные суммы на 1 ПК. WorkBreakdownStructure: {duplicate.WorkBreakdownStructure}; DocumentNumber: {duplicate.DocumentNumber}; PositionCode: {duplicate.PositionCode}; Суммы: {string.Join(", ", sums)}; Даты проводок: {string.Join(", ", datetimes)}; Даты документов: {string.Join(", ", docdatetimes)}");
                            Console.WriteLine("Все равно удалить дубли ПК?");
                            // Any answer other than yes skips the group and leaves all its rows.
                            if (!PromptUserYesNo()) {
                                continue;
                            }
                        }
                        // This deletes every row of the group, the kept one included; the merge
                        // below writes it back.
                        trans.Delete();
                        keptTransactions.Add(keepTransaction);
                        Console.Write($"{dists.Index + 1} of {distTransactionGroups.Length}");
                        // Resetting the cursor makes the next progress line overwrite this one.
                        Console.CursorLeft = 0;
                    }
                    foreach (var batch in keptTransactions.Split(100)) {
                        db.Merge(batch);
                    }

                    Console.WriteLine("Фисация транзакции...");
                    db.CommitTransaction();

                    Console.WriteLine("Готово!");
                }
            }

            private static int GetMembersValuesLength<T>(TypeAccessor<T> ta, T f) {
                // Member values are joined as strings with null as empty; for example "A1", null
                // and 5 give "A15", length 3.
                return ta.Members.Select(ma => ma.GetValue(f) ?? "").Aggregate("", (current, v) => current + v).Length;
            }

            static bool PromptUserYesNo() {
                var answer = Console.ReadLine();
                // Any answer starting with Y or y counts as yes; empty or null input counts as no.
                return answer != null && (answer == "Y" || answer == "y" || answer.StartsWith("Y", StringComparison.InvariantCultureIgnoreCase));
            }
    }
}
