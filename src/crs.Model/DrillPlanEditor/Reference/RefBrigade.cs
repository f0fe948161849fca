using crs.model.DrillPlanEditor.Base;

namespace crs.model.DrillPlanEditor.Reference
{
  /// <summary>
  ///   Бригада (бурения или освоения): элемент справочника плана бурения
  /// </summary>
  public class RefBrigade : RefItemBase
  {
  }
}
