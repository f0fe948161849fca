/*
 * A data holder for one project document of a well: identity and file, type, dates, locality and
 * branch, upload details, required expert reviews with their dates, category, drilling purpose and
 * five measured quantities. It has no methods or checks. Every value is whatever the caller
 * assigns, and nullable members stay null when unknown.
 */
using System;
using crs.model.Api.Range;

namespace crs.Api
{
  /// <summary>
  ///   Проектный документ (ПСД) скважины
  /// </summary>
  public class PsdItem
  {
    public Guid DocId { get; set; }
    public string DocFile { get; set; }
    public string DocName { get; set; }
    public Guid? UidDocType { get; set; }
    public string DocumentTypeName { get; set; }
    public DateTime? DocDate { get; set; }
    public string ProjectNumber { get; set; }

    /// <summary>
    ///   Профиль скважины (Dn7WellTypeEnum)
    /// </summary>
    public int? ProfileTypeId { get; set; }

    /// <summary>
    /// profileType and localityId keep lower-case names. A name-based serializer writes them as
    /// declared, so renaming them changes its output.
    /// </summary>
    public string profileType { get; set; }
    public Guid localityId { get; set; }
    public string LocalityName { get; set; }
    public Guid BranchId { get; set; }
    public string BranchName { get; set; }
    public DateTime? UploadDate { get; set; }
    public string UploaderUserName { get; set; }

    /// <summary>
    ///   Дата заключения главгосэкспертизы
    /// </summary>
    public DateTime? InspectionFileDate { get; set; }

    /// <summary>
    /// Each review flag and its date are set independently. The type does not tie a true flag to a
    /// non-null date.
    /// </summary>
    public bool inspectionFileRequired { get; set; }
    public bool ecoInspectionFileRequired { get; set; }
    public DateTime? ecoInspectionFileDate { get; set; }
    public bool promInspectionFileRequired { get; set; }
    public DateTime? promInspectionFileDate { get; set; }

    /// <summary>
    ///   Категория скважины (WellCategoryEnum)
    /// </summary>
    public int? CategoryType { get; set; }

    /// <summary>
    ///   Цель бурения (DrillTypeEnum)
    /// </summary>
    public int? DrillType { get; set; }

    /// <summary>
    /// Each quantity is a pair: an Interval condition and a nullable actual value. For example, a
    /// Between interval with Value 1000 and IntervalGreaterValue 1500 can sit next to
    /// MeasuredDepthActual 1200. The two are not compared anywhere in this class.
    /// </summary>
    public Interval OffsetActualInterval { get; set; }
    public float? OffsetActual { get; set; }
    public Interval MeasuredDepthActualInterval { get; set; }
    public float? MeasuredDepthActual { get; set; }
    public Interval VerticalDepthActualInterval { get; set; }
    public float? VerticalDepthActual { get; set; }
    public Interval CasingDiameterActualInterval { get; set; }
    public float? CasingDiameterActual { get; set; }
    public Interval CasingShoeDepthActualInterval { get; set; }
    public float? CasingShoeDepthActual { get; set; }

    /// <summary>
    ///   Геологические горизонты проекта через ", "
    /// </summary>
    public string GeoHorizonNames { get; set; }

    /// <summary>
    ///   Идентификаторы геологических горизонтов проекта через ";"
    /// </summary>
    public string GeoHorizonUids { get; set; }
  }
}
