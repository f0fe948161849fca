namespace crs.Api
{
  /// <summary>
  ///   Состояние скважины, по которому отбираются скважины в аналитике (0 - в бурении; 1 - закончена бурением)
  /// </summary>
  public enum WellStateEnum
  {
    /// <summary>
    ///   В бурении (в строительстве): есть работы бурения или освоения, либо ввод в эксплуатацию в периоде
    /// </summary>
    Drilling = 0,
    DRILLING = Drilling,
    InDrilling = Drilling,
    InConstruct = Drilling,

    /// <summary>
    ///   Закончена бурением в периоде
    /// </summary>
    Drilled = 1,
    DRILLED = Drilled,

    /// <summary>
    ///   Закончена строительством (освоением) в периоде
    /// </summary>
    Builded = 2,
    READY = Builded,
    Completed = Builded,

    /// <summary>
    ///   Плановые (проектные) скважины, без отбора по состоянию
    /// </summary>
    Planned = 3,
    InProjected = Planned,

    /// <summary>
    ///   Все скважины, без отбора по состоянию
    /// </summary>
    All = 4,

    /// <summary>
    ///   Активные: есть работы с вчерашнего по завтрашний день
    /// </summary>
    Active = 5,

    /// <summary>
    ///   Расчетные (календарные) данные по затратам
    /// </summary>
    Calc = 6,

    /// <summary>
    ///   Ликвидированные (законсервированные)
    /// </summary>
    LiquidationAbandoned = 7,
  }
}
