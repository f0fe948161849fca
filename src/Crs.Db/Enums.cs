/*
 * Defines the integer codes the CRS database stores for log entries, UDP roles and well
 * classification. Display attributes carry the full and short labels that Dn7Mappings reads
 * through GetEnumDisplayName. These integers are matched against database columns, so changing an
 * explicit value or the order of members changes how existing rows are read.
 */
using System.ComponentModel.DataAnnotations;

namespace Crs.Db
{
  /// <summary>
  /// Тип действия в журнале udp_Log
  /// </summary>
  public enum UDSLogAction
  {
    /// <summary>
    /// Zero is the default of the type, so a log record whose action is never set reads as Notify.
    /// </summary>
    Notify = 0,
    Login = 1,
  }

  /// <summary>
  /// Результат действия в журнале udp_Log
  /// </summary>
  public enum UDSLogResult
  {
    /// <summary>
    /// Zero is the default, so a result that is never set reads as success rather than as an error.
    /// </summary>
    OperationSuccessful = 0,
    Error = 1,
  }

  /// <summary>
  /// Роли (профили) UDP
  /// </summary>
  public enum WellsiteRole
  {
    /// <summary>
    /// There are no explicit values, so members number 0 to 5 in declaration order. Inserting or
    /// reordering a member shifts every later numeric value.
    /// </summary>
    VelnenixGtmOperPlus,
    VelnenixGtmOper,
    FinUser,
    WELLSITE_SITEADMIN,
    WELLSITE_OPERATOR,
    WELLSITE_CHECKER,
  }

  /// <summary>
  /// Профиль скважины по ДН-7 (CRS_velnenix_well.profileType):
  /// ГС — горизонтальные (подтипы Dn7GsEnum), ННС — наклонно-направленные (подтипы Dn7NnsEnum)
  /// </summary>
  public enum Dn7WellTypeEnum
  {
    /// <summary>
    /// Values 1 and 2 equal the hundreds digit of their subtype codes: NNS 101 to 108 and GS 200 to
    /// 217. They also key the outer map in Dn7Mappings.
    /// </summary>
    [Display(Name = "Горизонтальная", ShortName = "ГС")]
    Gs = 1,

    [Display(Name = "Наклонно-направленная", ShortName = "ННС")]
    Nns = 2,
  }

  /// <summary>
  /// Вид бурения (CRS_velnenix_well.drillType, CRS_ref_drill_type.id; коды SAP в СПП: 01, 02, 15)
  /// </summary>
  public enum DrillTypeEnum
  {
    /// <summary>
    /// Undefined is 0, the default. Codes 9 to 14 have no member, so casting a stored 9 yields a
    /// value with no name.
    /// </summary>
    [Display(Name = "Не определено")]
    Undefined = 0,
    [Display(Name = "Оценочное")]
    Appraisal = 1,
    [Display(Name = "Оценочно-эксплуатационное")]
    EvaluationProduction = 2,
    [Display(Name = "Разведочное")]
    Exploratory = 3,
    [Display(Name = "Горизонтальное")]
    Horizontal = 4,
    [Display(Name = "Наклонно-направленное")]
    Directional = 5,
    [Display(Name = "Эксплуатационное бурение")]
    Bur = 6,
    [Display(Name = "Зарезка боковых стволов (КРС)")]
    Krs = 7,
    [Display(Name = "Новые технологии")]
    NTL = 8,
    [Display(Name = "Нагнетательное")]
    Injection = 15,
  }

  /// <summary>
  /// Категория скважины (CRS_velnenix_well.categoryType)
  /// </summary>
  public enum WellCategoryEnum
  {
    [Display(Name = "Нефтяная")]
    Oil = 1,
    [Display(Name = "Газовая")]
    Gas = 2,
    /// <summary>
    /// TryGetDn7DetailCode sets PZ when isPz is true and Oil otherwise, so Gas never reaches the
    /// subtype rules from that helper.
    /// </summary>
    [Display(Name = "Пьезометрическая")]
    PZ = 3,
  }

