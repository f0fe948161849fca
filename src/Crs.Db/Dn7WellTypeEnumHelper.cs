using crs.Api;
using crs.Helpers;

namespace Crs.Db
{
  /// <summary>
  /// Multilateral wells get the horizontal (ГС) subtype rules whatever profile is passed.
  /// </summary>
  public static class Dn7WellTypeEnumHelper
  {
    /// <summary>
    /// Код подтипа ДН-7 по признакам скважины (по тем же правилам, что и для фактических скважин):
    /// профиль, пьезометрическая, число пилотных стволов, многозабойная, число ГРП, геологическая цель
    /// </summary>
    public static int? TryGetDn7DetailCode(Dn7WellTypeEnum wellType, bool isPz, int pilotCount, bool isMz, int grpCount, GeoTargetEnum geoTarget)
    {
      // Category is only PZ or Oil here, so a gas well takes the same rules as an oil well.
      var well = new WellInfo
      {
        Dn7WellType = isMz ? Dn7WellTypeEnum.Gs : wellType,
        WellCategory = isPz ? WellCategoryEnum.PZ : WellCategoryEnum.Oil,
        PilotCount = pilotCount,
        GrpCount = grpCount,
        GeoTarget = geoTarget,
      };
      // A profile outside Gs, including the undefined 0, takes the ННС branch. The int? result is
      // never null on this path.
      return well.Dn7WellType == Dn7WellTypeEnum.Gs
        ? (int) well.GetDn7GsEnum()
        : (int) well.GetDn7NnsEnum();
    }
  }
}
