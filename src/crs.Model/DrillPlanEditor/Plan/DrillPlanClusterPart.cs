using System;
using crs.model.DrillPlanEditor.Base;

namespace crs.model.DrillPlanEditor.Plan
{
  /// <summary>
  ///   Часть куста: скважины куста, которые бурит одна буровая установка
  /// </summary>
  public class DrillPlanClusterPart : PlanItemBase
  {
    /// <summary>
    ///   Куст (DrillPlanCluster.Id)
    /// </summary>
    public Guid ClusterId { get; set; }

    /// <summary>
    ///   Часть куста участвует в плане
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    ///   Буровая установка (RefRigModel.Id)
    /// </summary>
    public Guid? RigModelId { get; set; }

    /// <summary>
    ///   Подрядчик бурения (RefContractorDrilling)
    /// </summary>
    public Guid? ContractorDrillingId { get; set; }

    /// <summary>
    ///   Бригада бурения (RefBrigadeDrilling)
    /// </summary>
    public Guid? BrigadeDrillingId { get; set; }

    /// <summary>
    ///   Подрядчик освоения (RefContractorCompletion)
    /// </summary>
    public Guid? ContractorCompletionId { get; set; }

    /// <summary>
    ///   Бригада освоения (RefBrigadeCompletion)
    /// </summary>
    public Guid? BrigadeCompletionId { get; set; }

    /// <summary>
    ///   Плановая дата начала кустового бурения
    /// </summary>
    public DateTime? DrillingBeginDate { get; set; }

    /// <summary>
    ///   Длительность мобилизации буровой установки, сут
    /// </summary>
    public double? MobilizationDuration { get; set; }

    /// <summary>
    ///   Длительность демобилизации буровой установки, сут
    /// </summary>
    public double? DemobilizationDuration { get; set; }
  }
}
