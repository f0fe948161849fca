using System;
using LinqToDB;
using LinqToDB.Mapping;

namespace Crs.Db
{
  /// <summary>
  /// Документ (файл): разрешительный, проектный, договор Lotus
  /// </summary>
  public class CRS_doc_object
  {
    /// <summary>
    /// Other tables refer to a document by this key: document links, horizons and the VBgePsdxfi
    /// view.
    /// </summary>
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// Вид документа (CRS_ref_doc_type)
    /// </summary>
    public Guid? uidDocType { get; set; }
    public string name { get; set; }
    /// <summary>
    /// Расширение файла с точкой (".pdf")
    /// </summary>
    public string fileType { get; set; }
    /// <summary>
    /// Содержимое файла
    /// </summary>
    public byte[] frontPage { get; set; }
    /// <summary>
    /// Размер файла, байт
    /// </summary>
    public int? size { get; set; }
    /// <summary>
    /// Ссылка на документ во внешней системе (Lotus)
    /// </summary>
    public string fileLink { get; set; }
  }

  /// <summary>
  /// Привязка документа к объекту (скважине)
  /// </summary>
  public class CRS_document2object
  {
    /// <summary>
    /// The composite key allows one row per document and object pair. A document can be linked to
    /// many objects, but the same link cannot be stored twice.
    /// </summary>
    [PrimaryKey(0)]
    public Guid uidDocument { get; set; }
    [PrimaryKey(1)]
    public Guid uidObject { get; set; }
  }

  /// <summary>
  /// Вид документа
  /// </summary>
  public class CRS_ref_doc_type
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// Display text of the document kind. Code compares kinds by dbid (see RefDocObject), not by
    /// this text.
    /// </summary>
    public string value { get; set; }
  }

  /// <summary>
  /// Реквизиты разрешительного документа
  /// </summary>
  public class CRS_doc_sanction
  {
    /// <summary>
    /// The sanction attributes are stored in their own row keyed by a Guid. The sanction date may
    /// be empty.
    /// </summary>
    [PrimaryKey]
    public Guid dbid { get; set; }
    public string projectNumber { get; set; }
    public DateTime? developmentDate { get; set; }
  }

  /// <summary>
  /// Реквизиты проектного документа (ПСД)
  /// </summary>
  public class CRS_doc_project
  {
    /// <summary>
    /// Only the key is mapped. Horizons hang off it through CRS_doc_project_ref_horizon.
    /// </summary>
    [PrimaryKey]
    public Guid dbid { get; set; }
  }

  /// <summary>
  /// Геологические горизонты проектного документа
  /// </summary>
  public class CRS_doc_project_ref_horizon
  {
    /// <summary>
    /// Each horizon can appear only once per project document.
    /// </summary>
    [PrimaryKey(0)]
    public Guid uidDocProject { get; set; }
    [PrimaryKey(1)]
    public Guid uidHorizon { get; set; }
  }

  /// <summary>
  /// Виды документов (CRS_ref_doc_type.dbid)
  /// </summary>
  public static class RefDocObject
  {
    /// <summary>
    /// Заключение экологической экспертизы
    /// </summary>
    public static readonly Guid ЭколЭкспертиза = new Guid("46ED32C7-2B9C-4C9E-A0AA-83C159796BA4");
    /// <summary>
    /// Заключение экспертизы промышленной безопасности
    /// </summary>
    public static readonly Guid ПромЭкспертиза = new Guid("6FFEB54D-9257-406C-B497-2A147D594642");
  }

  public partial class CrsContext
  {
    /// <summary>
    /// Every call returns a table bound to this context. Queries built on it run only when
    /// enumerated, and must be enumerated before the context is disposed.
    /// </summary>
    public ITable<CRS_doc_object> CRS_doc_object => this.GetTable<CRS_doc_object>();
    public ITable<CRS_document2object> CRS_document2object => this.GetTable<CRS_document2object>();
    public ITable<CRS_ref_doc_type> CRS_ref_doc_type => this.GetTable<CRS_ref_doc_type>();
    public ITable<CRS_doc_sanction> CRS_doc_sanction => this.GetTable<CRS_doc_sanction>();
    public ITable<CRS_doc_project> CRS_doc_project => this.GetTable<CRS_doc_project>();
    public ITable<CRS_doc_project_ref_horizon> CRS_doc_project_ref_horizon => this.GetTable<CRS_doc_project_ref_horizon>();
    /// <summary>
    /// VBgePsdxfi declares no key, so linq2db has nothing to match entity updates or deletes on.
    /// </summary>
    public ITable<Crs.Entity.VBgePsdxfi> VBgePsdxfi => this.GetTable<Crs.Entity.VBgePsdxfi>();
  }
}
