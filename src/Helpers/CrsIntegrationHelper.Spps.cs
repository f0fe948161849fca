/*
 * Synchronises CRS_sap_spp with the WBS elements found in SAP transactions, then refreshes SAP
 * amounts on contract documents. UpdateSpps takes the aggregates built by GetSppItems2 and keeps
 * one variant per WBS. It sets the dn7 type flags, then inserts missing rows or updates rows whose
 * compared values changed, adding affected row counts to the caller's updatedRows. It then runs
 * CalculateMtoTzr and UpdateLotusSapAmmount in that order. It writes the log text collected in a
 * shared StringBuilder only at the very end.
 */
using System;
using System.Linq;
using System.Security.Principal;
using Crs.Db;
using LinqToDB;
using LinqToDB.Data;
using NLog;
using System.Text.RegularExpressions;
using System.Text;
using CodeJam;
using CodeJam.Collections;

namespace crs.Helpers
{
    public static partial class CrsIntegrationHelper
    {
        /// <summary>
        /// СПП из проводок SAP доступных ДЗО: наименование, ДЗО, месторождение, группа и скважина SAP,
        /// месторождение, куст и скважина, разобранные из наименования СПП по шаблонам ДЗО (SppHelper),
        /// даты первой и последней проводки и сумма
        /// </summary>
        private static SppInfo[] GetSppItems2(Crs.Db.CrsContext ctx, IIdentity identity, StringBuilder log)
        {
            var dzos = CrsDataHelper.IncludedSapDzo;
            // Grouping on the WBS together with its name, DZO, deposit, group and well means one
            // WBS yields several rows when transactions disagree on any of these columns; each row
            // carries its own date range and amount sum.
            var items = (
                    from f in ctx.CRS_SapTransaction
                    where f.WorkBreakdownStructure != null && dzos.Contains(f.DzoCode)
                    group f by new { f.WorkBreakdownStructure, f.WorkBreakdownStructureName, f.DzoCode, f.DzoName, f.DepositName, f.Group, f.Well }
                    into g
                    select new SppInfo
                    {
                        uidSpp = g.Key.WorkBreakdownStructure,
                        SppName = g.Key.WorkBreakdownStructureName,
                        DzoCode = g.Key.DzoCode,
                        DzoName = g.Key.DzoName,
                        DepositName = g.Key.DepositName,
                        ClusterName = g.Key.Group,
                        WellName = g.Key.Well,
                        minTransactionDate = g.Min(f => f.TransactionDate),
                        maxTransactionDate = g.Max(f => f.TransactionDate),
                        Ammount = (double)g.Sum(f => f.Ammount),
                    })
                .ToArray();

            foreach (var item in items.Where(f => f.SppName != null))
            {
                // Patterns from the with-cluster map are tried before those from the
                // without-cluster map for the item's DZO, and the first successful match wins; a
                // null DzoCode is looked up as an empty key.
                var match = SppHelper.DefaultWithClusterMap.CrsGetValueOrDefault(item.DzoCode ?? "")
                    .CrsEmptyIfNull()
                    .Concat(SppHelper.DefaultWoClusterMap.CrsGetValueOrDefault(item.DzoCode ?? "").CrsEmptyIfNull())
                    .Select(f => f.Match(item.SppName))
                    .FirstOrDefault(f => f.Success);
                // With no matching pattern the parsed fields are left unset and the item is still
                // returned.
                if (match == null)
                    continue;

                // Named groups ln, cn and wn are optional per pattern; a group that did not take
                // part gives null rather than an empty string, and values are trimmed.
                item.ParsedDepositName = match.Groups["ln"].Success ? match.Groups["ln"].Value.Trim() : null;
                item.ParsedClusterName = match.Groups["cn"].Success ? match.Groups["cn"].Value.Trim() : null;
                item.ParsedWellName = match.Groups["wn"].Success ? match.Groups["wn"].Value.Trim() : null;
            }

            log.AppendFormat("Spp items for {0}: {1}", identity.Name, items.Length).AppendLine();
            return items;
        }

