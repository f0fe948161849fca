/*
 * Tests company structure queries, the DZO rating merge, document zipping, notification queuing,
 * UDP log writes, mail sending, location interval notifications and CMS profile queries against
 * the test database. The company structure test builds its data through CompanyStructure: one
 * owner with one oil field, a cluster holding a well and a sidetrack, a standalone well, and a
 * second owner with no fields. Each test opens its own contexts. Several tests empty the tables
 * they read before inserting, and assertions that use Single or exact counts rely on that. The
 * mail test needs an SMTP server listening on the configured port.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using Crs.Db;
using Crs.Db.Integration.Models;
using crs.Helpers;
using LinqToDB;
using LinqToDB.Data;
using netDumbster.smtp;
using Xunit;

namespace crs.Tests
{
	/// <summary>
	/// Структура компании, рейтинг ДЗО, документы, уведомления, журнал UDP, почта и CMS
	/// </summary>
	public class CompanyNotificationTests
	{
		/// <summary>
		/// Generated once per test run and shared by the builder and the assertions, so each test
		/// compares against exactly the ids it inserted.
		/// </summary>
		static readonly Guid Owner = Guid.NewGuid(), Locality = Guid.NewGuid(), Cluster = Guid.NewGuid();
		static readonly Guid Well1 = Guid.NewGuid(), Well1Location = Guid.NewGuid(), WellZbs = Guid.NewGuid(), Well2 = Guid.NewGuid();

		/// <summary>
		/// Builds the company structure data and returns the open context; the caller disposes it.
		/// The four cdng tables are emptied first so the queries see only the rows inserted here.
		/// </summary>
		static CrsContext CompanyStructure()
		{
			var ctx = Db.Crs(typeof(REF_company));
			Db.Clean(ctx, "cdng_company_structure", "cdng_locality", "cdng_Hole", "cdng_well");
			ctx.Insert(new REF_company { dbid = Owner, name = "ДЗО-1" });
			ctx.Insert(new REF_company { dbid = Guid.NewGuid(), name = "Без месторождений" });
			// The locality is typed as an oil field and owned by Owner, which is why GetOilFields
			// reports Owner as its parent.
			ctx.Execute("insert into \"cdng_locality\" (\"uidLocality\", \"localityName\", \"uidType\", \"uidOperator\") values (@l, 'Южное', @t, @o)",
				new DataParameter("l", Locality), new DataParameter("t", v_company_structure.OilField), new DataParameter("o", Owner));
			// Inserts one structure row tied to Locality and Owner. The combined locality id is
			// the cluster when one is given, otherwise the locality itself. Nullable Guid
			// parameters carry an explicit Guid data type so that a null value still has a
			// database type.
			void Row(Guid dbid, bool isCluster, Guid uidType, string wellName, Guid? cluster, string clusterName, Guid? wellDbid)
			{
				ctx.Execute("insert into \"cdng_company_structure\" (\"dbid\", \"isCluster\", \"uidType\", \"wellName\", \"uidCluster\", \"clusterName\", \"uidLocality\", \"localityName\", \"oilField\", \"combinedLocalityId\", \"uidCombinedLocalityClusters\", \"uidOwnership\", \"WellDBID\") " +
					"values (@dbid, @isCluster, @uidType, @wellName, @cluster, @clusterName, @l, 'Южное', @of, @l, @combined, @o, @wellDbid)",
					new DataParameter("dbid", dbid), new DataParameter("isCluster", isCluster),
					new DataParameter("uidType", uidType), new DataParameter("wellName", wellName),
					new DataParameter("cluster", cluster, LinqToDB.DataType.Guid), new DataParameter("clusterName", clusterName),
					new DataParameter("l", Locality), new DataParameter("of", v_company_structure.OilField),
					new DataParameter("combined", cluster ?? Locality), new DataParameter("o", Owner),
					new DataParameter("wellDbid", wellDbid, LinqToDB.DataType.Guid));
			}
			// скважина 1 и ЗБС на кусте, одиночная скважина 2 на месторождении
			Row(Well1, true, v_company_structure.well_cluster, "101", Cluster, "Куст 7", Well1Location);
			// The sidetrack row uses the drill type as uidType and has no WellDBID. It is listed
			// as "102 (ЗБС)" in the full tree but does not reach data2.
			Row(WellZbs, true, REF_drill_type.ЗБС, "102", Cluster, "Куст 7", null);
			// The standalone well is not a cluster row and has no cluster, so its parent falls
			// back to Locality in the well list.
			Row(Well2, false, v_company_structure.OilField, "201", null, null, null);
			// законченный текущий ствол скважины 1
			ctx.Execute("insert into \"cdng_Hole\" (\"uidEntity\", \"uidLocation\", \"isComplete\", \"isCurrent\") values ('e-1', @loc, true, true)",
				new DataParameter("loc", Well1Location.ToString()));
			// The hole insert targets Well1Location as a string; this completed current hole is
			// the only difference between well 101 and the sidetrack.
			return ctx;
		}

		[Fact]
		public void CompanyStructure_ListsAndTree()
		{
			using (var ctx = CompanyStructure())
			{
				var oilFields = ctx.GetOilFields();
				// Oil fields take the owning company as parent; the field without any structure
				// rows under the second company does not appear.
				Assert.Equal(new[] { (Locality, "Южное", (Guid?)Owner) }, oilFields.Select(f => (f.dbid, f.name, f.uidParent)).ToArray());

				var localities = ctx.GetLocalities();
				Assert.Equal(new[] { (Locality, "Южное", v_company_structure.OilField) }, localities.Select(f => (f.dbid, f.name, f.uidType)).ToArray());

				var clusters = ctx.GetAllClusters();
				Assert.Equal(new[] { (Cluster, "Куст 7", (Guid?)Locality) }, clusters.Select(f => (f.dbid, f.name, f.uidParent)).ToArray());
				// Two rows reference Cluster, yet the cluster group counts one, so the sidetrack
				// row is not counted in this grouping. The locality grouping below counts all
				// three rows.
				Assert.Equal(new[] { (Cluster, 1) }, ctx.AllClusters().Select(g => new { g.Key, Count = g.Count() }).AsEnumerable().Select(g => (g.Key, g.Count)).ToArray());
				Assert.Equal(new[] { (Locality, 3) }, ctx.AllLocalities().Select(g => new { g.Key, Count = g.Count() }).AsEnumerable().Select(g => (g.Key, g.Count)).ToArray());

				var wells = ctx.GetWellsInClusters();
				// Clustered wells take the cluster as parent and the standalone well takes the
				// locality. The sidetrack name gets the " (ЗБС)" suffix.
				Assert.Equal(new[] { ("101", (Guid?)Cluster), ("102 (ЗБС)", Cluster), ("201", Locality) }, wells.Select(f => (f.name, f.uidParent)).ToArray());
				// For this flat input the recursive variant returns the same ids in the same
				// order.
				Assert.Equal(wells.Select(f => f.dbid), ctx.GetWellsInClustersRecursive(wells).Select(f => f.dbid));

				var items = ctx.GetCompanyStructureItems();
				Assert.Contains(items, f => f.uidType == v_company_structure.well_cluster && f.name == "Куст 7");
				Assert.Contains(items, f => f.uidType == v_company_structure.OilField && f.name == "Южное" && f.dbid == Locality);
				Assert.Contains(items, f => f.uidType == v_company_structure.owner && f.name == "ДЗО-1" && f.dbid == Owner);
				// A company with no oil fields is left out of the item list.
				Assert.DoesNotContain(items, f => f.name == "Без месторождений");

				// месторождение -> месторождения владельца -> куст -> скважины (data2: только действующие скважины)
				var tree = ctx.GetCompanyStructure();
				// Tree nodes carry their id as a string in uidType. data2 has a single path down
				// to well 101, the only well with a completed current hole.
				var oilField = Assert.Single(tree.data2);
				Assert.Equal(("Южное", Locality.ToString()), (oilField.name, oilField.uidType));
				var locality = Assert.Single(oilField.value);
				var cluster = Assert.Single(locality.value);
				Assert.Equal(("Куст 7", Cluster.ToString()), (cluster.name, cluster.uidType));
				var well = Assert.Single(cluster.value);
				Assert.Equal(("101", Well1.ToString()), (well.name, well.uidType));
				// The unfiltered tree follows the same single-branch path, and its cluster node
				// lists both clustered wells.
				Assert.Equal(new[] { "101", "102 (ЗБС)" }, Assert.Single(Assert.Single(Assert.Single(tree.data).value).value).value.Select(f => f.name));
			}
		}

		[Fact]
		public void DzoRating_MergeInsertsUpdatesAndDeletes()
		{
			// Merge returns the number of rows it changed. The first call inserts three rows: two
			// months for lost time and one for ideas.
			using (var ctx = Db.Crs(typeof(CRS_summary_data)))
			{
				var dzo = Guid.NewGuid();
				var identity = new GenericIdentity("rating-editor");
				// Builds one parameter's year of values for the same DZO and the year 2020; each
				// tuple is a month and a value.
				CrsDzoRatingHelper.DzoRatingDataItem Item(Guid param, params (int, double?)[] values) => new CrsDzoRatingHelper.DzoRatingDataItem
				{
					DzoId = dzo, ParamId = param, Year = 2020,
					MonthValues = values.Select(v => new CrsDzoRatingHelper.MonthValue { Month = v.Item1, Value = v.Item2 }).ToArray(),
				};

				Assert.Equal(3, ctx.Merge(identity, new[] { Item(CRS_summary_param.ПОТЕРЯННОЕ_ВРЕМЯ, (1, 10), (2, 20)), Item(CRS_summary_param.РЕАЛИЗОВАНО_ИДЕЙ, (1, 3)) }));
				// The unit is derived from the parameter, and lost time is stored in hours.
				Assert.Equal(REF_unit.ЧАС, ctx.CRS_summary_data.Single(f => f.uidParam == CRS_summary_param.ПОТЕРЯННОЕ_ВРЕМЯ && f.month == 1).uidUnit);

				// месяц 2 изменен, месяц 1 тот же, показатель "идеи" из пакета убран
				Assert.Equal(2, ctx.Merge(identity, new[] { Item(CRS_summary_param.ПОТЕРЯННОЕ_ВРЕМЯ, (1, 10), (2, 25)) }));
				// The second call changes 2 rows: month 2 is updated and the ideas row is deleted
				// because the batch no longer has it. The unchanged month 1 is not counted.
				Assert.Equal(new[] { (1, (double?)10), (2, 25) },
					ctx.CRS_summary_data.OrderBy(f => f.month).AsEnumerable().Select(f => ((int)f.month, f.value)).ToArray());
				// Every row is stamped with the identity name as editor, the year as short and
				// DzoId as company.
				Assert.All(ctx.CRS_summary_data.ToArray(), f => Assert.Equal(("rating-editor", (short)2020, dzo), (f.userEditor, f.year, f.uidCompany)));
			}
		}

		[Fact]
		public void Documents_TypesZipAndAttributes()
		{
			// Two rows share the name "Проект" and differ in type and front page; the third row
			// has no front page.
			var pdf = Guid.NewGuid();
			var act = Guid.NewGuid();
			var docs = new List<CRS_doc_object>
			{
				new CRS_doc_object { uidDocType = pdf, name = "Проект", fileType = ".pdf", frontPage = new byte[] { 1, 2, 3 } },
				new CRS_doc_object { uidDocType = act, name = "Проект", fileType = ".pdf", frontPage = new byte[] { 4 } },
				new CRS_doc_object { uidDocType = act, name = "Пустой", fileType = ".pdf" },
			};
			// True only when every listed type occurs in the documents; one unknown type makes it
			// false.
			Assert.True(DocumentHelper.HasAllDocumentTypes(docs, pdf, act));
			Assert.False(DocumentHelper.HasAllDocumentTypes(docs, pdf, Guid.NewGuid()));

			// ZipDocuments is private and static, so it is reached through reflection. Its
			// arguments are the archive name, the documents, the compression level and an optional
			// folder to include.
			var zip = typeof(CrsDocHelper).GetMethod("ZipDocuments", BindingFlags.NonPublic | BindingFlags.Static);
			// The finally block puts the saved culture back on both the current and UI culture, so
			// a culture change made during the call does not carry over to later code on this
			// thread.
			var culture = Thread.CurrentThread.CurrentCulture;
			var psd = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			try
			{
				// A folder inside the temporary directory, which is passed as the last argument
				// and whose files go into the archive under their relative paths.
				Directory.CreateDirectory(Path.Combine(psd, "ПСД"));
				File.WriteAllText(Path.Combine(psd, "ПСД", "лист.txt"), "ПСД");
				var arc = (CRS_doc_object)zip.Invoke(null, new object[] { "Документы", docs, CompressionLevel.Fastest, psd });
				Assert.Equal(("Документы", ".zip"), (arc.name, arc.fileType));
				// Entry names are read with code page 866. Backslashes are normalised and names
				// sorted ordinally so the comparison does not depend on order or separator.
				using (var archive = new ZipArchive(new MemoryStream(arc.frontPage), ZipArchiveMode.Read, false, System.Text.Encoding.GetEncoding(866)))
				{
					// The second "Проект" gets " (1)". The document without a front page does not
					// become an entry.
					Assert.Equal(new[] { "ПСД/лист.txt", "Проект (1).pdf", "Проект.pdf" },
						archive.Entries.Select(f => f.FullName.Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal).ToArray());
					// The plain name belongs to the first document, whose front page is 3 bytes
					// long.
					Assert.Equal(3, archive.GetEntry("Проект.pdf").Length);
				}

				// один документ без ПСД - сам документ
				var single = (CRS_doc_object)zip.Invoke(null, new object[] { "Документы", docs.Take(1).ToList(), CompressionLevel.Fastest, null });
				Assert.Same(docs[0], single);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = culture;
				Directory.Delete(psd, true);
			}

			var attributes = CrsWellHelperEx.RefAttributes;
			// The attribute list has 57 entries; drilling rate is one of them, with kind 2 and its
			// own unit text.
			Assert.Equal(57, attributes.Length);
			var rate = attributes.Single(f => f.Code == "drillingRate");
			Assert.Equal(("Скорость бурения", 2, "сут./1000 м."), (rate.Title, rate.Kind, rate.Unit));
		}

		[Fact]
		public void Notification_QueuedFromTemplateWithRepeatedItems()
		{
			using (var ctx = Db.Crs(typeof(REF_company)))
			using (var udp = new UdpContext())
			{
				// The notification table is emptied so Single finds only the row queued below.
				udp.udp_Notification.Delete();
				var wells = new List<CRS_velnenix_well>
				{
					new CRS_velnenix_well { uidVelnenixCompany = Guid.NewGuid(), uidVelnenixLocality = Guid.NewGuid(), uidVelnenixGtm = Guid.NewGuid(), localityName = "Южное", clusterName = "7", wellName = "101" },
					new CRS_velnenix_well { uidVelnenixCompany = Guid.NewGuid(), uidVelnenixLocality = Guid.NewGuid(), uidVelnenixGtm = Guid.NewGuid(), localityName = "Северное", clusterName = "8", wellName = "202" },
				};
				// Arguments: sender identity, template name, subject, roles, semicolon-separated
				// users, a template transform that fills in the wells, and one attachment.
				NotificationHelper.SendNotification(new GenericIdentity("notifier"), "WellError", "Ошибки скважин", "CRS_ADMIN", "user1;user2",
					t => NotificationBodyHelper.ModifyWellErrorTemplate(t, wells), new AttachmentInfo("wells.txt", new byte[] { 1, 2 }));

				var n = udp.udp_Notification.Single();
				// The creator comes from the identity name. The row is queued for message delivery
				// in HTML format.
				Assert.Equal(("Ошибки скважин", "CRS_ADMIN", "user1;user2", "notifier", (int)DeliveryMethod.ByMessage, (int)MessageFormat.Html),
					(n.subject, n.roles, n.users, n.creatorName, n.method, n.messageFormat));
				Assert.Equal("wells.txt", n.attachment1name);
				Assert.Equal(new byte[] { 1, 2 }, n.attachment1body);
				// Splitting on "<li>" gives one more piece than there are items: 2 wells give 3
				// pieces, so 2 list items.
				Assert.Equal(2, n.message.Split(new[] { "<li>" }, StringSplitOptions.None).Length - 1);
				// Each item shows field, cluster and well names, followed by the DZO, field and
				// well ids.
				Assert.Contains($"Южное, куст 7, скважина 101 (ДЗО {wells[0].uidVelnenixCompany}, месторождение {wells[0].uidVelnenixLocality}, скважина {wells[0].uidVelnenixGtm})", n.message);
				Assert.Contains("Северное, куст 8, скважина 202", n.message);
				// No "%" is left, so every placeholder in the template was replaced.
				Assert.DoesNotContain("%", n.message);

				ctx.Insert(new REF_company { dbid = Guid.NewGuid(), name = "Буровик" });
				ctx.Insert(new REF_company { dbid = Guid.NewGuid(), name = "Сервис" });
				// The template file is read from the Data folder next to the test binaries.
				var template = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "ContractorsError.html"));
				var body = NotificationBodyHelper.ModifyContractorsErrorTemplate(template, ctx.REF_company.OrderBy(f => f.name));
				// Companies are listed in the order given and joined with a newline and a tab.
				Assert.Contains("<li>Буровик</li>\n\t<li>Сервис</li>", body);
				var empty = NotificationBodyHelper.ModifyContractorsErrorTemplate(template, ctx.REF_company.Where(f => f.name == "нет"));
				// An empty company query gives a body with no list items.
				Assert.DoesNotContain("<li>", empty);
			}
		}

		[Fact]
		public void UdpLog_InsertLogWritesRows()
		{
			using (var udp = new UdpContext())
			{
				// The log is emptied and module 9011 is deleted before it is inserted again, so
				// the insert does not clash on the id and the counts below hold.
				udp.GetTable<udp_Log>().Delete();
				udp.udp_Modules.Where(f => f.id == 9011).Delete();
				udp.Insert(new udp_Modules { id = 9011, idf = Guid.NewGuid(), caption = "Сервис интеграции CRS" });
				// The expected idModule 9011 comes from the module inserted above, whose caption
				// contains the Service text.
				var item = new LogStruct { TimeEvent = new DateTime(2020, 5, 6, 7, 8, 9), UserId = 5, Result = 1, Action = 2, Service = "интеграции", Host = "host-1", MsgText = "сообщение", ErrText = "ошибка" };

				// Each call writes one row, so two rows result. Ordering by id puts the direct
				// call first.
				CrsDataHelper.InsertLog(item);
				CrsDataHelper.InsertLogInNewThread(item);

				var rows = udp.GetTable<udp_Log>().OrderBy(f => f.id).ToArray();
				Assert.Equal(2, rows.Length);
				Assert.All(rows, f => Assert.Equal((item.TimeEvent, (int?)5, 1, 2, (int?)9011, "host-1", "сообщение", "ошибка", 0),
					(f.timeEvent, f.idUser, f.result, f.action, f.idModule, f.host, f.msgText, f.errText, f.msgCode)));
				// Only the direct call records a positive SPID; the threaded call stores 0.
				// msgCode is 0 in both rows.
				Assert.True(rows[0].SPID > 0);
				Assert.Equal(0, rows[1].SPID);
			}
		}

		[Fact]
		public void Mail_SendEmailAndBelbetroReachSmtpServer()
		{
			// The port is read from the "smptServerPort" app setting, spelled as the config key
			// is.
			using (var server = SimpleSmtpServer.Start(int.Parse(ConfigurationManager.AppSettings["smptServerPort"])))
			{
				Assert.True(CrsDataHelper.SendEmail("Отчет", "Текст письма"));
				CrsDataHelper.belbetro_SendEMail("Расписание", "Второе письмо");

				// Waits at most 50 × 100 ms = 5 s for both messages to arrive.
				for (var i = 0; i < 50 && server.ReceivedEmailCount < 2; i++)
					Thread.Sleep(100);
				var mails = server.ReceivedEmail.OrderBy(f => f.Subject).ToArray();
				Assert.Equal(new[] { "Отчет", "Расписание" }, mails.Select(f => f.Subject));
				// Both messages use the configured sender address, and the first goes to that same
				// address.
				Assert.All(mails, f => Assert.Equal("crs@example.test", f.FromAddress.Address));
				Assert.Equal("crs@example.test", mails[0].ToAddresses.Single().Address);
				Assert.Contains("Текст письма", mails[0].MessageParts[0].BodyData);
			}
			// Once the server is disposed, SendEmail reports failure by returning false instead of
			// throwing.
			Assert.False(CrsDataHelper.SendEmail("Без сервера", "не дойдет"));
		}

		[Fact]
		public void LocationInterval_NotifyInsertsRowsPerUser()
		{
			using (var ctx = Db.Crs(typeof(cdng_LocationInterval_notify), typeof(jobject_aid), typeof(belbetro_USERS)))
			{
				// Emptied so the location lookup finds only the entity inserted here.
				Db.Clean(ctx, "cdng_location", "cdng_entity", "cdng_well");
				var location = Guid.NewGuid();
				var entity = new cdng_entity { dbid = Guid.NewGuid(), id = 77 };
				ctx.Insert(entity);
				ctx.Execute("insert into \"cdng_location\" (\"id\", \"entityId\") values (@id, @e)",
					new DataParameter("id", location), new DataParameter("e", entity.dbid));
				// One user row per GUID in the configured list. The count of 2 below therefore
				// matches a two-entry list in the test config.
				foreach (var s in ConfigurationManager.AppSettings["cdng_LocationInterval_notifyUIDList"].Split(';'))
					ctx.Insert(new belbetro_USERS { ID = Guid.Parse(s) });

				// Notifies about an interval whose start has a time of 15:00. The aid row below
				// stores only the date part of the start.
				CrsDataHelper.cdng_LocationInterval_notify(location, new DateTime(2021, 3, 4, 15, 0, 0), new DateTime(2021, 3, 10), "update");

				var notify = ctx.cdng_LocationInterval_notify.OrderBy(f => f.uidUser).ToArray();
				Assert.Equal(2, notify.Length);
				// idLocation holds the entity's integer id 77 rather than the location GUID. The
				// inserting user comes from the uidCurrentUser setting.
				Assert.All(notify, f => Assert.Equal((77, Guid.Parse(ConfigurationManager.AppSettings["uidCurrentUser"])), (f.idLocation, f.uidInsertUser)));
				var aid = ctx.jobject_aid.ToArray();
				Assert.Single(aid);
				Assert.All(aid, f => Assert.Equal((location, (Guid?)entity.dbid, new DateTime(2021, 3, 4), (DateTime?)new DateTime(2021, 3, 10)), (f.uidLocation, f.uidEntity, f.DateTimeStart, f.DateTimeEnd)));
			}
		}

		[Fact]
		public void Cms_PendingReportsHostsAndProfiles()
		{
			using (var ctx = Db.Crs(typeof(cms_OperProfile), typeof(cms_CompanyCard)))
			using (var udp = new UdpContext())
			{
				// Both company cards hang under the configured root company.
				var root = CrsDataHelper.RootCompany;
				var company = Guid.NewGuid();
				var contractor = Guid.NewGuid();
				ctx.Insert(new cms_CompanyCard { uidCompany = company, uidRootCompany = root, name = "ДЗО-1", profileType = "Company" });
				ctx.Insert(new cms_CompanyCard { uidCompany = contractor, uidRootCompany = root, name = "Подрядчик", profileType = "contractor" });
				// Builds a profile that by default sends email and has action "get"; each profile
				// below changes one property.
				cms_OperProfile Profile(Guid uidCompany, string groups, string email, bool sending = true, string action = "get") => new cms_OperProfile
				{
					dbid = Guid.NewGuid(), uidOperator = RefOperator.СМБ, operActionCode = action, uidRootCompany = root, uidCompany = uidCompany,
					uname = "Иванов И.И.", EmailAddress = email, EmailSending = sending, groups = groups,
					DocId = Guid.NewGuid(), DocNumber = "N-1", DocDate = new DateTime(2022, 1, 2), timeCreation = new DateTime(2022, 1, 1), timeChanged = new DateTime(2022, 1, 3),
				};
				// Only this profile is reported. Each other insert differs in one way: no wellsite
				// group, null groups, email sending off, action "put", or a contractor company.
				// The lower-case group still matches.
				var ok = Profile(company, "wellsite_operator;OTHER", "ivanov@example.test");
				ctx.Insert(ok);
				ctx.Insert(Profile(company, "OTHER", "a@example.test"));
				ctx.Insert(Profile(company, null, "b@example.test"));
				ctx.Insert(Profile(company, "WELLSITE_CHECKER", "c@example.test", sending: false));
				ctx.Insert(Profile(company, "WELLSITE_CHECKER", "d@example.test", action: "put"));
				ctx.Insert(Profile(contractor, "WELLSITE_SITEADMIN", "e@example.test"));

				var items = CrsDataHelper.GetCompanyReportsForVelnenixPending().ToArray();
				var item = Assert.Single(items);
				Assert.Equal((ok.DocId, "N-1", ok.DocDate, "Иванов И.И.", "ivanov@example.test", (Guid?)company, "ДЗО-1", ok.timeChanged, ok.timeCreation),
					(item.DocId, item.DocNumber, item.DocDate, item.FullName, item.Emails, item.CompanyId, item.CompanyName, item.ProfileChangeTime, item.ProfileCreateTime));
				// Roles are split on ';' and keep their order and case.
				Assert.Equal(new[] { "wellsite_operator", "OTHER" }, item.Roles);
				// The overload that takes a cancellation token gives the same single result.
				Assert.Single(CrsDataHelper.GetCompanyReportsForVelnenixPending(CancellationToken.None));

				udp.GetTable<udp_Profiles>().Delete();
				var dzo = Guid.NewGuid();
				// Be is split on commas and trimmed. A profile with a null company is left out,
				// and the duplicate "2000" for the same DZO gives one pair.
				udp.Insert(new udp_Profiles { id = 1, name = "P1", uidCompany = dzo, Be = "1000, 2000" });
				udp.Insert(new udp_Profiles { id = 2, name = "P2", uidCompany = dzo, Be = "2000" });
				udp.Insert(new udp_Profiles { id = 3, name = "P3", uidCompany = null, Be = "3000" });
				Assert.Equal(new[] { Tuple.Create(dzo, "1000"), Tuple.Create(dzo, "2000") }, CrsDataHelper.GetOperProfileHosts().OrderBy(f => f.Item2));

				using (var pool = new ThreadQueuePool())
				{
					// Both profiles, with and without a company name, give a null result.
					Assert.Null(CrsDataHelper.ProcessProfileAsync(pool, new Profile { Company = "ДЗО-1", source = "udp" }).Result);
					Assert.Null(CrsDataHelper.ProcessProfileAsync(pool, new Profile { Company = null, source = "udp" }).Result);
				}
			}
		}
	}
}
