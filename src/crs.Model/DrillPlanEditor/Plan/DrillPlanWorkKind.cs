namespace crs.model.DrillPlanEditor.Plan
{
  /// <summary>
  ///   Вид работы документа плана бурения. Работа справочника для вида - см. crs.DrillPlan.RefWorkItems.
  /// </summary>
  public enum DrillPlanWorkKind
  {
    /// <summary>
    ///   Передвижка буровой установки "под ключ"
    /// </summary>
    MovementTurnKey = 0,

    /// <summary>
    ///   Вышкомонтажные работы (монтаж)
    /// </summary>
    BuildingMerge = 1,

    /// <summary>
    ///   Бурение скважины куста
    /// </summary>
    DrillClusterWell = 2,

    /// <summary>
    ///   Бурение скважины
    /// </summary>
    DrillWell = 3,

    /// <summary>
    ///   Освоение (ГИС и освоение)
    /// </summary>
    BuildingGis = 4,

    /// <summary>
    ///   Вывод на режим (испытание)
    /// </summary>
    BuildingTest = 5,

    /// <summary>
    ///   Ввод в эксплуатацию
    /// </summary>
    DevelopmentStart = 6,
  }
}
