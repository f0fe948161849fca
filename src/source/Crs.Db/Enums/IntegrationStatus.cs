namespace Crs.Db.Enums
{
  /// <summary>
  /// Состояние запуска интеграции (udp_IntegrationLog.status)
  /// </summary>
  public enum IntegrationStatus
  {
    InProcess = 0,
    Successed = 1,
    Failed = 2,
  }
}
