using System;
using LinqToDB;
using LinqToDB.Mapping;

namespace Crs.Db
{
  /// <summary>
  /// Структура компании (представление): скважины с кустами, месторождениями и владельцами.
  /// Статические поля - виды объектов структуры (uidType, oilField; тип объекта в API)
  /// </summary>
  public class v_company_structure
  {
    /// <summary>
    /// Организация (ДЗО)
    /// </summary>
    public static readonly Guid company = new Guid("10830B99-F298-4C99-AD7D-9D4EA6FE2D93");
    /// <summary>
    /// Площадь (лицензионный участок)
    /// </summary>
    public static readonly Guid Field = new Guid("8B220287-2A60-461E-834C-6A09052514B0");
    /// <summary>
    /// Месторождение
    /// </summary>
    public static readonly Guid OilField = new Guid("50B277DD-D2F8-45A9-8165-7B19E3016731");
    /// <summary>
    /// Кустовая площадка
    /// </summary>
    public static readonly Guid well_cluster = new Guid("563A4864-5EE3-4BAB-98BA-000667A90761");
    /// <summary>
    /// Скважина
    /// </summary>
    public static readonly Guid well = new Guid("FA3FED01-3CA5-417C-B7C3-8FBDE57B40B7");
    /// <summary>
    /// ГТМ на скважине
    /// </summary>
    public static readonly Guid gtm = new Guid("017864EE-A0F5-4855-9C56-D796E034C652");
    /// <summary>
    /// Владелец (организация - владелец месторождений)
    /// </summary>
    public static readonly Guid owner = new Guid("D4B5E19D-0AB9-41D8-85AF-2A1D00CEB30E");

    /// <summary>
    /// Скважина (Guid.Empty - в строке нет скважины)
    /// </summary>
    public Guid dbid { get; set; }
    /// <summary>
    /// Скважина на кустовой площадке (иначе - одиночная скважина месторождения)
    /// </summary>
    public bool isCluster { get; set; }
    /// <summary>
    /// Вид объекта строки (well_cluster, OilField) или вид скважины (REF_drill_type)
    /// </summary>
    public Guid uidType { get; set; }
    /// <summary>
    /// Each row repeats the ids and names of its parents. Group by uidCluster or uidLocality rather
    /// than by name, since only ids identify an object.
    /// </summary>
    public string wellName { get; set; }
    /// <summary>
    /// Кустовая площадка (Guid.Empty у одиночной скважины)
    /// </summary>
    public Guid uidCluster { get; set; }
    /// <summary>
    /// For a single well uidCluster is Guid.Empty, so clusterName does not identify a cluster.
    /// </summary>
    public string clusterName { get; set; }
    /// <summary>
    /// Месторождение (площадь)
    /// </summary>
    public Guid uidLocality { get; set; }
    public string localityName { get; set; }
    /// <summary>
    /// Вид месторождения (OilField, Field)
    /// </summary>
    public Guid oilField { get; set; }
    /// <summary>
    /// Объект-родитель в объединенном дереве: месторождение куста или одиночной скважины
    /// </summary>
    public Guid combinedLocalityId { get; set; }
    /// <summary>
    /// Куст или месторождение скважины в объединенном дереве
    /// </summary>
    public Guid? uidCombinedLocalityClusters { get; set; }
    /// <summary>
    /// Организация - владелец месторождения
    /// </summary>
    public Guid uidOwnership { get; set; }
    /// <summary>
    /// Скважина как объект расположения (WellDBID в системе графиков буровых)
    /// </summary>
    public Guid? WellDBID { get; set; }
    /// <summary>
    /// Nullable: rows may come without a creation time.
    /// </summary>
    public DateTime? timeCreation { get; set; }
  }

  /// <summary>
  /// Месторождения структуры компании (представление)
  /// </summary>
  public class v_locality_CompanyStructure
  {
    /// <summary>
    /// No key attribute. Like the other views here, it is only read, and linq2db cannot update or
    /// delete it by key.
    /// </summary>
    public Guid uidLocality { get; set; }
    public string localityName { get; set; }
    /// <summary>
    /// Вид месторождения (v_company_structure.OilField, Field)
    /// </summary>
    public Guid uidType { get; set; }
    /// <summary>
    /// Вид месторождения - месторождение (OilField)
    /// </summary>
    public bool isOilField { get; set; }
    /// <summary>
    /// Организация - оператор (владелец)
    /// </summary>
    public Guid? uidOperator { get; set; }
    public DateTime? timeCreation { get; set; }
  }

  /// <summary>
  /// Все месторождения, без отбора по виду (представление)
  /// </summary>
  public class v_locality_None
  {
    /// <summary>
    /// Same shape as v_locality_CompanyStructure without the type fields. This is the unfiltered
    /// list.
    /// </summary>
    public Guid uidLocality { get; set; }
    public string localityName { get; set; }
    public Guid? uidOperator { get; set; }
    public DateTime? timeCreation { get; set; }
  }

  /// <summary>
  /// Организации с признаком владения месторождениями (представление)
  /// </summary>
  public class v_organization_LocalityOwner
  {
    /// <summary>
    /// isUse separates owners from organizations listed without any locality.
    /// </summary>
    public Guid uidOrganization { get; set; }
    public string name { get; set; }
    /// <summary>
    /// Организация владеет хотя бы одним месторождением
    /// </summary>
    public bool isUse { get; set; }
  }

  /// <summary>
  /// Стволы (представление): ствол и его расположение
  /// </summary>
  public class v_Hole
  {
    /// <summary>
    /// Скважина ствола (строкой)
    /// </summary>
    public string uidEntity { get; set; }
    /// <summary>
    /// Расположение (строкой)
    /// </summary>
    public string uidLocation { get; set; }
  }

