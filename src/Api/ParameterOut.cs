using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace crs.Api
{
  /// <summary>
  ///   Значение показателя (физического или финансового) за период: общее значение (тренд),
  ///   значения по объектам и периодам, разбивка по подрядчикам
  /// </summary>
  public class ParameterOut
  {
    /// <summary>
    ///   Код показателя "Стоимость скважины" (план, млн. руб./скв.)
    /// </summary>
    public const string ApiParCostAllByWell = "buildingCost";

    /// <summary>
    ///   Код показателя "Стоимость ВМР" (план, млн. руб./скв.)
    /// </summary>
    public const string ApiParCostVmrByWell = "vmrCost";

    /// <summary>
    ///   Код показателя "Стоимость бурения" (план, млн. руб./скв.)
    /// </summary>
    public const string ApiParCostDrillingByWell = "drillingCost";

    /// <summary>
    ///   Код показателя "Стоимость освоения" (план, млн. руб./скв.)
    /// </summary>
    public const string ApiParCostExplorationByWell = "explorationCost";

    private const double SecsPerDay = 86400;

    /// <summary>
    ///   Код показателя
    /// </summary>
    public string Parameter { get; set; }

    /// <summary>
    ///   Наименование показателя
    /// </summary>
    public string DisplayName { get; set; }

    /// <summary>
    ///   Единица измерения
    /// </summary>
    public string Uom { get; set; }

    /// <summary>
    ///   Количество знаков после запятой при выводе
    /// </summary>
    public int RoundTo { get; set; }

    /// <summary>
    ///   Цвет значения (red, green или пусто)
    /// </summary>
    public string Color { get; set; }

    /// <summary>
    ///   Значение за весь период
    /// </summary>
    public double TrendValue { get; set; }

    /// <summary>
    ///   Плановое значение за весь период
    /// </summary>
    public double PlanTrendValue { get; set; }

    /// <summary>
    ///   Значение за предыдущий (сравниваемый) период
    /// </summary>
    public double PrevTrendValue { get; set; }

    /// <summary>
    ///   Изменение относительно предыдущего периода
    /// </summary>
    public double TrendDeltaValue { get; set; }

    /// <summary>
    ///   Изменение относительно предыдущего периода, %
    /// </summary>
    public double TrendDeltaPc { get; set; }

    /// <summary>
    ///   Значения по объектам и периодам
    /// </summary>
    public ObjResult[] Objects { get; set; }

    /// <summary>
    ///   Разбивка по подрядчикам
    /// </summary>
    public IEnumerable<ContractorResult> Contractors { get; set; }

    /// <summary>
    ///   Показатель с разбивкой по подрядчикам
    /// </summary>
    public static ParameterOut CreateContractors(string parameter, string displayName, IEnumerable<ContractorResult> contractors)
    {
      return new ParameterOut
      {
        Parameter = parameter,
        DisplayName = displayName,
        Objects = new ObjResult[0],
        Contractors = contractors?.ToArray() ?? new ContractorResult[0],
      };
    }

    /// <summary>
    ///   Показатель по группам скважин: значение группы — доля НПВ во времени бурения, %.
    ///   Элемент <paramref name="groups" /> — объект со свойствами Key (ключ группы) и Result (WellInfoCalculator.CalculationResult)
    /// </summary>
    public static ParameterOut CreateContractors<T>(string parameter, string displayName, IEnumerable<T> groups)
    {
      return CreateContractors(parameter, displayName,
        FromGroups(groups, false, r =>
        {
          var drilling = GetResultValue(r, "DrillingDuration");
          return drilling > 0 ? GetResultValue(r, "NpvDuration") * 100.0 / drilling : 0;
        }));
    }

    /// <summary>
    ///   Показатель по группам скважин: значение группы — время бурения, сут.
    ///   При <paramref name="skipEmptyKeys" /> группы без заполненного ключа не выводятся
    /// </summary>
    public static ParameterOut CreateContractors2<T>(string parameter, string displayName, IEnumerable<T> groups, bool skipEmptyKeys = false)
    {
      return CreateContractors(parameter, displayName,
        FromGroups(groups, skipEmptyKeys, r => GetResultValue(r, "DrillingDuration") / SecsPerDay));
    }

    /// <summary>
    ///   Показатель по группам скважин: значение группы — среднее количество бригад в месяц
    ///   (время бурения в сутках / <paramref name="monthDelta" /> месяцев / 30 сут.).
    ///   При <paramref name="skipEmptyKeys" /> группы без заполненного ключа не выводятся
    /// </summary>
    public static ParameterOut CreateContractors3<T>(string parameter, string displayName, IEnumerable<T> groups, int monthDelta, bool skipEmptyKeys = false)
    {
      var months = monthDelta > 0 ? monthDelta : 1;
      return CreateContractors(parameter, displayName,
        FromGroups(groups, skipEmptyKeys, r => GetResultValue(r, "DrillingDuration") / SecsPerDay / months / 30));
    }

    private static IEnumerable<ContractorResult> FromGroups<T>(IEnumerable<T> groups, bool skipEmptyKeys, Func<object, double> valueSelector)
    {
      var keyProperty = typeof(T).GetProperty("Key");
      var resultProperty = typeof(T).GetProperty("Result");
      if (keyProperty == null || resultProperty == null)
        throw new ArgumentException($"Тип {typeof(T)} должен иметь свойства Key и Result", nameof(groups));

      var ret = new List<ContractorResult>();
      foreach (var group in groups ?? Enumerable.Empty<T>())
      {
        var key = keyProperty.GetValue(group);
        var parts = key == null
          ? new string[0]
          : key.GetType()
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Select(p => p.GetValue(key))
            .Where(v => v != null && !(v is Guid g && g == Guid.Empty) && !(v is string s && string.IsNullOrWhiteSpace(s)))
            .Select(v => v.ToString().ToUpperInvariant())
            .ToArray();
        if (skipEmptyKeys && parts.Length == 0)
          continue;

        var result = resultProperty.GetValue(group);
        ret.Add(new ContractorResult
        {
          ObjId = string.Join("|", parts),
          DisplayName = string.Join(" / ", parts),
          Value = result == null ? 0 : valueSelector(result),
        });
      }
      return ret;
    }

    private static double GetResultValue(object result, string name)
    {
      var value = result.GetType().GetProperty(name)?.GetValue(result);
      return value == null ? 0 : Convert.ToDouble(value);
    }

    /// <summary>
    ///   Значение показателя по объекту за период
    /// </summary>
    public class ObjResult
    {
      public string ObjId { get; set; }
      public string DisplayName { get; set; }
      public int Year { get; set; }
      public int Quarter { get; set; }
      public int Month { get; set; }
      public double Value { get; set; }
      public double PlanValue { get; set; }
      public double PrevValue { get; set; }
      public double DeltaValue { get; set; }
      public double DeltaPc { get; set; }
      public string Color { get; set; }

      /// <summary>
      ///   Исходные величины, из которых вычислено значение
      /// </summary>
      public NameValuePair[] ComputedFrom { get; set; }
    }

    /// <summary>
    ///   Значение показателя по подрядчику и линии (виду сервиса)
    /// </summary>
    public class ContractorResult
    {
      public string ObjId { get; set; }
      public string DisplayName { get; set; }
      public string LineId { get; set; }
      public string LineName { get; set; }
      public double Value { get; set; }
      public double PlanValue { get; set; }
      public double PrevValue { get; set; }
    }

    /// <summary>
    ///   Исходная величина расчета показателя
    /// </summary>
    public class NameValuePair
    {
      public string Name { get; set; }
      public double Value { get; set; }
      public double PlanValue { get; set; }
      public string Uom { get; set; }
      public int RoundTo { get; set; }
    }

    /// <summary>
    ///   Группировка значений по периодам
    /// </summary>
    public enum PeriodGroupModeEnum
    {
      /// <summary>
      ///   Весь период одним значением (без группировки по периодам)
      /// </summary>
      Period = 0,
      Total = Period,
      None = Period,
      Undefined = Period,

      Month = 1,
      Месяца = Month,

      Quarter = 2,
      Квартала = Quarter,

      Year = 3,
      Года = Year,

      Day = 4,
    }

    /// <summary>
    ///   Группировка значений по объектам
    /// </summary>
    public enum ObjectGroupModeEnum
    {
      /// <summary>
      ///   Компания в целом
      /// </summary>
      Company = 0,
      ByAll = Company,
      Всего = Company,
      ВсеДочерниеОбъекты = Company,

      /// <summary>
      ///   ДЗО (НГДУ)
      /// </summary>
      VelnenixDzo = 1,
      ByBranch = VelnenixDzo,
      Нгду = VelnenixDzo,

      /// <summary>
      ///   Месторождение
      /// </summary>
      VelnenixLocality = 2,
      Месторождение = VelnenixLocality,

      /// <summary>
      ///   Кустовая площадка
      /// </summary>
      VelnenixCluster = 3,
      Cluster = VelnenixCluster,
      КустоваяПлощадка = VelnenixCluster,

      /// <summary>
      ///   Скважина (ГТМ)
      /// </summary>
      VelnenixGtm = 4,
      Скважина = VelnenixGtm,

      /// <summary>
      ///   Тип скважины по ДН-7
      /// </summary>
      Dn7 = 5,
      ТипСкважины = Dn7,
    }

    /// <summary>
    ///   Количество ГРП
    /// </summary>
    public enum GrpTypeEnum
    {
      Fond,
      Grp,
      Clust,
    }

    /// <summary>
    ///   Тип значения показателя
    /// </summary>
    public enum ParamValueTypeEnum
    {
      Currency = 0,
      Decimal = 1,
    }
  }
}
