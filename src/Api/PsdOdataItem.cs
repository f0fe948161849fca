/*
 * A flat row of a project document shaped for OData output. Unlike PsdItem, branch and locality
 * ids are strings rather than Guid, and the document date is named developmentDate. Category and
 * drilling purpose carry both the int code and its name, so mapping code has to convert the ids
 * and fill both halves of each pair.
 */
using System;
using crs.model.Api.Range;

namespace crs.Api
{
  /// <summary>
  ///   Проектный документ (ПСД) для выдачи по OData
  /// </summary>
  public class PsdOdataItem
  {
    public Guid objUID { get; set; }
    public string branchId { get; set; }
    public string branchName { get; set; }
    public string localityId { get; set; }
    public string localityName { get; set; }
    public DateTime? developmentDate { get; set; }
    public string documentName { get; set; }
    public string documentType { get; set; }
    public string profileType { get; set; }
    public int? ProfileTypeId { get; set; }
    public DateTime? UploadDate { get; set; }
    public string UploaderUserName { get; set; }
    public string projectNumber { get; set; }
    public DateTime? inspectionFileDate { get; set; }
    public bool inspectionFileRequired { get; set; }
    public DateTime? ecoInspectionFileDate { get; set; }
    public bool ecoInspectionFileRequired { get; set; }
    public DateTime? promInspectionFileDate { get; set; }
    public bool promInspectionFileRequired { get; set; }
    /// <summary>
    /// CategoryType and the CategoryTypeEnum name are separate properties, so a code and a name can
    /// disagree unless whoever fills them uses the same value. DrillType and DrillTypeEnum work the
    /// same way.
    /// </summary>
    public int? CategoryType { get; set; }

    /// <summary>
    ///   Наименование категории скважины
    /// </summary>
    public string CategoryTypeEnum { get; set; }

    public int? DrillType { get; set; }

    /// <summary>
    ///   Наименование цели бурения
    /// </summary>
    public string DrillTypeEnum { get; set; }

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
    /// These use the same text formats as the matching PsdItem properties.
    /// </summary>
    public string GeoHorizonNames { get; set; }
    public string GeoHorizonUids { get; set; }
  }
}
