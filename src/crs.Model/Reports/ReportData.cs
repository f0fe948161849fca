/*
 * Carries one report request: which report to build, a date range whose end is inclusive, and an
 * optional object type with an object list.
 */
using System;

namespace crs.model.Reports
{
    /// <summary>
    /// Заявка на построение отчета (строка CRS_report)
    /// </summary>
    public class ReportData
    {
        public Guid Dbid { get; set; }
        public Guid ReportID { get; set; }
        public DateTime DateFrom { get; set; }
        /// <summary>
        /// This end date counts as part of the range, whereas ReportBuilderArg uses an exclusive
        /// upper bound.
        /// </summary>
        public DateTime InclusiveDateTo { get; set; }
        public Guid? ObjectsType { get; set; }
        public Guid[] Objects { get; set; }
        public string CreatorName { get; set; }
        public string ReportName { get; set; }
        public string Args { get; set; }
    }
}