        public static void UpdateSpps(Crs.Db.CrsContext ctx, IIdentity identity, ref int updatedRows)
        {
            var sbLog = new StringBuilder();
            sbLog.AppendLine("UpdateSpps");
            sbLog.AppendFormat("User: {0}", identity.Name).AppendLine();
            sbLog.AppendFormat("Roles: {0}", string.Join(", ", CrsDataHelper.GetRolesForUser(identity))).AppendLine();
            sbLog.AppendFormat("IncludedSapDzo: {0}", string.Join(", ", CrsDataHelper.IncludedSapDzo)).AppendLine();
            
            // Collapses the duplicates produced by GetSppItems2 to one row per uidSpp, choosing
            // the variant whose latest transaction is newest, so name, DZO and location follow the
            // most recent postings.
            SppInfo[] sppInfos = (
                from f in GetSppItems2(ctx, identity, sbLog)
                group f by f.uidSpp into g
                select g.AsArray().Any() ? g.OrderByDescending(f => f.maxTransactionDate).First() : null
                ).Where(f => f != null).ToArray();
            sbLog.AppendFormat("Spp from transactions: {0}", sppInfos.Length).AppendLine();

            // Stored rows are keyed case-insensitively, so a WBS whose case differs from the
            // stored one still finds its row; stored keys differing only in case would make
            // ToDictionary throw.
            var sppDic = ctx.CRS_sap_spp.ToDictionary(f => f.uidSpp, StringComparer.InvariantCultureIgnoreCase);
            sbLog.AppendFormat("Spp in [CRS].[sap_spp]: {0}", sppDic.Count).AppendLine();
            var sapTransactionsAll = ctx.CRS_SapTransaction.Where(f => f.WellType != null);

            // Well types are collected per WBS from every transaction with a well type, without
            // the DZO filter used in GetSppItems2.
            var spp_wellTypesAndTemps = (
                from f in sapTransactionsAll
                select new { f.WorkBreakdownStructure, f.WellType, f.timeEditing }
            ).ToLookup(f => f.WorkBreakdownStructure);

            // Each pair reads the same field from the stored row (F1) and the fresh item (F2) for
            // the change check below.
            var comps = new[]
                {
                    new Comp { F1 = f => f.SppName, F2 = f => f.SppName },
                    new Comp { F1 = f => f.DzoCode, F2 = f => f.DzoCode },
                    new Comp { F1 = f => f.DepositName, F2 = f => f.DepositName },
                    new Comp { F1 = f => f.ParsedDepositName, F2 = f => f.ParsedDepositName },
                    new Comp { F1 = f => f.ClusterName, F2 = f => f.ClusterName },
                    new Comp { F1 = f => f.ParsedClusterName, F2 = f => f.ParsedClusterName },
                    new Comp { F1 = f => f.WellName, F2 = f => f.WellName },
                    new Comp { F1 = f => f.ParsedWellName, F2 = f => f.ParsedWellName }
                };

            var sppEndRegex = new Regex(@"^\d+\.\d+\.\d\d-(?<end>.*)");
            foreach (var sppInfo in sppInfos)
            {
                if (sppInfo.uidSpp == "1105071.30102-0000-05330")
                {
                    Console.WriteLine(sppInfo);
                }
                // Default classification is type 1, subtype 0; the checks below can only switch it
                // to type 0, subtype 1, never back.
                sppInfo.dn7Type = 1;
                sppInfo.dn7SubType = 0;

                // Uses the well type of the most recently edited transaction; a WBS absent from
                // the lookup yields an empty sequence and therefore null.
                var wellType =
                    spp_wellTypesAndTemps[sppInfo.uidSpp]
                        .OrderByDescending(f => f.timeEditing)
                        .Select(f => f.WellType)
                        .FirstOrDefault();

                // Only the exact SAP well type "01" marks the WBS as type 0, subtype 1.
                if (!string.IsNullOrWhiteSpace(wellType) && wellType == "01")
                {
                    sppInfo.dn7Type = 0;
                    sppInfo.dn7SubType = 1;
                }

                // The letter "Г" in the first available well name, checked case-insensitively in
                // the order manual, parsed, SAP, also sets type 0, subtype 1; the later names are
                // consulted only when the earlier ones lack it.
                if (sppInfo.ManualWellName != null && sppInfo.ManualWellName.IndexOf("Г", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    sppInfo.dn7Type = 0;
                    sppInfo.dn7SubType = 1;
                }
                else if (sppInfo.ParsedWellName != null && sppInfo.ParsedWellName.IndexOf("Г", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    sppInfo.dn7Type = 0;
                    sppInfo.dn7SubType = 1;
                }
                else if (sppInfo.WellName != null && sppInfo.WellName.IndexOf("Г", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    sppInfo.dn7Type = 0;
                    sppInfo.dn7SubType = 1;
                }

                // For a uidSpp like "12.34.56-ABC" the end group captures "ABC"; that suffix
                // decides notCostSpp, which is stored only for new rows.
                Group group = sppEndRegex.Match(sppInfo.uidSpp).Groups["end"];
                bool notCostSpp = (group != null && group.Success && InvalidSppWellNameChars.Contains(group.Value));
                // One timestamp is shared by the creation and editing stamps of a row.
                DateTime now = DateTime.Now;
                var tbl = sppDic.CrsGetValueOrDefault(sppInfo.uidSpp);
                if (tbl == null)
                {
                    tbl = new CRS_sap_spp
                    {
                        uidSpp = sppInfo.uidSpp,
                        SppName = sppInfo.SppName,
                        DzoCode = sppInfo.DzoCode,
                        DepositName = sppInfo.DepositName,
                        ParsedDepositName = sppInfo.ParsedDepositName,
                        ClusterName = sppInfo.ClusterName,
                        ParsedClusterName = sppInfo.ParsedClusterName,
                        WellName = sppInfo.WellName,
                        ParsedWellName = sppInfo.ParsedWellName,
                        notCostSpp = notCostSpp,
                        creatorName = identity.Name,
                        timeCreation = now,
                        editorName = identity.Name,
                        timeEditing = now,
                        minTransactionDate = sppInfo.minTransactionDate,
                        maxTransactionDate = sppInfo.maxTransactionDate,
                        dn7Type = sppInfo.dn7Type,
                        dn7SubType = sppInfo.dn7SubType,
                        sapWellType = wellType
                    };

                    sbLog.AppendFormat("Added spp: {0}", sppInfo.uidSpp).AppendLine();
                    // Insert returns the affected row count, which is added to the caller's total.
                    int insertedRows = ctx.Insert(tbl);
                    // Registering the new row matters because grouping at the top is
                    // case-sensitive: a second uidSpp differing only in case then reaches the
                    // update branch instead of inserting again.
                    sppDic.Add(sppInfo.uidSpp, tbl);
                    updatedRows += insertedRows;

                }
                else
                {
                    // String fields are compared case-sensitively even though the row lookup
                    // ignores case, so a change of letter case alone also triggers an update.
                    if (comps.Any(c => !string.Equals(c.F1(tbl), c.F2(sppInfo), StringComparison.InvariantCulture)) ||
                        sppInfo.maxTransactionDate != tbl.maxTransactionDate || sppInfo.minTransactionDate != tbl.minTransactionDate ||
                        wellType != tbl.sapWellType || sppInfo.dn7Type != tbl.dn7Type || sppInfo.dn7SubType != tbl.dn7SubType)
                    {
                        // Rewrites every compared field plus editor and edit time; creator fields
                        // and notCostSpp are kept as stored.
                        updatedRows += ctx.CRS_sap_spp.Where(f => f.uidSpp == sppInfo.uidSpp).Update(f => new CRS_sap_spp
                        {
                            uidSpp = sppInfo.uidSpp,
                            SppName = sppInfo.SppName,
                            DzoCode = sppInfo.DzoCode,
                            DepositName = sppInfo.DepositName,
                            ParsedDepositName = sppInfo.ParsedDepositName,
                            ClusterName = sppInfo.ClusterName,
                            ParsedClusterName = sppInfo.ParsedClusterName,
                            WellName = sppInfo.WellName,
                            ParsedWellName = sppInfo.ParsedWellName,
                            editorName = identity.Name,
                            timeEditing = now,
                            minTransactionDate = sppInfo.minTransactionDate,
                            maxTransactionDate = sppInfo.maxTransactionDate,
                            dn7Type = sppInfo.dn7Type,
                            dn7SubType = sppInfo.dn7SubType,
                            sapWellType = wellType
                        });
                        sbLog.AppendFormat("Updated spp: {0}", sppInfo.uidSpp).AppendLine();
                    }
                }
            }

            // Runs after all WBS rows are written, so both follow-up steps see the refreshed
            // table.
            CalculateMtoTzr(ctx, ref updatedRows);
            UpdateLotusSapAmmount(ctx, identity, ref updatedRows);

            // The log is written only after every step succeeds; an exception earlier discards the
            // collected text.
            CrsHelper.WriteEntry(Log, sbLog.ToString());
            CrsHelper.FlushLog();
        }

        /// <summary>
        /// Recomputes, for each DZO code present in CRS_sap_spp, the SAP amount of every contract
        /// document of that branch from transactions visible to the identity.
        /// </summary>
        static void UpdateLotusSapAmmount(Crs.Db.CrsContext ctx, IIdentity identity, ref int updatedRows)
        {
            var dzoCodes = ctx.CRS_sap_spp.Select(f => f.DzoCode).Distinct().ToArray();
            foreach (var dzo in dzoCodes)
            {
                var trans = CrsDataHelper.GetTableSapTransaction(ctx, identity)
                    .Where(f => f.DzoCode == dzo)
                    .Where(f => f.InternalContract != null);

                // Sums are made per raw contract id, but the lookup key is the normalised id, so
                // two raw ids that normalise alike both end up under one key and are added
                // together below.
                var transDic = (
                    from f in trans
                    group new { f.InternalContract, f.Ammount } by f.InternalContract into g
                    select new { g.Key, Ammount = g.Sum(f => f.Ammount) }).ToLookup(f => NormalizeContractId(f.Key), f => f.Ammount);

                var docContracts = ctx.CRS_doc_contract.Where(f => f.lotusBranchCode == dzo);

                // DistinctBy keeps a single document per externalID so ToDictionary cannot fail on
                // repeats; other documents sharing that externalID are not updated.
                var docContractDic = (
                    from f in docContracts
                    select new {f.dbid, f.externalID, f.sapAmmount}).
                    DistinctBy(f => f.externalID).
                    ToDictionary(f => f.externalID, f => new {f.dbid, f.sapAmmount});

                foreach (var pair in docContractDic)
                {
                    string normExternalID = NormalizeContractId(pair.Key);
                    // Null means no transactions matched, kept apart from a real zero sum; sums of
                    // 100 and -30 under one key give 70.
                    decimal? sapAmmount = transDic[normExternalID].AsArray().Length == 0 ? null : (decimal?) transDic[normExternalID].Sum();
                    // Only changed amounts are written, and null versus a value counts as a
                    // change.
                    if (pair.Value.sapAmmount != sapAmmount)
                    {
                        updatedRows += ctx.CRS_doc_contract.Where(f => f.dbid == pair.Value.dbid)
                            .Set(f => f.sapAmmount, sapAmmount)
                            .Update();
                    }
                }
            }
        }
    }
}
