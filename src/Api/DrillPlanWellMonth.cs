using System;
using Dn7WellTypeEnum = Crs.Db.Dn7WellTypeEnum;
using DrillTypeEnum = Crs.Db.DrillTypeEnum;

namespace crs.Api
{
  /// <summary>
  ///   Плановая скважина за месяц: проходка, длительности, события и стоимость месяца
  /// </summary>
  public class DrillPlanWellMonth : ICloneable
  {
    public Guid PlanId { get; set; }

    public DrillTypeEnum PlanDrillType { get; set; }

    /// <summary>
    ///   Плановая скважина
    /// </summary>
    public Guid PlannedWellId { get; set; }

    /// <summary>
    ///   ДЗО
    /// </summary>
    public Guid DzoId { get; set; }

    /// <summary>
    ///   Месторождение
    /// </summary>
    public Guid LocalityId { get; set; }

    /// <summary>
    ///   Тип скважины по ДН-7
    /// </summary>
    public Dn7WellTypeEnum WellType { get; set; }

    /// <summary>
    ///   Подтип скважины по ДН-7 (код Dn7GsEnum / Dn7NnsEnum)
    /// </summary>
    public int Dn7Subtype { get; set; }

    public int WellYear { get; set; }

    public int WellMonth { get; set; }

    /// <summary>
    ///   Первое число месяца
    /// </summary>
    public DateTime Months { get; set; }

    /// <summary>
    ///   Проходка, м
    /// </summary>
    public double Penetration { get; set; }

    /// <summary>
    ///   Длительность ВМР, с
    /// </summary>
    public long VmrDuration { get; set; }

    /// <summary>
    ///   Длительность бурения, с
    /// </summary>
    public long DrillingDuration { get; set; }

    /// <summary>
    ///   Длительность освоения, с
    /// </summary>
    public long ExplorationDuration { get; set; }

    public bool IsBeginVmr { get; set; }

    public bool IsEndVmr { get; set; }

    public bool IsBeginDrilling { get; set; }

    public bool IsEndDrilling { get; set; }

    public bool IsBeginExploration { get; set; }

    public bool IsEndExploration { get; set; }

    public bool IsBeginExploitation { get; set; }

    /// <summary>
    ///   В месяце закончено строительство скважины
    /// </summary>
    public bool IsEndBuilding { get; set; }

    /// <summary>
    ///   Стоимость работ месяца, руб
    /// </summary>
    public double MonthCost { get; set; }

    public double VmrCost { get; set; }

    public double DrillingCost { get; set; }

    public double ExplorationCost { get; set; }

    public double TotalCost { get; set; }

    public object Clone() => MemberwiseClone();
  }
}
