namespace crs.DrillPlan
{
  /// <summary>
  ///   Статус согласования плана бурения для отбора планов (CRS_v_drill_plan.reviewStatus);
  ///   значения совпадают с <see cref="DrillPlanStatusEnum"/>
  /// </summary>
  public enum DrillPlanStatus
  {
    /// <summary>
    ///   Черновик (не утвержден)
    /// </summary>
    Draft = 0,

    /// <summary>
    ///   Утвержден
    /// </summary>
    Approved = 1,

    /// <summary>
    ///   Действующий: утвержденный план, то же, что <see cref="Approved"/>
    /// </summary>
    Active = Approved,
  }
}
