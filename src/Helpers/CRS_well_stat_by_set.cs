/*
 * Plain mutable data holder: a GUID key, optional wellbore, stage and incident GUIDs, a date split
 * into integer year, month and day, a calculation-set GUID, and optional duration and penetration
 * values.
 */
using System;

namespace crs.Helpers {
  /// <summary>
  /// Статистика скважин по набору (для расчета показателей)
  /// </summary>
  public class CRS_well_stat_by_set {
    public Guid uidGtm { get; set; }
    public Guid? uidWellbore { get; set; }
    public Guid? uidStage { get; set; }
    public int year { get; set; }
    public int month { get; set; }
    public int day { get; set; }
    public Guid uidCalculationSet { get; set; }
    public long? duration { get; set; }
    public double? penetration { get; set; }
    public Guid? uidIncident { get; set; }
  }
}
