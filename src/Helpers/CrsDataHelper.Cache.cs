/*
 * Builds query and cache helpers over the CRS databases, plus a few file-system and lookup
 * helpers. Table reads go through CrsGetTableFromCache, which stores materialized arrays or keyed
 * collections in MemoryCache.Default. Each cached table entry expires after a set number of
 * minutes or when its LogDataChangeMonitor fires. Loads of the same item type are serialized
 * through the lockers in Type2LockerDictionary. Well rows are turned into WellInfo objects
 * enriched with contractors, monthly statistics and lost-time data, then classified into the two
 * Dn7 code enums; folder roots come from app settings with local fallbacks.
 */
namespace crs.Helpers {
  using Api;
  using Crs.Db;
  using Crs.Db.Integration.Velnenix;
  using Crs.Db.Cache;
  using Microsoft.Win32.SafeHandles;
  using model.Cache.DataModel;
  using System;
  using System.Collections;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Configuration;
  using System.IO;
  using System.IO.Compression;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Reflection;
  using LinqToDB;
  using LinqToDB.Data;
  using System.Runtime.Caching;
  using System.Security.Cryptography;
  using System.Security.Principal;
  using System.Xml.Serialization;
  using CodeJam.Collections;
  using Common;

  public static partial class CrsDataHelper {
    /// <summary>
    /// Reads the incident table directly, without the memory cache. Rows without a begin time are
    /// dropped; UidGtm is always Guid.Empty in the result.
    /// </summary>
    public static IncidentInfo[] GetIncidentsFromCache(
      this CrsContext ctx,
      DateTime? timeBegin = null,
      DateTime? timeEnd = null) {
      var items = ctx.wsr_losttime_incident
        .Where(f => f.timeBegin != null)
        .Select(f => new IncidentInfo {
                                        TimeBegin = (DateTime)f.timeBegin,
                                        TimeEnd = f.timeEnd, UidGtm = Guid.Empty, UidIncident = f.uidReason
                                      });
      // The begin bound is inclusive and applies to TimeBegin.
      if (timeBegin != null) {
        items = items.Where(f => f.TimeBegin >= timeBegin.Value);
      }

      // The end bound is exclusive and applies to the nullable TimeEnd, so a row with a null
      // TimeEnd never satisfies it.
      if (timeEnd != null) {
        items = items.Where(f => f.TimeEnd < timeEnd.Value);
      }


      return items.ToArray();
    }

    /// <summary>
    /// An explicit Dn7Code wins and is cast straight to the enum. Otherwise the well is classified
    /// by group kind and geo target.
    /// </summary>
    internal static Dn7NnsEnum GetDn7NnsEnum(this WellInfo item) {
      if (item.Dn7Code.HasValue) {
        return (Dn7NnsEnum)item.Dn7Code.Value;
      }

      // GrpCount 0 means Fond and 1 means Grp; any other value, including negatives, means Clust.
      var grp = item.GrpCount == 0 ? ParameterOut.GrpTypeEnum.Fond : item.GrpCount == 1
                  ? ParameterOut.GrpTypeEnum.Grp
                  : ParameterOut.GrpTypeEnum.Clust;
      var target = item.GeoTarget;


      // Single-group wells with a target are matched first. Clust and Fond wells with a target
      // fall to the target-only branches below. For example, GrpCount 3 with target Undg gives
      // ParameterUnderground.
      if (grp == ParameterOut.GrpTypeEnum.Grp && target == GeoTargetEnum.ProdBlock)
        return Dn7NnsEnum.GrpProdBlock;
      if (grp == ParameterOut.GrpTypeEnum.Grp && target == GeoTargetEnum.ProdWell)
        return Dn7NnsEnum.GrpProdWell;
      if (grp == ParameterOut.GrpTypeEnum.Grp && target == GeoTargetEnum.Undg)
        return Dn7NnsEnum.GrpPiezProdWell;

      if (target == GeoTargetEnum.ProdBlock) {
        return Dn7NnsEnum.ParameterBlock;
      }

      if (target == GeoTargetEnum.Undg) {
        return Dn7NnsEnum.ParameterUnderground;
      }

      if (target == GeoTargetEnum.ProdWell) {
        return Dn7NnsEnum.ParameterWell;
      }

      // From here the target is none of the three checked values; only a single group, then the PZ
      // category, still gives a code.
      if (grp == ParameterOut.GrpTypeEnum.Grp) {
        return Dn7NnsEnum.Group;

      }


      if (item.WellCategory == WellCategoryEnum.PZ) {
        return Dn7NnsEnum.ParameterPz;
      }

      // Cluster or fund wells with no matched target and no PZ category end here.
      return Dn7NnsEnum.None;
    }

