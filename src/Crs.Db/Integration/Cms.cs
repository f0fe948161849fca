using System;
using LinqToDB;
using LinqToDB.Mapping;

namespace Crs.Db
{
  /// <summary>
  /// Операторы (внешние системы), которым CMS выдает профили сотрудников компаний
  /// </summary>
  public static class RefOperator
  {
    /// <summary>
    /// СМБ (Velnenix)
    /// </summary>
    public static readonly Guid СМБ = new Guid("3F0C8D52-7B1E-4A36-9E54-2C9A61D7B0E8");
  }

  /// <summary>
  /// Виды карточек (профилей) CMS (cms_CompanyCard.profileType)
  /// </summary>
  public static class RefProfileType
  {
    /// <summary>
    /// Карточка компании
    /// </summary>
    public const string Company = "company";
  }

  /// <summary>
  /// Профиль сотрудника компании в CMS (заявка на доступ), выданный оператору для действия
  /// </summary>
  public class cms_OperProfile
  {
    /// <summary>
    /// One row per issued profile. The same person can have several rows for different operators or
    /// actions.
    /// </summary>
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// Оператор (RefOperator)
    /// </summary>
    public Guid uidOperator { get; set; }
    /// <summary>
    /// Код действия оператора ("get" - получение)
    /// </summary>
    public string operActionCode { get; set; }
    /// <summary>
    /// Головная компания
    /// </summary>
    public Guid uidRootCompany { get; set; }
    /// <summary>
    /// Компания сотрудника
    /// </summary>
    public Guid uidCompany { get; set; }
    /// <summary>
    /// ФИО сотрудника
    /// </summary>
    public string uname { get; set; }
    /// <summary>
    /// The address may be set while EmailSending is false. Check the flag before sending.
    /// </summary>
    public string EmailAddress { get; set; }
    /// <summary>
    /// Отправлять письма на адрес
    /// </summary>
    public bool EmailSending { get; set; }
    /// <summary>
    /// Группы (роли) сотрудника через ';' или ','
    /// </summary>
    public string groups { get; set; }
    /// <summary>
    /// Документ (заявка)
    /// </summary>
    public Guid? DocId { get; set; }
    /// <summary>
    /// Request details are optional and may be null.
    /// </summary>
    public string DocNumber { get; set; }
    public DateTime? DocDate { get; set; }
    public DateTime? timeCreation { get; set; }
    public DateTime? timeChanged { get; set; }

    /// <summary>
    /// Группы (роли) сотрудника; null - групп нет
    /// </summary>
    [NotColumn]
    public string[] gr => groups?.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
  }

  /// <summary>
  /// Карточка компании в CMS
  /// </summary>
  public class cms_CompanyCard
  {
    /// <summary>
    /// The key is the company, so each company has one card and one root company.
    /// </summary>
    [PrimaryKey]
    public Guid uidCompany { get; set; }
    /// <summary>
    /// Головная компания
    /// </summary>
    public Guid uidRootCompany { get; set; }
    /// <summary>
    /// Filter cards by profileType (RefProfileType.Company) to tell company cards apart.
    /// </summary>
    public string name { get; set; }
    /// <summary>
    /// Вид карточки (RefProfileType)
    /// </summary>
    public string profileType { get; set; }
  }

  public partial class CrsContext
  {
    /// <summary>
    /// Both tables are read in CmsHelper through a short-lived context.
    /// </summary>
    public ITable<cms_OperProfile> cms_OperProfile => this.GetTable<cms_OperProfile>();
    public ITable<cms_CompanyCard> cms_CompanyCard => this.GetTable<cms_CompanyCard>();
  }
}
