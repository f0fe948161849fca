using System;

namespace Crs.Db.Integration.Velnenix
{
  /// <summary>
  /// Корневые причины потерянного времени Velnenix
  /// </summary>
  public static class ref_losttime_reason
  {
    /// <summary>
    /// Values must equal REF_losttime_reason.dbid of the matching rows.
    /// </summary>
    public static readonly Guid Аварии = new Guid("2B8F2C8A-7E55-4F5B-9F0E-3C1D2A6B7E01");
    public static readonly Guid Осложнения = new Guid("2B8F2C8A-7E55-4F5B-9F0E-3C1D2A6B7E02");
  }
}
