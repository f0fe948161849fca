using crs.model.DrillPlanEditor.Base;

namespace crs.model.DrillPlanEditor.Reference
{
  /// <summary>
  ///   Передвижка буровой установки: элемент справочника плана бурения
  /// </summary>
  public class RefMovement : PlanItemBase
  {
    /// <summary>
    ///   Расстояние передвижки
    /// </summary>
    public double? Distance { get; set; }
  }
}
