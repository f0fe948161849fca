/*
 * Links SAP vendors to company reference records and returns a list of names that were linked or
 * already were. It first loads the contract vendor codes, the vendor rows (optionally filtered by
 * the given codes), the companies and the contractor usage into memory. It then walks each
 * contract vendor. A stored link that no longer points to a known company is redirected through
 * DB_map, and an unlinked vendor is matched by company names found inside its vendor name, with
 * contractor usage breaking ties. Updates go to CRS_SapVendor at once within one context, and a
 * final pass appends vendor names whose in-memory link points to a known company.
 */
using Crs.Db;
using Crs.Db.Integration.Velnenix;
using LinqToDB;
using LinqToDB.Data;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Principal;
using System.Net.Sockets;
using System.Collections.Concurrent;
using NPOI;
using NPOI.XWPF.Extractor;
using CodeJam.Collections;
using System.IO.Ports;
using System.Dynamic;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;

namespace crs.Helpers
{
    public static partial class CrsAnaliticHelperEx
    {
        /// <summary>
        /// An empty sapCodes loads every vendor row; otherwise only the given codes are loaded,
        /// while the loop still walks every contract vendor code and skips those not loaded.
        /// </summary>
        public static List<string> MatchSapVelnenix(params string[] sapCodes)
        {
            using (var ctx = CrsDataHelper.CreateWellsiteContext())
            {
                var notStProcessedSapVelnenixItem = new List<string>();

                var sapVendors = ctx.CRS_SapContract
                    .Select(f => f.Vendor)
                    .Distinct()
                    .ToArray();

                // ToDictionary throws if two loaded vendor rows share a code.
                var mapSapVendor = (sapCodes.Length == 0
                    ? ctx.CRS_SapVendor
                    : ctx.CRS_SapVendor.Where(t => sapCodes.Contains(t.code)))
                    .ToDictionary(f => f.code);

                // This snapshot is taken before any update, so later checks see only the companies
                // that existed at call start.
                var mapVelnenixCompany = ctx.REF_company
                    .Select(f => new { f.dbid, f.fullName })
                    .ToDictionary(f => f.dbid);

                // A lookup gives an empty sequence for a company with no contractor rows, so
                // Count() below yields 0 for it.
                var usedVelnenixCompanies = ctx.CRS_velnenix_well_contractor.ToLookup(f => f.uidContractor);

                foreach (var sapVendorCode in sapVendors)
                {
                    var sapVendor = CrsHelper.CrsGetValueOrDefault(mapSapVendor, sapVendorCode);

                    // Contract vendors with no loaded vendor row are skipped.
                    if (sapVendor != null)
                    {
                        if (sapVendor.uidVelnenixCompany != null && !mapVelnenixCompany.ContainsKey(sapVendor.uidVelnenixCompany.Value))
                        {
                            // DB_map translates a stale company id into its replacement in
                            // REF_company.
                            var tableUpdate = ctx.DB_map
                                .Where(f => f.srcDbid == sapVendor.uidVelnenixCompany.Value && f.dstTable == "REF_company");

                            var newVelnenixVendor = tableUpdate
                                .Select(f => f.dstDbid)
                                .FirstOrDefault();

                            // FirstOrDefault gives Guid.Empty when no mapping row exists. The link
                            // is then only logged and left unchanged, and the vendor falls through
                            // to name matching below.
                            if (newVelnenixVendor == default(Guid))
                            {
                                string message = string.Format("{0}. Ранее сопоставленый идентификатор ({1}) не найден в СМБ",
                                    sapVendor.VendorName, sapVendor.uidVelnenixCompany.Value);

                                CrsDataHelper.LogEvent(WindowsIdentity.GetCurrent(), CeresModule.SvcId, CeresModule.SvcName, message);
                            }
                            else
                            {
                                // The in-memory value is set as well because the check below and
                                // the final pass both read it.
                                sapVendor.uidVelnenixCompany = newVelnenixVendor;

                                ctx.CRS_SapVendor
                                    .Where(t => t.code == sapVendorCode)
                                    .Set(f => f.uidVelnenixCompany, newVelnenixVendor)
                                    .Update();

                                var company = ctx.GetTable<REF_company>()
                                    .FirstOrDefault(t => t.dbid == newVelnenixVendor);

                                // The ?. operator adds null when the new id has no REF_company
                                // row.
                                notStProcessedSapVelnenixItem.Add(company?.fullName);
                            }
                        }

                        // This also holds right after a remap to a company already in the
                        // snapshot, so a redirected vendor skips name matching.
                        if (sapVendor.uidVelnenixCompany != null && mapVelnenixCompany.ContainsKey(sapVendor.uidVelnenixCompany.Value))
                            continue;

                        // A company is a candidate when its full name is a substring of the vendor
                        // name, for example "Drill Co" for vendor "Drill Co Ltd". The comparison
                        // is ordinal and case-sensitive.
                        var velnenixVendors = mapVelnenixCompany.Values
                            .Where(f => f.fullName != null && sapVendor.VendorName.Contains(f.fullName)).ToArray();

                        switch (velnenixVendors.Length)
                        {
                            case 0:
                                break;
                            case 1:
                                // Only the database row changes here, not sapVendor, so the final
                                // pass does not count this link.
                                ctx.CRS_SapVendor
                                    .Where(t => t.code == sapVendor.code)
                                    .Set(f => f.uidVelnenixCompany, velnenixVendors[0].dbid)
                                    .Update();

                                var companyOne = ctx.GetTable<REF_company>()
                                    .FirstOrDefault(t => t.dbid == velnenixVendors[0].dbid);

                                notStProcessedSapVelnenixItem.Add(companyOne.fullName);
                                break;
                            default:
                                // With several candidates, the one used by the most
                                // well-contractor rows wins: A with 3 rows beats B with 1. Element
                                // 0 of the helper's result is taken.
                                var maxCntVelnenixVendor = EnumerableHelper
                                    .MaxBy(velnenixVendors, f => usedVelnenixCompanies[f.dbid].Count());

                                if (maxCntVelnenixVendor.Count > 0)
                                {
                                    ctx.CRS_SapVendor
                                        .Where(t => t.code == sapVendor.code)
                                        .Set(f => f.uidVelnenixCompany, maxCntVelnenixVendor[0].dbid)
                                        .Update();
                                }

                                var companyDouble = ctx.GetTable<REF_company>()
                                   .FirstOrDefault(t => t.dbid == maxCntVelnenixVendor[0].dbid);

                                notStProcessedSapVelnenixItem.Add(companyDouble.fullName);
                                break;
                        }
                    }
                }
                // This pass walks every loaded vendor, not only contract ones, so the list mixes
                // company names from above with vendor names, and a remapped vendor can add one of
                // each.
                foreach (var sap in mapSapVendor.Values.Where(sap => sap.uidVelnenixCompany.HasValue))
                {
                    if (mapVelnenixCompany.ContainsKey(sap.uidVelnenixCompany.Value))
                    {
                        notStProcessedSapVelnenixItem.Add(sap.VendorName);
                    }
                }
                return notStProcessedSapVelnenixItem;
            }
        }
    }
}
