/*
 * Row mappings for the user, profile and module tables, localized names and the event and
 * integration logs; udp_UserProfiles links users to profiles by their int ids, and UdpContext
 * exposes users, modules and the integration log as tables.
 */
using System;
using LinqToDB.Mapping;

namespace Crs.Db
{
  public class udp_Users
  {
    [PrimaryKey]
    public int id { get; set; }
    /// <summary>
    /// Stored as PostgreSQL citext, so equality and lookups on user names ignore letter case.
    /// </summary>
    [Column(DbType = "citext")]
    public string name { get; set; }
    public string person { get; set; }
    /// <summary>
    /// Defaults to true, so a newly built user object is active; GetActiveUsersQuery keeps only
    /// rows with this flag set.
    /// </summary>
    public bool isActive { get; set; } = true;
  }

  public class udp_Profiles
  {
    [PrimaryKey]
    public int id { get; set; }
    public string name { get; set; }
    public Guid? uidCompany { get; set; }
    public string Be { get; set; }
  }

  public class udp_UserProfiles
  {
    /// <summary>
    /// Composite key: each user-profile pair is stored at most once.
    /// </summary>
    [PrimaryKey(0)]
    public int idUser { get; set; }
    [PrimaryKey(1)]
    public int idProfile { get; set; }
  }

  public class udp_Items
  {
    /// <summary>
    /// Identity: the database assigns id on insert, so new rows leave it unset.
    /// </summary>
    [PrimaryKey, Identity]
    public int id { get; set; }
    public string name { get; set; }
    public string nameEn { get; set; }
    public string annotation { get; set; }
  }

  public class udp_Modules
  {
    [PrimaryKey]
    public int id { get; set; }
    public Guid idf { get; set; }
    public int idParent { get; set; }
    /// <summary>
    /// Название модуля (сервиса), по которому журнал находит модуль записи
    /// </summary>
    public string caption { get; set; }
  }

  public class udp_LocaleNames
  {
    [PrimaryKey(0)]
    public int idObject { get; set; }
    /// <summary>
    /// Key pairs an object id with a locale id, giving one name and annotation per object per
    /// locale.
    /// </summary>
    [PrimaryKey(1)]
    public int idLocale { get; set; }
    public string name { get; set; }
    public string annotation { get; set; }
  }

  public class udp_Log
  {
    [PrimaryKey, Identity]
    public int id { get; set; }
    public DateTime timeEvent { get; set; }
    /// <summary>
    /// Nullable, so an event can be logged without a user; idModule is optional the same way.
    /// </summary>
    public int? idUser { get; set; }
    public int result { get; set; }
    public int action { get; set; }
    public int? idModule { get; set; }
    public string host { get; set; }
    public string msgText { get; set; }
    public string errText { get; set; }
    /// <summary>
    /// Идентификатор серверного процесса (сеанса) базы данных, записавшего строку
    /// </summary>
    public int SPID { get; set; }
    /// <summary>
    /// Код сообщения
    /// </summary>
    public int msgCode { get; set; }
    /// <summary>
    /// Число повторов сообщения (null - без повторов)
    /// </summary>
    public int? repeat { get; set; }
  }

  public class udp_IntegrationLog
  {
    [PrimaryKey]
    public Guid id { get; set; }
    public Guid serviceId { get; set; }
    public string serviceName { get; set; }
    public DateTime startDate { get; set; }
    public DateTime? endDate { get; set; }
    public int status { get; set; }
    public int updatedRows { get; set; }
    public string logInfo { get; set; }
    public string message { get; set; }
  }
}
