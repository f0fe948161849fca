using System;

namespace crs.model.DrillPlanEditor.Reference
{
  /// <summary>
  ///   Геологические цели (пласты) плана бурения: значения идентификатора пласта
  ///   (DrillPlanPartWell.FormationId, CRS_ref_well.uidFormation)
  /// </summary>
  public static class GeoTarget
  {
    /// <summary>
    ///   Юрские отложения
    /// </summary>
    public static readonly Guid Yura = new Guid("24b1153b-380b-42c7-a8c8-6f410f5bee9d");

    /// <summary>
    ///   Баженовская свита
    /// </summary>
    public static readonly Guid Bazen = new Guid("d88e2471-0673-41bf-9eef-3b6b7c7917fe");

    /// <summary>
    ///   Палеозой
    /// </summary>
    public static readonly Guid Paleoz = new Guid("f575f728-d39b-4901-8c9a-44b1ff1d18af");
  }
}
