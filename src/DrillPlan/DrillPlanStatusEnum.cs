using System.ComponentModel.DataAnnotations;

namespace crs.DrillPlan
{
  /// <summary>
  ///   Статус согласования плана бурения (CRS_v_drill_plan.reviewStatus). Те же значения, что
  ///   у <see cref="DrillPlanStatus"/>; больший статус - более утвержденный план.
  /// </summary>
  public enum DrillPlanStatusEnum
  {
    /// <summary>
    ///   Черновик (не утвержден)
    /// </summary>
    [Display(Name = "Черновик", ShortName = "Черновик")]
    Draft = 0,

    /// <summary>
    ///   Утвержден
    /// </summary>
    [Display(Name = "Утвержден", ShortName = "Утв.")]
    Approved = 1,

    /// <summary>
    ///   Принят: то же, что <see cref="Approved"/>
    /// </summary>
    [Display(Name = "Утвержден", ShortName = "Утв.")]
    Accepted = Approved,
  }
}
