using System;
using LinqToDB.Mapping;

namespace Crs.Db
{
  /// <summary>
  /// Организация
  /// </summary>
  public class REF_company
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    public Guid? uidParent { get; set; }
    public string name { get; set; }
    public string abbrName { get; set; }
    public string fullName { get; set; }
  }

  /// <summary>
  /// Организации (представление над REF_company)
  /// </summary>
  public class REF_v_company
  {
    /// <summary>
    /// A view mapping without a key: reads work, but linq2db cannot update or delete it by entity.
    /// </summary>
    public Guid dbid { get; set; }
    public Guid? uidParent { get; set; }
    public string name { get; set; }
    public string abbrName { get; set; }
  }

  /// <summary>
  /// Линия (вид сервиса) подрядчика
  /// </summary>
  public class REF_company_line
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    public string value { get; set; }
    public string abbrValue { get; set; }
  }

  /// <summary>
  /// Причина потерянного времени
  /// </summary>
  public class REF_losttime_reason
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// Parent reason. The reason tree is built over dbid.
    /// </summary>
    public Guid? uidParent { get; set; }
    public string value { get; set; }
  }

  /// <summary>
  /// Оператор (ДЗО)
  /// </summary>
  public class REF_operator
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    public string name { get; set; }
  }

  /// <summary>
  /// Владельцы скважин
  /// </summary>
  public static class REF_well_owner
  {
    /// <summary>
    /// Compared by value with the stored owner id, so the row's dbid must stay equal to this Guid.
    /// </summary>
    public static readonly Guid ПАО_ГАЗПРОМ_НЕФТЬ = new Guid("6C6FFC73-F451-47E6-9C2E-8AB7C327E434");
  }
}
