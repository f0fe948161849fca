using System;

namespace crs.Api
{
  /// <summary>
  ///   Описание графика аналитики: набор показателей, единицы измерения, состояния скважин для тренда
  /// </summary>
  public class ChartInfo
  {
    /// <summary>
    ///   Код графика
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    ///   Наименование графика
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///   Единица измерения
    /// </summary>
    public string Uom { get; set; }

    /// <summary>
    ///   Расчетный набор SAP, по которому построен график
    /// </summary>
    public Guid SetId { get; set; }

    /// <summary>
    ///   Порядок вывода
    /// </summary>
    public int Order { get; set; }

    /// <summary>
    ///   Показатели графика
    /// </summary>
    public ChartParameterInfo[] Parameters { get; set; }

    /// <summary>
    ///   Единицы измерения (подписи осей)
    /// </summary>
    public string[] UnitsOfMeasurement { get; set; }

    /// <summary>
    ///   Состояния скважин, для которых выводится тренд
    /// </summary>
    public WellStateEnum[] TrendWellStates { get; set; }

    /// <summary>
    ///   Коды показателей графиков
    /// </summary>
    public static class Parameter
    {
      /// <summary>
      ///   График "Время строительства" (факт)
      /// </summary>
      public const string CodeName2BuildingTimeFact = "buildingTimeFact2";

      /// <summary>
      ///   Производительное время (ПВ)
      /// </summary>
      public const string CodeScrm = "scrm";

      /// <summary>
      ///   Время строительства (факт), сут.
      /// </summary>
      public const string CodeNameBuildingTimeFact = "buildingTimeFact";
    }
  }
}
