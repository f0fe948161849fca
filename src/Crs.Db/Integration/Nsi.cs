using System;
using LinqToDB;
using LinqToDB.Mapping;

namespace Crs.Db
{
  /// <summary>
  /// Скважина из НСИ (справочник КСУ НСИ) и ее сопоставление со скважиной СМБ и SAP
  /// </summary>
  public class CRS_nsi_well
  {
    /// <summary>Код НСИ</summary>
    [PrimaryKey]
    public string Code { get; set; }
    /// <summary>
    /// Code is the key. Name is display text and may repeat.
    /// </summary>
    public string Name { get; set; }
    /// <summary>Геологический номер ствола</summary>
    public string ShaftGeologicalNumber { get; set; }
    /// <summary>Куст (CRS_nsi_well_cluster.Code)</summary>
    public string Group { get; set; }
    /// <summary>Месторождение (CRS_nsi_field.Code)</summary>
    public string Deposit { get; set; }
    /// <summary>Лицензионный участок (CRS_nsi_field.Code)</summary>
    public string LicenseArea { get; set; }
    /// <summary>Объект СМБ, сопоставленный со скважиной</summary>
    public Guid? uidVelnenixObject { get; set; }
    /// <summary>СПП SAP, сопоставленный со скважиной</summary>
    public string uidSAP { get; set; }

    /// <summary>
    /// The audit fields are required. Creation and edit times are non-nullable.
    /// </summary>
    public string creatorName { get; set; }
    public string editorName { get; set; }
    public DateTime timeCreation { get; set; }
    public DateTime timeEditing { get; set; }
  }

  /// <summary>
  /// Месторождение (лицензионный участок) из НСИ
  /// </summary>
  public class CRS_nsi_field
  {
    /// <summary>
    /// String keys match by exact code. Case handling follows the database collation.
    /// </summary>
    [PrimaryKey]
    public string Code { get; set; }
    public string Name { get; set; }
  }

  /// <summary>
  /// Нефтяное месторождение из НСИ
  /// </summary>
  public class CRS_nsi_oil_field
  {
    [PrimaryKey]
    public string Code { get; set; }
    public string Name { get; set; }
  }

  /// <summary>
  /// Куст скважин из НСИ
  /// </summary>
  public class CRS_nsi_well_cluster
  {
    /// <summary>
    /// Each cluster belongs to one field, given by Owner.
    /// </summary>
    [PrimaryKey]
    public string Code { get; set; }
    public string Name { get; set; }
    /// <summary>Месторождение (CRS_nsi_field.Code)</summary>
    public string Owner { get; set; }
  }

  /// <summary>
  /// Единица измерения из НСИ с кодом SAP ERP 6.0
  /// </summary>
  public class CRS_nsi_UnitsOfMeasurement_item
  {
    [PrimaryKey]
    public string Code { get; set; }
    public string FullName { get; set; }
    /// <summary>Код единицы измерения в SAP ERP 6.0 (CRS_SapTransaction.UnitOfMeasure)</summary>
    public string SAPERP60 { get; set; }
  }

  public partial class CrsContext
  {
    /// <summary>
    /// All NSI tables are keyed by NSI code strings, not Guids.
    /// </summary>
    public ITable<CRS_nsi_well> CRS_nsi_well => this.GetTable<CRS_nsi_well>();
    public ITable<CRS_nsi_field> CRS_nsi_field => this.GetTable<CRS_nsi_field>();
    public ITable<CRS_nsi_oil_field> CRS_nsi_oil_field => this.GetTable<CRS_nsi_oil_field>();
    public ITable<CRS_nsi_well_cluster> CRS_nsi_well_cluster => this.GetTable<CRS_nsi_well_cluster>();
    public ITable<CRS_nsi_UnitsOfMeasurement_item> CRS_nsi_UnitsOfMeasurement_item => this.GetTable<CRS_nsi_UnitsOfMeasurement_item>();
  }
}
