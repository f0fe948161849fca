/*
 * Links CRS_sap_spp rows to CRS_velnenix_well rows by writing uidVelnenixGtm, in several passes
 * over one context. Two early passes take spp rows that have no link yet and whose parsed deposit,
 * cluster and well names are all set, and match them by well name with drill type, then by well
 * name alone. Afterwards it clears links in memory and in the database, recomputes candidates
 * through the MatchSapWells overload and GetMatchedSpps, and writes back only the values that
 * differ from the stored ones. Each per-row update skips rows flagged manualVelnenixWell, and
 * unmatched localities are logged at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using CodeJam;
using crs.Common;
using Crs.Db;
using LinqToDB;
using LinqToDB.Linq;
using NLog;
using static Crs.CrsHelper;
using static Crs.CrsSapBeTypeEnum;

namespace crs.Helpers
{
    public static partial class CrsIntegrationHelper
    {
        /// <summary>
        /// Returns only the count from the two early passes, while updatedRows grows by that count
        /// plus the rows changed from the reset onward; being ref, it must be initialized by the
        /// caller.
        /// </summary>
        internal static int MatchSapWells(CrsContext ctx, ref int updatedRows)
        {
            var updatedRowsPrev = 0;

            // Its Name is stamped into editorName by every update below.
            var currentWindowsIdentity = WindowsIdentity.GetCurrent();

            var unmatchedSpps = ctx.CRS_sap_spp.Where(f => f.uidVelnenixGtm == null);
            // The null filters run in the database; drillType is then computed in memory and rows
            // whose well name fails TryGetDrillType are dropped, so this array is a fixed snapshot
            // taken before any update.
            var unmatchedSppWells =
                (from f in unmatchedSpps where f.ParsedDepositName != null && f.ParsedClusterName != null && f.ParsedWellName != null
                 select new
                 {
                     f.uidSpp,
                     f.ParsedDepositName,
                     f.ParsedClusterName,
                     f.ParsedWellName,
                 })
                .ToArray()
                .Select(f => new { f.uidSpp, depositName = f.ParsedDepositName, clusterName = f.ParsedClusterName, wellName = f.ParsedWellName, drillType = VelnenixIntegrationHelper.GetDrillType(f.ParsedWellName) })
                .Where(f => VelnenixIntegrationHelper.TryGetDrillType(f.wellName, out _))
                .ToArray()
                ;

            var velnenixWellsNotDeleted = ctx.CRS_velnenix_well.Where(f => !f.isDeleted);
            // drillType is cast to DrillTypeEnum so it compares directly with the drill type
            // parsed from the spp well name.
            var velnenixWellItems =
                (from f in velnenixWellsNotDeleted
                 select new
                 {
                     f.uidVelnenixGtm,
                     f.localityName,
                     f.clusterName,
                     f.wellName,
                     drillType = (DrillTypeEnum)f.drillType,
                 })
                .ToArray();

            //match well
            foreach (var sap in unmatchedSppWells.Where(f => VelnenixIntegrationHelper.TryGetDrillType(f.wellName, out _)))
            {
                // An exact name and drill type match wins; otherwise a same-named well with drill
                // type NTL is accepted, and with neither the row stays unlinked.
                var matchedWell = velnenixWellItems.FirstOrDefault(f => f.wellName == sap.wellName && f.drillType == sap.drillType)
                           ?? velnenixWellItems.FirstOrDefault(f => f.wellName == sap.wellName && f.drillType == DrillTypeEnum.NTL);
                if (matchedWell != null)
                {
                    // The manualVelnenixWell condition keeps hand-made links, so this can add 0
                    // even when a well matched.
                    updatedRowsPrev += ctx.CRS_sap_spp
                        .Where(f => f.uidSpp == sap.uidSpp && !f.manualVelnenixWell)
                        .Set(f => f.uidVelnenixGtm, matchedWell.uidVelnenixGtm)
                        .Set(f => f.timeEditing, DateTime.Now)
                        .Set(f => f.editorName, currentWindowsIdentity.Name)
                        .Update();
                }
            }

            //match well two
            foreach (var sap in unmatchedSppWells.Where(f => VelnenixIntegrationHelper.TryGetDrillType(f.wellName, out _)))
            {
                // Drill type is ignored here and the same snapshot is reused, so a row linked in
                // the first pass is written again with the first same-named well.
                var matchedWells = velnenixWellItems.Where(f => f.wellName == sap.wellName).ToArray();
                if (!matchedWells.Any())
                {
                    // Fallback with spaces removed from the spp name, so a well stored as "12B" is
                    // found for an spp name "12 B".
                    matchedWells = velnenixWellItems.Where(f => f.wellName == sap.wellName.Replace(" ", "")).ToArray();
                }

                // No match skips the row; one or more matches both go on to use the first element,
                // the warning only flagging the ambiguous case.
                switch (matchedWells.Length)
                {
                    case 0:
                        continue;
                    case 1:
                        break;
                    default:
                        Log.Warn($"Сопоставление SPPID '{sap.uidSpp}' и uidVelnenixGtm. Несколько ЗБС в скважине. Необходимо ручное спопоставление");
                        break;
                }

                var matchedWell = matchedWells[0];

                updatedRowsPrev += ctx.CRS_sap_spp
                    .Where(f => f.uidSpp == sap.uidSpp && !f.manualVelnenixWell)
                    .Set(f => f.uidVelnenixGtm, matchedWell.uidVelnenixGtm)
                    .Set(f => f.timeEditing, DateTime.Now)
                    .Set(f => f.editorName, currentWindowsIdentity.Name)
                    .Update();
            }

            // Loads every spp row; changes to these objects stay in memory until written by the
            // per-row updates further down.
            var crsSapSpps = ctx.CRS_sap_spp.ToArray();
            var logInfo = new StringBuilder();
            var logNonExists = new StringBuilder();

            // Corrects spp locations through CorrectLocation, and its sections are read again for
            // the final report.
            var iniFile = new IniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Other2VelnenixLocalities.ini"));

            #region сброс сопоставления

            // Clearing the link here is in memory only; it makes these rows eligible for the
            // uidVelnenixGtm == null filter in the second matching loop.
            foreach (var sppRow in crsSapSpps)
                if (!sppRow.manualVelnenixWell && !sppRow.notCostSpp)
                    sppRow.uidVelnenixGtm = null;
            // Left as a query, so the Contains below becomes a subquery inside the update; that
            // update has no manualVelnenixWell condition.
            var deletedWells = ctx.CRS_velnenix_well.Where(f => f.isDeleted).Select(f => f.uidVelnenixGtm);
            var tmpUpdatedRows = ctx.CRS_sap_spp.Where(f => deletedWells.Contains(f.uidVelnenixGtm.Value)).Set(f => f.uidVelnenixGtm, (Guid?)null).Set(f => f.timeEditing, DateTime.Now).Set(f => f.editorName, currentWindowsIdentity.Name).Update();

            #endregion сброс сопоставления

            // Only wells of companies in IncludedVelnenixDzo with locality, cluster and well names
            // set take part from here on.
            var velnenixActiveWells = ctx.CRS_velnenix_well
                .Where(f => CrsDataHelper.IncludedVelnenixDzo.Contains(f.uidVelnenixCompany))
                .Where(f => !f.isDeleted)
                .Where(f => f.localityName != null)
                .Where(f => f.clusterName != null)
                .Where(f => f.wellName != null)
                .OrderByDescending(f => f.localityName)
                .ThenBy(f => f.clusterName)
                .ThenBy(f => f.wellName)
                .ToList();

            // Groups by company and normalized well name and keeps groups with more than one well,
            // storing only the first well's uid; with three same-named wells in one company, just
            // the first enters the lookup.
            var velnenixWells = velnenixActiveWells
                .Select(f => new { uidVelnenixCompany = f.uidVelnenixCompany, uidVelnenixGtm = f.uidVelnenixGtm, Well = SapWellHelper.ApplyNamingRules(GetNameWell(f.wellName)) })
                .GroupBy(f => new { f.uidVelnenixCompany, f.Well })
                .Where(f => f.Count() > 1)
                .Select(f => new { f.Key.uidVelnenixCompany, f.First().uidVelnenixGtm })
                .ToLookup(f => f.uidVelnenixCompany, f => f.uidVelnenixGtm);

            // Keys are normalized, ini-corrected locations compared case-insensitively; a null
            // correction becomes the key "".
            var sapWells = crsSapSpps.Where(f => !f.notCostSpp && !f.manualVelnenixWell).ToLookup(f => GetNormalName(iniFile.CorrectLocation(f.Location) ?? "", v_company_structure.OilField), StringComparer.InvariantCultureIgnoreCase);
            {
                // Known locality names and the distinct spp locations are passed to
                // AddUnnamedLocalities under the "Sap" key.
                var todoUnnamedLocalities = CrsHelper.CrsToHashSet(velnenixActiveWells.Select(f => f.localityName).Where(f => f != null).Select(f => GetNormalName(f, v_company_structure.OilField)), StringComparer.InvariantCultureIgnoreCase);
                AddUnnamedLocalities(crsSapSpps.Select(f => f.Location).Where(f => f != null).Distinct().ToArray(), iniFile, "Sap", todoUnnamedLocalities);
            }

            logInfo.AppendLine("Не найдено соответствие в САП");
            logInfo.AppendLine("well.dbid\tДО\tМесторождение\tКуст\tСкважина\tНачало бурения\tОкончание бурения");

            #region Первый приоритет соответствия дата (старт скважины), скважина, куст

            // The three passes differ only in the name selector and all append misses to
            // logNonExists.
            var result1 = MatchSapWells(velnenixActiveWells, sapWells, crsSapSpps, f => f.ParsedWellName, logNonExists);

            #endregion Первый приоритет соответствия дата (старт скважины), скважина, куст

            #region Доп доп 1 Приоритет

            var result1_1 = MatchSapWells(velnenixActiveWells, sapWells, crsSapSpps, f => f.Well, logNonExists);

            #endregion Доп доп 1 Приоритет

            #region Доп 1 Приоритет

            var result2 = MatchSapWells(velnenixActiveWells, sapWells, crsSapSpps, f => f.ParsedWellName, logNonExists);

            #endregion Доп 1 Приоритет

            // Collects all candidate rows; the second loop below adds more before the write-back.
            var resultConcat = result1.Concat(result1_1).Concat(result2).ToList();

            //second
            foreach (var velnenixWell in velnenixActiveWells
                .Where(f => f.localityName != null)
                .Where(f => f.clusterName != null && f.wellName != null)
                .OrderBy(f => f.localityName)
                .ThenBy(f => f.clusterName)
                .ThenBy(f => f.wellName))
            {
                // The lookup yields an empty sequence for a missing company, so only wells that
                // head a duplicate-name group go on.
                if (!velnenixWells[velnenixWell.uidVelnenixCompany].Any(f => f == velnenixWell.uidVelnenixGtm))
                {
                    continue;
                }

                var dzoCodes = GetSapBeFromVelnenixCompany(velnenixWell.uidVelnenixCompany);

                // HasFlag requires the spp row's type to hold every flag in dzoCodes; a zero
                // dzoCodes lets every row through.
                foreach (var sap in crsSapSpps.Where(f => f.uidVelnenixGtm == null && GetSapBeType(f.DzoCode).HasFlag(dzoCodes))
                    .Where(f => f.ParsedWellName != null)
                    .Where(f => f.ParsedClusterName != null && f.ParsedDepositName != null)
                    .ToArray())
                {
                    result1 = GetMatchedSpps(velnenixWell, sap, crsSapSpps, f => f.ParsedWellName, logNonExists);

                    result1_1 = GetMatchedSpps(velnenixWell, sap, crsSapSpps, f => f.Well, logNonExists);

                    result2 = GetMatchedSpps(velnenixWell, sap, crsSapSpps, f => f.ParsedWellName, logNonExists);

                    // Distinct drops rows returned by more than one of the three calls.
                    var wells = result1.Concat(result1_1).Concat(result2).Distinct().ToArray();

                    // Overwritten on each inner iteration, so it keeps the list from the last spp
                    // row.
                    velnenixWell.uidSAP = string.Join(";", wells.Select(f => f.uidSpp));
                    resultConcat.AddRange(wells);
                }
            }

            {
                // Current database links keyed by uidSpp; ToDictionary throws if a uidSpp repeats.
                var sppdZbs = ctx.CRS_sap_spp.ToDictionary(f => f.uidSpp, f => f.uidVelnenixGtm);

                foreach (var spp in resultConcat)
                {
                    var parsedZbsGuid = spp.uidVelnenixGtm;
                    var cachedZbs = sppdZbs.CrsGetValueOrDefault(spp.uidSpp);
                    // Only changed links are written, which keeps tmpUpdatedRows to real changes.
                    if (
                        cachedZbs != parsedZbsGuid
                    )
                    {
                        tmpUpdatedRows += ctx.CRS_sap_spp
                            .Where(f => f.uidSpp == spp.uidSpp && !f.manualVelnenixWell)
                            .Set(f => f.uidVelnenixGtm, parsedZbsGuid)
                            .Set(f => f.timeEditing, DateTime.Now)
                            .Set(f => f.editorName, currentWindowsIdentity.Name)
                            .Update();
                    }
                }
            }

            {
                // Trimmed locality names, compared case-insensitively, act as the set of
                // localities that exist.
                var sapDeposits = CrsHelper.CrsToHashSet(velnenixActiveWells.Select(f => f.localityName).Where(f => f != null).Select(f => f.Trim()).Where(f => f != null), StringComparer.InvariantCultureIgnoreCase);
                var sb = new StringBuilder();
                // Takes every value of ini sections having both "Sap" and "Velnenix" keys, minus
                // known localities and blank entries.
                var unnamedDepositList =
                    iniFile.ReadSections().Where(f => f.Value.TryGetValue("Sap", out _) && f.Value.TryGetValue("Velnenix", out _)).SelectMany(f => f.Value.Values)
                        .Except(sapDeposits, StringComparer.InvariantCultureIgnoreCase).Where(f => !string.IsNullOrWhiteSpace(f)).ToArray();
                if (unnamedDepositList.Any())
                {
                    sb.AppendLine("Месторождения СМБ, не найденные в SAP:");
                    foreach (var iniFileItem in unnamedDepositList)
                    {
                        sb.AppendLine(iniFileItem);
                    }
                }

                // This report is written and flushed only when something is missing, unlike
                // logInfo below, which is always written.
                if (sb.Length > 0)
                {
                    CrsHelper.WriteEntry(Log, sb.ToString());
                    CrsHelper.FlushLog();
                }

                logInfo.AppendLine().AppendLine(logNonExists.ToString());
                CrsHelper.WriteEntry(Log, logInfo.ToString());
                CrsHelper.FlushLog();
            }

            updatedRows += updatedRowsPrev + tmpUpdatedRows;
            return updatedRowsPrev;
        }
    }
}
