using crs.model.DrillPlanEditor.Base;

namespace crs.model.DrillPlanEditor.Plan
{
  /// <summary>
  ///   Месторождение плана бурения
  /// </summary>
  public class DrillPlanField : RefItemBase
  {
  }
}
