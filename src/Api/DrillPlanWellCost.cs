using System;

namespace crs.Api
{
  /// <summary>
  ///   Плановая стоимость скважины плана, руб
  /// </summary>
  public class DrillPlanWellCost
  {
    public Guid PlannedWellId { get; set; }

    public double? VmrCost { get; set; }

    public double? DrillingCost { get; set; }

    public double? ExplorationCost { get; set; }

    public double? TotalCost { get; set; }
  }
}
