namespace Crs.Helpers
{
  /// <summary>
  ///   Наименования статистик подрядчиков
  /// </summary>
  public static class AgreementHelpers
  {
    public const string Профуровни = "Профуровни";
    public const string СмэнныеБригады = "Сменные бригады";
    public const string Кластеры = "Кластеры";
    public const string ПроцентНорматива = "% норматива";
  }
}
