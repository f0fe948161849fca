using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using crs.model.DrillPlanEditor.Base;
using crs.model.DrillPlanEditor.Reference;
using Newtonsoft.Json;

namespace crs.model.DrillPlanEditor.Plan
{
  /// <summary>
  ///   Документ плана бурения (CRS_v_drill_plan.dataContent, XmlSerializer).
  ///   Сохраняются списки; словари и группировки (*Map, GtmWorks, WellGtms) строятся по спискам
  ///   при каждом обращении и не сериализуются.
  /// </summary>
  public class DrillPlanDatas
  {
    /// <summary>
    ///   Идентификатор плана (CRS_v_drill_plan.dbid, ставится после загрузки)
    /// </summary>
    public Guid PlanId { get; set; }

    /// <summary>
    ///   Месторождения плана
    /// </summary>
    public List<DrillPlanField> DrillField { get; set; } = new List<DrillPlanField>();

    /// <summary>
    ///   Кусты плана
    /// </summary>
    public List<DrillPlanCluster> DrillCluster { get; set; } = new List<DrillPlanCluster>();

    /// <summary>
    ///   Части кустов
    /// </summary>
    public List<DrillPlanClusterPart> DrillClusterPart { get; set; } = new List<DrillPlanClusterPart>();

    /// <summary>
    ///   Скважины плана
    /// </summary>
    public List<DrillPlanWell> DrillWell { get; set; } = new List<DrillPlanWell>();

    /// <summary>
    ///   Скважины в частях кустов (ГТМ)
    /// </summary>
    public List<DrillPlanPartWell> DrillPartWell { get; set; } = new List<DrillPlanPartWell>();

    /// <summary>
    ///   Плановые работы
    /// </summary>
    public List<DrillPlanWork> DrillWork { get; set; } = new List<DrillPlanWork>();

    /// <summary>
    ///   Помесячная статистика плана (если пусто - см. <see cref="CreateDrillPlanStatistics"/>)
    /// </summary>
    public List<DrillPlanStatistic> DrillStatistic { get; set; } = new List<DrillPlanStatistic>();

    /// <summary>
    ///   Подрядчики бурения
    /// </summary>
    public List<RefContractor> RefContractorDrilling { get; set; } = new List<RefContractor>();

    /// <summary>
    ///   Подрядчики освоения
    /// </summary>
    public List<RefContractor> RefContractorCompletion { get; set; } = new List<RefContractor>();

    /// <summary>
    ///   Бригады бурения
    /// </summary>
    public List<RefBrigade> RefBrigadeDrilling { get; set; } = new List<RefBrigade>();

    /// <summary>
    ///   Бригады освоения
    /// </summary>
    public List<RefBrigade> RefBrigadeCompletion { get; set; } = new List<RefBrigade>();

    /// <summary>
    ///   Буровые установки
    /// </summary>
    public List<RefRigModel> RefRigModel { get; set; } = new List<RefRigModel>();

    /// <summary>
    ///   Передвижки буровых установок
    /// </summary>
    public List<RefMovement> RefMovement { get; set; } = new List<RefMovement>();

    /// <summary>
    ///   Виды скважин
    /// </summary>
    public List<RefWellKind> RefWellKind { get; set; } = new List<RefWellKind>();

    /// <summary>
    ///   Фактические работы по скважинам Velnenix (заполняются после загрузки плана)
    /// </summary>
    public List<DrillPlanWork> VelnenixWorks { get; set; } = new List<DrillPlanWork>();

    /// <summary>
    ///   Фактическая проходка по скважинам Velnenix помесячно (заполняется после загрузки плана)
    /// </summary>
    public VelnenixPenetrationStat[] VelnenixPenetration { get; set; } = new VelnenixPenetrationStat[0];

    /// <summary>
    ///   Месторождения по Id
    /// </summary>
    [XmlIgnore, JsonIgnore]
    public IDictionary<Guid, DrillPlanField> FieldMap => ToMap(DrillField);

    /// <summary>
    ///   Кусты по Id
    /// </summary>
    [XmlIgnore, JsonIgnore]
    public IDictionary<Guid, DrillPlanCluster> ClusterMap => ToMap(DrillCluster);

    /// <summary>
    ///   Части кустов по Id
    /// </summary>
    [XmlIgnore, JsonIgnore]
    public IDictionary<Guid, DrillPlanClusterPart> ClusterPartMap => ToMap(DrillClusterPart);

    /// <summary>
    ///   Скважины по Id
    /// </summary>
    [XmlIgnore, JsonIgnore]
    public IDictionary<Guid, DrillPlanWell> WellMap => ToMap(DrillWell);

    /// <summary>
    ///   Плановые работы по скважине части куста (DrillPlanWork.PartWellId)
    /// </summary>
    [XmlIgnore, JsonIgnore]
    public ILookup<Guid, DrillPlanWork> GtmWorks =>
      NotNull(DrillWork).ToLookup(f => f.PartWellId);

