using System;
using crs.model.DrillPlanEditor.Plan;

namespace crs.DrillPlan
{
  /// <summary>
  ///   Вид работы редактора плана бурения, которому соответствует работа справочника
  ///   (ставится на поля <see cref="RefWorkItems"/>)
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
  public sealed class WorkKindAttribute : Attribute
  {
    /// <summary>
    /// Kind is fixed at construction. Fields of RefWorkItems without this attribute have no editor
    /// work kind.
    /// </summary>
    public WorkKindAttribute(DrillPlanWorkKind kind)
    {
      Kind = kind;
    }

    /// <summary>
    ///   Вид работы плана бурения
    /// </summary>
    public DrillPlanWorkKind Kind { get; }
  }
}
