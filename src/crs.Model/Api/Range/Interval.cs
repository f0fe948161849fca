namespace crs.model.Api.Range
{
  /// <summary>
  ///   Условие на значение параметра: знак и значение (для интервала — и верхняя граница)
  /// </summary>
  public class Interval
  {
    public SignRange SignRange { get; set; }

    public float Value { get; set; }

    /// <summary>
    ///   Верхняя граница интервала (для SignRange.Between)
    /// </summary>
    public float? IntervalGreaterValue { get; set; }
  }
}
