/*
 * Planned start and end dates for each work stage of one well in a drill plan.
 */
using System;

namespace crs.Api
{
  /// <summary>
  ///   Плановые даты работ по скважине плана (по CRS_drill_work)
  /// </summary>
  public class DrillPlanWellDates
  {
    public Guid PlanId { get; set; }

    public Guid PlannedWellId { get; set; }

    public DateTime? VmrTimeBegin { get; set; }

    public DateTime? VmrTimeEnd { get; set; }

    /// <summary>
    /// Only the drilling dates are non-nullable; the other stage dates may be absent.
    /// </summary>
    public DateTime DrillingTimeBegin { get; set; }

    public DateTime DrillingTimeEnd { get; set; }

    public DateTime? ExplorationTimeBegin { get; set; }

    public DateTime? ExplorationTimeEnd { get; set; }

    public DateTime? ExploitationTimeBegin { get; set; }
  }
}