    /// <summary>
    /// Like GetDn7NnsEnum, but also splits by pilot and has no Grp-specific branches. A GrpCount of
    /// 1 therefore skips every branch down to the last two and yields Pilot or Fund. For example,
    /// GrpCount 1 with PilotCount 2 gives Pilot.
    /// </summary>
    internal static Dn7GsEnum GetDn7GsEnum(this WellInfo item) {
      if (item.Dn7Code.HasValue)
        return (Dn7GsEnum)item.Dn7Code;
      var grp = item.GrpCount == 0 ? ParameterOut.GrpTypeEnum.Fond : item.GrpCount == 1
                  ? ParameterOut.GrpTypeEnum.Grp
                  : ParameterOut.GrpTypeEnum.Clust;
      var target = item.GeoTarget;
      // Any positive PilotCount counts as pilot.
      var isPilot = item.PilotCount > 0;
      //v.2 самые специфичные формулы 

      if (isPilot && grp == ParameterOut.GrpTypeEnum.Clust && target == GeoTargetEnum.ProdBlock)
        return Dn7GsEnum.ClusterPilotProdBlock;
      if (isPilot && grp == ParameterOut.GrpTypeEnum.Clust && target == GeoTargetEnum.ProdWell)
        return Dn7GsEnum.ClusterPilotWell;
      if (isPilot && grp == ParameterOut.GrpTypeEnum.Clust && target == GeoTargetEnum.Undg)
        return Dn7GsEnum.ClusterPilotPiezWell;
      if (!isPilot && grp == ParameterOut.GrpTypeEnum.Clust && target == GeoTargetEnum.ProdBlock)
        return Dn7GsEnum.ClusterProdBlock;
      if (!isPilot && grp == ParameterOut.GrpTypeEnum.Clust && target == GeoTargetEnum.Undg)
        return Dn7GsEnum.ClusterPiezWell;
      if (!isPilot && grp == ParameterOut.GrpTypeEnum.Clust && target == GeoTargetEnum.ProdWell)
        return Dn7GsEnum.ClusterWell;

      if (!isPilot && grp == ParameterOut.GrpTypeEnum.Fond && target == GeoTargetEnum.ProdBlock)
        return Dn7GsEnum.ParameterBlock;
      if (!isPilot && grp == ParameterOut.GrpTypeEnum.Fond && target == GeoTargetEnum.Undg)
        return Dn7GsEnum.ParameterUnderground;
      if (!isPilot && grp == ParameterOut.GrpTypeEnum.Fond && target == GeoTargetEnum.ProdWell)
        return Dn7GsEnum.ParameterWell;
      if (isPilot && grp == ParameterOut.GrpTypeEnum.Fond && target == GeoTargetEnum.ProdBlock)
        return Dn7GsEnum.ParameterPilotBlock;
      if (isPilot && grp == ParameterOut.GrpTypeEnum.Fond && target == GeoTargetEnum.Undg)
        return Dn7GsEnum.ParameterPilotUnderground;
      if (isPilot && grp == ParameterOut.GrpTypeEnum.Fond && target == GeoTargetEnum.ProdWell)
        return Dn7GsEnum.ParameterPilotWell;

      // Target-less fallbacks; every Clust and Fond combination is exhausted by the end of this
      // block.
      if (isPilot && grp == ParameterOut.GrpTypeEnum.Clust)
        return Dn7GsEnum.ClusterPilot;
      if (!isPilot && grp == ParameterOut.GrpTypeEnum.Clust)
        return Dn7GsEnum.Cluster;
      if (isPilot && grp == ParameterOut.GrpTypeEnum.Fond)
        return Dn7GsEnum.ParameterPilot;
      if (!isPilot && grp == ParameterOut.GrpTypeEnum.Fond)
        return Dn7GsEnum.Parameter;

      // Reached only when the group kind is Grp.
      if (isPilot) {
        return Dn7GsEnum.Pilot;
      }

      return Dn7GsEnum.Fund;

    }

