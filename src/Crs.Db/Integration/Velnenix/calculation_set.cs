/*
 * Holds fixed Guid keys for the calculation sets named by its fields. They are static readonly, so
 * each is built once on first use and cannot be reassigned; stored set ids must match them
 * exactly.
 */
using System;

namespace Crs.Db.Integration.Velnenix
{
  /// <summary>
  /// Наборы расчета статистики скважин Velnenix (CRS_well_stat_by_set.uidCalculationSet)
  /// </summary>
  public static class calculation_set
  {
    public static readonly Guid ВМР = new Guid("7A1C0E52-3B7D-4C8E-9E0A-5F1B2C3D4E01");
    public static readonly Guid Бурение = new Guid("7A1C0E52-3B7D-4C8E-9E0A-5F1B2C3D4E02");
    public static readonly Guid Освоение = new Guid("7A1C0E52-3B7D-4C8E-9E0A-5F1B2C3D4E03");
    public static readonly Guid ТехнологическийПерерыв = new Guid("7A1C0E52-3B7D-4C8E-9E0A-5F1B2C3D4E04");
  }
}
