/*
 * Builds summaries of accrued charges from SAP transactions that carry a charge document mark,
 * with every table read through the caller's identity. Transactions are narrowed by date range and
 * an optional extra predicate, then joined to project elements linked to wells, which can
 * themselves be narrowed by company, locality, cluster or well. The joined rows are loaded into
 * memory, given category, vendor and well names from cached tables, grouped, and summed. Only
 * groups whose total is positive and not treated as zero are returned.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using Crs;
using crs.Api;
using Crs.Db;
using crs.Helpers;

namespace crs.Helpers
{
    public static partial class CrsDataHelper
    {
        /// <summary>
        /// A null filter array means no restriction, while an empty array matches nothing and so
        /// yields an empty result. All supplied filters combine with AND. minTime is inclusive and
        /// maxTime exclusive.
        /// </summary>
        public static SpravkaONachslenii[] GetUnconfirmedDocuments(IIdentity identity, Guid[] uidVelnenixCompanies = null, Guid[] uidVelnenixLocalities = null, Guid[] uidVelnenixClusters = null, Guid[] uidVelnenixGtms = null, DateTime? minTime = null, DateTime? maxTime = null, Expression<Func<CRS_v_sap_transaction, bool>> filterExpression = null)
        {
            using (var db = CreateWellsiteContext())
            {
                var trans = GetTableSapTransaction(db, identity)
                    .Where(f => f.ChargeDocumentMark != null);
                if (minTime.HasValue)
                    trans = trans.Where(f => f.ChargeDate >= minTime.Value);
                // The upper bound is exclusive, so minTime of 1 January and maxTime of 1 February
                // select exactly January's charges.
                if (maxTime.HasValue)
                    trans = trans.Where(f => f.ChargeDate < maxTime.Value);
                if (filterExpression != null)
                    trans = trans.Where(filterExpression);

                // This query is not yet executed; each supplied well filter below adds another
                // Where, so a project element must pass every one of them.
                var sppWithVelnenixWells = GetSppWithVelnenixWellsQuery(db, identity);

                if (uidVelnenixCompanies != null)
                {
                    // The wells are reduced to their identifiers and used as a subquery, so
                    // project elements whose well is outside the chosen companies are dropped.
                    var velnenixWells = DomainQueryHelper.GetTableVelnenixWell(db, identity).Where(f => uidVelnenixCompanies.Contains(f.uidVelnenixCompany)).Select(f => f.uidVelnenixGtm);
                    sppWithVelnenixWells = sppWithVelnenixWells.Where(f => velnenixWells.Contains(f.uidVelnenixGtm.Value));
                }
                if (uidVelnenixLocalities != null)
                {
                    var velnenixWells = DomainQueryHelper.GetTableVelnenixWell(db, identity).Where(f => uidVelnenixLocalities.Contains(f.uidVelnenixLocality)).Select(f => f.uidVelnenixGtm);
                    sppWithVelnenixWells = sppWithVelnenixWells.Where(f => velnenixWells.Contains(f.uidVelnenixGtm.Value));
                }
                if (uidVelnenixClusters != null)
                {
                    var velnenixWells = DomainQueryHelper.GetTableVelnenixWell(db, identity).Where(f => uidVelnenixClusters.Contains(f.uidVelnenixCluster)).Select(f => f.uidVelnenixGtm);
                    sppWithVelnenixWells = sppWithVelnenixWells.Where(f => velnenixWells.Contains(f.uidVelnenixGtm.Value));
                }
                if (uidVelnenixGtms != null)
                {
                    var velnenixWells = DomainQueryHelper.GetTableVelnenixWell(db, identity).Where(f => uidVelnenixGtms.Contains(f.uidVelnenixGtm)).Select(f => f.uidVelnenixGtm);
                    sppWithVelnenixWells = sppWithVelnenixWells.Where(f => velnenixWells.Contains(f.uidVelnenixGtm.Value));
                }

                // ToList runs the database query here, so the name lookups, helper calls and
                // grouping below all run in memory.
                var joined = (
                    from st in trans
                    join spp in sppWithVelnenixWells on st.WorkBreakdownStructure equals spp.uidSpp
                    select new
                    {
                        st.DzoCode,
                        st.calculatedCategory,
                        st.calculatedSubCategory,
                        st.ChargeDate,
                        st.WorkBreakdownStructure,
                        st.InternalContract,
                        st.Contractor,
                        uidVelnenixGtm = spp.uidVelnenixGtm.Value,
                        st.Ammount,
                    }).ToList();

                // ToDictionary throws if two vendors share a code; a contractor code missing from
                // this map later gives a null contractor name.
                var sapVendors = CrsGetTableFromCache<CRS_SapVendor>(db, f => f, false, null, null).ToDictionary(f => f.code, f => f.VendorName);
                // Keyed by the well identifier that the join copied from the project element, and
                // used for the name fields on each summary.
                var velnenix = GetTblVelnenixWellFromCache(db, identity).ToDictionary(f => f.VelnenixGtmId);
                var sapSets = CrsGetTableFromCache<Guid, TblSapCalculationSet>(db, f => f.dbid, false, null);
                // group by
                var spravki = (
                        from o in joined
                        let name = GetCostCategoryName(sapSets, o.calculatedCategory, o.calculatedSubCategory)
                        select new
                        {
                            o.DzoCode,
                            o.calculatedCategory,
                            o.calculatedSubCategory,
                            SetName = name.Item1,
                            SubSetName = name.Item2,
                            o.InternalContract,
                            ContractorName = CrsHelper.CrsGetValueOrDefault(sapVendors, o.Contractor, null),
                            o.ChargeDate,
                            WellId = o.uidVelnenixGtm,
                            o.Ammount,
                        }).GroupBy(f => new
                        {
                            DzoCode = f.DzoCode,
                            UidSet = f.calculatedCategory,
                            SetName = f.SetName,
                            UidSubSet = f.calculatedSubCategory,
                            SubSetName = f.SubSetName,
                            ContractId = f.InternalContract,
                            ContractorName = f.ContractorName,
                            SapravkaDateTime = f.ChargeDate,
                            WellId = f.WellId,
                        }).Select(g =>
                        {
                            // One summary per distinct combination of company code, category,
                            // subcategory, their names, contract, contractor, charge date and
                            // well; for example, two transactions of 40 and 60 matching on all of
                            // these give one summary of 100.
                            var spravka = new SpravkaONachslenii
                            {
                                SapDzoCode = g.Key.DzoCode,
                                UidSet = g.Key.UidSet,
                                SetName = g.Key.SetName,
                                UidSubSet = g.Key.UidSubSet,
                                SubSetName = g.Key.SubSetName,
                                ContractId = g.Key.ContractId,
                                ContractorName = g.Key.ContractorName,
                                SapravkaDateTime = g.Key.SapravkaDateTime,
                                Ammount = (double)g.Sum(f => f.Ammount),
                            };
                            // When the well is missing from the cache, the company, locality,
                            // cluster and well names and WellId stay unset, so such summaries
                            // carry no well reference even though they were grouped by well.
                            var infoVelnenix = CrsHelper.CrsGetValueOrDefault(velnenix, g.Key.WellId, null);
                            if (infoVelnenix != null)
                            {
                                spravka.DzoName = infoVelnenix.DzoShortName;
                                spravka.LocalityName = infoVelnenix.LocalityName;
                                spravka.ClusterName = infoVelnenix.ClusterName;
                                spravka.WellName = infoVelnenix.WellName;
                                spravka.WellId = g.Key.WellId;
                            }
                            return spravka;
                        })
                    .Where(f => f != null && f.Ammount > 0d && FloatHelper.IsZero(f.Ammount) == false);

                // Groups with a negative or zero total, or one FloatHelper.IsZero treats as zero,
                // are dropped; a charge of 100 and a reversal of -100 on the same key therefore
                // produce no summary.
                return spravki.ToArray();
            }
        }
    }
}