  /// <summary>
  /// Геологическая цель (CRS_velnenix_well.uidGeoTarget)
  /// </summary>
  public enum GeoTargetEnum
  {
    /// <summary>
    /// None is 0, the default, so a well with no geological target set maps here.
    /// </summary>
    [Display(Name = "Не указана")]
    None = 0,
    [Display(Name = "Добывающий блок")]
    ProdBlock = 1,
    [Display(Name = "Добывающая скважина")]
    ProdWell = 2,
    [Display(Name = "Пьезометрическая (подземная)")]
    Undg = 3,
    [Display(Name = "Венд")]
    Vends = 4,
    [Display(Name = "Юра")]
    Yura = 5,
    [Display(Name = "Баженовская свита")]
    Bazen = 6,
    [Display(Name = "Палеозой")]
    Paleozoi = 7,
  }

  /// <summary>
  /// Подтип ННС по ДН-7 (код ДН-7)
  /// </summary>
  public enum Dn7NnsEnum
  {
    /// <summary>
    /// Dn7Mappings excludes None when it builds the NNS subtype map, so key 0 there holds the
    /// profile name instead.
    /// </summary>
    [Display(Name = "Не определен", ShortName = "-")]
    None = 0,
    [Display(Name = "ГРП, добывающий блок", ShortName = "ГРП блок")]
    GrpProdBlock = 101,
    [Display(Name = "ГРП, добывающая скважина", ShortName = "ГРП доб.")]
    GrpProdWell = 102,
    [Display(Name = "ГРП, пьезометрическая", ShortName = "ГРП пьез.")]
    GrpPiezProdWell = 103,
    [Display(Name = "Параметрическая, добывающий блок", ShortName = "Пар. блок")]
    ParameterBlock = 104,
    [Display(Name = "Параметрическая, подземная", ShortName = "Пар. подз.")]
    ParameterUnderground = 105,
    [Display(Name = "Параметрическая, добывающая", ShortName = "Пар. доб.")]
    ParameterWell = 106,
    [Display(Name = "С ГРП", ShortName = "ГРП")]
    Group = 107,
    [Display(Name = "Пьезометрическая", ShortName = "ПЗ")]
    ParameterPz = 108,
  }

  /// <summary>
  /// Подтип ГС по ДН-7 (код ДН-7)
  /// </summary>
  public enum Dn7GsEnum
  {
    /// <summary>
    /// Fund is 200, and GS codes run without gaps up to 217. Dividing any GS code by 100 therefore
    /// gives 2, the Gs profile value.
    /// </summary>
    [Display(Name = "Фонд", ShortName = "Фонд")]
    Fund = 200,
    [Display(Name = "Куст, пилот, добывающий блок", ShortName = "Куст пилот блок")]
    ClusterPilotProdBlock = 201,
    [Display(Name = "Куст, пилот, добывающая", ShortName = "Куст пилот доб.")]
    ClusterPilotWell = 202,
    [Display(Name = "Куст, пилот, пьезометрическая", ShortName = "Куст пилот пьез.")]
    ClusterPilotPiezWell = 203,
    [Display(Name = "Куст, добывающий блок", ShortName = "Куст блок")]
    ClusterProdBlock = 204,
    [Display(Name = "Куст, пьезометрическая", ShortName = "Куст пьез.")]
    ClusterPiezWell = 205,
    [Display(Name = "Куст, добывающая", ShortName = "Куст доб.")]
    ClusterWell = 206,
    [Display(Name = "Параметрическая, добывающий блок", ShortName = "Пар. блок")]
    ParameterBlock = 207,
    [Display(Name = "Параметрическая, подземная", ShortName = "Пар. подз.")]
    ParameterUnderground = 208,
    [Display(Name = "Параметрическая, добывающая", ShortName = "Пар. доб.")]
    ParameterWell = 209,
    [Display(Name = "Параметрическая с пилотом, добывающий блок", ShortName = "Пар. пилот блок")]
    ParameterPilotBlock = 210,
    [Display(Name = "Параметрическая с пилотом, подземная", ShortName = "Пар. пилот подз.")]
    ParameterPilotUnderground = 211,
    [Display(Name = "Параметрическая с пилотом, добывающая", ShortName = "Пар. пилот доб.")]
    ParameterPilotWell = 212,
    [Display(Name = "Куст с пилотом", ShortName = "Куст пилот")]
    ClusterPilot = 213,
    [Display(Name = "Куст", ShortName = "Куст")]
    Cluster = 214,
    [Display(Name = "Параметрическая с пилотом", ShortName = "Пар. пилот")]
    ParameterPilot = 215,
    [Display(Name = "Параметрическая", ShortName = "Пар.")]
    Parameter = 216,
    [Display(Name = "С пилотом", ShortName = "Пилот")]
    Pilot = 217,
  }
}
