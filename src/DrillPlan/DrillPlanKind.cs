namespace crs.DrillPlan
{
  /// <summary>
  ///   Вид плана бурения (CRS_v_drill_plan.uidKind)
  /// </summary>
  public enum DrillPlanKind
  {
    /// <summary>
    ///   Не указан
    /// </summary>
    Unknown = 0,

    /// <summary>
    ///   Эксплуатационное бурение (наклонно-направленные скважины)
    /// </summary>
    PlanCommon = 1,

    /// <summary>
    ///   Капитальный ремонт скважин, зарезка боковых стволов (горизонтальные стволы)
    /// </summary>
    Krs = 2,

    /// <summary>
    ///   Разведочное бурение
    /// </summary>
    Exploratory = 3,
  }
}
