/*
 * Tests the core data layer: context factories, the buffered event log, the integration log, role
 * and DZO/BE permission checks, table caches, and lookups in the NPV reason tree. AddUser seeds
 * UDP users and profiles, where each profile gives a user a role name, a company and a BE string.
 * CleanDb opens a context over the listed table types, and most tests start from it. The cache
 * tests rely on a cached snapshot staying the same until its monitor refreshes it. The log tests
 * rely on LogEvent buffering messages until FlushDbLog writes them.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using crs.Api;
using crs.Common;
using crs.Helpers;
using Crs.Db;
using Crs.Db.Enums;
using LinqToDB;
using LinqToDB.Data;
using Xunit;

namespace crs.Tests
{
	/// <summary>
	/// Ядро доступа к данным: контексты, журналы, роли, кеши таблиц
	/// </summary>
	public class CoreDataTests
	{
		/// <summary>
		/// Fixed DZO ids shared with other tests through internal access.
		/// </summary>
		internal static readonly Guid Dzo1 = new Guid("65BA3794-6B62-4ABC-9393-FBEC2687FEDD");
		internal static readonly Guid Dzo2 = new Guid("466D752E-577E-4CAA-BBA6-F5B5DCB60661");

		/// <summary>
		/// Пользователь с профилями UDP: каждый профиль — роль, ДЗО и БЕ SAP
		/// </summary>
		internal static GenericIdentity AddUser(DataConnection ctx, string name, params (string role, Guid? company, string be)[] profiles)
		{
			// Ids are assigned as the current maximum plus one, so the first user on an empty
			// table gets id 1.
			var userId = (ctx.GetTable<udp_Users>().Select(f => (int?) f.id).Max() ?? 0) + 1;
			ctx.Insert(new udp_Users { id = userId, name = name, person = name + " (ФИО)" });
			foreach (var p in profiles)
			{
				// One profile and one user-profile link per tuple; the role name is stored as the
				// profile name.
				var profileId = (ctx.GetTable<udp_Profiles>().Select(f => (int?) f.id).Max() ?? 0) + 1;
				ctx.Insert(new udp_Profiles { id = profileId, name = p.role, uidCompany = p.company, Be = p.be });
				ctx.Insert(new udp_UserProfiles { idUser = userId, idProfile = profileId });
			}
			// The identity carries only the name, and roles are looked up in the database by that
			// name.
			return new GenericIdentity(name);
		}

		internal static CrsContext CleanDb() =>
			Db.Crs(typeof(udp_Log), typeof(udp_UserProfiles), typeof(udp_Profiles), typeof(udp_Users), typeof(udp_LocaleNames),
				typeof(udp_Modules), typeof(udp_Items), typeof(udp_IntegrationLog), typeof(REF_operator), typeof(REF_company),
				typeof(REF_company_line), typeof(REF_losttime_reason), typeof(DB_log_data), typeof(wsr_losttime_incident));

		[Fact]
		public void ContextsOpenConfiguredDatabases()
		{
			using (CleanDb())
			using (var crs = CrsDataHelper.CreateWellsiteContext())
			using (var udp = CrsDataHelper.CreateUdpsysContext())
			{
				// In the test config the wellsite and udpsys contexts both open the crs_test
				// database.
				Assert.Equal("crs_test", crs.Execute<string>("select current_database()"));
				Assert.Equal("crs_test", udp.Execute<string>("select current_database()"));
			}

			var wellbore = Guid.NewGuid();
			using (var rdts = CrsDataHelper.CreateRdtsContext())
			{
				// Each wellbore has its own database named by GetDbName. It is created here and
				// dropped in finally.
				Assert.False(rdts.IsDbExists(wellbore));
				rdts.Execute($"create database \"{Crs.Db.Rdts.RdtsContext.GetDbName(wellbore)}\"");
				try
				{
					Assert.True(rdts.IsDbExists(wellbore));
					using (var wb = CrsDataHelper.CreateRdtsContext(wellbore))
						Assert.Equal(Crs.Db.Rdts.RdtsContext.GetDbName(wellbore), wb.Execute<string>("select current_database()"));
				}
				finally
				{
					// Pooled connections to the wellbore database are cleared before the drop;
					// "with (force)" also ends any session still attached.
					Npgsql.NpgsqlConnection.ClearAllPools();
					rdts.Execute($"drop database \"{Crs.Db.Rdts.RdtsContext.GetDbName(wellbore)}\" with (force)");
				}
			}
		}

		[Fact]
		public void EventLogBuffersAndFlushesToUdpLog()
		{
			using (var ctx = CleanDb())
			{
				var identity = AddUser(ctx, "logger");
				// LogEvent only buffers. GetAllMessages shows the buffer, with an error written as
				// "error : message".
				CrsDataHelper.LogEvent(identity, CeresModule.WebId, CeresModule.WebName, "Первое сообщение");
				CrsDataHelper.LogEvent(new GenericIdentity("new_user"), CeresModule.WebId, CeresModule.WebName, "Второе", "Ошибка");
				Assert.Contains("Первое сообщение", CrsDataHelper.GetAllMessages());
				Assert.Contains("Ошибка : Второе", CrsDataHelper.GetAllMessages());

				// Flushing writes the rows and empties the buffer. The unknown "new_user" still
				// shows up in the join, so the flush creates a user record for it.
				CrsDataHelper.FlushDbLog();
				Assert.Equal("", CrsDataHelper.GetAllMessages());

				var rows = (from l in ctx.GetTable<udp_Log>()
							join u in ctx.GetTable<udp_Users>() on l.idUser equals u.id
							join m in ctx.GetTable<udp_Modules>() on l.idModule equals m.id
							select new { u.name, l.msgText, l.errText, l.result, m.idf }).ToArray();
				Assert.Equal(2, rows.Length);
				Assert.All(rows, f => Assert.Equal(CeresModule.WebId, f.idf));
				// A message without error text is logged as success, and one with error text as
				// Error, which keeps the text.
				Assert.Equal((int) UDSLogResult.OperationSuccessful, rows.Single(f => f.name == "logger").result);
				var error = rows.Single(f => f.name == "new_user");
				Assert.Equal((int) UDSLogResult.Error, error.result);
				Assert.Equal("Ошибка", error.errText);
				// модуль заведен с наименованием
				Assert.Equal(CeresModule.WebName, ctx.GetTable<udp_Items>().Single().name);

				// незарегистрированный модуль заводится с переданным наименованием
				var module = Guid.NewGuid();
				// An unregistered module GUID gets a module row and an item row with the same id,
				// named from the argument.
				CrsDataHelper.LogEvent(identity, module, "Модуль теста", "Событие модуля");
				CrsDataHelper.FlushDbLog();
				Assert.Equal("Модуль теста", ctx.GetTable<udp_Items>().Single(f => f.id == ctx.GetTable<udp_Modules>().Single(m => m.idf == module).id).name);

				// A null identity or a null message throws ArgumentNullException.
				Assert.Throws<ArgumentNullException>(() => CrsDataHelper.LogEvent(null, CeresModule.WebId, CeresModule.WebName, "x"));
				Assert.Throws<ArgumentNullException>(() => CrsDataHelper.LogEvent(identity, CeresModule.WebId, CeresModule.WebName, null));
			}
		}

		[Fact]
		public void IntegrationLogIsWrittenAndUpdated()
		{
			using (var ctx = CleanDb())
			{
				// The first flush inserts the row as in process. Later flushes of the same builder
				// update that row, so Single still holds.
				var builder = new IntegrationLogBuilder(CeresModule.SapTransactionServiceAppId, "САПФИР");
				CrsDataHelper.FlushIntegrationLog(builder);
				Assert.Equal((int) IntegrationStatus.InProcess, ctx.GetTable<udp_IntegrationLog>().Single().status);

				builder.Success(7);
				Assert.True(builder.IsSuccess);
				CrsDataHelper.FlushIntegrationLog(builder);
				var row = ctx.GetTable<udp_IntegrationLog>().Single();
				Assert.Equal((int) IntegrationStatus.Successed, row.status);
				Assert.Equal(7, row.updatedRows);
				// The success message is built from the system name given to the builder.
				Assert.Equal("[Интеграция] с САПФИР выполнена успешно", row.message);

				var failed = new IntegrationLogBuilder(CeresModule.SapTransactionServiceAppId, "САПФИР");
				failed.Fail("нет файла");
				CrsDataHelper.FlushIntegrationLog(failed);
				Assert.True(failed.IsFail);
				Assert.Equal("нет файла", ctx.GetTable<udp_IntegrationLog>().Single(f => f.id == failed.Log.id).logInfo);
				// Flushing a null builder does not throw.
				CrsDataHelper.FlushIntegrationLog(null);
			}
		}

		[Fact]
		public void RolesAndAllowedDzos()
		{
			using (var ctx = CleanDb())
			{
				ctx.Insert(new REF_operator { dbid = Dzo1, name = "ДЗО 1" });
				ctx.Insert(new REF_operator { dbid = Dzo2, name = "ДЗО 2" });
				var reader = AddUser(ctx, "reader", ("CRS_PHYSIC_READER", Dzo1, "1000"), ("CRS_FIN_READER", null, null));
				var hq = AddUser(ctx, "boss", ("MIDANO_HQ", null, null));
				var nobody = new GenericIdentity("nobody");
				// доменное имя: обратная косая черта — обычный символ, регистр не важен
				AddUser(ctx, @"CORP\sidorov", ("CRS_PHYSIC_READER", Dzo2, "2000"));
				var domainUser = new GenericIdentity(@"corp\SIDOROV");
				// подчеркивание в имени — обычный символ: роли другого пользователя не достаются
				AddUser(ctx, "ivanXpetrov", ("CRS_FIN_READER", null, null));
				// The underscore is not a wildcard, so "ivan_petrov" does not get the roles of
				// "ivanXpetrov".
				Assert.Equal(new[] { "CRS_PHYSIC_READER" }, CrsDataHelper.GetRolesForUser(AddUser(ctx, "ivan_petrov", ("CRS_PHYSIC_READER", null, null))));
				Assert.Equal(new[] { "CRS_PHYSIC_READER" }, CrsDataHelper.GetRolesForUser(domainUser));
				Assert.Equal(new[] { Dzo2 }, CrsDataHelper.GetAllowedDzo(domainUser));
				Assert.Equal(new[] { "2000" }, CrsDataHelper.GetAllowedBusinesItem(domainUser));
				Assert.True(CrsDataHelper.GetUserInfo(domainUser).CanViewPhysData);
				CrsDataHelper.LogEvent(domainUser, CeresModule.WebId, CeresModule.WebName, "Вход");
				CrsDataHelper.FlushDbLog();
				// The log row points to the stored user record, which keeps its own spelling of
				// the name.
				Assert.Equal(@"CORP\sidorov", ctx.GetTable<udp_Users>().Single(f => f.id == ctx.GetTable<udp_Log>().Single(l => l.msgText == "Вход").idUser).name);

				// A user gets one role per profile, including profiles with no company or BE.
				Assert.Equal(new[] { "CRS_PHYSIC_READER", "CRS_FIN_READER" }, CrsDataHelper.GetRolesForUser(reader).OrderByDescending(f => f).ToArray());
				Assert.True(reader.IsPhysicReader());
				Assert.False(reader.IsPhysicWriter());
				Assert.True(reader.IsFinReader());
				Assert.False(reader.IsAgreementReader());
				Assert.False(reader.IsHeadOfficeUser());
				Assert.True(hq.IsHeadOfficeUser());
				Assert.False(nobody.IsPhysicReader());
				// An empty user name is in no role.
				Assert.False(new GenericIdentity("").CrsIsInRole("CRS_PHYSIC_READER"));

				Assert.Equal(new[] { Dzo1 }, CrsDataHelper.GetAllowedDzo(reader));
				Assert.Equal(new[] { "1000" }, CrsDataHelper.GetAllowedBusinesItem(reader));
				// головной офис видит все ДЗО и их БЕ
				Assert.Equal(new[] { Dzo1, Dzo2 }.OrderBy(f => f), CrsDataHelper.GetAllowedDzo(hq).OrderBy(f => f));
				Assert.Equal(new[] { "1000", "2000" }, CrsDataHelper.GetAllowedBusinesItem(hq).OrderBy(f => f));
				Assert.Empty(CrsDataHelper.GetAllowedDzo(nobody));
				// A null identity gets both DZOs, as head office does.
				Assert.Equal(2, CrsDataHelper.GetAllowedDzo(null).Length);

				var items = new[] { Tuple.Create(Dzo1, "a"), Tuple.Create(Dzo2, "b") };
				// Keeps only items whose key is one of the user's allowed DZOs.
				Assert.Equal(new[] { "a" }, items.FilterByRoles(reader, f => f.Item1).Select(f => f.Item2));

				var info = CrsDataHelper.GetUserInfo(reader);
				Assert.True(info.CanViewPhysData);
				Assert.True(info.CanViewFinData);
				Assert.False(info.CanEditRd);
				// AllowedDzo holds the ids as upper-case strings.
				Assert.Equal(new[] { Dzo1.ToString().ToUpperInvariant() }, info.AllowedDzo);
			}
		}

		[Fact]
		public void UnauthorizedLoginIsFlushedAtOnce()
		{
			using (var ctx = CleanDb())
			{
				// This user has no profiles. The unauthorized login entry is written without an
				// explicit flush, so the test polls up to 20 s, every 200 ms.
				AddUser(ctx, "stranger");
				CrsDataHelper.GetUserInfo(new GenericIdentity("stranger"));
				var deadline = DateTime.Now.AddSeconds(20);
				while (!ctx.GetTable<udp_Log>().Any(f => f.msgText.Contains("stranger")) && DateTime.Now < deadline)
					Thread.Sleep(200);
				var row = ctx.GetTable<udp_Log>().Single(f => f.msgText.Contains("stranger"));
				Assert.Equal((int) UDSLogAction.Login, row.action);
				Assert.Contains("Попытка неавторизированного доступа", row.msgText);
			}
		}

		[Fact]
		public void CachedTablesAndMaps()
		{
			using (var ctx = CleanDb())
			{
				var root = REF_well_owner.ПАО_ГАЗПРОМ_НЕФТЬ;
				var contractor = Guid.NewGuid();
				var branch = Guid.NewGuid();
				// The root company is its own parent, and the cache returns its parent as null.
				ctx.Insert(new REF_company { dbid = root, uidParent = root, name = "ПАО" });
				ctx.Insert(new REF_company { dbid = Dzo1, uidParent = root, name = "ДЗО 1", abbrName = "Д1" });
				ctx.Insert(new REF_company { dbid = contractor, name = "Буровая компания" });
				ctx.Insert(new REF_company { dbid = branch, uidParent = contractor, name = "Филиал" });
				var line = Guid.NewGuid();
				ctx.Insert(new REF_company_line { dbid = line, value = "Бурение", abbrValue = "Б" });

				var companies = CrsDataHelper.GetCompaniesFromCache(ctx).ToArray();
				Assert.Null(companies.Single(f => f.dbid == root).uidParent);
				var map = CrsDataHelper.CreateCompany2RootMap(companies);
				// A branch maps to its top company. Direct children of the root, and the root
				// itself, map to themselves with their abbreviation.
				Assert.Equal(contractor, map[branch].Item1);
				Assert.Equal(Dzo1, map[Dzo1].Item1);
				Assert.Equal("Д1", map[Dzo1].Item2);
				Assert.Equal(root, map[root].Item1);

				Assert.Equal("Б", CrsDataHelper.GetCompanyLinesFromCache(ctx).Single().abbrValue);
				// Repeated calls return the same instance until the cache is refreshed.
				Assert.Same(CrsDataHelper.GetCompanyLinesFromCache(ctx), CrsDataHelper.GetCompanyLinesFromCache(ctx));
				var keyed = CrsDataHelper.CrsGetTableFromCache<Guid, REF_company_line>(ctx, f => f.dbid);
				// другой выбор столбцов или отбор — не тот же снимок кеша
				Assert.Equal(root, CrsDataHelper.CrsGetTableFromCache<REF_v_company>(ctx, f => f).Single(f => f.dbid == root).uidParent);
				Assert.Single(CrsDataHelper.CrsGetTableFromCache<REF_v_company>(ctx, f => f, predicate: f => f.dbid == root));
				Assert.Equal("Бурение", keyed[line].value);

				var accident = Guid.NewGuid();
				var child = Guid.NewGuid();
				var grandChild = Guid.NewGuid();
				ctx.Insert(new REF_losttime_reason { dbid = accident, value = "Аварии" });
				ctx.Insert(new REF_losttime_reason { dbid = child, uidParent = accident, value = "Прихват" });
				ctx.Insert(new REF_losttime_reason { dbid = grandChild, uidParent = child, value = "Прихват инструмента" });
				// Each reason maps to its top ancestor: grandchild → child → accident; a root maps
				// to itself.
				var reasonMap = ctx.CreateLostTimeReason2RootReasonMap();
				Assert.Equal(accident, reasonMap[grandChild]);
				Assert.Equal(accident, reasonMap[accident]);

				var t = new DateTime(2020, 3, 1);
				ctx.Insert(new wsr_losttime_incident { dbid = Guid.NewGuid(), timeBegin = t, timeEnd = t.AddHours(5), uidReason = child });
				ctx.Insert(new wsr_losttime_incident { dbid = Guid.NewGuid(), timeBegin = t.AddMonths(1), timeEnd = t.AddMonths(2), uidReason = child });
				ctx.Insert(new wsr_losttime_incident { dbid = Guid.NewGuid(), timeBegin = null, uidReason = child });
				Assert.Equal(3, ctx.wsr_losttime_incident.Count());
				// The incident with no start time is left out of the cache.
				Assert.Equal(2, ctx.GetIncidentsFromCache().Length);
				// Only incidents starting within the range are returned; the second one starts a
				// month later.
				Assert.Equal(t, ctx.GetIncidentsFromCache(t, t.AddDays(10)).Single().TimeBegin);
			}
		}

		[Fact]
		public void TableCacheSeesChangesAfterMonitorFires()
		{
			using (var ctx = CleanDb())
			{
				ctx.Insert(new REF_company_line { dbid = Guid.NewGuid(), value = "Бурение" });
				Assert.Single(CrsDataHelper.GetCompanyLinesFromCache(ctx));
				ctx.Insert(new REF_company_line { dbid = Guid.NewGuid(), value = "Цементирование" });
				// до срабатывания монитора — прежний снимок
				Assert.Single(CrsDataHelper.GetCompanyLinesFromCache(ctx));
				// Polls once a second for up to 90 s until the monitor refreshes the cache.
				var deadline = DateTime.Now.AddSeconds(90);
				while (CrsDataHelper.GetCompanyLinesFromCache(ctx).Count() == 1 && DateTime.Now < deadline)
					Thread.Sleep(1000);
				Assert.Equal(2, CrsDataHelper.GetCompanyLinesFromCache(ctx).Count());
			}
		}

		[Fact]
		public void NpvReasonTree()
		{
			// Builds a GUID from the first integer with the rest zero, so g(1) through g(11) are
			// distinct.
			Guid g(int i) => new Guid(i, 0, 0, new byte[8]);
			var tree = new[]
			{
				new CrsDataHelper.RltrTable { L1Dbid = g(1), L1Value = "L1", L2Dbid = g(2), L2Value = "L2", L3Dbid = g(3), L3Value = "L3", L4Dbid = g(4), L4Value = "L4" },
				new CrsDataHelper.RltrTable { L1Dbid = g(1), L1Value = "L1", L2Dbid = g(5), L2Value = "L2b", L3Dbid = g(6), L3Value = "L3b", L4Dbid = g(7), L4Value = "L4b" },
				new CrsDataHelper.RltrTable { L1Dbid = g(8), L1Value = "X", L2Dbid = g(9), L2Value = "X2", L3Dbid = g(10), L3Value = "X3", L4Dbid = g(11), L4Value = "X4" },
			};
			// A match on level 4 or level 3 returns the whole row path.
			Assert.Equal(Tuple.Create("L1", "L2", "L3", "L4"), tree.GetNpvTuple(g(4)));
			Assert.Equal(Tuple.Create("L1", "L2b", "L3b", "L4b"), tree.GetNpvTuple(g(6)));
			// совпадение на уровне 2 или 1: все нижние уровни — найденный
			Assert.Equal(Tuple.Create("L1", "L2", "L2", "L2"), tree.GetNpvTuple(g(2)));
			Assert.Equal(Tuple.Create("L1", "L1", "L1", "L1"), tree.GetNpvTuple(g(1)));
			// An unknown id gives empty strings.
			Assert.Equal("", tree.GetNpvTuple(Guid.NewGuid()).Item1);
			var ids = tree.GetNpvTupleWithIds(g(5));
			// For a level 2 match the tuple holds the level 1 id, the matched id in Item5 and
			// Item7, and the matched value in Rest.Item1.
			Assert.Equal(g(1), ids.Item1);
			Assert.Equal(g(5), ids.Item5);
			Assert.Equal((g(5), "L2b"), (ids.Item7, ids.Rest.Item1));
			// Unlike GetNpvTuple, an unknown id throws here.
			Assert.Throws<ArgumentOutOfRangeException>(() => tree.GetNpvTupleWithIds(Guid.NewGuid()));
			var level1 = tree.GetAllDbidForLevel1(g(1));
			// The seven ids g(1)–g(7) of both rows under level 1 g(1), with none from the other
			// branch.
			Assert.Equal(7, level1.Count);
			Assert.DoesNotContain(g(9), level1);
		}
	}
}
