using System;
using LinqToDB;
using LinqToDB.Mapping;

namespace Crs.Db
{
  /// <summary>
  /// Скважины Velnenix (представление над CRS_velnenix_well)
  /// </summary>
  public class CRS_velnenix_well_v : CRS_velnenix_well
  {
  }

  /// <summary>
  /// Этап (интервал) строительства скважины Velnenix: план и факт
  /// </summary>
  public class CRS_velnenix_well_stage
  {
    /// <summary>
    /// The key is (uidVelnenixGtm, stageNum) in this order. stageNum tells the stages of one well
    /// work apart.
    /// </summary>
    [PrimaryKey(0)]
    public Guid uidVelnenixGtm { get; set; }
    [PrimaryKey(1)]
    public int stageNum { get; set; }
    /// <summary>
    /// The well is not part of the key. Stages are addressed through the work.
    /// </summary>
    public Guid uidVelnenixWell { get; set; }
    public string stageName { get; set; }
    public string shortStageName { get; set; }
    /// <summary>
    /// Both interval bounds are nullable. Code reading a stage must handle a missing begin or end.
    /// </summary>
    public DateTime? stageTimeBegin { get; set; }
    public DateTime? stageTimeEnd { get; set; }
    /// <summary>
    /// Вид обсадной колонны
    /// </summary>
    public Guid? uidCasingKind { get; set; }
    /// <summary>
    /// Диаметр колонны (факт), мм
    /// </summary>
    public double? casingDiameterActual { get; set; }
    /// <summary>
    /// Глубина башмака колонны (факт), м
    /// </summary>
    public double? casingShoeDepthActual { get; set; }
    /// <summary>
    /// Глубина башмака колонны (план), м
    /// </summary>
    public double? casingShoeDepthPlanned { get; set; }
    /// <summary>
    /// Продолжительность крепления (факт), сут.
    /// </summary>
    public double? casingDurationActual { get; set; }
    /// <summary>
    /// Planned and actual values are nullable independently. A missing value is null, not zero.
    /// </summary>
    public double? casingDurationPlanned { get; set; }
    public double? drillingDurationPlanned { get; set; }
    public double? testingDurationActual { get; set; }
    public double? testingDurationPlanned { get; set; }
    /// <summary>
    /// Проходка (факт), м
    /// </summary>
    public double? penetrationActual { get; set; }
    /// <summary>
    /// Вертикальная глубина забоя (факт), м
    /// </summary>
    public double? tvdBottomActual { get; set; }
  }

  /// <summary>
  /// Стволы скважины Velnenix (у каждого ствола своя база RDTS)
  /// </summary>
  public class CRS_velnenix_well_stady_wellbore
  {
    /// <summary>
    /// Composite key: a work may list several wellbores, each pair at most once.
    /// </summary>
    [PrimaryKey(0)]
    public Guid uidVelnenixGtm { get; set; }
    [PrimaryKey(1)]
    public Guid uidVelnenixWellbore { get; set; }
  }

  /// <summary>
  /// Цель бурения (id = DrillTypeEnum)
  /// </summary>
  public class CRS_ref_drill_type
  {
    /// <summary>
    /// id values follow DrillTypeEnum. Changing an enum value without the matching row breaks the
    /// lookup.
    /// </summary>
    [PrimaryKey]
    public int id { get; set; }
    public string value { get; set; }
  }

  /// <summary>
  /// Категория скважины (id = WellCategoryEnum)
  /// </summary>
  public class CRS_ref_category_type
  {
    /// <summary>
    /// id values follow WellCategoryEnum, the same way as CRS_ref_drill_type.
    /// </summary>
    [PrimaryKey]
    public int id { get; set; }
    public string value { get; set; }
  }

  /// <summary>
  /// Объединение линий (видов сервиса) подрядчиков: дочерняя линия -> корневая
  /// </summary>
  public class REF_merged_company_line
  {
    /// <summary>
    /// One row per (child, root) pair.
    /// </summary>
    [PrimaryKey(0)]
    public Guid child { get; set; }
    [PrimaryKey(1)]
    public Guid root { get; set; }
    /// <summary>
    /// Links are flagged rather than removed. Queries must filter on is_deleted themselves.
    /// </summary>
    public bool is_deleted { get; set; }
  }