    /// <summary>
    ///   Скважины частей кустов по скважине (DrillPlanPartWell.WellId)
    /// </summary>
    [XmlIgnore, JsonIgnore]
    public ILookup<Guid, DrillPlanPartWell> WellGtms =>
      NotNull(DrillPartWell).ToLookup(f => f.WellId);

    /// <summary>
    ///   Строит помесячную статистику по активным плановым работам с датами начала и окончания:
    ///   длительности ВМР (монтаж), бурения и освоения в сутках по месяцам и проходку работ бурения,
    ///   распределенную по месяцам пропорционально времени.
    /// </summary>
    public DrillPlanStatistic[] CreateDrillPlanStatistics()
    {
      // Rows in the order they are first created; the return sorts them, so this order does not
      // reach the caller.
      var result = new List<DrillPlanStatistic>();
      // Key is (part well, year, month). It keeps one row per well per calendar month, however
      // many works fall into it.
      var map = new Dictionary<(Guid, int, int), DrillPlanStatistic>();

      // Finds the row or creates it, adding a new row to both the map and the list so the two stay
      // in step.
      DrillPlanStatistic GetStat(Guid partWellId, DateTime t)
      {
        var key = (partWellId, t.Year, t.Month);
        if (!map.TryGetValue(key, out var stat))
        {
          stat = new DrillPlanStatistic { PartWellId = partWellId, Year = t.Year, Month = t.Month };
          map.Add(key, stat);
          result.Add(stat);
        }
        return stat;
      }

      // Only active works with both dates are counted, and only if they do not end before they
      // begin. Open-ended works (EndDate null) are skipped.
      var works = NotNull(DrillWork)
        .Where(f => f.IsActive && f.BeginDate != null && f.EndDate != null && f.EndDate >= f.BeginDate)
        .OrderBy(f => f.BeginDate);

      foreach (var work in works)
      {
        // Only assembly, drilling and completion works are counted. Moves, tests and start-up give
        // no statistics.
        var isVmr = work.Kind == DrillPlanWorkKind.BuildingMerge;
        var isDrilling = work.Kind == DrillPlanWorkKind.DrillWell || work.Kind == DrillPlanWorkKind.DrillClusterWell;
        var isCompletion = work.Kind == DrillPlanWorkKind.BuildingGis;
        if (!isVmr && !isDrilling && !isCompletion)
          continue;

        var begin = work.BeginDate.Value;
        var end = work.EndDate.Value;
        var totalDays = (end - begin).TotalDays;

        // Only a zero-length work (end equals begin) gets here. It adds no duration, and its full
        // metrage goes to the month of its begin date. Skipping the loop also avoids dividing by
        // zero below.
        if (totalDays <= 0)
        {
          if (isDrilling && work.Metrage != null)
          {
            var stat = GetStat(work.PartWellId, begin);
            stat.Metrage = (stat.Metrage ?? 0) + work.Metrage.Value;
          }
          continue;
        }

        // Cuts [begin, end) at month boundaries. Example: Jan 20 to Mar 10 of a non-leap year
        // gives 12, 28 and 9 days, 49 in total.
        for (var t = begin; t < end;)
        {
          // Start of the next calendar month, at midnight, so the time of day is counted only in
          // the first and last pieces.
          var next = new DateTime(t.Year, t.Month, 1).AddMonths(1);
          if (next > end)
            next = end;
          var days = (next - t).TotalDays;
          var stat = GetStat(work.PartWellId, t);

          if (isVmr)
            stat.VmrDuration = (stat.VmrDuration ?? 0) + days;
          if (isCompletion)
            stat.CompletionDuration = (stat.CompletionDuration ?? 0) + days;
          if (isDrilling)
          {
            stat.DrillingDuration = (stat.DrillingDuration ?? 0) + days;
            if (work.Metrage != null)
              stat.Metrage = (stat.Metrage ?? 0) + work.Metrage.Value * days / totalDays;
          }

          t = next;
        }
      }

      // Ordered by part well, then by year and month, regardless of the order of the works.
      return result
        .OrderBy(f => f.PartWellId)
        .ThenBy(f => f.Year)
        .ThenBy(f => f.Month)
        .ToArray();
    }

    /// <summary>
    /// A null list gives an empty sequence, and null entries are skipped. Maps and lookups
    /// therefore never fail on a partly filled document.
    /// </summary>
    private static IEnumerable<T> NotNull<T>(IEnumerable<T> items) where T : class =>
      items == null ? Enumerable.Empty<T>() : items.Where(f => f != null);

    private static IDictionary<Guid, T> ToMap<T>(IEnumerable<T> items) where T : PlanItemBase
    {
      // при повторе идентификатора остается первый элемент
      var map = new Dictionary<Guid, T>();
      // Items are read in list order, so "first" means the earliest one in the saved list.
      foreach (var item in NotNull(items))
        if (!map.ContainsKey(item.Id))
          map.Add(item.Id, item);
      return map;
    }
  }
}
