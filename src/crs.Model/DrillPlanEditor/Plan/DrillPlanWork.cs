using System;
using crs.model.DrillPlanEditor.Base;

namespace crs.model.DrillPlanEditor.Plan
{
  /// <summary>
  ///   Работа плана бурения на скважине части куста (плановая или фактическая из Velnenix)
  /// </summary>
  public class DrillPlanWork : PlanItemBase
  {
    /// <summary>
    ///   Скважина части куста (DrillPlanPartWell.Id)
    /// </summary>
    public Guid PartWellId { get; set; }

    /// <summary>
    ///   Вид работы
    /// </summary>
    public DrillPlanWorkKind Kind { get; set; }

    /// <summary>
    ///   Работа участвует в плане
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    ///   Начало работы
    /// </summary>
    public DateTime? BeginDate { get; set; }

    /// <summary>
    ///   Окончание работы (пусто - работа еще идет)
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    ///   Длительность работы, сут
    /// </summary>
    public double? DurationDays { get; set; }

    /// <summary>
    ///   Проходка, м
    /// </summary>
    public double? Metrage { get; set; }
  }
}
