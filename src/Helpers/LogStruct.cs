using System;

namespace crs.Helpers {
  /// <summary>
  /// Track Log 
  /// Для трассировки данных состояния сервисов
  /// </summary>
  [Serializable]
  public struct LogStruct {
    /// <summary>
    /// A value type, so assigning it copies every field, and changes to a copy do not reach the
    /// original.
    /// </summary>
    public DateTime TimeEvent { get; set; }
    public Guid IdModule { get; set; }
    public string NameUser { get; set; }
    public string MsgText { get; set; }
    public string ErrText { get; set; }
    public string Host { get; set; }
    public int Action { get; set; }
    public int Result { get; set; }
    /// <summary>
    /// Пользователь UDP (udp_Users.id)
    /// </summary>
    public int? UserId { get; set; }
    /// <summary>
    /// Сервис, записавший событие (ищется в udp_Modules.caption)
    /// </summary>
    public string Service { get; set; }
  }
}
