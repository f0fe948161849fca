using System;
using crs.model.DrillPlanEditor.Base;

namespace crs.model.DrillPlanEditor.Plan
{
  /// <summary>
  ///   Куст (кустовая площадка) плана бурения
  /// </summary>
  public class DrillPlanCluster : PlanItemBase
  {
    /// <summary>
    ///   Месторождение куста (DrillPlanField.Id)
    /// </summary>
    public Guid FieldId { get; set; }

    /// <summary>
    ///   Наименование куста
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///   Требуемая автономность по дорогам
    /// </summary>
    public int AutonomyOnRoads { get; set; }

    /// <summary>
    ///   Требуется автономное электроснабжение
    /// </summary>
    public bool IsAutonomyElectric { get; set; }

    /// <summary>
    ///   Начало строительства дорог к кусту
    /// </summary>
    public DateTime? RoadsBeginDate { get; set; }

    /// <summary>
    ///   Окончание строительства дорог к кусту
    /// </summary>
    public DateTime? RoadsEndDate { get; set; }

    /// <summary>
    ///   На кусте больше одной скважины (заполняется после загрузки плана)
    /// </summary>
    public bool IsCluster { get; set; }
  }
}
