using System;

namespace crs.Helpers {
  /// <summary>
  /// Track Log 
  /// Для трассировки данных состояния сервисов
  /// </summary>
  [Serializable]
  internal struct LogStruct {
    public DateTime TimeEvent { get; set; }
    public Guid IdModule { get; set; }
    public string NameUser { get; set; }
    public string MsgText { get; set; }
    public string ErrText { get; set; }
    public string Host { get; set; }
    public int Action { get; set; }
    public int Result { get; set; }
  }
}