    /// <summary>
    /// Maps the raw well row to WellInfo with the shared mapping function, then applies the
    /// WellInfo classification.
    /// </summary>
    public static Dn7NnsEnum GetDn7NnsEnum(this CRS_velnenix_well item) {
      return TblVelnenixWell2WellInfoFunc.Value(item).GetDn7NnsEnum();
    }
    public static Dn7GsEnum GetDn7GsEnum(this CRS_velnenix_well item) {
      return TblVelnenixWell2WellInfoFunc.Value(item).GetDn7GsEnum();
    }

    /// <summary>
    /// Opens and disposes its own context. This works because the inner overload always returns a
    /// materialized array.
    /// </summary>
    public static IEnumerable<TItem> CrsGetTableFromCache<TItem>(
      Expression<Func<TItem, TItem>> selector,
      bool withNoExpand = false,
      double? cacheMinutes = null) where TItem : class {
      using (var ctx = CreateWellsiteContext()) {
        return ctx.CrsGetTableFromCache(selector, withNoExpand, null, cacheMinutes);
      }
    }

    public static IEnumerable<TItem> CrsGetTableFromCache<TItem>(
      this DataConnection ctx,
      Expression<Func<TItem, TItem>> selector = null,
      bool withNoExpand = false,
      Expression<Func<TItem, bool>> predicate = null,
      double? cacheMinutes = null) where TItem : class {
      // The key includes the selector's string form and the expand flag, so different projections
      // of one type are cached separately. Two selectors with the same text share an entry.
      var cacheKey = String.Join("$", typeof(CrsDataHelper), typeof(TItem), selector, withNoExpand);
      // A predicate bypasses the cache in both directions: nothing is read and the filtered result
      // is not stored.
      var rsOut = predicate == null ? CrsHelper.CrsGetData<TItem[]>(MemoryCache.Default, cacheKey) : null;
      if (rsOut == null) {
        // The locker is keyed only by item type, so this overload and the keyed-collection
        // overload serialize loads of the same table against each other.
        lock (Type2LockerDictionary.GetOrAdd(typeof(TItem), new object())) {
          var src = (withNoExpand ? GetTableWithNoExpand<TItem>(ctx) : ctx.GetTable<TItem>());
          if (selector != null) {
            src = src.Select(selector);
          }

          if (predicate != null) {
            src = src.Where(predicate);
          }

          // Selection runs before filtering, so the predicate sees the projected items.
          rsOut = src.ToArray();
          if (cacheMinutes == null) {
            cacheMinutes = 60;
          }

          if (predicate == null) {
            MemoryCache.Default.Set(cacheKey, rsOut, CreateTableCachePolicy<TItem>(ctx, cacheMinutes.Value));
          }
        }
      }

      return rsOut;
    }


