using crs.model.DrillPlanEditor.Base;

namespace crs.model.DrillPlanEditor.Reference
{
  /// <summary>
  ///   Вид скважины: элемент справочника плана бурения
  /// </summary>
  public class RefWellKind : RefItemBase
  {
    /// <summary>
    ///   Горизонтальная скважина
    /// </summary>
    public bool IsGs { get; set; }

    /// <summary>
    ///   Многозабойная скважина
    /// </summary>
    public bool IsMz { get; set; }
  }
}
