using System;
using Crs.Db;

namespace crs.DrillPlan
{
  /// <summary>
  ///   Плановая скважина плана бурения вместе со сведениями о плане (строка списка плановых скважин).
  ///   Не путать со скважиной документа плана crs.model.DrillPlanEditor.Plan.DrillPlanWell.
  /// </summary>
  public class DrillPlanWell
  {
    /// <summary>
    ///   Идентификатор плана
    /// </summary>
    public Guid PlanId { get; set; }

    /// <summary>
    ///   Идентификатор плановой скважины (CRS_ref_well.dbid)
    /// </summary>
    public Guid PlannedWellId { get; set; }

    /// <summary>
    ///   Год плана
    /// </summary>
    public int PlanYear { get; set; }

    /// <summary>
    ///   Вид бурения плана
    /// </summary>
    public DrillTypeEnum PlanDrillType { get; set; }

    /// <summary>
    /// Display text for PlanDrillType. It is filled separately, and this class does not keep it in
    /// sync with the enum.
    /// </summary>
    public string PlanDrillTypeName { get; set; }

    /// <summary>
    ///   Тип плана
    /// </summary>
    public DrillPlanType PlanTypeId { get; set; }

    /// <summary>
    /// Development and PlanDrilling share one value, so the enum alone cannot tell them apart.
    /// </summary>
    public string PlanTypeName { get; set; }

    /// <summary>
    ///   Статус согласования плана
    /// </summary>
    public DrillPlanStatusEnum PlanStatus { get; set; }

    /// <summary>
    /// Approved and Accepted share the value 1 and the same display names.
    /// </summary>
    public string PlanStatusName { get; set; }

    /// <summary>
    ///   ДЗО плана (строка с Guid)
    /// </summary>
    public string PlanDzoId { get; set; }

    /// <summary>
    ///   Месторождение скважины
    /// </summary>
    public Guid LocalityId { get; set; }

    /// <summary>
    ///   Тип скважины по ДН-7
    /// </summary>
    public Dn7WellTypeEnum Dn7WellType { get; set; }

    /// <summary>
    ///   Подтип скважины по ДН-7 (код Dn7GsEnum / Dn7NnsEnum)
    /// </summary>
    public int? Dn7WellSubType { get; set; }
  }
}
