using System;
using LinqToDB;
using LinqToDB.Mapping;

namespace Crs.Db
{
  /// <summary>
  /// План бурения (представление над CRS_drill_plan): документ плана в dataContent (XML DrillPlanDatas)
  /// </summary>
  public class CRS_v_drill_plan
  {
    /// <summary>
    /// The row is read from a view. Plan content lives in dataContent, which this class does not
    /// parse.
    /// </summary>
    [PrimaryKey]
    public Guid dbid { get; set; }
    public string name { get; set; }
    public int year { get; set; }
    /// <summary>
    /// Тип плана (crs.DrillPlan.DrillPlanType)
    /// </summary>
    public int status { get; set; }
    /// <summary>
    /// Статус согласования (crs.DrillPlan.DrillPlanStatus / DrillPlanStatusEnum)
    /// </summary>
    public int reviewStatus { get; set; }
    /// <summary>
    /// Вид плана (crs.DrillPlan.DrillPlanKind)
    /// </summary>
    public int uidKind { get; set; }
    /// <summary>
    /// ДЗО плана
    /// </summary>
    public Guid uidCompany { get; set; }
    /// <summary>
    /// The XML text is stored as is, with no validation at this level.
    /// </summary>
    public string dataContent { get; set; }
    /// <summary>
    /// Время, с которого план устарел (заменен новой версией)
    /// </summary>
    public DateTime? timeObsolete { get; set; }
  }