  /// <summary>
  /// Месторождение (площадь)
  /// </summary>
  public class REF_locality
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    public string name { get; set; }
    public string reducedName { get; set; }
    public Guid? uidType { get; set; }
  }

  /// <summary>
  /// Операторы (ДЗО) с порядковым номером и организацией (представление над REF_operator и REF_company)
  /// </summary>
  public class REF_v_operator
  {
    /// <summary>
    /// No key attribute here, unlike the tables. Only company is navigated from it.
    /// </summary>
    public Guid dbid { get; set; }
    /// <summary>
    /// Порядковый номер при сортировке
    /// </summary>
    public int? num { get; set; }
    public string abbrName { get; set; }
    /// <summary>
    /// Организация оператора
    /// </summary>
    [Association(ThisKey = nameof(dbid), OtherKey = nameof(REF_company.dbid), CanBeNull = true)]
    public REF_company company { get; set; }
  }

  /// <summary>
  /// Виды объектов скважин
  /// </summary>
  public class REF_drill_type
  {
    /// <summary>
    /// Зарезка бокового ствола
    /// </summary>
    public static readonly Guid ЗБС = new Guid("F5AE52EE-F2EC-4412-B140-0AE1F623305C");

    [PrimaryKey]
    public Guid dbid { get; set; }
    public string value { get; set; }
  }

  /// <summary>
  /// Работа (ГТМ) на скважине в суточной отчетности
  /// </summary>
  public class wsr_well_work
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    public Guid uidWell { get; set; }
    public Guid? uidOperator { get; set; }
    /// <summary>
    /// CanBeNull = false lets linq2db join well as an inner join. Work rows without a matching well
    /// drop out of queries that touch well.
    /// </summary>
    [Association(ThisKey = nameof(uidWell), OtherKey = nameof(wsr_well.dbid), CanBeNull = false)]
    public wsr_well well { get; set; }
    [Association(ThisKey = nameof(uidOperator), OtherKey = nameof(REF_v_operator.dbid), CanBeNull = true)]
    public REF_v_operator @operator { get; set; }
  }

  /// <summary>
  /// Скважина в суточной отчетности
  /// </summary>
  public class wsr_well
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    public string name { get; set; }
    public Guid? uidWellCluster { get; set; }
    /// <summary>
    /// well_cluster is null when uidWellCluster is null or unmatched.
    /// </summary>
    [Association(ThisKey = nameof(uidWellCluster), OtherKey = nameof(wsr_well_cluster.dbid), CanBeNull = true)]
    public wsr_well_cluster well_cluster { get; set; }
  }

  /// <summary>
  /// Куст скважин в суточной отчетности
  /// </summary>
  public class wsr_well_cluster
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    public string name { get; set; }
    /// <summary>
    /// Кустовая площадка (а не одиночные скважины месторождения)
    /// </summary>
    public bool isCluster { get; set; }
    public Guid? uidLocality { get; set; }
    /// <summary>
    /// locality is null when uidLocality is null or unmatched.
    /// </summary>
    [Association(ThisKey = nameof(uidLocality), OtherKey = nameof(REF_locality.dbid), CanBeNull = true)]
    public REF_locality locality { get; set; }
  }

  /// <summary>
  /// Сводные показатели ДЗО по месяцам (рейтинг ДЗО)
  /// </summary>
  public class CRS_summary_data
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    public Guid uidCompany { get; set; }
    public Guid uidParam { get; set; }
    public Guid? uidUnit { get; set; }
    /// <summary>
    /// The period is year plus month, stored as short and byte.
    /// </summary>
    public short year { get; set; }
    public byte month { get; set; }
    /// <summary>
    /// value is nullable. An empty month is null rather than 0.
    /// </summary>
    public double? value { get; set; }
    public DateTime timeEditing { get; set; }
    public string userEditor { get; set; }
  }

  /// <summary>
  /// Сводный показатель рейтинга ДЗО
  /// </summary>
  public class CRS_summary_param
  {
    /// <summary>
    /// Fixed dbid values of parameter rows. Code compares uidParam against them, so they must equal
    /// the stored ids.
    /// </summary>
    public static readonly Guid ПОТЕРЯННОЕ_ВРЕМЯ = new Guid("107B485D-F49C-4FCC-9FE2-5B0EE226A0C8");
    public static readonly Guid СУММАРНОЕ_ОТРАБОТАННОЕ_ВРЕМЯ = new Guid("6D72F19B-EE38-44C0-9F99-9E97DC4A596E");
    public static readonly Guid ПРИРОСТ_ДОБЫЧИ_ОТ_ВВОДА_НОВЫХ_СКВАЖИН = new Guid("52A67746-16B0-4F90-BEA4-5FCB0341700F");
    public static readonly Guid ЭФФЕКТИВНОСТЬ_ИНВЕСТИЦИЙ = new Guid("801703E3-15B9-476D-AF99-B20BDEAFB3E1");
    public static readonly Guid ЭФФЕКТИВНОЕ_БУРЕНИЕ = new Guid("AAA09F1D-5CFC-47B5-8C5C-6174278A6032");
    public static readonly Guid РЕАЛИЗОВАНО_ИДЕЙ = new Guid("5B1A97AF-B902-47C7-B031-6A4A56A77611");
    public static readonly Guid СМЕРТЕЛЬНЫХ_СЛУЧАЕВ = new Guid("58909A09-92C2-48AB-BA6A-1F21EDF1641B");

    [PrimaryKey]
    public Guid dbid { get; set; }
    public string value { get; set; }
  }

  /// <summary>
  /// Единица измерения
  /// </summary>
  public class REF_unit
  {
    /// <summary>
    /// Fixed dbid values of unit rows, compared against uidUnit the same way.
    /// </summary>
    public static readonly Guid ЧАС = new Guid("DEFE5432-8F8D-4792-9B18-EC879305B3A9");
    public static readonly Guid ТЫСЯЧ_ТОНН = new Guid("AA1DD515-D99B-4186-850D-9C4982760927");
    public static readonly Guid РУБЛЕЙ_НА_ТОННУ = new Guid("4E10E77F-0EAD-4090-AA8E-D51CB56B040E");
    public static readonly Guid СУТКИ_НА_КИЛОМЕТР = new Guid("2099667F-7EA2-49A9-96F4-4106F48E05C6");
    public static readonly Guid ШТУКА = new Guid("2CF0ADAB-E192-470A-93C5-639662D4F997");

    [PrimaryKey]
    public Guid dbid { get; set; }
    public string value { get; set; }
  }

  public partial class CrsContext
  {
    /// <summary>
    /// Each access returns a new table query. Nothing is read until a query built on it is
    /// enumerated.
    /// </summary>
    public ITable<CRS_velnenix_well_v> CRS_velnenix_well_v => this.GetTable<CRS_velnenix_well_v>();
    public ITable<CRS_velnenix_well_stage> CRS_velnenix_well_stage => this.GetTable<CRS_velnenix_well_stage>();
    public ITable<CRS_velnenix_well_stady_wellbore> CRS_velnenix_well_stady_wellbore => this.GetTable<CRS_velnenix_well_stady_wellbore>();
    public ITable<CRS_ref_drill_type> CRS_ref_drill_type => this.GetTable<CRS_ref_drill_type>();
    public ITable<CRS_ref_category_type> CRS_ref_category_type => this.GetTable<CRS_ref_category_type>();
    public ITable<REF_merged_company_line> REF_merged_company_line => this.GetTable<REF_merged_company_line>();
    public ITable<REF_locality> REF_locality => this.GetTable<REF_locality>();
    public ITable<REF_v_operator> REF_v_operator => this.GetTable<REF_v_operator>();
    public ITable<wsr_well_work> wsr_well_work => this.GetTable<wsr_well_work>();
    public ITable<CRS_summary_data> CRS_summary_data => this.GetTable<CRS_summary_data>();
  }
}
