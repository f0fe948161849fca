using System;

namespace crs.Api
{
  /// <summary>
  ///   Документ ЭДО (заявка сотрудника компании)
  /// </summary>
  public class EdsItem
  {
    public Guid? DocId { get; set; }
    public string DocNumber { get; set; }
    public DateTime? DocDate { get; set; }

    /// <summary>
    ///   ФИО сотрудника
    /// </summary>
    public string FullName { get; set; }

    /// <summary>
    ///   Адреса электронной почты
    /// </summary>
    public string Emails { get; set; }

    public Guid? CompanyId { get; set; }
    public string CompanyName { get; set; }
    public string[] Roles { get; set; }
    public DateTime? ProfileCreateTime { get; set; }
    public DateTime? ProfileChangeTime { get; set; }
    public string ProfileInfo { get; set; }
  }
}