  /// <summary>
  /// Задание на бурение (представление над CRS_drill_task): документ в dataContent (XML DrillTaskDatas)
  /// </summary>
  public class CRS_v_drill_task
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    public string dataContent { get; set; }
  }

  /// <summary>
  /// Справочник плановых скважин: связь скважины плана с фактической скважиной и наряд-заказом
  /// </summary>
  public class CRS_ref_well
  {
    /// <summary>
    /// A planned well links the plan to the actual well and to the work-order well. Any of these
    /// links may be empty.
    /// </summary>
    [PrimaryKey]
    public Guid dbid { get; set; }
    public string name { get; set; }
    /// <summary>
    /// План бурения скважины (пусто - прямая связь фактической скважины с наряд-заказом)
    /// </summary>
    public Guid? uidDrillPlan { get; set; }
    /// <summary>
    /// Фактическая скважина (ГТМ) Velnenix
    /// </summary>
    public Guid? uidWSWell { get; set; }
    public int? dn7kind { get; set; }
    public int? dn7type { get; set; }
    public Guid? uidFluidType { get; set; }
    /// <summary>
    /// Скважина наряд-заказа (CRS_nar_zakaz_well.dbid)
    /// </summary>
    public Guid? uidNarZakazWell { get; set; }
    public Guid? uidKind { get; set; }
    public Guid? uidCategory { get; set; }
    /// <summary>
    /// Nullable columns stay null when unset. Code must not read null as 0.
    /// </summary>
    public double? offset { get; set; }
    public bool? hasPilot { get; set; }
    public int? hydrofracturing { get; set; }
    public Guid? uidFormation { get; set; }
  }

  /// <summary>
  /// Справочник кустов плана бурения
  /// </summary>
  public class CRS_ref_cluster
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    public string name { get; set; }
    /// <summary>
    /// Фактический куст Velnenix
    /// </summary>
    public Guid? uidWSCluster { get; set; }
  }

  /// <summary>
  /// Справочник месторождений плана бурения
  /// </summary>
  public class CRS_ref_field
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    public string value { get; set; }
    /// <summary>
    /// Фактическое месторождение Velnenix
    /// </summary>
    public Guid? uidWSLocality { get; set; }
  }

  /// <summary>
  /// Справочник организаций (ДЗО) планов бурения
  /// </summary>
  public class CRS_ref_structure_company
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    public string name { get; set; }
  }

  /// <summary>
  /// Справочник работ плана бурения (dbid - crs.DrillPlan.RefWorkItems)
  /// </summary>
  public class CRS_ref_work
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    public string value { get; set; }
  }

  /// <summary>
  /// Помесячная статистика плановой скважины: проходка, м; длительности, сут
  /// </summary>
  public class CRS_drill_stat
  {
    /// <summary>
    /// Плановая скважина (CRS_ref_well.dbid)
    /// </summary>
    [PrimaryKey(0)]
    public Guid uidWell { get; set; }
    /// <summary>
    /// The key is well, year and month, so each well has exactly one stat row per month.
    /// </summary>
    [PrimaryKey(1)]
    public int year { get; set; }
    [PrimaryKey(2)]
    public int month { get; set; }
    /// <summary>
    /// Penetration may be missing. The three durations are non-nullable and read as plain numbers.
    /// </summary>
    public double? penetration { get; set; }
    public double vmrDuration { get; set; }
    public double drillingDuration { get; set; }
    public double explorationDuration { get; set; }
  }

  /// <summary>
  /// Плановая работа по скважине плана бурения
  /// </summary>
  public class CRS_drill_work
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// Plan and well are optional Guids, so a work row may be tied to neither.
    /// </summary>
    public Guid? uidDrillPlan { get; set; }
    /// <summary>
    /// Плановая скважина (CRS_ref_well.dbid)
    /// </summary>
    public Guid? uidWell { get; set; }
    /// <summary>
    /// Работа (CRS_ref_work.dbid, crs.DrillPlan.RefWorkItems)
    /// </summary>
    public Guid uidWork { get; set; }
    /// <summary>
    /// Both dates are required. Nothing here enforces beginDate ≤ endDate.
    /// </summary>
    public DateTime beginDate { get; set; }
    public DateTime endDate { get; set; }
  }

  /// <summary>
  /// Интервал работ бурения скважины (представление над wsr_drill_base_work): время и глубины начала и конца
  /// </summary>
  public class wsr_v_drill_base_work
  {
    /// <summary>
    /// No key is declared. Rows are read from a view over wsr_drill_base_work.
    /// </summary>
    public Guid dbid { get; set; }
    public Guid uidVelnenixGtm { get; set; }
    public Guid? uidStage { get; set; }
    public Guid? uidLostTimeReason { get; set; }
    public DateTime timeBegin { get; set; }
    public DateTime timeEnd { get; set; }
    /// <summary>
    /// Depths are single-precision floats. A value such as 3456.78 m keeps about 7 significant
    /// digits.
    /// </summary>
    public float mdStart { get; set; }
    public float mdFinal { get; set; }
  }

  public partial class CrsContext
  {
    /// <summary>
    /// All tables here follow the same rule: query through the context while it is alive.
    /// </summary>
    public ITable<CRS_v_drill_plan> CRS_v_drill_plan => this.GetTable<CRS_v_drill_plan>();
    public ITable<CRS_v_drill_task> CRS_v_drill_task => this.GetTable<CRS_v_drill_task>();
    public ITable<CRS_ref_well> CRS_ref_well => this.GetTable<CRS_ref_well>();
    public ITable<CRS_ref_cluster> CRS_ref_cluster => this.GetTable<CRS_ref_cluster>();
    public ITable<CRS_ref_field> CRS_ref_field => this.GetTable<CRS_ref_field>();
    public ITable<CRS_ref_structure_company> CRS_ref_structure_company => this.GetTable<CRS_ref_structure_company>();
    public ITable<CRS_ref_work> CRS_ref_work => this.GetTable<CRS_ref_work>();
    public ITable<CRS_drill_stat> CRS_drill_stat => this.GetTable<CRS_drill_stat>();
    public ITable<CRS_drill_work> CRS_drill_work => this.GetTable<CRS_drill_work>();
    public ITable<wsr_v_drill_base_work> wsr_v_drill_base_work => this.GetTable<wsr_v_drill_base_work>();
  }
}
