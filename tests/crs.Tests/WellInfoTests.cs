/*
 * Checks how well data stored in CRS_velnenix_well and related tables is read back: GetWellInfos
 * with contractors, monthly statistics and lost-time (НПВ) items, role-filtered cache reads,
 * filtering by company objects, path names and DN7 subtype selection. Each test opens a context
 * from CleanDb and inserts rows through the Well and Stat helpers. It then calls the extension
 * methods and asserts on what they return.
 */
using System;
using System.Linq;
using crs.Api;
using crs.Helpers;
using Crs.Db;
using Crs.Db.Integration.Velnenix;
using LinqToDB;
using LinqToDB.Data;
using Newtonsoft.Json;
using Xunit;

namespace crs.Tests
{
	/// <summary>
	/// Сведения о скважинах: CRS_velnenix_well, подрядчики, суточная статистика и НПВ
	/// </summary>
	public class WellInfoTests
	{
		/// <summary>
		/// Created once per test run and shared by every well that Well builds, so filtering by
		/// Locality1 matches any well whose locality is not overridden.
		/// </summary>
		internal static readonly Guid Locality1 = Guid.NewGuid();
		internal static readonly Guid Cluster1 = Guid.NewGuid();

		/// <summary>
		/// Builds an active well with fixed names and types. init runs after the defaults, so a
		/// test can override any field, such as isActiveGtm or the locality.
		/// </summary>
		internal static CRS_velnenix_well Well(Guid dzo, string name, Action<CRS_velnenix_well> init = null)
		{
			var well = new CRS_velnenix_well
			{
				uidVelnenixGtm = Guid.NewGuid(),
				uidVelnenixWell = Guid.NewGuid(),
				isActiveGtm = true,
				uidVelnenixCompany = dzo,
				uidVelnenixLocality = Locality1,
				uidVelnenixCluster = Cluster1,
				dzoShortName = "ДЗО",
				localityName = "Восточное",
				clusterName = "К-1",
				wellName = name,
				drillType = (int) DrillTypeEnum.Bur,
				profileType = (int) Dn7WellTypeEnum.Gs,
				categoryType = (int) WellCategoryEnum.Oil,
				uidGeoTarget = (int) GeoTargetEnum.ProdBlock,
			};
			init?.Invoke(well);
			return well;
		}

		/// <summary>
		/// Writes one daily statistics row. The date is split into year, month and day fields, and
		/// seconds goes into duration.
		/// </summary>
		internal static void Stat(DataConnection ctx, Guid gtm, DateTime day, Guid set, long seconds, double? penetration = null, Guid? incident = null)
		{
			ctx.Insert(new CRS_well_stat_by_set
			{
				uidGtm = gtm, year = day.Year, month = day.Month, day = day.Day, uidCalculationSet = set,
				duration = seconds, penetration = penetration, uidIncident = incident
			});
		}

		/// <summary>
		/// Hands Db.Crs the tables these tests read and write. The caller disposes the returned
		/// context.
		/// </summary>
		internal static CrsContext CleanDb() =>
			Db.Crs(typeof(CRS_velnenix_well), typeof(CRS_velnenix_well_contractor), typeof(CRS_well_stat_by_set),
				typeof(wsr_losttime_incident), typeof(REF_losttime_reason), typeof(REF_company), typeof(udp_UserProfiles),
				typeof(udp_Profiles), typeof(udp_Users), typeof(REF_operator));