    /// <summary>
    /// The cache key holds only the collection type. The first call to fill it decides the key
    /// selector and expand mode that every caller gets until the entry expires or is invalidated.
    /// </summary>
    public static KeyedCollection<TKey, TItem> CrsGetTableFromCache<TKey, TItem>(
      this DataConnection ctx,
      Func<TItem, TKey> keySelector,
      bool withNoExpand = false,
      double? cacheMinutes = null) where TItem : class {
      var cacheKey = String.Join("$", typeof(CrsDataHelper), typeof(KeyedCollection<TKey, TItem>));
      var rsOut = CrsHelper.CrsGetData<KeyedCollection<TKey, TItem>>(MemoryCache.Default, cacheKey);
      if (rsOut == null) {
        lock (Type2LockerDictionary.GetOrAdd(typeof(TItem), new object())) {
          var src = (withNoExpand ? GetTableWithNoExpand<TItem>(ctx) : ctx.GetTable<TItem>());
          rsOut = CrsHelper.CrsToKeyedCollection(src, keySelector);
          if (cacheMinutes == null) {
            cacheMinutes = 60;
          }

          MemoryCache.Default.Set(cacheKey, rsOut, CreateTableCachePolicy<TItem>(ctx, cacheMinutes.Value));
        }
      }

      return rsOut;
    }

    /// <summary>
    /// Политика кеша таблицы: срок хранения и монитор изменений таблицы по журналу DB_log_data
    /// </summary>
    private static CacheItemPolicy CreateTableCachePolicy<TItem>(DataConnection ctx, double cacheMinutes) where TItem : class {
      // The options copy the provider and connection string rather than capturing ctx. This lets
      // the monitor open its own connections after the caller's context is disposed.
      var options = new DataOptions().UseConnectionString(ctx.DataProvider, ctx.ConnectionString);
      // Expiry is absolute, counted from now in local time.
      var policy = new CacheItemPolicy { AbsoluteExpiration = DateTime.Now.AddMinutes(cacheMinutes) };
      policy.ChangeMonitors.Add(new LogDataChangeMonitor<TItem>(() => new DataConnection(options)));
      return policy;
    }

    internal static WellInfo[] GetTblVelnenixWellFromCache(
      this CrsContext ctx,
      IIdentity identity,
      bool withInnerData = false,
      bool withDetailNpv = false, bool remapNpvCausersAndContractors = false,
      Expression<Func<CRS_velnenix_well, bool>> predicate = null,
      HashSet<Guid> selfAndChild = null
      ) {
      // The key covers the three enrichment flags but not the identity. The cached array is
      // therefore shared by all users, and role filtering is applied afterwards on each call.
      var cacheKey = $"{nameof(CrsDataHelper)}${nameof(WellInfo)}${withInnerData}${withDetailNpv}${remapNpvCausersAndContractors}";
      // Filtered requests are neither read from nor written to the cache.
      var filtered = predicate != null || selfAndChild != null;
      var rsOut = filtered ? null : CrsHelper.CrsGetData<WellInfo[]>(MemoryCache.Default, cacheKey);
      if (rsOut == null) {
        // Identity is passed as null so the cached set is unrestricted. Only active GTM rows are
        // loaded; a null predicate in the array is skipped by GetWellInfos.
        rsOut = GetWellInfos(ctx, null, withDetailNpv, remapNpvCausersAndContractors,
            new Expression<Func<CRS_velnenix_well, bool>>[] { f => f.isActiveGtm, predicate }, null, withInnerData, selfAndChild)
          .ToArray();
        if (!filtered) {
          // A sliding window of ten minutes keeps the entry alive while it is being read.
          CrsHelper.CrsAddSlidingTime(MemoryCache.Default, cacheKey, rsOut, TimeSpan.FromMinutes(10));
        }

      }

      if (identity != null) {


        // FilterByRoles runs on both cached and fresh results for each caller.
        rsOut = FilterByRoles(rsOut, identity)
          .ToArray();





      }

      return rsOut;
    }



