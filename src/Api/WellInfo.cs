/*
 * Holds a well's summary together with its month statistics and idle-time records, and answers
 * period queries over them. Month records and balance records are grouped by their first-of-month
 * Date into DailyValues buckets kept in lazily built sorted sets, so the ranged MonthData and
 * GetNpvItems take a view of a set instead of scanning the arrays. Each set is built from what its
 * array holds at the first ranged query and is not rebuilt afterwards. The nested record types
 * compute dates and durations from year, month and per-month parts and cache them on first read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crs.Db.Integration.Velnenix;
using crs.Helpers;
using LinqToDB;
using LinqToDB.Common;
using Newtonsoft.Json;
using DrillTypeEnum = Crs.Db.DrillTypeEnum;
using Dn7WellTypeEnum = Crs.Db.Dn7WellTypeEnum;
using GeoTargetEnum = Crs.Db.GeoTargetEnum;
using WellCategoryEnum = Crs.Db.WellCategoryEnum;

namespace crs.Api
{
  /// <summary>
  ///   Краткая информация о скважине. Серилизуется в json для кеширования.
  /// </summary>
  public class WellInfo
  {
    /// <summary>
    /// Built on the first ranged query; grouping first gives one bucket per month date, so no two
    /// entries share a key.
    /// </summary>
    private readonly Lazy<SortedSet<DailyValues<MonthStatItem>>> _lazyDailySortedSet;
    private readonly Lazy<SortedSet<DailyValues<NpvBalanceItem>>> _lazyNpvSortedSet;

    /// <summary>
    /// Newtonsoft uses this constructor and sets properties afterwards; no array is captured here,
    /// so the lazy sets group the deserialized arrays.
    /// </summary>
    [JsonConstructor]
    public WellInfo()
    {
      // Example: three balance records for March and one for April become two buckets, ordered
      // March then April, each holding its records in array order.
      _lazyNpvSortedSet = new Lazy<SortedSet<DailyValues<NpvBalanceItem>>>(() => NpvItems
        .GroupBy(f => f.Date)
        .Select(g => new DailyValues<NpvBalanceItem> {Date = g.Key, Values = g.ToArray()})
        .ToSortedSet(f => f.Date)
        );
      _lazyDailySortedSet = new Lazy<SortedSet<DailyValues<MonthStatItem>>>(() => MonthStatItems
        .GroupBy(f => f.Date)
        .Select(g => new DailyValues<MonthStatItem> {Date = g.Key, Values = g.ToArray()})
        .ToSortedSet(f => f.Date)
        );
    }

    public MonthStatItem[] MonthStatItems { get; set; } = System.Array.Empty<MonthStatItem>();

    /// <summary>
    ///   Информация по простоям из изолированного периода
    /// </summary>
    public NpvItem[] NpvItems2 { get; set; } = System.Array.Empty<NpvItem>();

    /// <summary>
    /// JsonProperty makes Newtonsoft use the private getter, so the array is written to the JSON
    /// cache though outside code reads it only through GetNpvItems.
    /// </summary>
    [JsonProperty]
    public NpvBalanceItem[] NpvItems { private get; set; } = System.Array.Empty<NpvBalanceItem>();

    /// <summary>
    ///   Подрядчики по id линии
    /// </summary>
    [JsonIgnore]
    public ILookup<Guid, Guid> LineContractors { get; set; } = System.Array.Empty<Guid>()
      .ToLookup(f => f, f => f);

    public Guid VelnenixWellId { get; set; }
    public Guid VelnenixGtmId { get; set; }

    /// <summary>
    ///   Указывает, что скважина бурится в составе ГТМ из «Текущих ГТМ»
    /// </summary>
    public bool IsCurrentGtm { get; set; }

    public Guid VelnenixDzoId { get; set; }
    public Guid VelnenixLocalityId { get; set; }
    public Guid VelnenixClusterId { get; set; }
    public DrillTypeEnum DrillType { get; set; }
    public Dn7WellTypeEnum Dn7WellType { get; set; }
    public int? Dn7Code { get; set; }
    public WellCategoryEnum WellCategory { get; set; }

    public DateTime? VmrBegin { get; set; }

    public DateTime? VmrEnd { get; set; }

    /// <summary>
    ///   Начало бурения
    /// </summary>
    public DateTime? DrillBegin { get; set; }

    /// <summary>
    ///   Конец бурения
    /// </summary>
    public DateTime? DrillEnd { get; set; }

    public DateTime? ExplorationBegin { get; set; }
    public DateTime? ExplorationEnd { get; set; }

    public DateTime? VnrBegin { get; set; }

    public DateTime? VnrEnd { get; set; }

    public DateTime? ExploitationBegin { get; set; }

    /// <summary>
    ///   Дата ввода в ОФ
    /// </summary>
    public DateTime? DataVvodaVOsnovnyeFondy { get; set; }

    public string WellName { get; set; }
    public string ClusterName { get; set; }
    public string LocalityName { get; set; }
    public string DzoShortName { get; set; }
    public Guid? DrillRigId { get; set; }

    /// <summary>
    ///   Буровая установка при бурении
    /// </summary>
    public string DrillRig { get; set; }

    /// <summary>
    ///   Буровая бригада и база производственного обслуживания
    /// </summary>
    public string BrigadeId { get; set; }
    public string BazOilId { get; set; }

    /// <summary>
    ///   Максимальное отклонение, м
    /// </summary>
    public double? OffsetActual { get; set; }

    /// <summary>
    ///   Проектное отклонение, м
    /// </summary>
    public double OffsetPlanned { get; set; }

    public double Penetration { get; set; }

    /// <summary>
    /// Re-evaluated on each enumeration; yields the month start of every NpvItems2 entry whose root
    /// reason is the incident reason.
    /// </summary>
    public IEnumerable<DateTime> IncidentsDates => NpvItems2
      .Where(f => f.IsIncident)
      .Select(f => f.TimeBegin);

    public Guid? NarZakazWellId { get; set; }

    public double MeasuredDepth { get; set; }
    public Guid? DrillCompanyId { get; set; }
    public string DrillCompanyName { get; set; }
    public string ExplorationCompanyName { get; set; }
    public int GrpCount { get; set; }
    public int PilotCount { get; set; }
    public GeoTargetEnum GeoTarget { get; set; }

    public object Tag { get; set; }
    public double DebitMass { get; set; }
    public double DebitVolume { get; set; }
    public double TotalCost { get; set; }
    public double VmrCost { get; set; }
    public double DrillingCost { get; set; }
    public double ExplorationCost { get; set; }

    /// <summary>
    ///   Инвестиционный проект скважины
    /// </summary>
    public string SpgVelnenixIdentity { get; set; }
    public int? SpgRank { get; set; }
    public string InvestProgName { get; set; }
    public string InvestProgArea { get; set; }

    public class NpvItem
    {
      /// <summary>
      /// Caches for TimeBegin and Duration, filled on first read; later changes to Stat are not
      /// reflected.
      /// </summary>
      private TimeSpan? _duration;
      private DateTime? _timeBegin;

      public Guid Id { get; set; }

      /// <summary>
      /// First day of the first Stat entry's month; with an empty Stat, FirstOrDefault gives
      /// DateTime.MinValue, which is then cached.
      /// </summary>
      public DateTime TimeBegin =>
        _timeBegin ?? (_timeBegin = Stat.Select(f => new DateTime(f.Year, f.Month, 1)).FirstOrDefault()).Value;

      public Guid ReasonId { get; set; }
      public Guid RootReasonId { get; set; }

      public NpvCauser[] Causers { get; set; }

      public bool IsIncident =>
        RootReasonId == ref_losttime_reason.Аварии;

      public bool IsComplication =>
        RootReasonId == ref_losttime_reason.Осложнения;

      public NpvBalanceItem2[] Stat { get; set; }

      /// <summary>
      /// Sums each month part in days and converts back: parts of 1.5 and 0.5 days give 2 days; an
      /// empty Stat gives zero.
      /// </summary>
      public TimeSpan Duration =>
        _duration ?? (_duration = TimeSpan.FromDays(Stat.Sum(f => f.Duration.TotalDays))).Value;
    }

    public class NpvCauser
    {
      public Guid? CauserId { get; set; }
      public Guid? CauserLineId { get; set; }

      /// <summary>
      /// Доля простоя необходимо относить на этого подрядчика (он же causer)
      /// </summary>
      public double Pc { get; set; }
    }

    public struct NpvBalanceItem2
    {
      private DateTime? _date;
      public int Year { get; set; }
      public int Month { get; set; }

      /// <summary>
      /// The cache lives in the struct instance, so reading Date on a copy leaves the original
      /// uncached. new DateTime throws ArgumentOutOfRangeException for a month outside 1 to 12,
      /// including a default instance.
      /// </summary>
      public DateTime Date => _date ?? (_date = new DateTime(Year, Month, 1)).Value;

      public TimeSpan Duration { get; set; }
    }

    public struct NpvBalanceItem
    {
      private DateTime? _date;
      public int Year { get; set; }
      public int Month { get; set; }
      public DateTime Date => _date ?? (_date = new DateTime(Year, Month, 1)).Value;

      public long Duration { get; set; }

      public Guid LostTimeReasonId { get; set; }

      public Guid? CauserCompanyId { get; set; }
      public Guid? CauserCompanyLineId { get; set; }

      public bool IsIncident { get; set; }

      /// <summary>
      ///   Запись входит в баланс НПВ: продолжительность больше нуля
      /// </summary>
      [JsonIgnore]
      public bool IsNptBalanceAllowed => Duration > 0;
    }

    public struct MonthStatItem
    {
      private DateTime? _date;
      public int Year { get; set; }
      public int Month { get; set; }

      public long VmrDuration { get; set; }
      public long DrillingDuration { get; set; }
      public long ExplorationDuration { get; set; }

      public double Penetration { get; set; }

      public double TotalPenetration { get; set; }

      /// <summary>
      /// Only the drilling part; VMR and exploration durations are not added.
      /// </summary>
      public long Duration => DrillingDuration;

      /// <summary>
      /// Same first-of-month date and caching as the balance items; MonthData groups on this key.
      /// </summary>
      public DateTime Date =>
        _date ?? (_date = new DateTime(Year, Month, 1)).Value;
    }

    /// <summary>
    /// Returns the stored array unfiltered and in stored order.
    /// </summary>
    public IEnumerable<NpvBalanceItem> GetNpvItems()
    {
      return NpvItems;
    }

    /// <summary>
    /// Probes carry only Date because the set orders by it. The upper probe is one millisecond
    /// before exclusiveEnd since GetViewBetween includes both bounds: for 2021-01-01 to 2021-04-01
    /// it is 2021-03-31 23:59:59.999, so January to March buckets come back and April's does not. A
    /// start of 2021-01-15 leaves out January, keyed 2021-01-01. If exclusiveEnd equals
    /// inclusiveStart, the upper probe falls below the lower and GetViewBetween throws
    /// ArgumentException.
    /// </summary>
    public IEnumerable<NpvBalanceItem> GetNpvItems(DateTime inclusiveStart, DateTime exclusiveEnd)
    {
      var from = new DailyValues<NpvBalanceItem> {Date = inclusiveStart};
      var to = new DailyValues<NpvBalanceItem> {Date = exclusiveEnd.AddMilliseconds(-1)};

      return _lazyNpvSortedSet.Value.GetViewBetween(from, to).SelectMany(f => f.Values);
    }

    public IEnumerable<MonthStatItem> MonthData()
    {
      return MonthStatItems;
    }

    /// <summary>
    /// Same bounds and probing as the ranged GetNpvItems, over month statistics.
    /// </summary>
    public IEnumerable<MonthStatItem> MonthData(DateTime inclusiveStart, DateTime exclusiveEnd)
    {
      var from = new DailyValues<MonthStatItem> {Date = inclusiveStart};
      var to = new DailyValues<MonthStatItem> {Date = exclusiveEnd.AddMilliseconds(-1)};

      return _lazyDailySortedSet.Value.GetViewBetween(from, to).SelectMany(f => f.Values);
    }

    /// <summary>
    ///   Бурение скважины приходится на период [inclusiveStart, exclusiveEnd): начато до конца периода
    ///   и не закончено до его начала
    /// </summary>
    public bool Between(DateTime inclusiveStart, DateTime exclusiveEnd)
    {
      // A null DrillBegin makes the lifted comparison false, so such a well is never in a period;
      // a null DrillEnd counts as still drilling. Example: drilled 2021-02-10 to 2021-03-05
      // against [2021-03-01, 2021-04-01): 02-10 is before 04-01 and 03-05 is not before 03-01, so
      // true.
      return DrillBegin < exclusiveEnd && (DrillEnd ?? exclusiveEnd) >= inclusiveStart;
    }

    /// <summary>
    ///   По скважине есть НПВ, которое распределяется (балансируется) по виновникам
    /// </summary>
    [JsonIgnore]
    public bool IsNptBalanceAllowed => NpvItems.Length > 0;

    #region MyRegion

    /// <summary>
    ///   Подрядчики по всем ответственностям
    /// </summary>
    public IEnumerable<Guid> AllContractors => LineContractors
      .SelectMany(f => f)
      .Distinct();

    /// <summary>
    ///   Признак газовой скважины
    /// </summary>
    public bool IsGasWell => WellCategory == WellCategoryEnum.Gas;

    #endregion
  }
}
