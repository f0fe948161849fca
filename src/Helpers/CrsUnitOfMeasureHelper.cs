/*
 * Splits each well's report row into one row per unit of measure and fills in that unit's totals.
 * For every well found in the grouped transactions, the well's existing row takes the first unit
 * enumerated, and a clone is appended to the list for each further unit. Each row gets the unit's
 * total amount and the part of it dated before the well's entry in the constructor's date
 * dictionary. It also gets the summed amount of charge-marked transactions, which one database
 * query fetches for all wells before the loop. The list is then re-sorted by well id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using crs.Api;
using Crs.Db;
using crs.Common;

namespace crs.Helpers
{
    /// <summary>
    /// Сумма введенного объема работ, включая документы без i-маркировки
    ///	единицы измерения могут быть разные, сопоставление уникальности (wellid, unitofmeasure)
    /// </summary>
    public class CrsUnitOfMeasureHelper
    {
        private readonly CrsContext _ctx;
        private readonly IIdentity _identity;
        /// <summary>
        /// Keyed by well id and supplied by the caller; it is read once per unit row in
        /// AddUnitOfMeasureRows.
        /// </summary>
        private readonly Dictionary<Guid, DateTime?> _enteredDatesInOF;
        public CrsUnitOfMeasureHelper(CrsContext ctx, IIdentity identity, Dictionary<Guid, DateTime?> enteredDatesInOF)
        {
            _ctx = ctx;
            _identity = identity;
            _enteredDatesInOF = enteredDatesInOF;
        }
        /// <summary>
        /// Mutates rows in place by assigning fields and appending clones, then returns a new list
        /// sorted by WellId. Wells in groupedTransactions without a matching row are skipped. Rows
        /// whose well has no transactions keep their fields untouched. Example: a well with units
        /// "м" and "шт." ends as two rows, the original and one clone.
        /// </summary>
        public List<WellDocOdataItem> AddUnitOfMeasureRows(List<WellDocOdataItem> rows,
            List<WellAndUnitOfMeasureTransactions> groupedTransactions)
        {
            // Collecting the distinct well ids lets the unconfirmed amounts be queried once for
            // all wells rather than per row.
            var uidVelnenixGtms = groupedTransactions.Select(t => t.WellId).Distinct().ToArray();
            var unconfirmedAmmounts = GetUnconfirmedAmmounts(_identity, uidVelnenixGtms);

            // Null units become an empty string. Two groups with the same unit for one well,
            // including null next to "", make the inner ToDictionary throw ArgumentException.
            foreach (var item in groupedTransactions.GroupBy(t => t.WellId)
                .ToDictionary(t => t.Key, g => g.ToDictionary(x => x.UnitOfMeasure ?? string.Empty, f => f.Transactions)))
            {
                var row = rows.FirstOrDefault(t => t.WellId == item.Key);
                if (row != null)
                {
                    // The first unit reuses the original row, so a well with a single unit
                    // produces no extra rows.
                    var isMain = true;
                    foreach (
                        var unitOfMeasureGroup in item.Value
                    )
                    {
                        WellDocOdataItem targetRow;
                        if (isMain)
                        {
                            isMain = false;
                            targetRow = row;
                        }
                        else
                        {
                            // The clone copies only the descriptive well fields listed in
                            // CloneOData; the amounts are assigned just below.
                            targetRow = CloneOData(row);
                            rows.Add(targetRow);
                        }

                        targetRow.UnitOfMeasure = unitOfMeasureGroup.Key;
                        targetRow.Ammount = GetAmmount(unitOfMeasureGroup.Value);
                        // Indexing throws KeyNotFoundException if the date dictionary lacks this
                        // well.
                        targetRow.EnteredSumInOF = GetEnteredSumInOF(unitOfMeasureGroup.Value, _enteredDatesInOF[item.Key]);

                        // The unit is normalised to "" the same way as the keys at the grouping
                        // step, so null units still match. No match leaves the amount at 0.
                        var unconfirmedDocuments =
                            unconfirmedAmmounts.FirstOrDefault(
                                t => t.WellId == item.Key && (t.UnitOfMeasure ?? string.Empty) == unitOfMeasureGroup.Key);

                        targetRow.UnconfirmedDocumentsAmmount = unconfirmedDocuments?.Ammount ?? 0;
                    }
                }
            }

            // OrderBy is stable, so each well's original row stays ahead of the clones appended
            // for it.
            return rows.OrderBy(t => t.WellId).ToList();
        }

        private double GetAmmount(List<CRS_v_sap_transaction> transactions)
        {
            // An empty list gives 0, and the sum is cast to double.
            return (double)transactions.Sum(t => t.Ammount);
        }

        private double GetEnteredSumInOF(List<CRS_v_sap_transaction> transactions, DateTime? dateEnteredInOf)
        {
            // The lifted comparison is false when either date is null, so a null entry date yields
            // 0. Only transactions strictly earlier than the date count; one on the same instant
            // is excluded.
            return (double)transactions.Where(x => dateEnteredInOf > x.TransactionDate).Sum(t => t.Ammount);
        }

        private static WellDocOdataItem CloneOData(WellDocOdataItem source)
        {
            return new WellDocOdataItem
            {
                WellId = source.WellId,
                DzoId = source.DzoId,
                LocalityId = source.LocalityId,
                DzoName = source.DzoName,
                LocalityName = source.LocalityName,
                ClusterName = source.ClusterName,
                WellName = source.WellName,
                Dn7WellType = source.Dn7WellType,
                DrillType = source.DrillType,
                DrillBegin = source.DrillBegin,
                DrillEnd = source.DrillEnd,
                ProjectNumber = source.ProjectNumber,
                Penetration = source.Penetration,
                ExploitationDate = source.ExploitationDate,
                DataVvodaVOsnovnyeFondy = source.DataVvodaVOsnovnyeFondy,
                WellKindId = source.WellKindId
            };
        }
        /// <summary>
        /// Sums charge-marked transactions per (well, unit) pair. The operators are deferred, so
        /// nothing runs until ToList.
        /// </summary>
        private List<WellAndUnitOfMeasureAmmount> GetUnconfirmedAmmounts(IIdentity identity, Guid[] uidVelnenixGtms)
        {
            var unconfirmedDocumentsQuery =
                CrsDataHelper.GetTableSapTransaction(_ctx, identity)
                    .Where(f => f.ChargeDocumentMark != null);

            var sppWithVelnenixWellsQuery = CrsDataHelper
                .GetSppWithVelnenixWellsQuery(_ctx, identity);

            // Keeps only the requested well ids that also appear in the well table returned for
            // this identity.
            var velnenixWells = DomainQueryHelper
                .GetTableVelnenixWell(_ctx, identity)
                .Where(f => uidVelnenixGtms.Contains(f.uidVelnenixGtm))
                .Select(f => f.uidVelnenixGtm);

            var ufmSppWithVelnenixWells = sppWithVelnenixWellsQuery
                .Where(f => velnenixWells.Contains(f.uidVelnenixGtm.Value));

            // This is an inner join on the transaction's WorkBreakdownStructure against the SPP
            // id. Transactions with no matching SPP row of the chosen wells are dropped, and a
            // transaction matching several SPP rows is counted once per match.
            return unconfirmedDocumentsQuery.Join(ufmSppWithVelnenixWells, st => st.WorkBreakdownStructure, spp => spp.uidSpp, (st, spp) => new
                {
                    st.UnitOfMeasure,
                    uidVelnenixGtm = spp.uidVelnenixGtm.Value,
                    st.Ammount
                })
                .GroupBy(t => new { t.uidVelnenixGtm, t.UnitOfMeasure })
                .Select(
                    t =>
                        new WellAndUnitOfMeasureAmmount(t.Key.uidVelnenixGtm, t.Key.UnitOfMeasure, (double)t.Sum(g => g.Ammount)))
                .ToList();
        }
    }
}
