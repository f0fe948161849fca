/*
 * Prepares loaded drill-plan data and summarises work schedules per well. AfterLoadProcessing
 * matches plan wells to auxiliary reference records by Id and Dbid, copies the UidWSWell value
 * across, and marks clusters holding more than one well. InitFromWorks reads works grouped by
 * work-item key and sets each stage's begin and end dates on a WellInfo.
 */
using crs.Api;
using crs.model.DrillPlanEditor.Plan;
using CodeJam;
using CodeJam.Collections;
using NPOI.SS.UserModel;
using NPOI.XWPF.UserModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Resources;

namespace crs.Helpers
{
    public static partial class CrsDataHelper
    {
        public static void AfterLoadProcessing(DrillPlanDatas data, IEnumerable<CrsRefWellPlanAuxData> refWellPlanAuxDataItems)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // This is an inner join, so plan wells with no matching Dbid keep their current
            // VelnenixWellId. If two reference records share a Dbid, the later one in sequence
            // order overwrites the earlier.
            data.DrillWell.Join(refWellPlanAuxDataItems, planWell => planWell.Id, refWell => refWell.Dbid, (planWell, refWell) => new { planWell, refWell }).ToList().ForEach(i =>
            {
                i.planWell.VelnenixWellId = i.refWell.UidWSWell;
            });

            foreach (var cluster in data.DrillCluster)
            {
                // The flag is only ever set here, never cleared, so a single-well cluster keeps
                // whatever IsCluster value it loaded with.
                if (data.DrillWell.Where(i => i.ClusterId == cluster.Id).ToList().Count > 1)
                {
                    cluster.IsCluster = true;
                }
            }
        }

        /// <summary>
        /// Indexing an ILookup with an absent key yields an empty sequence, so stages with no works
        /// leave their fields untouched.
        /// </summary>
        private static void InitFromWorks(WellInfo w, ILookup<Guid?, PlanWellInfo.PlanWork> wellWorks)
        {
            {
                var works = wellWorks[DrillPlan.RefWorkItems.Монтаж].ToArray();
                if (works.Any())
                {
                    w.VmrBegin = works.Min(f => f.BeginDate);
                    w.VmrEnd = works.Max(f => f.EndDate);
                }
            }
            {
                // Works under several keys can be merged by adding keys to this array. Currently
                // the array holds just Бурение.
                var works =
                    new[] { DrillPlan.RefWorkItems.Бурение }
                        .SelectMany(f => wellWorks[f])
                        .ToArray();
                if (works.Any())
                {
                    w.DrillBegin = works.Min(f => f.BeginDate);
                    w.DrillEnd = works.Max(f => f.EndDate);
                    // The contractor is taken from the first work, in lookup order, whose name is
                    // not blank.
                    var workOne = works.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.ContractorName));
                    if (workOne != null)
                    {
                        w.DrillCompanyName = workOne.ContractorName;
                        w.DrillCompanyId = workOne.ContractorId;
                    }
                }
            }
            {
                var works = wellWorks[DrillPlan.RefWorkItems.Освоение].ToArray();
                if (works.Any())
                {
                    w.ExplorationBegin = works.Min(f => f.BeginDate);
                    w.ExplorationEnd = works.Max(f => f.EndDate);
                }
            }
            {
                var works = wellWorks[DrillPlan.RefWorkItems.Внр].ToArray();
                if (works.Any())
                {
                    w.VnrBegin = works.Min(f => f.BeginDate);
                    w.VnrEnd = works.Max(f => f.EndDate);
                }
            }
            {
                // Only the begin date is derived for this stage.
                var works = wellWorks[DrillPlan.RefWorkItems.ВводВЭксплуатацию].ToArray();
                if (works.Any())
                {
                    w.ExploitationBegin = works.Min(f => f.BeginDate);
                }
            }
        }

    }
}
