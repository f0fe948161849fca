using System;
using crs.model.DrillPlanEditor.Base;

namespace crs.model.DrillPlanEditor.Plan
{
  /// <summary>
  ///   Скважина в части куста (ГТМ плана бурения): что и как бурится на скважине
  /// </summary>
  public class DrillPlanPartWell : PlanItemBase
  {
    /// <summary>
    ///   Скважина (DrillPlanWell.Id)
    /// </summary>
    public Guid WellId { get; set; }

    /// <summary>
    ///   Часть куста (DrillPlanClusterPart.Id)
    /// </summary>
    public Guid PartId { get; set; }

    /// <summary>
    ///   Скважина участвует в плане
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    ///   Порядковый номер скважины в кусте
    /// </summary>
    public int? SequenceOrder { get; set; }

    /// <summary>
    ///   Тип скважины по ДН-7 (Dn7WellTypeEnum)
    /// </summary>
    public int? Dn7Kind { get; set; }

    /// <summary>
    ///   Подтип скважины по ДН-7 (код Dn7GsEnum / Dn7NnsEnum)
    /// </summary>
    public int? Dn7Type { get; set; }

    /// <summary>
    ///   Вид скважины (RefWellKind.Id)
    /// </summary>
    public Guid? WellKindId { get; set; }

    /// <summary>
    ///   Категория скважины
    /// </summary>
    public Guid? WellCategoryId { get; set; }

    /// <summary>
    ///   Тип флюида
    /// </summary>
    public Guid? FluidTypeId { get; set; }

    /// <summary>
    ///   Пласт (геологическая цель, см. Reference.GeoTarget)
    /// </summary>
    public Guid? FormationId { get; set; }

    /// <summary>
    ///   Код геологической цели (GeoTargetEnum)
    /// </summary>
    public int IdGeoTarget { get; set; }

    /// <summary>
    ///   Скважина наряд-заказа
    /// </summary>
    public Guid? NzWellId { get; set; }

    /// <summary>
    ///   Есть пилотный ствол
    /// </summary>
    public bool HasPilot { get; set; }

    /// <summary>
    ///   Проходка пилотного ствола, м
    /// </summary>
    public double? MetragePilot { get; set; }

    /// <summary>
    ///   Отход от вертикали по профилю, м
    /// </summary>
    public double? ProfileOffset { get; set; }

    /// <summary>
    ///   Количество ГРП
    /// </summary>
    public int? HydrofracturingCount { get; set; }

    /// <summary>
    ///   Количество обсадных колонн
    /// </summary>
    public int? CasingCount { get; set; }

    /// <summary>
    ///   Диаметр эксплуатационной колонны, мм
    /// </summary>
    public double? CasingProductionDiameter { get; set; }

    /// <summary>
    ///   Сметная длительность бурения, сут
    /// </summary>
    public double? DurationDrillingPlan { get; set; }

    /// <summary>
    ///   Количество отборов керна
    /// </summary>
    public int? CoreCount { get; set; }

    /// <summary>
    ///   Длительность отбора керна, сут
    /// </summary>
    public double? CoreDays { get; set; }

    /// <summary>
    ///   Длина отбора керна, м
    /// </summary>
    public double? CoreLength { get; set; }

    /// <summary>
    ///   Длительность геологических работ при бурении, сут
    /// </summary>
    public double? DrillingGeologicalDays { get; set; }
  }
}
