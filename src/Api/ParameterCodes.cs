/*
 * String codes that name contractor statistics for a well and its surroundings.
 */
namespace crs.Api
{
  /// <summary>
  ///   Коды статистик подрядчиков по скважине и её окружению
  /// </summary>
  public static class ParameterCodes
  {
    /// <summary>
    /// These are const fields, so their values are compiled into every assembly that references
    /// them. Changing a value requires those callers to be recompiled.
    /// </summary>
    public const string Managments = "managments";
    public const string ManagmentsByBazOils = "managmentsByBazOils";
    public const string BrigadeByBazOils = "brigadeByBazOils";
    public const string BrigadeWithBazOilsByBazOils = "brigadeWithBazOilsByBazOils";
    public const string BrigadeByBazOilsWithoutMain = "brigadeByBazOilsWithoutMain";
    public const string Clasters = "clasters";
    public const string ContractorByDays = "contractorByDays";
    public const string ContractorByDaysPenetration = "contractorByDaysPenetration";
  }
}