    /// <summary>
    /// Сведения о скважинах: атрибуты CRS_velnenix_well, подрядчики по линиям,
    /// помесячная статистика и НПВ (withInnerData), НПВ по инцидентам (withDetailNpv).
    /// </summary>
    public static WellInfo[] GetWellInfos(
      this CrsContext ctx,
      IIdentity identity = null,
      bool withDetailNpv = false,
      bool remapNpvCausersAndContractors = false,
      Expression<Func<CRS_velnenix_well, bool>>[] predicates = null,
      CRS_velnenix_well well = null,
      bool withInnerData = false,
      HashSet<Guid> selfAndChild = null) {
      // With an identity, the base query comes from GetTableVelnenixWell instead of the whole
      // table.
      var query = identity == null ? ctx.CRS_velnenix_well : ctx.GetTableVelnenixWell(identity);
      // A null array and null entries are both tolerated; each remaining predicate is ANDed.
      foreach (var predicate in predicates.CrsEmptyIfNull().Where(f => f != null)) {
        query = query.Where(predicate);
      }

      if (well != null) {
        query = query.Where(f => f.uidVelnenixGtm == well.uidVelnenixGtm);
      }

      // Keeps wells that have at least one contractor row whose company is in the given set.
      if (selfAndChild != null) {
        query = query.Where(f => ctx.CRS_velnenix_well_contractor
          .Any(c => c.uidVelnenixGtm == f.uidVelnenixGtm && selfAndChild.Contains(c.uidContractor)));
      }

      // Wells are materialized first; their ids then drive every follow-up query through an IN
      // list.
      var wells = query.Select(CrsVelnenixWellMappers.TblVelnenixWell2WellInfoExpression).ToArray();
      var gtmIds = wells.Select(f => f.VelnenixGtmId).ToArray();
      // When remapping is off, RemapCompany returns its input unchanged. When on, a company found
      // in the map is replaced by the root's Item1; null stays null.
      var company2Root = remapNpvCausersAndContractors ? ctx.CreateCompany2RootMap() : null;
      Guid? RemapCompany(Guid? id) =>
        id != null && company2Root != null && company2Root.TryGetValue(id.Value, out var root) ? root.Item1 : id;

      var contractors = ctx.CRS_velnenix_well_contractor
        .Where(f => gtmIds.Contains(f.uidVelnenixGtm))
        .Select(f => new { f.uidVelnenixGtm, f.uidContractorLine, f.uidContractor })
        .ToArray()
        .ToLookup(f => f.uidVelnenixGtm);

      // These lookups stay null unless their flag is set; the loop below checks them before use.
      ILookup<Guid, WellInfo.MonthStatItem> monthStat = null;
      ILookup<Guid, WellInfo.NpvBalanceItem> npv = null;
      ILookup<Guid, WellInfo.NpvItem> npvDetail = null;
      if (withInnerData || withDetailNpv) {
        // stat is a deferred query. It runs once inside the incidents query and again for
        // monthStat.
        var stat = ctx.CRS_well_stat_by_set.Where(f => gtmIds.Contains(f.uidGtm));
        // Only statistics rows linked to an incident are joined. Durations are summed per well,
        // month and incident, with the incident's reason and causer fields; a null sum becomes 0.
        var incidents = (
            from s in stat
            where s.uidIncident != null
            join i in ctx.wsr_losttime_incident on s.uidIncident equals i.dbid
            group s by new { s.uidGtm, s.year, s.month, i.dbid, i.uidReason, i.uidCauserCompany, i.uidCauserCompanyLine }
            into g
            select new { g.Key, duration = g.Sum(f => f.duration) ?? 0 })
          .ToArray();

        if (withInnerData) {
          monthStat = (
              from s in stat
              group s by new { s.uidGtm, s.year, s.month }
              into g
              select new {
                // Durations are split by calculation set. Penetration counts only drilling rows,
                // while TotalPenetration counts every set.
                g.Key.uidGtm,
                item = new WellInfo.MonthStatItem {
                  Year = g.Key.year,
                  Month = g.Key.month,
                  VmrDuration = g.Sum(f => f.uidCalculationSet == calculation_set.ВМР ? f.duration : 0) ?? 0,
                  DrillingDuration = g.Sum(f => f.uidCalculationSet == calculation_set.Бурение ? f.duration : 0) ?? 0,
                  ExplorationDuration = g.Sum(f => f.uidCalculationSet == calculation_set.Освоение ? f.duration : 0) ?? 0,
                  Penetration = g.Sum(f => f.uidCalculationSet == calculation_set.Бурение ? f.penetration : 0) ?? 0,
                  TotalPenetration = g.Sum(f => f.penetration) ?? 0,
                }
              })
            .ToArray()
            .OrderBy(f => f.item.Date)
            .ToLookup(f => f.uidGtm, f => f.item);

          // IncidentIds is read once into a local, so the per-row Contains does not re-evaluate
          // the property.
          var incidentIds = IncidentIds;
          // npv is built in the same branch as monthStat, so both are either set or null; the
          // per-well loop relies on this.
          npv = incidents
            .Select(f => new {
              f.Key.uidGtm,
              item = new WellInfo.NpvBalanceItem {
                Year = f.Key.year,
                Month = f.Key.month,
                Duration = f.duration,
                LostTimeReasonId = f.Key.uidReason,
                CauserCompanyId = RemapCompany(f.Key.uidCauserCompany),
                CauserCompanyLineId = f.Key.uidCauserCompanyLine,
                IsIncident = incidentIds.Contains(f.Key.uidReason)
              }
            })
            .ToLookup(f => f.uidGtm, f => f.item);
        }

        // Reasons absent from the root map use themselves as their root.
        if (withDetailNpv) {
          var reason2Root = ctx.CreateLostTimeReason2RootReasonMap();
          // Groups the per-month incident rows again in memory, now without year and month, so
          // each incident becomes one NpvItem with its months in Stat.
          npvDetail = incidents
            .GroupBy(f => new { f.Key.uidGtm, f.Key.dbid, f.Key.uidReason, f.Key.uidCauserCompany, f.Key.uidCauserCompanyLine })
            .Select(g => new {
              g.Key.uidGtm,
              item = new WellInfo.NpvItem {
                Id = g.Key.dbid,
                ReasonId = g.Key.uidReason,
                RootReasonId = reason2Root.CrsGetValueOrDefault(g.Key.uidReason, g.Key.uidReason),
                Causers = g.Key.uidCauserCompany == null && g.Key.uidCauserCompanyLine == null
                  ? new WellInfo.NpvCauser[0]
                  : new[] {
                    new WellInfo.NpvCauser {
                      // A non-empty causer always gets a single entry with a share of 1.
                      CauserId = RemapCompany(g.Key.uidCauserCompany),
                      CauserLineId = g.Key.uidCauserCompanyLine,
                      Pc = 1
                    }
                  },
                Stat = g.OrderBy(f => f.Key.year).ThenBy(f => f.Key.month)
                  .Select(f => new WellInfo.NpvBalanceItem2 {
                    Year = f.Key.year,
                    Month = f.Key.month,
                    Duration = TimeSpan.FromSeconds(f.duration)
                  })
                  .ToArray()
              }
            })
            .ToLookup(f => f.uidGtm, f => f.item);
        }
      }

      // Indexing an ILookup with a missing key yields an empty sequence, so wells without
      // contractors or statistics get empty collections.
      foreach (var wellInfo in wells) {
        // Distinct runs after remapping. Two contractors on one line that map to the same root
        // therefore appear once.
        wellInfo.LineContractors = contractors[wellInfo.VelnenixGtmId]
          .Select(f => new { f.uidContractorLine, uidContractor = RemapCompany(f.uidContractor).Value })
          .Distinct()
          .ToLookup(f => f.uidContractorLine, f => f.uidContractor);
        if (monthStat != null) {
          wellInfo.MonthStatItems = monthStat[wellInfo.VelnenixGtmId].ToArray();
          wellInfo.NpvItems = npv[wellInfo.VelnenixGtmId].ToArray();
        }

        if (npvDetail != null) {
          wellInfo.NpvItems2 = npvDetail[wellInfo.VelnenixGtmId].ToArray();
        }
      }

      return wells;
    }

