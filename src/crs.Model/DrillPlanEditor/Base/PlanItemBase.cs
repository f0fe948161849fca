using System;

namespace crs.model.DrillPlanEditor.Base
{
  /// <summary>
  ///   Элемент документа плана бурения с идентификатором
  /// </summary>
  public abstract class PlanItemBase
  {
    /// <summary>
    ///   Идентификатор элемента
    /// </summary>
    public Guid Id { get; set; }
  }
}
