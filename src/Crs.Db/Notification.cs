using System;
using LinqToDB;
using LinqToDB.Mapping;

namespace Crs.Db
{
  /// <summary>
  /// Способ доставки уведомления (udp_Notification.method)
  /// </summary>
  public enum DeliveryMethod
  {
    /// <summary>
    /// Сообщением (письмом) адресатам
    /// </summary>
    ByMessage = 1,
  }

  /// <summary>
  /// Формат текста уведомления (udp_Notification.messageFormat)
  /// </summary>
  public enum MessageFormat
  {
    /// <summary>
    /// Простой текст
    /// </summary>
    Text = 0,
    /// <summary>
    /// HTML
    /// </summary>
    Html = 1,
  }

  /// <summary>
  /// Очередь уведомлений (база UDP_SYS): строки читает и рассылает внешняя служба уведомлений
  /// </summary>
  public class udp_Notification : ITblBase
  {
    /// <summary>
    /// An outside notification service reads these rows, so the stored codes for method and
    /// messageFormat must keep the values of DeliveryMethod and MessageFormat.
    /// </summary>
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// Адресаты: имена пользователей
    /// </summary>
    public string users { get; set; }
    /// <summary>
    /// Адресаты: роли (профили) пользователей
    /// </summary>
    public string roles { get; set; }
    /// <summary>
    /// Способ доставки (DeliveryMethod)
    /// </summary>
    public int method { get; set; }
    /// <summary>
    /// Формат текста (MessageFormat)
    /// </summary>
    public int messageFormat { get; set; }
    /// <summary>
    /// An unset messageFormat is 0, which is Text. An unset method is 0, which matches no
    /// DeliveryMethod member.
    /// </summary>
    public string subject { get; set; }
    public string message { get; set; }
    /// <summary>
    /// Имя файла вложения
    /// </summary>
    public string attachment1name { get; set; }
    /// <summary>
    /// Содержимое файла вложения
    /// </summary>
    public byte[] attachment1body { get; set; }
    public string creatorName { get; set; }
    public string editorName { get; set; }
    public DateTime timeCreation { get; set; }
    public DateTime timeEditing { get; set; }
  }

  public partial class UdpContext
  {
    /// <summary>
    /// This queue is written through UdpContext, not CrsContext.
    /// </summary>
    public ITable<udp_Notification> udp_Notification => this.GetTable<udp_Notification>();
  }
}
