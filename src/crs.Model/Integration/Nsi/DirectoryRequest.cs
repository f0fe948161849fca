namespace crs.model.Integration.Nsi
{
  /// <summary>
  /// Запрос страницы справочника службы НСИ (КСУ НСИ)
  /// </summary>
  public class DirectoryRequest
  {
    /// <summary>Номер страницы, начиная с "1"</summary>
    public string PageNumber { get; set; }
  }
}
