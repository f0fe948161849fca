namespace Crs.Db.Integration.Models
{
  /// <summary>
  /// Профиль пользователя, пришедший на обработку из внешней системы
  /// </summary>
  public class Profile
  {
    /// <summary>
    /// Компания пользователя (null - профиль без компании не обрабатывается)
    /// </summary>
    public string Company { get; set; }
    /// <summary>
    /// Система-источник профиля ("udp" - профиль UDP_SYS)
    /// </summary>
    public string source { get; set; }
  }
}
