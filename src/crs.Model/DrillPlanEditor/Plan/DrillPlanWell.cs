using System;
using crs.model.DrillPlanEditor.Base;

namespace crs.model.DrillPlanEditor.Plan
{
  /// <summary>
  ///   Скважина документа плана бурения (Id = CRS_ref_well.dbid)
  /// </summary>
  public class DrillPlanWell : PlanItemBase
  {
    /// <summary>
    ///   Наименование (номер) скважины
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///   Куст скважины (DrillPlanCluster.Id)
    /// </summary>
    public Guid ClusterId { get; set; }

    /// <summary>
    ///   Фактическая скважина Velnenix (заполняется после загрузки плана по CRS_ref_well.uidWSWell)
    /// </summary>
    public Guid? VelnenixWellId { get; set; }

    /// <summary>
    ///   Передвижка на скважину (RefMovement.Id)
    /// </summary>
    public Guid? MovementId { get; set; }

    /// <summary>
    ///   Эта же скважина в предыдущем плане
    /// </summary>
    public Guid? PrevPlanWellId { get; set; }
  }
}
