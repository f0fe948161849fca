namespace Crs.Db.Enums
{
  /// <summary>
  /// Состояние запуска интеграции (udp_IntegrationLog.status)
  /// </summary>
  public enum IntegrationStatus
  {
    /// <summary>
    /// Numbering starts at 1, so 0 is not a valid status.
    /// </summary>
    InProcess = 1,
    Successed = 2,
    Failed = 3,
  }
}
