namespace crs.Api
{
  /// <summary>
  ///   Подрядчик (головная организация) и его линии сервиса
  /// </summary>
  public class ContractorInfo
  {
    public string Id { get; set; }
    public string Name { get; set; }
    public LineInfo[] Lines { get; set; }

    /// <summary>
    ///   Линия (вид сервиса)
    /// </summary>
    public class LineInfo
    {
      public string Id { get; set; }
      public string Name { get; set; }
    }
  }
}
