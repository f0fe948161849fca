namespace Crs.Db.Integration.Models
{
  /// <summary>
  /// Ответ на обработку профиля пользователя (CrsDataHelper.ProcessProfileAsync)
  /// </summary>
  public class Response
  {
  }
}
