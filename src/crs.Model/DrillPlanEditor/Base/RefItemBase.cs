namespace crs.model.DrillPlanEditor.Base
{
  /// <summary>
  ///   Элемент справочника документа плана бурения: идентификатор и наименование
  /// </summary>
  public abstract class RefItemBase : PlanItemBase
  {
    /// <summary>
    ///   Наименование
    /// </summary>
    public string Name { get; set; }
  }
}
