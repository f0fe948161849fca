using System.Text.RegularExpressions;
using Crs.Db;

namespace crs.Helpers
{
  /// <summary>
  /// Цель бурения по имени скважины в SAP (буквенные метки после номера: 1234Р, 567БС2, 89Н ...)
  /// </summary>
  public static class VelnenixIntegrationHelper
  {
    /// <summary>
    /// When a name carries several markers, the first entry of this array that matches wins, so
    /// moving entries changes the result.
    /// </summary>
    private static readonly (Regex Regex, DrillTypeEnum DrillType)[] Markers =
    {
      (Marker("ЗБС|ЗБГС|БС"), DrillTypeEnum.Krs),
      (Marker("НТЛ"), DrillTypeEnum.NTL),
      (Marker("ОЭ"), DrillTypeEnum.EvaluationProduction),
      (Marker("Р"), DrillTypeEnum.Exploratory),
      (Marker("О"), DrillTypeEnum.Appraisal),
      (Marker("Н|НГ"), DrillTypeEnum.Injection),
      (Marker("Г|ГС"), DrillTypeEnum.Horizontal),
    };

    /// <summary>
    /// Цель бурения по метке в имени скважины; без метки — Undefined
    /// </summary>
    public static DrillTypeEnum GetDrillType(string wellName)
    {
      return TryGetDrillType(wellName, out var drillType) ? drillType : DrillTypeEnum.Undefined;
    }

    /// <summary>
    /// Есть ли в имени скважины метка цели бурения
    /// </summary>
    public static bool TryGetDrillType(string wellName, out DrillTypeEnum drillType)
    {
      drillType = DrillTypeEnum.Undefined;
      // Matching runs on the name after SapWellHelper.ApplyNamingRules; a null or empty result
      // gives false with Undefined.
      var name = SapWellHelper.ApplyNamingRules(wellName);
      if (string.IsNullOrEmpty(name))
      {
        return false;
      }
      foreach (var marker in Markers)
      {
        if (marker.Regex.IsMatch(name))
        {
          drillType = marker.DrillType;
          return true;
        }
      }
      return false;
    }

    // метка сразу после цифр номера, дальше — конец имени, цифра или разделитель
    private static Regex Marker(string letters)
    {
      // The lookahead stops a marker from matching the start of a longer one: in "89НГ" the "Н"
      // alternative fails because "Г" follows, so "НГ" is tried. A lowercase letter counts as a
      // separator.
      return new Regex(@"\d(" + letters + @")(?=$|\d|[^А-ЯЁ])", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    }
  }
}