    /// <summary>
    /// Статистика скважин по наборам, просуммированная по дням, месяцам или годам (функция БД)
    /// </summary>
    [Sql.TableFunction("get_stat_iv_well_stat_by_set_new", 1)]
    public static IQueryable<CRS_well_stat_by_set> get_stat_iv_well_stat_by_set_new(this CrsContext ctx, GroupPeriodEnum period) {
      // Passing the current method lets LINQ to DB read the TableFunction attribute and emit a
      // call to the database function with period as its argument.
      return ctx.GetTable<CRS_well_stat_by_set>(null, (MethodInfo)MethodBase.GetCurrentMethod(), ctx, period);
    }

    public static ILookup<Guid, string> GetVelnenixWell2SppLookup(
      this DataConnection ctx, IIdentity identity) {
      // The .Value requires every row from the SPP query to carry a GTM id. One GTM can map to
      // several SPP values.
      return ctx.GetSppWithVelnenixWellsQuery(identity)
        .Select(f => new { uidVelnenixGtm = f.uidVelnenixGtm.Value, uidSpp = f.uidSpp })
        .ToLookup(f => f.uidVelnenixGtm, f => f.uidSpp);

    }

    public static IEnumerable<REF_v_company> GetCompaniesFromCache(
  this DataConnection cn) {
      // A company whose parent is itself gets a null parent in the cached copy, so it can be
      // recognized as a root.
      return cn.CrsGetTableFromCache(
        selector: (REF_v_company f) => new REF_v_company() {
          dbid = f.dbid,
          uidParent = f.uidParent != f.dbid ? f.uidParent : null,
          name = f.name,
          abbrName = f.abbrName
        });
    }

