using System;

namespace crs.Api
{
  /// <summary>
  ///   Этап (интервал) строительства скважины: план и факт
  /// </summary>
  public class StageInfo
  {
    public Guid Dbid { get; set; }
    public Guid UidWell { get; set; }
    public string Name { get; set; }
    public int Order { get; set; }
    public DateTime? TimeBegin { get; set; }
    public DateTime? TimeEnd { get; set; }

    /// <summary>
    ///   Глубина башмака колонны (факт), м
    /// </summary>
    public double Depth { get; set; }

    /// <summary>
    ///   Глубина башмака колонны (план), м
    /// </summary>
    public double? PDepth { get; set; }

    /// <summary>
    ///   Диаметр колонны, мм
    /// </summary>
    public double? Diameter { get; set; }

    public Guid? UidCasingKind { get; set; }

    /// <summary>
    ///   Продолжительность крепления (факт)
    /// </summary>
    public double? CasingDuration { get; set; }

    public double? PCasingDuration { get; set; }
    public double? PDrillingDuration { get; set; }
    public double? TestingDuration { get; set; }
    public double? PTestingDuration { get; set; }

    /// <summary>
    ///   Проходка (факт), м
    /// </summary>
    public float Penetration { get; set; }

    /// <summary>
    ///   Вертикальная глубина забоя (факт), м
    /// </summary>
    public double Tvd { get; set; }
  }
}
