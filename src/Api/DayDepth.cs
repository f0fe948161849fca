namespace crs.Api
{
  /// <summary>
  ///   Заголовок графика "глубина - день": скважина, куст, месторождение, компания
  /// </summary>
  public class DayDepth
  {
    public string WellName { get; set; }
    public string ClusterName { get; set; }
    public string LocalityName { get; set; }
    public string CompanyName { get; set; }
  }
}