    public static IEnumerable<REF_company_line> GetCompanyLinesFromCache(
      this DataConnection cn) {
      return cn.CrsGetTableFromCache(
        selector: (REF_company_line f) => new REF_company_line() {
          dbid = f.dbid,
          value = f.value,
          abbrValue = f.abbrValue,
        });
    }

    public static string PsdRoot {
      get {
        // If the configured folder is missing, the fallback is returned without checking or
        // creating it.
        var psdRoot = ConfigurationManager.AppSettings["PsdRoot"] ?? @"E:\DATA\CERES\PSD";
        if (!Directory.Exists(psdRoot)) {
          psdRoot = @"c:\temp\ceres\Psd\";
        }

        return psdRoot;
      }
    }

    /// <summary>
    /// Unlike PsdRoot, this creates the fallback folder when it is missing. The caller always gets
    /// an existing directory unless creation throws.
    /// </summary>
    public static string NmdRoot {
      get {
        var root = ConfigurationManager.AppSettings["NmdRoot"] ?? @"E:\DATA\CERES\NMD";
        if (!Directory.Exists(root)) {
          root = @"c:\temp\ceres\Nmd\";
        }

        if (!Directory.Exists(root)) {
          Directory.CreateDirectory(root);
        }

        return root;
      }
    }

    public static string LessonsRoot {
      get {
        var folder = ConfigurationManager.AppSettings["LessonsRoot"] ?? @"E:\DATA\CERES\LESSONS";
        if (!Directory.Exists(folder)) {
          folder = @"c:\temp\ceres\Lessons\";
        }

        if (!Directory.Exists(folder)) {
          Directory.CreateDirectory(folder);
        }

        return folder;
      }
    }

    /// <summary>
    /// The file id is computed from the lower-cased full path, not the contents. Every file under
    /// rootDir is hashed on each call.
    /// </summary>
    public static CRS_doc_object GetFsDocumentContent(
      string rootDir, string fileId) {
      using (var md5 = MD5.Create()) {
        return Directory
          .GetFiles(rootDir, "*.*", SearchOption.AllDirectories)
          .Select(f => new { Id = ComputeHash(md5, f.ToLowerInvariant()), DocName = Path.GetFileNameWithoutExtension(f), FileName = f })
          .Where(f => f.Id == fileId)
          .Select(f => {
            // Because of deferred execution, FirstOrDefault stops at the first match, so only that
            // one file is read. No match returns null.
            var bytes = File.ReadAllBytes(f.FileName);
            return new CRS_doc_object()
                   {
                     name = f.DocName,
                     fileType = Path.GetExtension(f.FileName),
                     frontPage = bytes,
                     size = bytes.Length
                   };
          })
          .FirstOrDefault();
      }
    }

