/*
 * Resolves SAP cost category, cost item and service triples to a parent and child calculation set,
 * and keeps the whole lookup table in MemoryCache for one minute. It also refreshes vendor codes
 * and names from SAP transactions and contracts, and runs the SAP and Velnenix company match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Principal;
using System.Linq.Expressions;
using CodeJam;
using CodeJam.Collections;
using Crs.Db;
using LinqToDB;
using LinqToDB.Data;

namespace crs.Helpers
{
    public static partial class CrsIntegrationHelper
    {
        public static Tuple<Guid, string, Guid, string> GetCostCategory(this DataConnection ctx, string costCategory, string costItem, string ekubrdService)
        {
            // A null result means the cache entry has expired or was never built, so the table is
            // rebuilt from the cached calculation-set tables.
            IDictionary<Tuple<string, string, string>, Tuple<Guid, string, Guid, string>> dict = CrsHelper.CrsGetData<IDictionary<Tuple<string, string, string>, Tuple<Guid, string, Guid, string>>>(MemoryCache.Default, "GetCostCategory");
            if (dict == null)
            {
                dict = new Dictionary<Tuple<string, string, string>, Tuple<Guid, string, Guid, string>>();

                // Calculation sets are keyed by dbid so that each item's set and that set's parent
                // can be found without further queries.
                var dictCalculationSet = CrsDataHelper.CrsGetTableFromCache<TblSapCalculationSet>(ctx, f => f).ToDictionary(f => f.dbid);

                // Sorting by timeCreation before DistinctBy fixes which item is kept for each
                // triple, so rebuilds give the same result.
                foreach (var pair in (from f in CrsDataHelper.CrsGetTableFromCache<TblSapCalculationSetItems>(ctx, f => f).ToArray()
                                      orderby f.timeCreation
                                      select f).ToArray()
                    .DistinctBy(f => new { f.CostCategoryItem, f.CostItem, f.EkubrdService }))
                {
                    // These defaults stay in place when the item's set is unknown or has no
                    // parent.
                    Guid kvrEkubrdActiv = TblSapCalculationSet.СтроительствоСкважиныПрочие;
                    Guid ekubrd = TblSapCalculationSet.СтроительствоСкважиныПрочие;
                    string kvrEkubrdActivString = "Прочие";
                    string ekubrdString = "Прочие";

                    TblSapCalculationSet calculationSet = dictCalculationSet.CrsGetValueOrDefault(pair.uidSet);
                    if (calculationSet != null)
                    {
                        // Both ids and names are taken only when a parent exists, so a top-level
                        // set maps to the defaults. A null uidParent becomes Guid.Empty, which
                        // should match no stored set.
                        TblSapCalculationSet calculationSetParent = dictCalculationSet.CrsGetValueOrDefault(calculationSet.uidParent ?? Guid.Empty);
                        if (calculationSetParent != null)
                        {
                            kvrEkubrdActiv = calculationSetParent.dbid;
                            ekubrd = calculationSet.dbid;
                            kvrEkubrdActivString = calculationSetParent.name;
                            ekubrdString = calculationSet.name;
                        }
                    }

                    // Tuple keys compare by value, so any later call with the same three strings
                    // finds this entry.
                    dict[Tuple.Create(pair.CostCategoryItem, pair.CostItem, pair.EkubrdService)] = Tuple.Create(kvrEkubrdActiv, kvrEkubrdActivString, ekubrd, ekubrdString);
                }

                // The expiry is absolute, so table edits show up at most about one minute later,
                // whatever the read traffic.
                CrsHelper.CrsAddAbsoluteTime(MemoryCache.Default, "GetCostCategory", dict, TimeSpan.FromMinutes(1));
            }

            // Unknown triples get the same default tuple, so callers never receive null.
            return dict.CrsGetValueOrDefault(Tuple.Create(costCategory, costItem, ekubrdService)) ??
                   Tuple.Create(TblSapCalculationSet.СтроительствоСкважиныПрочие, "Прочие", TblSapCalculationSet.СтроительствоСкважиныПрочие, "Прочие");
        }

        public static void UpdateSapVendors(IIdentity identity)
        {
            // The context exists only for this call, and the row count is discarded.
            using (CrsContext ctx = CrsDataHelper.CreateWellsiteContext())
            {
                int updatedRows = 0;
                UpdateSapVendors(ctx, identity, ref updatedRows);
            }
        }

        private static void UpdateSapVendors(CrsContext ctx, IIdentity identity, ref int updatedRows)
        {
            var lookup1 = ctx.CRS_SapTransaction.Where(f => f.Contractor != null && f.ContractorName != null).Select(f =>
                new { code = f.Contractor, name = f.ContractorName, f.timeEditing }).ToLookup(f => f.code, f => new { f.name, f.timeEditing });

            var lookup2 = ctx.CRS_SapContract.Where(f => f.Vendor != null && f.VendorName != null).Select(f =>
                new { code = f.Vendor, name = f.VendorName, f.timeEditing }).ToLookup(f => f.code, f => new { f.name, f.timeEditing });

            // Flattening and regrouping merges codes found in both sources. For example, code A
            // with two transactions and one contract becomes a single group of three entries.
            var array = lookup1.Concat(lookup2).SelectMany(g => g, (g, f) => new { g.Key, f }).ToLookup(f => f.Key, f => f.f).ToArray();

            // This counts distinct vendor codes processed, not rows the database changed.
            updatedRows += array.Length;

            foreach (var sapVendor in array)
            {
                var now = DateTime.Now;
                // Each group holds at least one entry, so First always finds one. The name is
                // taken from the most recently edited entry across both sources.
                var lastRow = (from f in sapVendor orderby f.timeEditing descending select f).First();
                // A new vendor gets creation and editing stamps. An existing one keeps its creator
                // fields and only gets its name and editing stamps updated.
                ctx.CRS_SapVendor
                    .InsertOrUpdate(() => new CRS_SapVendor
                    {
                        timeCreation = now,
                        creatorName = identity.Name,

                        timeEditing = now,
                        editorName = identity.Name,

                        code = sapVendor.Key,
                        VendorName = lastRow.name
                    },
                    f =>
                    new CRS_SapVendor
                    {
                        timeEditing = now,
                        editorName = identity.Name,

                        VendorName = lastRow.name
                    });
            }
        }

        public static bool MatchSapAndVelnenixCompanies(object state)
        {
            // An empty array is passed, and true is returned once the call completes.
            CrsAnaliticHelperEx.MatchSapVelnenix(new string[0]);
            return true;
        }
    }
}
