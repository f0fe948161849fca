using System;

namespace crs.model.DrillPlanEditor.Plan
{
  /// <summary>
  ///   Статистика плана бурения по скважине части куста за месяц
  /// </summary>
  public class DrillPlanStatistic
  {
    /// <summary>
    ///   Скважина части куста (DrillPlanPartWell.Id)
    /// </summary>
    public Guid PartWellId { get; set; }

    /// <summary>
    /// Calendar year of the month; together with PartWellId and Month it forms the unique key in
    /// CreateDrillPlanStatistics.
    /// </summary>
    public int Year { get; set; }

    /// <summary>
    /// Calendar month from DateTime.Month, 1 to 12.
    /// </summary>
    public int Month { get; set; }

    /// <summary>
    ///   Проходка, м
    /// </summary>
    public double? Metrage { get; set; }

    /// <summary>
    ///   Длительность ВМР, сут
    /// </summary>
    public double? VmrDuration { get; set; }

    /// <summary>
    ///   Длительность бурения, сут
    /// </summary>
    public double? DrillingDuration { get; set; }

    /// <summary>
    ///   Длительность освоения, сут
    /// </summary>
    public double? CompletionDuration { get; set; }
  }
}
