using System;
using crs.DrillPlan;
using Dn7WellTypeEnum = Crs.Db.Dn7WellTypeEnum;
using DrillTypeEnum = Crs.Db.DrillTypeEnum;

namespace crs.Api
{
  /// <summary>
  ///   План бурения: сведения о плане, итоги и плановые показатели по периодам
  /// </summary>
  public class DrillPlanItem
  {
    /// <summary>
    ///   Идентификатор плана (CRS_v_drill_plan.dbid)
    /// </summary>
    public Guid PlanId { get; set; }

    public string PlanName { get; set; }

    public int PlanYear { get; set; }

    /// <summary>
    ///   ДЗО плана (строка с Guid)
    /// </summary>
    public string PlanDzoId { get; set; }

    public DrillPlanType PlanTypeId { get; set; }

    public string PlanTypeName { get; set; }

    public DrillPlanStatusEnum PlanStatus { get; set; }

    public string PlanStatusName { get; set; }

    public DrillTypeEnum PlanDrillType { get; set; }

    public string PlanDrillTypeName { get; set; }

    /// <summary>
    ///   Длительность бурения, сут
    /// </summary>
    public double DrillingDays { get; set; }

    /// <summary>
    ///   Длительность освоения, сут
    /// </summary>
    public double ExplorationDays { get; set; }

    /// <summary>
    ///   Длительность строительства (бурение + освоение), сут
    /// </summary>
    public double BuildingDays { get; set; }

    /// <summary>
    ///   Проходка, м
    /// </summary>
    public double Penetration { get; set; }

    /// <summary>
    ///   Количество скважин
    /// </summary>
    public int WellCount { get; set; }

    /// <summary>
    ///   Общая стоимость, руб
    /// </summary>
    public double TotalCost { get; set; }

    /// <summary>
    ///   Стоимость ВМР, руб
    /// </summary>
    public double VmrCost { get; set; }

    /// <summary>
    ///   Стоимость бурения, руб
    /// </summary>
    public double DrillingCost { get; set; }

    /// <summary>
    ///   Стоимость освоения, руб
    /// </summary>
    public double ExplorationCost { get; set; }

    public Parameter[] ParsByMonth { get; set; }

    public Parameter[] ParsByQuarter { get; set; }

    public Parameter[] ParsByYear { get; set; }

    /// <summary>
    ///   Показатели по скважинам, законченным бурением
    /// </summary>
    public Parameter[] DrilledWellsParsByMonth { get; set; }

    public Parameter[] DrilledWellsParsByQuarter { get; set; }

    public Parameter[] DrilledWellsParsByYear { get; set; }

    /// <summary>
    ///   Показатели по скважинам, законченным строительством
    /// </summary>
    public Parameter[] BuildedWellsParsByMonth { get; set; }

    public Parameter[] BuildedWellsParsByQuarter { get; set; }

    public Parameter[] BuildedWellsParsByYear { get; set; }

    /// <summary>
    ///   Плановый показатель
    /// </summary>
    public class Parameter
    {
      /// <summary>
      ///   Код показателя
      /// </summary>
      public string Id { get; set; }

      public string DisplayName { get; set; }

      /// <summary>
      ///   Единица измерения
      /// </summary>
      public string Uom { get; set; }

      /// <summary>
      ///   Значения можно суммировать по периодам
      /// </summary>
      public bool CanAggregate { get; set; }

      /// <summary>
      ///   Значения по периодам
      /// </summary>
      public ParameterValue[] Values { get; set; }

      /// <summary>
      ///   Значения нарастающим итогом с начала года
      /// </summary>
      public ParameterValue[] AggregatedValues { get; set; }
    }

    /// <summary>
    ///   Значение планового показателя за период по типу скважин
    /// </summary>
    public class ParameterValue
    {
      public Dn7WellTypeEnum WellType { get; set; }

      public int Year { get; set; }

      public int Quarter { get; set; }

      public int Month { get; set; }

      public double Value { get; set; }

      /// <summary>
      ///   Из чего вычислено значение
      /// </summary>
      public ParameterOut.NameValuePair[] ComputedFrom { get; set; }
    }
  }
}
