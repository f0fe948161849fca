/*
 * Links Velnenix well records that have no production id yet to OIS wells, and stores the chosen
 * OIS well id on each match. It loads the unlinked Velnenix wells of the included companies and
 * all named OIS wells. The OIS wells are grouped by their locality name after it is mapped through
 * the Ois section of an ini file and normalized. Each Velnenix well then takes the first matching
 * well from its own locality group. Matches are written back with the current Windows user and
 * time. Unmatched wells, and mapped locality names that are absent from Velnenix, are written to
 * Log.
 */
using crs.Common;
using Crs.Db;
using Crs.Db.Integration.Velnenix;
using LinqToDB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace crs.Helpers
{
    public static partial class CrsIntegrationHelper
    {
        /// <summary>
        /// Runs the whole matching pass inside one wellsite context and returns true after the log
        /// entries are flushed.
        /// </summary>
        public static bool MatchOisAndVelnenixWells(object state)
        {
            var crsIssues = new StringBuilder();
            var allLog = new StringBuilder();
            var currentWindowsIdentity = WindowsIdentity.GetCurrent();
            // The locality map is read from a Data folder under the application base directory.
            var localitiesMapPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Other2VelnenixLocalities.ini");
            var localitiesMapIni = new IniFile(localitiesMapPath);
            using (var db = CrsDataHelper.CreateWellsiteContext())
            {
                // Candidates need locality, cluster and well names and an empty uidProduction, so
                // wells that are already linked are not revisited. The list is materialized once
                // because it is enumerated several more times below.
                var velnenixWells = db.CRS_velnenix_well
                    .Where(f => CrsDataHelper.IncludedVelnenixDzo.Contains(f.uidVelnenixCompany))
                    .Where(f => !f.isDeleted)
                    .Where(f => f.localityName != null)
                    .Where(f => f.clusterName != null)
                    .Where(f => f.wellName != null)
                    .Where(f => f.uidProduction == null)
                    .Select(f => new
                    {
                        f.uidVelnenixWell,
                        f.uidVelnenixCompany,
                        f.localityName,
                        f.clusterName,
                        f.wellName,
                        f.uidNsi,
                        f.drillType,
                        f.uidProduction,
                        f.uidVelnenixCluster,
                        f.dzoShortName,
                        f.isInCluster,
                        actualDrillBegin = f.drillBeginActual,
                        actualDrillEnd = f.drillEndActual,
                        f.isDeleted
                    })
                    .OrderByDescending(f => f.localityName)
                    .ThenBy(f => f.clusterName)
                    .ThenBy(f => f.wellName).ToList();

                var oisWells = db.CRS_ois_well
                    .Where(f => f.localityName != null)
                    .Where(f => f.wellName != null)
                    .Select(f => new
                    {
                        f.wellId,
                        f.dzoId,
                        f.localityName,
                        f.clusterName,
                        f.wellName,
                        isInCluster = string.IsNullOrWhiteSpace(f.clusterName) || f.clusterName != "0"
                    })
                    .ToArray();
                // Grouping wellbores by wellId lets the drill-type check in the loop test for any
                // bore without a query per well.
                var wellbores = db.CRS_ois_wellbore.ToLookup(f => f.wellId);
                var velnenixUnknownLocalitiesNames = new HashSet<string>();
                // Keys are OIS locality names after ini mapping and normalization, compared
                // without case. A Velnenix locality therefore finds its OIS wells by a normalized
                // key, and OIS wells with a blank locality land in no group.
                var oisWellsLookup = oisWells
                    .Where(f => !string.IsNullOrWhiteSpace(f.localityName))
                    .ToLookup(f => GetNormalName(TryMap2VelnenixLocalityName(localitiesMapIni, f.localityName, "Ois"), v_company_structure.Field), StringComparer.InvariantCultureIgnoreCase);

                var velnenixLocalities = CrsHelper.CrsToHashSet(velnenixWells.Select(f => f.localityName).Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => GetNormalName(f, v_company_structure.OilField)), StringComparer.InvariantCultureIgnoreCase);
                AddUnnamedLocalities(oisWells.Select(f => f.localityName).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct().ToArray(), localitiesMapIni, "Ois", velnenixLocalities);

                // This ordering by company short name, locality, cluster and well also sets the
                // order of the unmatched list.
                foreach (var velnenixWell in velnenixWells.OrderBy(f => f.dzoShortName).ThenBy(f => f.localityName).ThenBy(f => f.clusterName).ThenBy(f => f.wellName))
                {
                    var velnenixLocalityName = GetNormalName(velnenixWell.localityName, v_company_structure.OilField);

                    // The always-false predicate yields null typed as the anonymous OIS element,
                    // so the variable can later hold the match found below.
                    var oisWell = oisWellsLookup.SelectMany(f => f).FirstOrDefault(f => false);
                    foreach (var oisWell2 in oisWellsLookup[velnenixLocalityName])
                    {
                        // When drillType is 1, an OIS well with no wellbore rows is skipped.
                        if (velnenixWell.drillType == 1 && !wellbores[oisWell2.wellId].Any()) continue;

                        // The first OIS well in the group whose name passes
                        // MatchWithVelnenixWellName is taken, and later candidates are not
                        // checked.
                        if (!MatchWithVelnenixWellName(velnenixWell.wellName, new[] { oisWell2.wellName })) continue;

                        oisWell = oisWell2;
                        break;
                    }

                    if (oisWell == null)
                    {
                        // Unmatched wells are kept as tab-separated locality, cluster and well
                        // text, and the HashSet drops exact duplicates.
                        velnenixUnknownLocalitiesNames.Add($"{velnenixWell.localityName}\t{velnenixWell.clusterName}\t{velnenixWell.wellName}");
                    }

                    // Each match is saved in its own update statement keyed by uidVelnenixWell,
                    // which also stamps the editor name and edit time.
                    if (oisWell != null && !string.Equals(velnenixWell.uidProduction, oisWell.wellId))
                    {
                        db.CRS_velnenix_well
                            .Where(f => f.uidVelnenixWell == velnenixWell.uidVelnenixWell)
                            .Set(f => f.editorName, currentWindowsIdentity.Name)
                            .Set(f => f.timeEditing, DateTime.Now)
                            .Set(f => f.uidProduction, oisWell.wellId)
                            .Update();
                    }
                }

                // Holds trimmed Velnenix locality names, compared without case, for checking the
                // mapped ini values against.
                var velnenixDzoLocalities = CrsHelper.CrsToHashSet(velnenixWells
                    .Select(f => f.localityName)
                    .Where(f => !string.IsNullOrWhiteSpace(f))
                    .Select(f => f.Trim())
                    .Where(f => !string.IsNullOrWhiteSpace(f)), StringComparer.InvariantCultureIgnoreCase);

                var entryLog = new StringBuilder();
                // Takes values from every ini section named Ois, ignoring case, and reports under
                // the heading below those that are not blank and not a Velnenix locality.
                var items = localitiesMapIni.ReadSections().Where(f => f.Key.Equals("Ois", StringComparison.InvariantCultureIgnoreCase)).SelectMany(section => section.Value.Select(f => f.Value)).Except(velnenixDzoLocalities, StringComparer.InvariantCultureIgnoreCase).Where(f => !string.IsNullOrWhiteSpace(f)).ToArray();
                if (items.Any())
                {
                    entryLog.AppendLine("Месторождения СМБ, не найденные в OIS Production:");
                    foreach (var entry in items)
                        entryLog.AppendLine(entry);
                }
                // This entry is written only when such names exist, unlike the unmatched-well
                // entry below.
                if (entryLog.Length > 0)
                {
                    CrsHelper.WriteEntry(Log, entryLog.ToString());
                    CrsHelper.FlushLog();
                }

                foreach (var name in velnenixUnknownLocalitiesNames)
                    allLog.AppendLine(name);
                // A leading blank line sets off the unmatched-well list, and the entry is written
                // even when that list is empty.
                crsIssues.AppendLine().AppendLine(allLog.ToString());
                CrsHelper.WriteEntry(Log, crsIssues.ToString());
                CrsHelper.FlushLog();
            }

            return true;
        }
    }
}
