using crs.model.DrillPlanEditor.Base;

namespace crs.model.DrillPlanEditor.Reference
{
  /// <summary>
  ///   Буровая установка (модель): элемент справочника плана бурения
  /// </summary>
  public class RefRigModel : RefItemBase
  {
  }
}
