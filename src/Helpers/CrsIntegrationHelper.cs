/*
 * Helpers for the CRS integration that collapse duplicate SAP contract rows and read parts of a
 * company's Dbid. They also hold shared settings, a logger and small data types.
 * TryRemoveContractDuplicates works through one wellsite context: it first turns null key parts
 * into empty strings, then rebuilds each duplicated key inside its own transaction.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Caching;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Crs.Db;
using CodeJam;
using CodeJam.Collections;
using LinqToDB;
using LinqToDB.Linq;
using Newtonsoft.Json;
using NLog;
using LinqToDB.Common;
using LinqToDB.Data;
using LinqToDB.Mapping;
using NPOI.HPSF;
using NPOI.HSSF.UserModel;
using NPOI.POIFS.FileSystem;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace crs.Helpers
{
    public static partial class CrsIntegrationHelper
    {
        private static void TryRemoveContractDuplicates()
        {
            using (var context = CrsDataHelper.CreateWellsiteContext())
            {
                // Nulls become empty strings before grouping, so a missing document or item number
                // acts as one ordinary key value for both the GROUP BY and the later equality
                // filters.
                context.CRS_SapContract.Where(_ => _.PurchaseDocument == null).Set(_ => _.PurchaseDocument, string.Empty).Update();
                context.CRS_SapContract.Where(_ => _.PurchaseDocumentItem == null).Set(_ => _.PurchaseDocumentItem, string.Empty).Update();

                var duplicates = context.CRS_SapContract.
                    Select(_ => new {_.PurchaseDocument, _.PurchaseDocumentItem}).
                    GroupBy(_ => new {_.PurchaseDocument, _.PurchaseDocumentItem}).
                    Having(_ => _.Count() > 1).
                    Select(_ => _.Key).
                    ToArray();

                // Each key that occurs more than once is handled on its own, for example three
                // rows with key (A, 10) become one.
                foreach (var duplicate in duplicates.WithIndex())
                {
                    // The rows are read before the delete so that one of them is still in memory
                    // to re-insert.
                    var items = context.CRS_SapContract.Where(_ => _.PurchaseDocument == duplicate.Item.PurchaseDocument).Where(_ => _.PurchaseDocumentItem == duplicate.Item.PurchaseDocumentItem).ToArray();
                    context.BeginTransaction();
                    // Every row with the key is deleted and then only the first loaded row is
                    // inserted back. The transaction keeps a key from being left with no rows if
                    // the insert fails.
                    context.CRS_SapContract.Where(_ => _.PurchaseDocument == duplicate.Item.PurchaseDocument).Where(_ => _.PurchaseDocumentItem == duplicate.Item.PurchaseDocumentItem).Delete();
                    context.Insert(items[0]);
                    context.CommitTransaction();
                    
                    // Resetting CursorLeft makes each progress message overwrite the last one on
                    // the same console line.
                    Console.Write($"{duplicate.Index+1} of {duplicates.Length}");
                    Console.CursorLeft = 0;

                }
            }
        }

        /// <summary>
        ///     Компания
        /// </summary>
        [DebuggerDisplay("{Name} ({Dbid})")]
        public class CompanyStructure
        {
            public string Dbid { get; set; }
            public string UidParent { get; set; }
            public string Name { get; set; }
            public Guid UidType { get; set; }
            public DateTime? TimeCreation { get; set; }

            public int GetSapГруппаСтроительства()
            {
                // The first character of Dbid is read as a digit, for example "1234..." gives 1.
                return int.Parse(Dbid.Substring(0, 1));
            }

            public int GetSapDzo()
            {
                // Characters 1 to 3 are parsed as a number, so "1234..." gives 234; int.Parse
                // throws if they are not digits.
                return int.Parse(Dbid.Substring(1, 3));
            }

            public string GetSapLocalityId()
            {
                // This is the last two characters of the text before the first dot.
                return new string(Dbid.Split('.').ElementAt(0).TakeLast(2).ToArray());
            }

            public string GetSapClusterId()
            {
                // Characters 3 to 6 of the third dot-separated segment are read, with leading
                // zeros removed. For segment "XYZ0042 0017" this gives "42".
                return Dbid.Split('.').ElementAt(2).Substring(3, 4).Trim().TrimStart('0');
            }

            public string GetSapWellId()
            {
                // The rest of the third segment from character 8 on is used, so "XYZ0042 0017"
                // gives "17".
                return Dbid.Split('.').ElementAt(2).Substring(8).Trim().TrimStart('0');
            }
        }

        public static bool DisableLoadNsiField = false;
        public static bool DisableLoadNsiOilField = false;
        public static bool LoggingLoadNsi = false;
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// This holds per-contractor and per-cost-item totals: an amount, a transaction count and
        /// the range of dates seen.
        /// </summary>
        public class TransactionStatBase
        {
            public string DzoCode { get; set; }
            public string ContractorName { get; set; }
            public string CostItem { get; set; }
            public string EkubrdService { get; set; }
            public string CostCategory { get; set; }

            public string CostItemName { get; set; }
            public string EkubrdServiceName { get; set; }
            public string CostCategoryName { get; set; }

            public string UnitOfMeasure { get; set; }

            public DateTime? MinDate { get; set; }
            public DateTime? MaxDate { get; set; }

            public decimal Ammount { get; set; }
            public long TransactionCount { get; set; }
        }
        private static readonly object TimerLocker = new object();

        private static readonly string[] InvalidSppWellNameChars = new [] {"F", "K", "N", "H", "P"};

        private static readonly string[] AbnormalAgreementSymbols = new [] {"/", ".", "'", "-", ":", ";", "_"};


        /// <summary>
        /// This pairs one string selector for CRS_sap_spp with one for SppInfo, to be compared with
        /// the invariant culture.
        /// </summary>
        private class Comp
        {
            public const StringComparison Comparison = StringComparison.InvariantCulture;

            public Func<CRS_sap_spp, string> F1;

            public Func<SppInfo, string> F2;
        }

        private class SppInfo : CRS_sap_spp
        {
            public string DzoName { get; set; }
            public double Ammount { get; set; }
        }

        public class RegExInfo
        {
            private Regex _regex;

            public string Example { get; set; }

            public string RegularExpression { get; set; }

            /// <summary>
            /// The Regex is built on first access and then cached, so changing RegularExpression
            /// afterwards has no effect. JsonIgnore keeps only the pattern and example in JSON.
            /// </summary>
            [JsonIgnore]
            public Regex Regex => _regex ??
                                  (_regex = new Regex(RegularExpression,
                                      RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.CultureInvariant));
        }
    }
}
