/*
 * Bundles a well with its contractor lines, NPV items and three NPV totals; the totals are stored
 * values, not computed here from the items.
 */
using System.Collections.Generic;
using crs.Api;


namespace crs.model.MergedResult
{
    public class WellInfoMergedResult
    {
        public WellInfo Well { get; set; }

        public WellCardItem.WellContractorLineInfo[] Contractors { get; set; }

        public List<WellCardItem.WellNpvItem> WellNpvItems { get; set; }

        public double TotalNpvDuration { get; set; }

        public double TotalNpvPc { get; set; }

        public double NpvDrillingDurationTotal { get; set; }
    }
}
