using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Crs
{
  /// <summary>
  /// Балансовые единицы (БЕ, коды ДЗО) SAP, с которыми работает интеграция
  /// </summary>
  [Flags]
  public enum CrsSapBeTypeEnum
  {
    None = 0,
    /// <summary>
    /// One bit per BE, so a set of units fits in one value. Any has all eight bits set, 255.
    /// </summary>
    Be1000 = 1 << 0,
    Be1010 = 1 << 1,
    Be1020 = 1 << 2,
    Be1030 = 1 << 3,
    Be1160 = 1 << 4,
    Be1190 = 1 << 5,
    Be1240 = 1 << 6,
    Be1260 = 1 << 7,
    Any = Be1000 | Be1010 | Be1020 | Be1030 | Be1160 | Be1190 | Be1240 | Be1260,
  }

  /// <summary>
  /// Помощник интеграции с SAP: коды БЕ и имена скважин
  /// </summary>
  public static class CrsHelper
  {
    /// <summary>
    /// There are no word boundaries, so these letters are removed wherever they occur. Matching
    /// ignores case.
    /// </summary>
    private static readonly Regex WellWordsRegex = new Regex(@"(скважина|скв\.?|№)",
      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex SpacesRegex = new Regex(@"\s+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Флаг БЕ по коду SAP ("1000", "1010", ...); None — код неизвестен
    /// </summary>
    public static CrsSapBeTypeEnum GetSapBeType(string sapBeCode)
    {
      if (string.IsNullOrWhiteSpace(sapBeCode))
      {
        return CrsSapBeTypeEnum.None;
      }
      // Name lookup is case-sensitive after adding "Be". For example, " 1020 " → Be1020, and
      // "1100" → None. The result is never Any.
      return Enum.TryParse("Be" + sapBeCode.Trim(), false, out CrsSapBeTypeEnum result) && result != CrsSapBeTypeEnum.Any
        ? result
        : CrsSapBeTypeEnum.None;
    }

    /// <summary>
    /// Входит ли БЕ с одним из кодов SAP в набор флагов
    /// </summary>
    public static bool HasFlag(this CrsSapBeTypeEnum value, IEnumerable<string> sapBeCodes)
    {
      // Null codes give false. Unknown codes are skipped. A None value matches nothing.
      return sapBeCodes != null && sapBeCodes
        .Select(GetSapBeType)
        .Any(f => f != CrsSapBeTypeEnum.None && (value & f) == f);
    }

    /// <summary>
    /// Имя скважины без слов «скважина», «скв.», «№» и лишних пробелов
    /// </summary>
    public static string GetNameWell(string wellName)
    {
      // Null stays null. An empty name comes back as "".
      if (wellName == null)
      {
        return null;
      }
      var result = WellWordsRegex.Replace(wellName, " ");
      // Example: "Скважина № 123" → "   123" → "123".
      return SpacesRegex.Replace(result, " ").Trim();
    }
  }
}
