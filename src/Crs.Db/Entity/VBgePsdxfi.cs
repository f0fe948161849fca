using System;

namespace Crs.Entity
{
  /// <summary>
  /// Проектный документ (ПСД) с реквизитами проекта и привязкой к объекту (представление, строка на документ и объект)
  /// </summary>
  public class VBgePsdxfi
  {
    /// <summary>
    /// Документ (CRS_doc_object.dbid)
    /// </summary>
    public Guid DocId { get; set; }
    /// <summary>
    /// Объект (скважина), к которому привязан документ
    /// </summary>
    public Guid? uidObject { get; set; }
    /// <summary>
    /// Имя файла с расширением
    /// </summary>
    public string DocFile { get; set; }
    public string DocName { get; set; }
    public Guid? uidDocType { get; set; }
    public string DocumentTypeName { get; set; }
    /// <summary>
    /// This is the document date. The expertise conclusion date is separate, in GgeDocDate.
    /// </summary>
    public DateTime? DocDate { get; set; }
    public string projectNumber { get; set; }
    /// <summary>
    /// Профиль скважины (Dn7WellTypeEnum)
    /// </summary>
    public int? profileTypeId { get; set; }
    public string profileType { get; set; }
    /// <summary>
    /// Месторождение проекта
    /// </summary>
    public Guid? projLocality { get; set; }
    public string LocalityName { get; set; }
    /// <summary>
    /// ДО (ДЗО), которому принадлежит документ
    /// </summary>
    public Guid BranchId { get; set; }
    public string BranchName { get; set; }
    public DateTime? UploadDate { get; set; }
    public string UploaderUserName { get; set; }
    /// <summary>
    /// Дата заключения главгосэкспертизы
    /// </summary>
    public DateTime? GgeDocDate { get; set; }
    /// <summary>
    /// The three flags are plain bools, so each row must carry a value for every flag.
    /// </summary>
    public bool requireGosExpertiza { get; set; }
    public bool requireEcoExpertiza { get; set; }
    public bool requirePromExpertiza { get; set; }
    /// <summary>
    /// Категория скважины (WellCategoryEnum)
    /// </summary>
    public int? categoryType { get; set; }
    /// <summary>
    /// Цель бурения (DrillTypeEnum)
    /// </summary>
    public int? drillType { get; set; }
    /// <summary>
    /// Знак условия на отход (crs.model.Api.Range.SignRange)
    /// </summary>
    public int? offsetActualSign { get; set; }
    /// <summary>
    /// Each condition is a triple: a sign, a value, and a second value named IntervalGreaterValue.
    /// Read the three together.
    /// </summary>
    public float? offsetActual { get; set; }
    public float? offsetActualIntervalGreaterValue { get; set; }
    public int? measuredDepthActualSign { get; set; }
    public float? measuredDepthActual { get; set; }
    public float? measuredDepthActualIntervalGreaterValue { get; set; }
    public int? verticalDepthActualSign { get; set; }
    /// <summary>
    /// This value is a double while its siblings are float. Comparisons mix precisions.
    /// </summary>
    public double? verticalDepthActual { get; set; }
    public float? verticalDepthActualIntervalGreaterValue { get; set; }
    public int? casingDiameterActualSign { get; set; }
    public float? casingDiameterActual { get; set; }
    public float? casingDiameterActualIntervalGreaterValue { get; set; }
    public int? casingShoeDepthActualSign { get; set; }
    public float? casingShoeDepthActual { get; set; }
    public float? casingShoeDepthActualIntervalGreaterValue { get; set; }
  }
}
