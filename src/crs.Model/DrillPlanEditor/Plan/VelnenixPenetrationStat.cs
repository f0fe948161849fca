using System;

namespace crs.model.DrillPlanEditor.Plan
{
  /// <summary>
  ///   Фактическая проходка скважины Velnenix за месяц, отнесенная к скважине части куста плана
  /// </summary>
  public class VelnenixPenetrationStat
  {
    /// <summary>
    ///   Скважина части куста (DrillPlanPartWell.Id)
    /// </summary>
    public Guid PartWellId { get; set; }

    /// <summary>
    ///   Скважина (ГТМ) Velnenix
    /// </summary>
    public Guid VelnenixWellId { get; set; }

    /// <summary>
    /// Calendar year of the month to which the penetration belongs.
    /// </summary>
    public int Year { get; set; }

    /// <summary>
    /// Month within Year; together they name one calendar month for this well pair.
    /// </summary>
    public int Month { get; set; }

    /// <summary>
    ///   Эффективная проходка, м
    /// </summary>
    public double EffectivePenetration { get; set; }

    /// <summary>
    ///   Общая проходка, м
    /// </summary>
    public double TotalPenetration { get; set; }
  }
}
