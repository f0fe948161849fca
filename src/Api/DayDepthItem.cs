using System;

namespace crs.Api
{
  /// <summary>
  ///   Точка графика "глубина - день"
  /// </summary>
  public class DayDepthItem
  {
    public DateTime Day { get; set; }

    /// <summary>
    ///   Глубина, м
    /// </summary>
    public double Depth { get; set; }

    public string Name { get; set; }

    /// <summary>
    ///   Количество смен направления изменения глубины до этой точки
    /// </summary>
    public int CntDeltaDepth { get; set; }

    /// <summary>
    ///   Глубина растет
    /// </summary>
    public bool IsDeltaDepthPositive { get; set; }
  }
}
