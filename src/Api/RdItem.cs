using System;

namespace crs.Api
{
  /// <summary>
  ///   Разрешительный документ скважины
  /// </summary>
  public class RdItem
  {
    public Guid DocId { get; set; }

    /// <summary>
    ///   Объект (скважина), к которому привязан документ
    /// </summary>
    public Guid ObjectId { get; set; }

    public string DocName { get; set; }
    public string FileType { get; set; }
    public Guid? DocTypeId { get; set; }
    public string DocTypeName { get; set; }
    public string ProjectNumber { get; set; }
    public DateTime? DocDate { get; set; }

    /// <summary>
    ///   Размер файла, байт
    /// </summary>
    public int? DocSize { get; set; }
  }
}
