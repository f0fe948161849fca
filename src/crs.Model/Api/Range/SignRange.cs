namespace crs.model.Api.Range
{
  /// <summary>
  ///   Знак условия на значение параметра (хранится в БД числом)
  /// </summary>
  public enum SignRange
  {
    /// <summary>
    ///   Равно
    /// </summary>
    Equal = 0,

    /// <summary>
    ///   Меньше
    /// </summary>
    Less = 1,

    /// <summary>
    ///   Меньше или равно
    /// </summary>
    LessOrEqual = 2,

    /// <summary>
    ///   Больше
    /// </summary>
    Greater = 3,

    /// <summary>
    ///   Больше или равно
    /// </summary>
    GreaterOrEqual = 4,

    /// <summary>
    ///   Интервал от Value до IntervalGreaterValue
    /// </summary>
    Between = 5,
  }
}
