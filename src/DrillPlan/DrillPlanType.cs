using System.ComponentModel.DataAnnotations;

namespace crs.DrillPlan
{
  /// <summary>
  ///   Тип плана бурения (CRS_v_drill_plan.status). Значения упорядочены: план следующего этапа
  ///   имеет больший тип, чем план, из которого он получен.
  /// </summary>
  public enum DrillPlanType
  {
    /// <summary>
    ///   Входящий документ (исходные данные, в расчетах плана не участвует)
    /// </summary>
    [Display(Name = "Входящий документ", ShortName = "Документ")]
    DocumentIn = 0,

    /// <summary>
    ///   План бурения
    /// </summary>
    [Display(Name = "План бурения", ShortName = "План")]
    PlanDrilling = 1,

    /// <summary>
    ///   План бурения (разработки): то же, что <see cref="PlanDrilling"/>
    /// </summary>
    [Display(Name = "План бурения", ShortName = "План")]
    Development = PlanDrilling,
  }
}
