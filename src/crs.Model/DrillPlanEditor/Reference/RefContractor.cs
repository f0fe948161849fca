using crs.model.DrillPlanEditor.Base;

namespace crs.model.DrillPlanEditor.Reference
{
  /// <summary>
  ///   Подрядчик (бурения или освоения): элемент справочника плана бурения
  /// </summary>
  public class RefContractor : RefItemBase
  {
  }
}
