/*
 * Extends the well summary with plan data: plan identity and status, planned works with rig,
 * contractor and brigade, design parameters of the well and idle-time reasons. Its constructor
 * runs after the WellInfo one. It replaces the inherited month and balance arrays with empty ones
 * and creates an empty Delays, while Works stays null until assigned.
 */
using System;
using LinqToDB;

namespace crs.Api
{
  /// <summary>
  ///   Расширенная информация о скважине, касающаяся её выполнения по плану
  /// </summary>
  public class PlanWellInfo : WellInfo
  {
    /// <summary>
    /// The base class lazy sets read MonthStatItems and NpvItems only on their first ranged query,
    /// so these empty arrays are what they group unless the properties are set again before then.
    /// </summary>
    public PlanWellInfo()
    {
      MonthStatItems = new MonthStatItem[0];
      Delays = new DelayReason[0];
      NpvItems = new NpvBalanceItem[0];
    }

    /// <summary>
    /// Длительность строительства по бурению сметная, сут
    /// </summary>
    public double? DurationDrillingPlanByCluster { get; set; }

    /// <summary>
    ///   Идентификатор плана
    /// </summary>
    public Guid PlanId { get; set; }

    public Guid? PlanCompanyId { get; set; }

    public int? PlanStatus { get; set; }

    public int? PlanYear { get; set; }


    /// <summary>
    /// One planned work: each reference (work, rig, contractor, brigade) is an optional id with its
    /// name, BeginDate and EndDate are required dates, and Movement and Metrage may be absent.
    /// </summary>
    public class PlanWork
    {
      public Guid? RefWorkId { get; set; }
      public string WorkName { get; set; }
      public Guid? RigId { get; set; }
      public string RigName { get; set; }
      public Guid? ContractorId { get; set; }
      public string ContractorName { get; set; }
      public Guid? BrigadeId { get; set; }
      public string BrigadeName { get; set; }

      public DateTime BeginDate { get; set; }

      public DateTime EndDate { get; set; }

      public double? Movement { get; set; }
      public double? Metrage { get; set; }
    }

    public PlanWork[] Works { get; set; }
    public Guid? ActualVelnenixWellId { get; set; }
    public Guid? ActualVelnenixClusterId { get; set; }
    public Guid? ActualVelnenixLocalityId { get; set; }
    public Guid? DpWellKind { get; set; }
    public Guid? DpWellCategory { get; set; }
    public bool DpIsGasWell { get; set; }
    public string DrillBrigade { get; set; }
    public string OsvContractor { get; set; }
    public string OsvBrigade { get; set; }
    public Guid? DpFluidType { get; set; }
    public Guid? DpGeoTarget { get; set; }
    public int IdGeoTarget { get; set; }
    public int? DpNum { get; set; }
    public int? NumInCluster { get; set; }
    public double? DpDepth { get; set; }

    /// <summary>
    ///   Предельное отклонение
    /// </summary>
    public double? PilotPenetration { get; set; }

    /// <summary>
    ///   Плановая дата кустового бурения
    /// </summary>
    public DateTime? ClusterDrillStartDate { get; set; }

    /// <summary>
    ///   Требуемая автономность по дорогам
    /// </summary>
    public int? AutonomyOnRoads { get; set; }

    /// <summary>
    ///   Требуемая автономность по
    /// </summary>
    public bool AutonomyOnPower { get; set; }

    public int CasingCount { get; set; }
    public double? ДиамЭксплКолонны { get; set; }

    /// <summary>
    /// Only code in the same assembly can assign this.
    /// </summary>
    public Guid DrillWellId { get; internal set; }

    /// <summary>
    /// Empty, not null, right after construction.
    /// </summary>
    public DelayReason[] Delays { get; set; }

    /// <summary>
    /// Причина простоя
    /// </summary>
    public class DelayReason
    {
      public Guid ReasonRefId { get; set; }
      public TimeSpan Duration { get; set; }
      public double Length { get; set; }
      public string Description { get; set; }
    }
  }
}