		[Fact]
		public void WellInfosFromWellsContractorsStatAndNpv()
		{
			using (var ctx = CleanDb())
			{
				// Only w1 gets drill dates and grpCount 2. w2 belongs to another company, so an
				// unfiltered GetWellInfos is expected to return two wells.
				var w1 = Well(CoreDataTests.Dzo1, "101", f => { f.drillBeginActual = new DateTime(2020, 1, 10); f.drillEndActual = new DateTime(2020, 2, 20); f.grpCount = 2; });
				var w2 = Well(CoreDataTests.Dzo2, "202");
				ctx.Insert(w1);
				ctx.Insert(w2);
				var contractor = Guid.NewGuid();
				var line = Guid.NewGuid();
				// The incident below names the same contractor and line, which is what ties the
				// causer checks at 105 and 114 to this row.
				ctx.Insert(new CRS_velnenix_well_contractor { dbid = Guid.NewGuid(), uidVelnenixGtm = w1.uidVelnenixGtm, uidContractor = contractor, uidContractorLine = line });

				var root = Guid.NewGuid();
				var reason = Guid.NewGuid();
				ctx.Insert(new REF_losttime_reason { dbid = root, value = "Ремонт" });
				// Two-level reason tree. The detailed НПВ item is expected to report the parent as
				// RootReasonId, not the leaf reason.
				ctx.Insert(new REF_losttime_reason { dbid = reason, uidParent = root, value = "Ремонт насоса" });
				var incident = Guid.NewGuid();
				ctx.Insert(new wsr_losttime_incident { dbid = incident, timeBegin = new DateTime(2020, 1, 15), uidReason = reason, uidCauserCompany = contractor, uidCauserCompanyLine = line });

				Stat(ctx, w1.uidVelnenixGtm, new DateTime(2020, 1, 10), calculation_set.ВМР, 3600);
				Stat(ctx, w1.uidVelnenixGtm, new DateTime(2020, 1, 11), calculation_set.Бурение, 86400, 120);
				// A drilling day with an incident adds to DrillingDuration, giving 86400 + 7200 =
				// 93600. It also becomes the only НПВ item, lasting 7200 s, which is 2 hours.
				Stat(ctx, w1.uidVelnenixGtm, new DateTime(2020, 1, 15), calculation_set.Бурение, 7200, 0, incident);
				Stat(ctx, w1.uidVelnenixGtm, new DateTime(2020, 2, 1), calculation_set.Бурение, 43200, 80);
				// An Освоение row with penetration 5. February Penetration stays at 80 from
				// drilling, while TotalPenetration is 80 + 5 = 85.
				Stat(ctx, w1.uidVelnenixGtm, new DateTime(2020, 2, 25), calculation_set.Освоение, 1800, 5);

				var wells = ctx.GetWellInfos(withDetailNpv: true, withInnerData: true);
				Assert.Equal(2, wells.Length);
				var info = wells.Single(f => f.VelnenixGtmId == w1.uidVelnenixGtm);
				Assert.Equal("101", info.WellName);
				Assert.Equal(2, info.GrpCount);
				Assert.Equal(new[] { contractor }, info.LineContractors[line].ToArray());

				// The range from January 1 to February 1 yields exactly one month, so the February
				// rows are not counted here.
				var january = info.MonthData(new DateTime(2020, 1, 1), new DateTime(2020, 2, 1)).Single();
				Assert.Equal(3600, january.VmrDuration);
				Assert.Equal(86400 + 7200, january.DrillingDuration);
				Assert.Equal(120, january.Penetration);
				var february = info.MonthData(new DateTime(2020, 2, 1), new DateTime(2020, 3, 1)).Single();
				Assert.Equal(1800, february.ExplorationDuration);
				Assert.Equal(80, february.Penetration);
				Assert.Equal(85, february.TotalPenetration);
				// With no range given, both months that have rows are returned.
				Assert.Equal(2, info.MonthData().Count());

				var npv = info.GetNpvItems().Single();
				Assert.Equal(7200, npv.Duration);
				Assert.Equal(contractor, npv.CauserCompanyId);
				Assert.Equal(reason, npv.LostTimeReasonId);
				// НПВ сохраняется при json-сериализации для кеша
				var cached = JsonConvert.DeserializeObject<WellInfo>(JsonConvert.SerializeObject(new WellInfo { NpvItems = new[] { npv } }));
				Assert.Equal(7200, cached.GetNpvItems().Single().Duration);
				// The incident falls on January 15, so a February range returns no НПВ items.
				Assert.Empty(info.GetNpvItems(new DateTime(2020, 2, 1), new DateTime(2020, 3, 1)));
				var detail = info.NpvItems2.Single();
				Assert.Equal(root, detail.RootReasonId);
				Assert.Equal(TimeSpan.FromHours(2), detail.Duration);
				Assert.Equal(line, detail.Causers.Single().CauserLineId);

				// без внутренних данных — только сведения о скважине
				Assert.Empty(ctx.GetWellInfos().Single(f => f.VelnenixGtmId == w1.uidVelnenixGtm).MonthData());
				// отбор по одной скважине
				Assert.Equal(w2.uidVelnenixGtm, ctx.GetWellInfos(well: w2).Single().VelnenixGtmId);
			}
		}

		[Fact]
		public void WellCacheFilteredByRoles()
		{
			using (var ctx = CleanDb())
			{
				ctx.Insert(Well(CoreDataTests.Dzo1, "101"));
				ctx.Insert(Well(CoreDataTests.Dzo2, "202"));
				// An inactive well in the same company as the reader.
				ctx.Insert(Well(CoreDataTests.Dzo2, "203", f => f.isActiveGtm = false));
				// The reader's only role is tied to Dzo2.
				var reader = CoreDataTests.AddUser(ctx, "reader", ("CRS_PHYSIC_READER", CoreDataTests.Dzo2, "2000"));
				// The cached read for the reader keeps only wells that are active and belong to
				// Dzo2, so 203 and 101 are dropped.
				Assert.Equal(new[] { "202" }, ctx.GetTblVelnenixWellFromCache(reader).Select(f => f.WellName));
				// A null user sees both companies, but the inactive 203 is still excluded.
				Assert.Equal(2, ctx.GetTblVelnenixWellFromCache(null).Length);
				// отбор по условию не берет из кеша и не кладется в него
				Assert.Equal(new[] { "101" }, ctx.GetTblVelnenixWellFromCache(null, predicate: f => f.wellName == "101").Select(f => f.WellName));
				// The uncached table read still limits the reader to Dzo2 but keeps the inactive
				// well.
				Assert.Equal(new[] { "202", "203" }, ctx.GetTableVelnenixWell(reader).Select(f => f.wellName).OrderBy(f => f));
			}
		}