    public static FsEntry[] GetLessonsEntities(string subFolder) {
      var root = LessonsRoot;
      var dir = Path.Combine(root, subFolder);
      // Path.Combine returns subFolder unchanged when it is rooted, and relative segments can
      // climb out. This check rejects both cases and returns an empty array instead.
      if (!IsInsideFolder(root, dir)) {
        return new FsEntry[0];
      }

      // Natural ordering puts a name like "2" before "10".
      return ParseDir(dir)
        .OrderBy(f => f.Name, NaturalStringComparer.Default)
        .ToArray();
    }

    /// <summary>
    /// Both paths are made absolute and stripped of trailing separators, then compared without
    /// case. The separator appended to the root makes a sibling such as "LessonsX" fail the prefix
    /// test for root "Lessons".
    /// </summary>
    private static bool IsInsideFolder(string root, string path) {
      var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      return string.Equals(full, rootFull, StringComparison.OrdinalIgnoreCase)
             || full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    public static IDictionary<string, string> UserName2DisplayName {
      get {
        // The map is rebuilt at most once every sixty seconds (absolute expiry).
        var cacheKey = "UserName2DisplayName";
        var cache = CrsHelper.CrsGetData<Dictionary<string, string>>(MemoryCache.Default, cacheKey);
        if (cache == null) {
          using (var ctxUdp = CreateUdpsysContext()) {
            // Users without a name or with an empty person value are left out; for duplicate
            // names, the first row is kept.
            cache = ctxUdp.udp_Users.Where(f => f.name != null).Where(f => f.person != null && f.person != "")
              .Select(f => new { name = f.name, displayName = f.person ?? f.name })
              .DistinctBy(f => f.name)
              .ToDictionary(f => f.name, f => f.displayName, StringComparer.InvariantCultureIgnoreCase);
            CrsHelper.CrsAddAbsoluteTime(MemoryCache.Default, cacheKey, cache, TimeSpan.FromSeconds(60));

          }
        }

        return cache;
      }
    }

    /// <summary>
    /// The set holds every level id of each row under the given top level and may include null for
    /// empty levels.
    /// </summary>
    public static HashSet<Guid?> GetAllDbidForLevel1(this IList<RltrTable> rltrTable, Guid l1Dbid) {
      return new HashSet<Guid?>(rltrTable.Where(i => i.L1Dbid == l1Dbid)
        .SelectMany(i => new Guid?[] { i.L1Dbid, i.L2Dbid, i.L3Dbid, i.L4Dbid }).Distinct());
    }


    /// <summary>
    /// Deeper levels are searched first, and each level search takes the first row in list order.
    /// </summary>
    public static Tuple<string, string, string, string> GetNpvTuple(
      this IList<RltrTable> rltrTable, Guid guid) {

      var r = rltrTable
        .FirstOrDefault(f => f.L4Dbid == guid);
      if (r != null) {
        return Tuple.Create(r.L1Value, r.L2Value, r.L3Value, r.L4Value);
      }
      // A level-3 match returns the row's four values as they are.
      r = rltrTable
        .FirstOrDefault(f => f.L3Dbid == guid);
      if (r != null) {
        return Tuple.Create(r.L1Value, r.L2Value, r.L3Value, r.L4Value);
      }
      // For a level-2 match, the level-2 value fills the deeper slots. For example, a row with L1
      // "A" and L2 "B" gives (A, B, B, B).
      r = rltrTable
        .FirstOrDefault(f => f.L2Dbid == guid);
      if (r != null) {
        return Tuple.Create(r.L1Value, r.L2Value, r.L2Value, r.L2Value);
      }
      r = rltrTable
        .FirstOrDefault(f => f.L1Dbid == guid);
      if (r != null) {
        return Tuple.Create(r.L1Value, r.L1Value, r.L1Value, r.L1Value);
      }

      // A guid matching no level yields four empty strings rather than null.
      return Tuple.Create(string.Empty, string.Empty, string.Empty, string.Empty);
    }
  }
}
