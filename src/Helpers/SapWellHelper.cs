using System.Linq;
using System.Text;

namespace crs.Helpers
{
  /// <summary>
  /// Правила записи имен скважин SAP для сравнения с именами СМБ
  /// </summary>
  public static class SapWellHelper
  {
    // латинские буквы, которые в именах скважин пишут вместо кириллических
    private const string Latin = "ABCEHKMOPTXY";
    /// <summary>
    /// Must keep the same length and letter order as Latin, because a Latin letter's index picks
    /// its Cyrillic replacement.
    /// </summary>
    private const string Cyrillic = "АВСЕНКМОРТХУ";

    /// <summary>
    /// Приводит имя скважины к единой записи: верхний регистр, кириллица вместо похожих латинских букв,
    /// без пробелов, «№» и ведущих нулей
    /// </summary>
    public static string ApplyNamingRules(string wellName)
    {
      if (wellName == null)
      {
        return null;
      }
      var sb = new StringBuilder(wellName.Length);
      foreach (var c in wellName.ToUpperInvariant())
      {
        if (char.IsWhiteSpace(c) || c == '№')
        {
          continue;
        }
        var i = Latin.IndexOf(c);
        sb.Append(i >= 0 ? Cyrillic[i] : c);
      }
      var result = sb.ToString().TrimStart('0');
      // An all-zero name such as "000" becomes "0" rather than empty; an empty or whitespace-only
      // name stays empty.
      return result.Length == 0 && sb.Length > 0 ? "0" : result;
    }
  }
}