		[Fact]
		public void FilterByObjectsAndPathNames()
		{
			using (var ctx = CleanDb())
			{
				var other = Guid.NewGuid();
				var w1 = Well(CoreDataTests.Dzo1, "101");
				// w2 gets a locality and cluster of its own and no cluster name, which changes its
				// path name at 167.
				var w2 = Well(CoreDataTests.Dzo2, "202", f => { f.uidVelnenixLocality = other; f.uidVelnenixCluster = other; f.clusterName = null; });
				ctx.Insert(w1);
				ctx.Insert(w2);
				var company = v_company_structure.company;
				var field = v_company_structure.Field;
				var cluster = v_company_structure.well_cluster;
				var well = v_company_structure.well;
				var root = REF_well_owner.ПАО_ГАЗПРОМ_НЕФТЬ;
				// Returns the sorted names of wells that FilterByObjects keeps for the given
				// objects and object type.
				string[] Names(Guid[] objects, Guid? type) => ctx.CRS_velnenix_well.FilterByObjects(objects, type).Select(f => f.wellName).OrderBy(f => f).ToArray();

				// Null objects apply no restriction, so every well is returned.
				Assert.Equal(new[] { "101", "202" }, Names(null, company));
				Assert.Equal(new[] { "202" }, Names(new[] { CoreDataTests.Dzo2 }, company));
				// корневая компания — все ДЗО проекта
				Assert.Equal(new[] { "101", "202" }, Names(new[] { root }, company));
				Assert.Equal(new[] { "101" }, Names(new[] { Locality1 }, field));
				Assert.Equal(new[] { "202" }, Names(new[] { other }, cluster));
				Assert.Equal(new[] { "101" }, Names(new[] { w1.uidVelnenixGtm }, well));
				// An empty array matches nothing, unlike null.
				Assert.Empty(Names(new Guid[0], well));

				// The path joins company, locality, cluster and well names with ", ". A null
				// cluster name is left out, as the 202 case shows.
				Assert.Equal(new[] { "ДЗО, Восточное, К-1, 101" }, ctx.GetWellPathName(w1.uidVelnenixGtm));
				Assert.Equal(new[] { "ДЗО, Восточное, 202" }, ctx.GetWellPathName(w2.uidVelnenixGtm));
			}
		}

		[Fact]
		public void Dn7SubTypes()
		{
			// Builds a WellInfo directly, without the database, to exercise the subtype rules.
			WellInfo Info(int grp, int pilot, GeoTargetEnum target, int? code = null, WellCategoryEnum category = WellCategoryEnum.Oil) =>
				new WellInfo { GrpCount = grp, PilotCount = pilot, GeoTarget = target, Dn7Code = code, WellCategory = category };

			Assert.Equal(Dn7NnsEnum.GrpProdBlock, Info(1, 0, GeoTargetEnum.ProdBlock).GetDn7NnsEnum());
			Assert.Equal(Dn7NnsEnum.ParameterUnderground, Info(0, 0, GeoTargetEnum.Undg).GetDn7NnsEnum());
			Assert.Equal(Dn7NnsEnum.ParameterPz, Info(0, 0, GeoTargetEnum.Vends, category: WellCategoryEnum.PZ).GetDn7NnsEnum());
			// Vends with no ГРП on an oil well maps to None. The PZ category on the line above
			// maps to ParameterPz instead.
			Assert.Equal(Dn7NnsEnum.None, Info(0, 0, GeoTargetEnum.Vends).GetDn7NnsEnum());
			// An explicit Dn7Code takes precedence over grp 3 and the Vends target.
			Assert.Equal(Dn7NnsEnum.ParameterWell, Info(3, 0, GeoTargetEnum.Vends, (int) Dn7NnsEnum.ParameterWell).GetDn7NnsEnum());

			Assert.Equal(Dn7GsEnum.ClusterPilotProdBlock, Info(2, 1, GeoTargetEnum.ProdBlock).GetDn7GsEnum());
			Assert.Equal(Dn7GsEnum.ParameterWell, Info(0, 0, GeoTargetEnum.ProdWell).GetDn7GsEnum());
			Assert.Equal(Dn7GsEnum.Pilot, Info(1, 1, GeoTargetEnum.Vends).GetDn7GsEnum());
			Assert.Equal(Dn7GsEnum.Fund, Info(1, 0, GeoTargetEnum.Vends).GetDn7GsEnum());

			// The same rules apply to a stored row. Zero ГРП, one pilot and Undg give
			// ParameterPilotUnderground, and the Nns result matches the WellInfo case at 178.
			var well = Well(CoreDataTests.Dzo1, "1", f => { f.grpCount = 0; f.pilotCount = 1; f.uidGeoTarget = (int) GeoTargetEnum.Undg; });
			Assert.Equal(Dn7GsEnum.ParameterPilotUnderground, well.GetDn7GsEnum());
			Assert.Equal(Dn7NnsEnum.ParameterUnderground, well.GetDn7NnsEnum());
		}
	}
}
