/*
 * Four string constants name contractor statistics; const values are compiled into the code that
 * uses them, so changing one means rebuilding that code.
 */
namespace crs.Helpers
{
  /// <summary>
  ///   Наименования статистик подрядчиков
  /// </summary>
  public static class AgreementHelpers
  {
    public const string Профуровни = "Профуровни";
    public const string СменныеБригады = "Сменные бригады";
    public const string Кластеры = "Кластеры";
    public const string ПроцентНорматива = "% норматива";
  }
}