  /// <summary>
  /// Стволы с признаками завершенности и текущего ствола (представление)
  /// </summary>
  public class v_Hole_cui
  {
    /// <summary>
    /// Both flags are plain booleans. A hole can be both complete and current.
    /// </summary>
    public string uidEntity { get; set; }
    public bool isComplete { get; set; }
    public bool isCurrent { get; set; }
  }

  /// <summary>
  /// Завершенные скважины и их расположение (представление)
  /// </summary>
  public class v_well_CompleteStatus
  {
    public Guid dbid { get; set; }
    /// <summary>
    /// uidLocation is a string, while dbid is a Guid.
    /// </summary>
    public string uidLocation { get; set; }
  }

  /// <summary>
  /// Скважины из графика буровых (представление)
  /// </summary>
  public class v_well_WellByRigSchedule
  {
    /// <summary>
    /// dbid and idWell are different ids for one well. idWell is the location-object id, the same
    /// kind as v_company_structure.WellDBID.
    /// </summary>
    public Guid dbid { get; set; }
    public string uidLocation { get; set; }
    /// <summary>
    /// Скважина как объект расположения
    /// </summary>
    public Guid idWell { get; set; }
    /// <summary>
    /// Название скважины
    /// </summary>
    public string caption { get; set; }
  }

  /// <summary>
  /// Скважины из операций графика буровых (представление)
  /// </summary>
  public class v_well_byRigSheduleOperation
  {
    /// <summary>
    /// Same dbid/uidLocation shape as v_well_CompleteStatus.
    /// </summary>
    public Guid dbid { get; set; }
    public string uidLocation { get; set; }
  }

  /// <summary>
  /// Все объекты расположения (представление)
  /// </summary>
  public class v_locationAll
  {
    /// <summary>
    /// entityId points to cdng_entity.dbid, the Guid, not to its int id.
    /// </summary>
    public Guid id { get; set; }
    /// <summary>
    /// Сущность объекта (cdng_entity.dbid)
    /// </summary>
    public Guid? entityId { get; set; }
  }

  /// <summary>
  /// Сущность системы графиков буровых
  /// </summary>
  public class cdng_entity
  {
    /// <summary>
    /// Two ids for one entity. cdng_LocationInterval_notify.idLocation uses the int id, and
    /// v_locationAll.entityId uses dbid.
    /// </summary>
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// Числовой код сущности
    /// </summary>
    public int id { get; set; }
  }

  /// <summary>
  /// Пользователь системы графиков буровых
  /// </summary>
  public class belbetro_USERS
  {
    [PrimaryKey]
    public Guid ID { get; set; }
  }

  /// <summary>
  /// Уведомление пользователя об изменении интервала расположения (база UDP_SYS)
  /// </summary>
  public class cdng_LocationInterval_notify
  {
    /// <summary>
    /// The database generates id. linq2db leaves identity columns out of inserts, so the value set
    /// before insert is ignored.
    /// </summary>
    [PrimaryKey, Identity]
    public int id { get; set; }
    /// <summary>
    /// Сущность (cdng_entity.id)
    /// </summary>
    public int idLocation { get; set; }
    /// <summary>
    /// Уведомляемый пользователь
    /// </summary>
    public Guid uidUser { get; set; }
    /// <summary>
    /// Кто добавил уведомление
    /// </summary>
    public Guid uidInsertUser { get; set; }
  }

  /// <summary>
  /// Интервал расположения для пересчета (база UDP_SYS)
  /// </summary>
  public class jobject_aid
  {
    /// <summary>
    /// Generated by the database, as in cdng_LocationInterval_notify.
    /// </summary>
    [PrimaryKey, Identity]
    public int id { get; set; }
    public Guid uidLocation { get; set; }
    public Guid? uidEntity { get; set; }
    public DateTime DateTimeStart { get; set; }
    /// <summary>
    /// The start is required and the end is nullable, so a row may carry only a start.
    /// </summary>
    public DateTime? DateTimeEnd { get; set; }
  }

  public partial class CrsContext
  {
    /// <summary>
    /// Views and tables are exposed the same way. Each access builds a new query, and nothing is
    /// fetched until enumeration.
    /// </summary>
    public ITable<v_company_structure> v_company_structure => this.GetTable<v_company_structure>();
    public ITable<v_locality_CompanyStructure> v_locality_CompanyStructure => this.GetTable<v_locality_CompanyStructure>();
    public ITable<v_locality_None> v_locality_None => this.GetTable<v_locality_None>();
    public ITable<v_organization_LocalityOwner> v_organization_LocalityOwner => this.GetTable<v_organization_LocalityOwner>();
    public ITable<v_Hole> v_Hole => this.GetTable<v_Hole>();
    public ITable<v_Hole_cui> v_Hole_cui => this.GetTable<v_Hole_cui>();
    public ITable<v_well_CompleteStatus> v_well_CompleteStatus => this.GetTable<v_well_CompleteStatus>();
    public ITable<v_well_WellByRigSchedule> v_well_WellByRigSchedule => this.GetTable<v_well_WellByRigSchedule>();
    public ITable<v_well_byRigSheduleOperation> v_well_byRigSheduleOperation => this.GetTable<v_well_byRigSheduleOperation>();
    public ITable<v_locationAll> v_locationAll => this.GetTable<v_locationAll>();
    public ITable<cdng_entity> cdng_entity => this.GetTable<cdng_entity>();
    public ITable<belbetro_USERS> belbetro_USERS => this.GetTable<belbetro_USERS>();
    public ITable<cdng_LocationInterval_notify> cdng_LocationInterval_notify => this.GetTable<cdng_LocationInterval_notify>();
    public ITable<jobject_aid> jobject_aid => this.GetTable<jobject_aid>();
  }
}
