using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using crs.Common;
using crs.Helpers;
using crs.model.Integration.Sap;
using Crs.Db;
using Crs.Db.Enums;
using LinqToDB;
using LinqToDB.Mapping;
using NPOI.XSSF.UserModel;
using NsiStub;
using Xunit;
using CS = crs.Helpers.CrsIntegrationHelper.CompanyStructure;
using Lotus = crs.model.Integration.Lotus;

namespace crs.Tests
{
	/// <summary>
	/// Интеграция с SAP (САПФИР, BW), СЭД Lotus, OIS и НСИ: пакеты, таймер загрузки, сопоставления, дубли
	/// </summary>
	public class IntegrationTests
	{
		static readonly Guid Dzo1 = CoreDataTests.Dzo1; // БЕ 1000
		static readonly DateTime From = new DateTime(2020, 1, 1), To = new DateTime(2020, 12, 31);
		// СПП нового формата: цель бурения 02 (оценочно-эксплуатационное), код инвест. проекта 301
		const string Spp1 = "1000071.30102-0000-0101";
		const string Spp1Name = "Куст 5 скв. 101 Южно-Приобское м/р";
		/// <summary>
		/// Tests write this file in place, so each one that changes it restores the previous text
		/// in finally.
		/// </summary>
		static readonly string IniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Other2VelnenixLocalities.ini");

		static CrsContext CleanDb() =>
			Db.Crs(typeof(CRS_SapTransaction), typeof(CRS_SapContract), typeof(CRS_SapVendor), typeof(CRS_sap_spp),
				typeof(TblSapCalculationSetItems), typeof(CRS_doc_contract), typeof(CRS_doc_object), typeof(CRS_ref_structure_company2be),
				typeof(CRS_velnenix_well), typeof(CRS_velnenix_well_contractor), typeof(CRS_ois_well), typeof(CRS_ois_wellbore),
				typeof(CRS_nsi_well), typeof(CRS_nsi_field), typeof(CRS_nsi_well_cluster), typeof(CRS_nsi_UnitsOfMeasurement_item),
				typeof(REF_company), typeof(DB_map), typeof(REF_operator), typeof(udp_Log), typeof(udp_IntegrationLog),
				typeof(udp_UserProfiles), typeof(udp_Profiles), typeof(udp_Users), typeof(udp_Modules));

		// пустая папка пакетов (appSettings Integration_Tmp)
		static string DropFolder()
		{
			// Deleting and recreating the folder leaves only this test's packets, which the
			// Single() lookups rely on.
			var root = ConfigurationManager.AppSettings["Integration_Tmp"];
			if (Directory.Exists(root))
				Directory.Delete(root, true);
			Directory.CreateDirectory(root);
			return root;
		}

		// карта месторождений Data\Other2VelnenixLocalities.ini на время теста; возвращает прежний текст
		static string WriteIni(string text)
		{
			var old = File.ReadAllText(IniPath);
			File.WriteAllText(IniPath, text);
			return old;
		}

		// закрытый член CrsIntegrationHelper (обработчик таймера, помощники НСИ без вызывающих)
		static object Call(string name, params object[] args) =>
			typeof(CrsIntegrationHelper).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
				.Single(m => m.Name == name && m.GetParameters().Length == args.Length && m.GetParameters()
					.Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(f => f))
				.Invoke(null, args);

		// состояние таймеров загрузки как после запуска службы
		static void ResetTimerState()
		{
			// These fields are static and outlive a test, so they are cleared before each
			// CheckForNewDataFiles call.
			foreach (var name in new[] { "_lastCheckTime", "_lastCheckInProgressTime", "_lastSetTableChangeTime", "_lastSppTableChangeTime" })
				typeof(CrsIntegrationHelper).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		}

		/// <summary>
		/// The codes carry leading zeros on purpose. The packet stores "00042" as "42", "0001" as
		/// "1", "000A" as "A" and "0S1" as "S1".
		/// </summary>
		static SapTransaction Transaction(string doc, decimal amount, string costItem, string service, string contract = "12-34/2020") =>
			new SapTransaction
			{
				RequestId = "R1", WorkBreakdownStructure = Spp1, WorkBreakdownStructureName = Spp1Name, DocumentNumber = doc, PositionCode = "0001",
				TransactionDate = new DateTime(2020, 3, 1), Ammount = amount, Quantity = 1, CostCategory = "0001", CostItem = costItem,
				EkubrdService = service, Contractor = "00042", ContractorName = "ООО Буровик", InternalContract = contract, DzoCode = "1000",
			};

		/// <summary>
		/// Builds a row for direct insert, bypassing packets. init runs last and can override any
		/// default.
		/// </summary>
		static CRS_SapTransaction Tr(string wbs, string doc, decimal amount, Action<CRS_SapTransaction> init = null)
		{
			var t = new CRS_SapTransaction
			{
				WorkBreakdownStructure = wbs, SourceDocument = "", DocumentNumber = doc, PositionCode = "1", DzoCode = "1000", Ammount = amount,
				TransactionDate = new DateTime(2020, 3, 1), DocumentDate = new DateTime(2020, 3, 1), creatorName = "t", editorName = "t", timeCreation = DateTime.Now, timeEditing = DateTime.Now,
			};
			init?.Invoke(t);
			return t;
		}

		static Action<CRS_SapTransaction> Key(string category, string item, string service, Action<CRS_SapTransaction> more = null) =>
			f => { f.CostCategory = category; f.CostItem = item; f.EkubrdService = service; more?.Invoke(f); };

		/// <summary>
		/// When several items share a key, the creation time decides which one wins (the oldest,
		/// see CostCategoriesFollowOldestSetItem).
		/// </summary>
		static TblSapCalculationSetItems SetItem(string category, string item, string service, Guid set, DateTime? created = null) =>
			new TblSapCalculationSetItems
			{
				dbid = Guid.NewGuid(), uidSet = set, CostCategoryItem = category, CostItem = item, EkubrdService = service,
				creatorName = "t", editorName = "t", timeCreation = created ?? DateTime.Now, timeEditing = created ?? DateTime.Now,
			};

		static CRS_sap_spp Spp(string uid, Action<CRS_sap_spp> init)
		{
			var s = new CRS_sap_spp { uidSpp = uid, DzoCode = "1000", creatorName = "t", editorName = "t", timeCreation = DateTime.Now, timeEditing = DateTime.Now };
			init(s);
			return s;
		}

		// --- 1. Веб-служба САПФИР: пакеты в папку загрузки и журнал событий ---

		[Fact]
		public void SapfirEntryPointsWritePacketsAndEventLog()
		{
			var root = DropFolder();
			using (var ctx = CleanDb())
			{
				CoreDataTests.AddUser(ctx, WindowsIdentity.GetCurrent().Name);
				ctx.Insert(new CRS_ref_structure_company2be { code = 1000, uidCompany = Dzo1 });
				var parent = new CRS_doc_contract { dbid = Guid.NewGuid(), lotusInnerID = "P-1", externalID = "Рамочный" };
				ctx.Insert(parent);
				CrsDataHelper.FlushDbLog();

				CrsIntegrationHelper.InsertOrUpdate2(new[] { Transaction(null, 10.5m, "000A", "0S1") }, From, To);
				CrsIntegrationHelper.InsertOrUpdate2(new[] { new SapContract { PurchaseDocument = "4500000001", Vendor = "00077", VendorName = "АО Сервис", Material = "000123", NetPrice = 5 } }, From, To);
				CrsIntegrationHelper.InsertOrUpdate2(new[]
				{
					new BwModel { DOKNR = "BW-1", ZZDOG_NUM = "12/34-2020", ZZBUKRS = "1000", PRENR = "P-1", ZBEGIN = "2020-02-01", ZEND = "не дата",
						ZZDOG_COST = "1200", ZZDOG_COST_N = "1000", ZSTAVKA_NDS = "20", WAERS = "RUB", LOEDK = "X" },
					new BwModel { DOKNR = "BW-2", ZZBUKRS = "7777" },
				});

				// Each entity type gets its own subfolder named after the type, and one call
				// writes one xml file.
				T[] Packet<T>() => CrsHelper.DeserializeFromXml<T[]>(Directory.GetFiles(Path.Combine(root, typeof(T).Name), "*.xml").Single());
				var tr = Packet<CRS_SapTransaction>().Single();
				Assert.Equal(("42", "1", "A", "S1", "", "", 10.5m), (tr.Contractor, tr.CostCategory, tr.CostItem, tr.EkubrdService, tr.DocumentNumber, tr.SourceDocument, tr.Ammount));
				var sc = Packet<CRS_SapContract>().Single();
				// Leading zeros are stripped here too, and a missing PurchaseDocumentItem becomes
				// an empty string.
				Assert.Equal(("77", "123", "", 5m), (sc.Vendor, sc.Material, sc.PurchaseDocumentItem, sc.NetPrice.Value));
				var bw = Packet<CRS_doc_contract>();
				// BE 1000 maps to Dzo1, and PRENR finds the parent by lotusInnerID. VAT is 1200 -
				// 1000 = 200; it is a double, so it is compared after rounding to 6 places. The
				// unparsable ZEND gives no date, and LOEDK "X" marks the row deleted.
				Assert.Equal((Dzo1, parent.dbid, 1200d, 1000d, 200d, new DateTime(2020, 2, 1), null, true, "RUB"),
					(bw[0].uidVelnenixCompany.Value, bw[0].uidParent.Value, bw[0].lotusPriceVAT.Value, bw[0].lotusPrice.Value, Math.Round(bw[0].lotusVATvalue.Value, 6),
						bw[0].lotusStartDate.Value, bw[0].lotusFinalDate, bw[0].IsDeleted, bw[0].ContractCurrency));
				// A row is still written with an empty contract number or an unknown BE. It gets a
				// placeholder ID, no company and an empty dbid, and the problems go to the event
				// log.
				Assert.Equal(("[Не указан]", null, Guid.Empty), (bw[1].externalID, bw[1].uidVelnenixCompany, bw[1].dbid));

				// The event log is buffered and must be flushed before udp_Log is read.
				CrsDataHelper.FlushDbLog();
				var log = ctx.GetTable<udp_Log>().Select(f => f.msgText).ToArray();
				Assert.Contains(log, f => f.Contains("Диапазон загрузки проводок САП") && f.Contains("записей: 1") && f.Contains("ООО Буровик"));
				Assert.Contains(log, f => f.Contains("Диапазон загрузки договоров САП"));
				Assert.Contains(log, f => f.Contains("RequestId : Поле ZZDOG_NUM пустое") && f.Contains("Поле ZZBUKRS не найдено. Текущее значение: 7777"));

				// пакет, который не удалось записать (символ, недопустимый в XML), — ошибка для вызывающей стороны
				Assert.Throws<InvalidOperationException>(() => CrsIntegrationHelper.InsertOrUpdate2(new[] { new BwModel { DOKNR = "BW-3", ZZDOG_NUM = "5/2020\v", ZZBUKRS = "1000" } }));
			}
		}

		// --- 2. Таймер загрузки пакетов ---

		[Fact]
		public void CheckForNewDataFilesImportsPacketsUpdatesSppsAndLogs()
		{
			var root = DropFolder();
			var ini = WriteIni("[Sap]\n\n[Ois]\n");
			try
			{
				using (var ctx = CleanDb())
				{
					var me = WindowsIdentity.GetCurrent().Name;
					// The timer works under the current Windows identity, which ends up as
					// creatorName; the finance role gives it BE 1000.
					CoreDataTests.AddUser(ctx, me, ("CRS_FIN_READER", Dzo1, "1000"));
					ctx.Insert(new CRS_ref_structure_company2be { code = 1000, uidCompany = Dzo1 });
					// These items map keys (1, A, S1) and (1, B, S2) to the drilling and
					// completion MTO/TZR subcategories checked below.
					ctx.Insert(SetItem("1", "A", "S1", TblSapCalculationSet.БурениеМТО_ТЗР));
					ctx.Insert(SetItem("1", "B", "S2", TblSapCalculationSet.ОсвоениеМтоТзр));
					var lotus = new CRS_doc_contract { dbid = Guid.NewGuid(), externalID = "12/34-2020", lotusBranchCode = "1000", lotusDocumentID = "L-1" };
					ctx.Insert(lotus);
					var well = WellInfoTests.Well(Dzo1, "101", f => { f.localityName = "Южно-Приобское"; f.clusterName = "5"; f.drillType = (int) DrillTypeEnum.EvaluationProduction; });
					ctx.Insert(well);
					// зависшие запуски интеграции: старый помечается ошибочным, свежий остается
					var stale = new IntegrationLogBuilder(CeresModule.AgreementServiceAppId, "СЭД").Log;
					// The run is backdated by 30 minutes, so the timeout must be shorter than that
					// for this run to fail while the fresh one stays in process.
					stale.startDate = stale.startDate.AddMinutes(-30);
					var fresh = new IntegrationLogBuilder(CeresModule.AgreementServiceAppId, "СЭД").Log;
					ctx.Insert(stale);
					ctx.Insert(fresh);

					// две строки одной позиции пакета складываются; наименование услуги ЕКУБРД — по коду услуги
					var named = Transaction("D3", 0, "B", "S2", null);
					named.EkubrdServiceName = "Освоение скважин";
					// D1 arrives twice with position 0001, and the two amounts add up to 150. D2
					// and the zero-amount D3 share service S2, so D2 also gets the name given only
					// on D3.
					CrsIntegrationHelper.InsertOrUpdate2(new[] { Transaction("D1", 100, "A", "S1"), Transaction("D1", 50, "A", "S1"), Transaction("D2", 300, "B", "S2", null), named }, From, To);
					CrsIntegrationHelper.InsertOrUpdate2(new[] { new SapContract { PurchaseDocument = "4500000001", PurchaseDocumentItem = "10", Vendor = "77", VendorName = "АО Сервис", DzoCode = "1000" } }, From, To);
					CrsIntegrationHelper.InsertOrUpdate2(new[] { new BwModel { DOKNR = "BW-1", ZZDOG_NUM = "99/2020", ZZBUKRS = "1000" } });
					// A truncated xml file in the same folder must not stop the valid packets from
					// loading.
					File.WriteAllText(Path.Combine(root, "CRS_SapTransaction", "zz_bad.xml"), "<ArrayOfCRS_SapTransaction><broken");

					ResetTimerState();
					CrsIntegrationHelper.CheckForNewDataFiles(null, false);
					// The explicit array passes one null argument; Call(name, null) would pass a
					// null params array instead.
					Call("CheckInProgressIntegrations", new object[] { null });

					var trs = ctx.CRS_SapTransaction.OrderBy(f => f.DocumentNumber).ToArray();
					// Ordered by document number D1, D2, D3, the amounts are 150, 300 and 0.
					Assert.Equal(new[] { 150m, 300m, 0m }, trs.Select(f => f.Ammount));
					Assert.Equal(new[] { null, "Освоение скважин", "Освоение скважин" }, trs.Select(f => f.EkubrdServiceName));
					Assert.Equal(me, trs[0].creatorName);
					Assert.Equal(new[] { TblSapCalculationSet.БурениеМТО_ТЗР, TblSapCalculationSet.ОсвоениеМтоТзр, TblSapCalculationSet.ОсвоениеМтоТзр }, trs.Select(f => f.calculatedSubCategory.Value));
					Assert.Equal("АО Сервис", ctx.CRS_SapContract.Single().VendorName);
					var bw = ctx.CRS_doc_contract.Single(f => f.lotusDocumentID == "BW-1");
					Assert.Equal("99/2020", ctx.CRS_doc_object.Single(f => f.dbid == bw.dbid).name);
					// Vendor codes are collected from both transactions and contracts.
					Assert.Equal(new[] { "42", "77" }, ctx.CRS_SapVendor.OrderBy(f => f.code).Select(f => f.code));

					// пакеты удалены, копии в архиве, испорченный файл переименован
					var dir = Path.Combine(root, "CRS_SapTransaction");
					Assert.Equal(new[] { "error_zz_bad.xml" }, Directory.GetFiles(dir).Select(Path.GetFileName));
					// The archive folder sits beside the packet folder, with the _ALL_PACKETS
					// suffix.
					Assert.Equal(2, Directory.GetFiles(dir + "_ALL_PACKETS").Length);
					Assert.Empty(Directory.GetFiles(Path.Combine(root, "CRS_doc_contract")));

					// СПП: разбор имени, МТО/ТЗР, сумма SAP по договору Lotus, сопоставление со скважиной
					var spp = ctx.CRS_sap_spp.Single();
					Assert.Equal((Spp1Name, "Южно-Приобское", "5", "101"), (spp.SppName, spp.ParsedDepositName, spp.ParsedClusterName, spp.ParsedWellName));
					// Drilling MTO/TZR is D1's 150. Completion is D2's 300 plus D3's 0.
					Assert.Equal((150m, 300m), (spp.mtoTzrDrilling, spp.mtoTzrOsvoenie));
					// The contract "12/34-2020" matches D1's "12-34/2020" because both normalize
					// to "12342020". D2 and D3 carry no contract, so the sum is 150.
					Assert.Equal(150m, ctx.CRS_doc_contract.Single(f => f.dbid == lotus.dbid).sapAmmount);
					// The well matches on field, cluster 5, number 101 and drill type, which
					// agrees with target 02 in the SPP code.
					Assert.Equal(well.uidVelnenixGtm, spp.uidVelnenixGtm);

					// журналы: событие службы и запуск интеграции
					Assert.Contains(ctx.GetTable<udp_Log>(), f => f.msgText == "[Интеграция] с SAP выполнена успешно.");
					var run = ctx.GetTable<udp_IntegrationLog>().Single(f => f.serviceId == CeresModule.SapTransactionServiceAppId);
					Assert.True(run.status == (int) IntegrationStatus.Successed && run.updatedRows > 0, $"{run.status} {run.updatedRows}");
					Assert.Equal(((int) IntegrationStatus.Failed, "Время выполнения интеграции истекло"), ctx.GetTable<udp_IntegrationLog>().Where(f => f.id == stale.id).Select(f => Tuple.Create(f.status, f.logInfo)).Single().ToValueTuple());
					Assert.Equal((int) IntegrationStatus.InProcess, ctx.GetTable<udp_IntegrationLog>().Single(f => f.id == fresh.id).status);
				}
			}
			finally
			{
				File.WriteAllText(IniPath, ini);
			}
		}

		[Fact]
		public void LegacyAndRepeatedPacketsAreMergedByKey()
		{
			var root = DropFolder();
			using (var ctx = CleanDb())
			{
				CrsIntegrationHelper.InsertOrUpdate2(new[] { Transaction("D1", 100, "A", "S1") }, From, To);
				ResetTimerState();
				CrsIntegrationHelper.CheckForNewDataFiles(null, false);

				// повторная проводка той же позиции (другая сумма) и пакет прежнего формата (теги TblSap*)
				CrsIntegrationHelper.InsertOrUpdate2(new[] { Transaction("D1", 70, "A", "S1") }, From, To);
				File.WriteAllText(Path.Combine(root, "CRS_SapContract", "legacy.xml"),
					"<ArrayOfTblSapContract><TblSapContract><PurchaseDocument>45</PurchaseDocument><PurchaseDocumentItem>1</PurchaseDocumentItem>" +
					"<timeCreation>2020-01-01T00:00:00</timeCreation><timeEditing>2020-01-01T00:00:00</timeEditing><Vendor>5</Vendor><VendorName>ИП</VendorName>" +
					"</TblSapContract></ArrayOfTblSapContract>");
				ResetTimerState();
				CrsIntegrationHelper.CheckForNewDataFiles(null, true);

				// A later packet for the same position replaces the stored amount, giving 70
				// rather than 170. Rows inside one packet, by contrast, add up.
				Assert.Equal(70m, ctx.CRS_SapTransaction.Single().Ammount);
				// The legacy TblSapContract tags are still read, and the file is removed after
				// import.
				Assert.Equal("ИП", ctx.CRS_SapContract.Single(f => f.PurchaseDocument == "45").VendorName);
				Assert.Empty(Directory.GetFiles(Path.Combine(root, "CRS_SapContract")));
			}
		}

		// --- 3. Поставщики, СПП, категории затрат ---

		[Fact]
		public void UpdateSppsParsesNamesTypesMtoAndLotusAmounts()
		{
			using (var ctx = CleanDb())
			{
				var fin = CoreDataTests.AddUser(ctx, "fin", ("CRS_FIN_READER", Dzo1, "1000"));
				// The name says well 102Г while the Well column says 102; the name parsed from the
				// SPP name wins.
				ctx.Insert(Tr(Spp1, "D1", 100, f =>
				{
					f.WorkBreakdownStructureName = "Куст 5 скв. 102Г Южно-Приобское м/р"; f.Group = "5"; f.Well = "102";
					f.calculatedCategory = TblSapCalculationSet.Бурение; f.calculatedSubCategory = TblSapCalculationSet.БурениеМТО_ТЗР; f.InternalContract = "12-34/2020";
				}));
				ctx.Insert(Tr(Spp1, "D2", 300, f =>
				{
					f.WorkBreakdownStructureName = "Куст 5 скв. 102Г Южно-Приобское м/р"; f.Group = "5"; f.Well = "102"; f.TransactionDate = new DateTime(2020, 5, 1);
					f.calculatedCategory = TblSapCalculationSet.Освоение; f.calculatedSubCategory = TblSapCalculationSet.ОсвоениеМтоТзр;
				}));
				ctx.Insert(Tr("1000071.30102-0000-0202", "D3", 10, f => { f.WorkBreakdownStructureName = "Прочее"; f.WellType = "01"; }));
				ctx.Insert(Tr("1000071.301.02-F", "D4", 10, f => f.WorkBreakdownStructureName = "Прочее F"));
				// BE 3000 is outside the user's role, so no SPP is created from D5.
				ctx.Insert(Tr("3000071.30102-0000-0101", "D5", 10, f => f.DzoCode = "3000"));
				// существующий СПП с устаревшим именем обновляется
				ctx.Insert(Spp("1000071.30102-0000-0202", f => { f.SppName = "Старое"; f.timeEditing = new DateTime(2019, 1, 1); }));
				var withTrans = new CRS_doc_contract { dbid = Guid.NewGuid(), externalID = "12/34-2020", lotusBranchCode = "1000" };
				var withoutTrans = new CRS_doc_contract { dbid = Guid.NewGuid(), externalID = "77/2020", lotusBranchCode = "1000", sapAmmount = 5 };
				ctx.Insert(withTrans);
				ctx.Insert(withoutTrans);

				var n = 0;
				// n only grows, and the final check uses it as a lower bound on the changes made.
				CrsIntegrationHelper.UpdateSpps(ctx, fin, ref n);

				var spps = ctx.CRS_sap_spp.OrderBy(f => f.uidSpp).ToArray();
				Assert.Equal(new[] { "1000071.301.02-F", Spp1, "1000071.30102-0000-0202" }, spps.Select(f => f.uidSpp));
				var s1 = spps[1];
				// The new code format gives dn7 type 0, subtype 1, and the cluster comes from
				// Group. The dates span D1 in March to D2 in May.
				Assert.Equal(("102Г", "5", (int?) 0, (int?) 1, new DateTime(2020, 3, 1), new DateTime(2020, 5, 1)),
					(s1.ParsedWellName, s1.ClusterName, s1.dn7Type, s1.dn7SubType, s1.minTransactionDate.Value, s1.maxTransactionDate.Value));
				Assert.Equal((100m, 300m), (s1.mtoTzrDrilling, s1.mtoTzrOsvoenie));
				// The stored name "Старое" is replaced by the transaction name, and timeEditing
				// moves forward.
				Assert.Equal(("Прочее", (int?) 0, (int?) 1, "01", false), (spps[2].SppName, spps[2].dn7Type, spps[2].dn7SubType, spps[2].sapWellType, spps[2].notCostSpp));
				Assert.True(spps[2].timeEditing > new DateTime(2019, 1, 1));
				// The dotted code ending in -F is flagged notCostSpp, with type 1 and subtype 0.
				Assert.Equal((true, (int?) 1, (int?) 0), (spps[0].notCostSpp, spps[0].dn7Type, spps[0].dn7SubType));
				// Only D1 carries the contract number, so its sum is 100. A contract with no
				// matching transactions has its earlier 5 cleared to null.
				Assert.Equal(100m, ctx.CRS_doc_contract.Single(f => f.dbid == withTrans.dbid).sapAmmount);
				Assert.Null(ctx.CRS_doc_contract.Single(f => f.dbid == withoutTrans.dbid).sapAmmount);
				Assert.True(n >= 5, n.ToString());
			}
		}

		[Fact]
		public void SapVendorsTakeLatestName()
		{
			using (var ctx = CleanDb())
			{
				ctx.Insert(Tr(Spp1, "D1", 1, f => { f.Contractor = "42"; f.ContractorName = "Буровик"; f.timeEditing = new DateTime(2020, 1, 1); }));
				// The row edited last supplies the vendor name.
				ctx.Insert(Tr(Spp1, "D2", 1, f => { f.Contractor = "42"; f.ContractorName = "ООО Буровик"; f.timeEditing = new DateTime(2021, 1, 1); }));
				ctx.Insert(new CRS_SapContract { PurchaseDocument = "45", PurchaseDocumentItem = "1", Vendor = "77", VendorName = "АО Сервис", timeCreation = DateTime.Now, timeEditing = DateTime.Now });
				ctx.Insert(new CRS_SapVendor { code = "77", VendorName = "Сервис", uidVelnenixCompany = Dzo1, timeCreation = DateTime.Now, timeEditing = DateTime.Now });

				CrsIntegrationHelper.UpdateSapVendors(new GenericIdentity("svc"));

				var vendors = ctx.CRS_SapVendor.OrderBy(f => f.code).ToArray();
				// Vendor 77 takes its name from the contract but keeps its company link. The new
				// vendor 42 gets no link, and the caller's identity becomes its creator.
				Assert.Equal(new[] { ("42", "ООО Буровик", (Guid?) null), ("77", "АО Сервис", Dzo1) }, vendors.Select(f => (f.code, f.VendorName, f.uidVelnenixCompany)));
				Assert.Equal("svc", vendors[0].creatorName);
			}
		}

		[Fact]
		public void CostCategoriesFollowOldestSetItem()
		{
			using (var ctx = CleanDb())
			{
				// Two items share key (1, A, S1). The older one, created two days ago, decides the
				// subcategory, and its parent becomes the category.
				ctx.Insert(SetItem("1", "A", "S1", TblSapCalculationSet.БурениеСервисы, DateTime.Now.AddDays(-2)));
				ctx.Insert(SetItem("1", "A", "S1", TblSapCalculationSet.ОсвоениеУслуги, DateTime.Now.AddDays(-1)));
				// A null service in the item matches a null service in the transaction.
				ctx.Insert(SetItem("22", "C", null, TblSapCalculationSet.ВмрУслуги));
				// An item whose set does not exist is deleted by UpdateCostCategories.
				var orphan = SetItem("9", "Z", "Z", Guid.NewGuid());
				ctx.Insert(orphan);
				ctx.Insert(Tr(Spp1, "D1", 1, Key("1", "A", "S1")));
				ctx.Insert(Tr(Spp1, "D2", 1, Key("22", "C", null)));
				// A key with no matching item resets even an existing category, setting the
				// generic other category on both levels.
				ctx.Insert(Tr(Spp1, "D3", 1, Key("7", "X", null, f => f.calculatedCategory = TblSapCalculationSet.Бурение)));

				CrsIntegrationHelper.UpdateCostCategories();

				Assert.Equal(
					new[]
					{
						(TblSapCalculationSet.Бурение, TblSapCalculationSet.БурениеСервисы),
						(TblSapCalculationSet.Вмр, TblSapCalculationSet.ВмрУслуги),
						(TblSapCalculationSet.СтроительствоСкважиныПрочие, TblSapCalculationSet.СтроительствоСкважиныПрочие),
					},
					ctx.CRS_SapTransaction.OrderBy(f => f.DocumentNumber).ToArray().Select(f => (f.calculatedCategory.Value, f.calculatedSubCategory.Value)));
				Assert.False(ctx.CRS_sap_calculation_set_items.Any(f => f.dbid == orphan.dbid));
				Assert.Equal(Tuple.Create(TblSapCalculationSet.Бурение, "Бурение", TblSapCalculationSet.БурениеСервисы, "Сервисы при бурении"),
					ctx.GetCostCategory("1", "A", "S1"));
				// These item codes map to group names as follows: 1 is primary, 22 calculated, 42
				// and 43 secondary, 5 and К other costs.
				Assert.Equal(new[] { "Первичные затраты", "Расчетные затраты", "Вторичные затраты", "Вторичные затраты", "Прочие затраты", "Прочие затраты" },
					new[] { "1", "22", "42", "43", "5", "К" }.Select(CrsIntegrationHelper.GetCategoryItemName));
			}
		}

		[Fact]
		public void RootSapCategoriesRestoreDefaultTree()
		{
			using (var ctx = CleanDb())
			{
				// TblSapCalculationSet is not among the CleanDb tables, so edits here persist; the
				// finally block puts the moved parent back even if an assertion fails.
				var sets = ctx.GetTable<TblSapCalculationSet>();
				try
				{
					sets.Where(f => f.dbid == TblSapCalculationSet.ГрпМтоТзр).Delete();
					sets.Where(f => f.dbid == TblSapCalculationSet.ОсвоениеУслуги).Set(f => f.uidParent, TblSapCalculationSet.Бурение).Update();

					// The deleted node comes back with its default name and parent, the moved one
					// returns under Освоение, and the tree holds 13 nodes again.
					CrsIntegrationHelper.CheckRootSapCategories();

					Assert.Equal(("МТО и ТЗР", (Guid?) TblSapCalculationSet.Грп), sets.Where(f => f.dbid == TblSapCalculationSet.ГрпМтоТзр).Select(f => Tuple.Create(f.name, f.uidParent)).Single().ToValueTuple());
					Assert.Equal(TblSapCalculationSet.Освоение, sets.Single(f => f.dbid == TblSapCalculationSet.ОсвоениеУслуги).uidParent);
					Assert.Equal(13, sets.Count());
				}
				finally
				{
					sets.Where(f => f.dbid == TblSapCalculationSet.ОсвоениеУслуги).Set(f => f.uidParent, TblSapCalculationSet.Освоение).Update();
				}
			}
		}

		[Fact]
		public void SapCalculationSetInfoGroupsAllowedTransactions()
		{
			using (var ctx = CleanDb())
			{
				var fin = CoreDataTests.AddUser(ctx, "fin", ("CRS_FIN_READER", Dzo1, "1000"));
				ctx.Insert(new REF_company { dbid = Dzo1, name = "ДЗО-1", abbrName = "Д1" });
				ctx.Insert(new CRS_nsi_UnitsOfMeasurement_item { Code = "796", FullName = "Штука", SAPERP60 = "ST" });
				ctx.Insert(SetItem("1", "A", "S1", TblSapCalculationSet.БурениеСервисы));
				// D1 and D2 share a key and fold into one line: 100 + 50 = 150, two transactions,
				// contractor names joined in order, the earlier date of 5 January, and the unit ST
				// shown by its full name.
				ctx.Insert(Tr(Spp1, "D1", 100, Key("1", "A", "S1", f => { f.ContractorName = "Б"; f.UnitOfMeasure = "ST"; })));
				ctx.Insert(Tr(Spp1, "D2", 50, Key("1", "A", "S1", f => { f.ContractorName = "В"; f.UnitOfMeasure = "ST"; f.TransactionDate = new DateTime(2020, 1, 5); })));
				// D3's key has no set item, so it is uncategorized and keeps both the SAP category
				// name and its unmapped unit KG.
				ctx.Insert(Tr(Spp1, "D3", 70, Key("43", "B", null, f => { f.CostCategoryName = "Вторичные (SAP)"; f.UnitOfMeasure = "KG"; })));
				// проводки чужого ДЗО пользователю не видны
				ctx.Insert(Tr(Spp1, "D4", 999, Key("1", "A", "S1", f => f.DzoCode = "2000")));

				var info = CrsIntegrationHelper.GetSapCalculationSetInfo(ctx, fin);

				Assert.Equal((13, 1), (info.Sets.Length, info.SetItems.Length));
				var t = info.Transactions.OrderBy(f => f.CostCategoryItem).ToArray();
				Assert.Equal(2, t.Length);
				Assert.Equal((150m, 2L, "Б, В", "Д1", "Штука", new DateTime(2020, 1, 5), "Первичные затраты", false),
					(t[0].Ammount, t[0].TransactionCount, t[0].ContractorName, t[0].DzoName, t[0].Uoms, t[0].TransactionDate, t[0].CategoryItemName, t[0].Uncategorized));
				Assert.Equal(new[] { Dzo1 }, t[0].VelnenixDzos.Distinct());
				Assert.Equal(("Вторичные (SAP)", "KG", true), (t[1].CategoryItemName, t[1].Uoms, t[1].Uncategorized));
			}
		}

		// --- 4. Сопоставления ---

		[Fact]
		public void MatchSapWellsByDrillTypeNamesAndLocalityMap()
		{
			var ini = WriteIni("[Sap]\nВост. м/р=Восточное\n\n[Ois]\n");
			try
			{
				using (var ctx = CleanDb())
				{
					var w1 = WellInfoTests.Well(Dzo1, "101", f => { f.localityName = "Южно-Приобское"; f.clusterName = "5"; f.drillType = (int) DrillTypeEnum.EvaluationProduction; });
					var w2 = WellInfoTests.Well(Dzo1, "202", f => { f.localityName = "Восточное"; f.clusterName = "7"; f.drillType = (int) DrillTypeEnum.Injection; });
					var deleted = WellInfoTests.Well(Dzo1, "303", f => f.isDeleted = true);
					foreach (var w in new[] { w1, w2, deleted })
						ctx.Insert(w);
					ctx.Insert(Spp(Spp1, f => { f.ParsedDepositName = "Южно-Приобское"; f.ParsedClusterName = "5"; f.ParsedWellName = "101"; }));
					// The map turns "Вост. м/р" into Восточное, and 0202 matches 202 without the
					// leading zero. Code target 15 agrees with the injection well.
					ctx.Insert(Spp("1000071.30115-0000-0202", f => { f.DepositName = "Вост. м/р"; f.ClusterName = "7"; f.WellName = "0202"; }));
					// цель бурения СПП (01) не совпадает со скважиной
					ctx.Insert(Spp("1000071.30101-0000-0101", f => { f.ParsedDepositName = "Южно-Приобское"; f.ParsedClusterName = "5"; f.ParsedWellName = "101"; }));
					// A manual link stays even though the parsed names point at w1.
					ctx.Insert(Spp("1000071.30102-0000-0102", f => { f.ParsedDepositName = "Южно-Приобское"; f.ParsedWellName = "101"; f.manualVelnenixWell = true; f.uidVelnenixGtm = w2.uidVelnenixGtm; }));
					// A link to a deleted well is cleared.
					ctx.Insert(Spp("1000071.30102-0000-0303", f => f.uidVelnenixGtm = deleted.uidVelnenixGtm));
					// метка цели бурения (Н) в номере без скважины с этим номером: первая нагнетательная скважина не подходит
					ctx.Insert(Spp("1000071.30115-0000-0505", f => { f.ParsedDepositName = "Южно-Приобское"; f.ParsedClusterName = "5"; f.ParsedWellName = "505Н"; }));
					// две скважины ДЗО с одним номером: СПП чужой БЕ (2000) с тем же номером к ним не привязывается
					ctx.Insert(WellInfoTests.Well(Dzo1, "404", f => { f.localityName = "Южно-Приобское"; f.clusterName = "5"; f.drillType = (int) DrillTypeEnum.EvaluationProduction; }));
					ctx.Insert(WellInfoTests.Well(Dzo1, "404", f => { f.localityName = "Восточное"; f.clusterName = "7"; f.drillType = (int) DrillTypeEnum.EvaluationProduction; }));
					ctx.Insert(Spp("2000071.30102-0000-0404", f => { f.DzoCode = "2000"; f.ParsedDepositName = "Западное"; f.ParsedClusterName = "9"; f.ParsedWellName = "404"; }));

					var n = 0;
					// The cast fixes which overload receives the null.
					Assert.True(CrsIntegrationHelper.MatchSapWells((object) null, ref n));

					var links = ctx.CRS_sap_spp.ToDictionary(f => f.uidSpp, f => f.uidVelnenixGtm);
					Assert.Equal(w1.uidVelnenixGtm, links[Spp1]);
					Assert.Equal(w2.uidVelnenixGtm, links["1000071.30115-0000-0202"]);
					Assert.Null(links["1000071.30101-0000-0101"]);
					Assert.Equal(w2.uidVelnenixGtm, links["1000071.30102-0000-0102"]);
					Assert.Null(links["1000071.30102-0000-0303"]);
					Assert.Null(links["1000071.30115-0000-0505"]);
					Assert.Null(links["2000071.30102-0000-0404"]);
					// n counts the links made and is checked only as a lower bound.
					Assert.True(n >= 3, n.ToString());
					// сопоставление из карты сохраняется
					Assert.Contains("Вост. м/р=Восточное", File.ReadAllText(IniPath));
				}
			}
			finally
			{
				File.WriteAllText(IniPath, ini);
			}
		}

		[Fact]
		public void MatchSapVendorsWithCompanies()
		{
			using (var ctx = CleanDb())
			{
				// old is not a company row; DB_map redirects it to c2.
				Guid c1 = Guid.NewGuid(), c2 = Guid.NewGuid(), c3 = Guid.NewGuid(), c4 = Guid.NewGuid(), old = Guid.NewGuid();
				ctx.Insert(new REF_company { dbid = c1, name = "Буровик", fullName = "ООО Буровик" });
				ctx.Insert(new REF_company { dbid = c2, name = "Сервис", fullName = "АО Сервис" });
				ctx.Insert(new REF_company { dbid = c3, name = "НС", fullName = "Нефтесервис" });
				ctx.Insert(new REF_company { dbid = c4, name = "АО НС", fullName = "АО Нефтесервис" });
				ctx.Insert(new REF_company { dbid = Guid.NewGuid(), name = "Без полного наименования" });
				ctx.Insert(new DB_map { srcDbid = old, dstTable = "REF_company", dstDbid = c2 });
				for (var i = 0; i < 2; i++)
					ctx.Insert(new CRS_velnenix_well_contractor { dbid = Guid.NewGuid(), uidVelnenixGtm = Guid.NewGuid(), uidContractor = c4, uidContractorLine = Guid.NewGuid() });
				// Vendor 42 has a bracketed suffix after the full company name, and 99 matches no
				// company.
				foreach (var v in new[] { ("42", "ООО Буровик (г. Сургут)", (Guid?) null), ("77", "АО Сервис", old), ("88", "АО Нефтесервис", null), ("99", "ИП Иванов", null) })
				{
					ctx.Insert(new CRS_SapContract { PurchaseDocument = "45" + v.Item1, PurchaseDocumentItem = "1", Vendor = v.Item1, timeCreation = DateTime.Now, timeEditing = DateTime.Now });
					ctx.Insert(new CRS_SapVendor { code = v.Item1, VendorName = v.Item2, uidVelnenixCompany = v.Item3, timeCreation = DateTime.Now, timeEditing = DateTime.Now });
				}

				Assert.True(CrsIntegrationHelper.MatchSapAndVelnenixCompanies(null));

				// Vendor 88 goes to c4, whose full name matches exactly, not to c3, whose full
				// name lacks the prefix.
				Assert.Equal(new Guid?[] { c1, c2, c4, null }, ctx.CRS_SapVendor.OrderBy(f => f.code).Select(f => f.uidVelnenixCompany));
			}
		}

		[Fact]
		public void MatchOisWellsByLocalityMapNameAndWellbores()
		{
			var ini = WriteIni("[Sap]\n\n[Ois]\nЮ-Приобское=Южно-Приобское\n");
			try
			{
				using (var ctx = CleanDb())
				{
					var w1 = WellInfoTests.Well(Dzo1, "101", f => { f.localityName = "Южно-Приобское"; f.clusterName = "5"; });
					var w2 = WellInfoTests.Well(Dzo1, "102", f => { f.localityName = "Южно-Приобское"; f.clusterName = "5"; f.drillType = (int) DrillTypeEnum.Appraisal; });
					var bound = WellInfoTests.Well(Dzo1, "103", f => { f.localityName = "Южно-Приобское"; f.clusterName = "5"; f.uidProduction = "X"; });
					var alien = WellInfoTests.Well(Guid.NewGuid(), "101", f => { f.localityName = "Южно-Приобское"; f.clusterName = "5"; });
					foreach (var w in new[] { w1, w2, bound, alien })
						ctx.Insert(w);
					// This field matches through the map, and 0101 matches through the dropped
					// leading zero.
					ctx.Insert(new CRS_ois_well { wellId = "O1", localityName = "Ю-Приобское", clusterName = "5", wellName = "0101" });
					ctx.Insert(new CRS_ois_well { wellId = "O2", localityName = "Южно-Приобское м/р", clusterName = "5", wellName = "102" });
					// O2 and O3 tie on field, cluster and number, and the "м/р" suffix does not
					// block the field match. O3 wins because it has a wellbore of that name.
					ctx.Insert(new CRS_ois_well { wellId = "O3", localityName = "Южно-Приобское м/р", clusterName = "5", wellName = "102" });
					// The well already has a production id and keeps it.
					ctx.Insert(new CRS_ois_well { wellId = "O4", localityName = "Южно-Приобское м/р", clusterName = "5", wellName = "103" });
					ctx.Insert(new CRS_ois_well { wellId = "O5", localityName = "Северное", clusterName = "1", wellName = "1" });
					ctx.Insert(new CRS_ois_wellbore { wellboreId = "B3", wellId = "O3", wellboreName = "102" });

					Assert.True(CrsIntegrationHelper.MatchOisAndVelnenixWells(null));

					var prod = ctx.CRS_velnenix_well.ToDictionary(f => f.uidVelnenixGtm, f => f.uidProduction);
					// The other company's well stays unmatched even though its field, cluster and
					// number are the same.
					Assert.Equal(("O1", "O3", "X", null), (prod[w1.uidVelnenixGtm], prod[w2.uidVelnenixGtm], prod[bound.uidVelnenixGtm], prod[alien.uidVelnenixGtm]));
					// неизвестное месторождение OIS добавлено в карту пустым
					var text = File.ReadAllText(IniPath);
					Assert.Contains("Северное=", text);
					Assert.Contains("Ю-Приобское=Южно-Приобское", text);
				}
			}
			finally
			{
				File.WriteAllText(IniPath, ini);
			}
		}

		// --- 5. СЭД Lotus ---

		static Lotus.AgreementItem Agreement(string id, string externalId, string branch) =>
			new Lotus.AgreementItem
			{
				DocumentId = id, ExternalID = externalId, BranchCode = branch, BranchName = "Филиал " + branch, LotusUrl = "notes://" + id,
				DocumentTypeName = "Договор", SignDate = new DateTime(2020, 2, 1), DzoSignDate = new DateTime(2020, 2, 2), ContractorSignDate = new DateTime(2020, 2, 3),
				BeginDate = new DateTime(2020, 2, 1), EndDate = new DateTime(2021, 1, 1), ValueNoNDS = 1000, ValueWithNDS = 1200, Nds = 200, Contragent = "ООО Буровик",
			};

		[Fact]
		public void LotusAgreementsInsertThenUpdateWithIntegrationLog()
		{
			using (var ctx = CleanDb())
			{
				var a = Agreement("L-1", "123/2020", "1000");
				a.SignDate = new DateTime(1900, 1, 1);
				a.EndDate = new DateTime(2200, 1, 1);
				var unknownBranch = Agreement("L-2", "Доп. соглашение 1", "9999");
				var noBranch = Agreement("L-3", "Без подразделения", " ");
				// после пропущенного договора (транзакция открыта) следующий пишется
				var afterSkipped = Agreement("L-4", "124/2020", "1000");

				// A 1900 sign date is stored as null, and a 2200 end date as 2099-01-01. An
				// unknown branch still gets a row, with an empty company Guid, while a blank
				// branch is skipped.
				CrsIntegrationHelper.InsertOrUpdate(new[] { a, unknownBranch, noBranch, afterSkipped }, From, To);
				a.LotusUrl = "notes://L-1/v2";
				a.ValueNoNDS = 2000;
				// The second call finds the row by document id and updates it: the price becomes
				// 2000, and the doc object gets the new link.
				CrsIntegrationHelper.InsertOrUpdate(new[] { a }, From, To);

				var docs = ctx.CRS_doc_contract.OrderBy(f => f.lotusDocumentID).ToArray();
				Assert.Equal(new[] { "L-1", "L-2", "L-4" }, docs.Select(f => f.lotusDocumentID));
				Assert.Equal(((Guid?) Dzo1, (DateTime?) null, new DateTime(2099, 1, 1), 2000d, "1000", new DateTime(2020, 2, 2)),
					(docs[0].uidVelnenixCompany, docs[0].lotusSignatureDate, docs[0].lotusFinalDate.Value, docs[0].lotusPrice.Value, docs[0].lotusBranchCode, docs[0].lotusDzoSignatureDate.Value));
				Assert.Equal((Guid?) Guid.Empty, docs[1].uidVelnenixCompany);
				Assert.Equal(("123/2020", "notes://L-1/v2"), ctx.CRS_doc_object.Where(f => f.dbid == docs[0].dbid).Select(f => Tuple.Create(f.name, f.fileLink)).Single().ToValueTuple());
				var runs = ctx.GetTable<udp_IntegrationLog>().Where(f => f.serviceId == CeresModule.AgreementServiceAppId).OrderBy(f => f.startDate).ToArray();
				// Each call is one integration run. The first writes 3 rows, not counting the
				// skipped one; the second writes 1.
				Assert.Equal(new[] { 3, 1 }, runs.Select(f => f.updatedRows));
				Assert.All(runs, f => Assert.Equal((int) IntegrationStatus.Successed, f.status));
				CrsDataHelper.FlushDbLog();
				Assert.Contains(ctx.GetTable<udp_Log>(), f => f.msgText == "[Интеграция] с СЭД Lotus выполнена успешно.");
			}
		}

		[Fact]
		public void ContractParentsNormalizedIdsAndLotusDuplicates()
		{
			using (var ctx = CleanDb())
			{
				CRS_doc_contract Doc(string id, string externalId, string type, string baseId, DateTime? updated = null)
				{
					var d = new CRS_doc_contract { dbid = Guid.NewGuid(), lotusDocumentID = id, externalID = externalId, lotusDocumentTypeName = type, lotusBaseDocumentID = baseId, lotusBranchCode = "1000", lotusUpdateDate = updated };
					ctx.Insert(d);
					ctx.Insert(new CRS_doc_object { dbid = d.dbid, name = externalId });
					return d;
				}

				var p = Doc("P", "123/2020", "Договор", null);
				var d1 = Doc("D1", "Доп. соглашение №1 к 123/2020", "Доп. соглашение", "P");
				var d2 = Doc("D2", "Доп. соглашение №2", "Доп. соглашение", "D1");
				var oldDup = Doc("L-9", "55/2020", "Договор", null, new DateTime(2020, 1, 1));
				var newDup = Doc("L-9", "55/2020 изм.", "Договор", null, new DateTime(2020, 6, 1));
				// два доп. соглашения ссылаются друг на друга как на базовые: поиск родителя завершается
				Doc("C1", "Доп. соглашение №3", "Доп. соглашение", "C2");
				Doc("C2", "Доп. соглашение №4", "Доп. соглашение", "C1");
				// базового документа нет в CRS: доп. соглашение не становится своим родителем
				var orphan = Doc("D9", "Доп. соглашение №9", "Доп. соглашение", "NONE");

				// It runs on a task with a one-minute limit, so a loop in the parent chain fails
				// the test instead of hanging it.
				var run = System.Threading.Tasks.Task.Run(() => CrsIntegrationHelper.UpdateContractParents(null));
				Assert.True(run.Wait(TimeSpan.FromMinutes(1)) && run.Result);
				CrsIntegrationHelper.DeleteLotusDuplicates();

				var parents = ctx.CRS_doc_contract.ToDictionary(f => f.dbid, f => f.uidParent);
				// Parents resolve to the root contract, so D2 reaches P through D1; the orphan
				// gets none.
				Assert.Equal(((Guid?) null, (Guid?) p.dbid, (Guid?) p.dbid, (Guid?) null), (parents[p.dbid], parents[d1.dbid], parents[d2.dbid], parents[orphan.dbid]));
				// Of two rows with the same Lotus id, the one with the later lotusUpdateDate
				// stays, and the older one's doc object is removed too.
				Assert.Equal(newDup.dbid, ctx.CRS_doc_contract.Single(f => f.lotusDocumentID == "L-9").dbid);
				Assert.Equal(new[] { "55/2020 изм." }, ctx.CRS_doc_object.Where(f => f.dbid == newDup.dbid || f.dbid == oldDup.dbid).Select(f => f.name));
				// The separators / - . ' : ; and _ are dropped, and null gives an empty string.
				Assert.Equal(new[] { "12342020", "", "ABCDEF" }, new[] { "12/34-2020", null, "A.B'C:D;E_F" }.Select(CrsIntegrationHelper.NormalizeContractId));
			}
		}

		// --- 6. Дубли SAP ---

		[Fact]
		public void DeleteSapDuplicatesKeepsFullestRowAndAsksOnDifferentSums()
		{
			using (var ctx = CleanDb())
			{
				ctx.Insert(Tr(Spp1, "D1", 100));
				// Both rows have the same sum and only one has a source document, so only that
				// fuller row survives.
				ctx.Insert(Tr(Spp1, "D1", 100, f => f.SourceDocument = "SRC-1"));
				ctx.Insert(Tr(Spp1, "D2", 100));
				// The sums 100 and 70 differ, so the user is asked, and the scripted answers leave
				// both rows.
				ctx.Insert(Tr(Spp1, "D2", 70, f => f.SourceDocument = "X"));
				// у дублей D3 та же позиция есть и с неподтвержденным документом закупки: она не дубль и остается
				ctx.Insert(Tr(Spp1, "D3", 100));
				ctx.Insert(Tr(Spp1, "D3", 100, f => f.SourceDocument = "SRC-3"));
				ctx.Insert(Tr(Spp1, "D3", 100, f => { f.SourceDocument = "U"; f.UnconfirmedPurchaseDocument = "4500000009"; }));
				ctx.Insert(new CRS_SapContract { PurchaseDocument = "45", PurchaseDocumentItem = "1", timeCreation = DateTime.Now, timeEditing = DateTime.Now });
				// DeleteSapDuplicates reads answers from the console, so stdin is swapped for
				// scripted answers and restored in finally for later tests.
				var stdin = Console.In;
				Console.SetIn(new StringReader("n\ny\n"));
				try
				{
					CrsIntegrationHelper.DeleteSapDuplicates();
				}
				finally
				{
					Console.SetIn(stdin);
				}

				var d1 = ctx.CRS_SapTransaction.Where(f => f.DocumentNumber == "D1").ToArray();
				Assert.Equal("SRC-1", d1.Single().SourceDocument);
				Assert.Equal(2, ctx.CRS_SapTransaction.Count(f => f.DocumentNumber == "D2"));
				// The D3 row without a source document is removed; the one with an unconfirmed
				// purchase document stays.
				Assert.Equal(new[] { "SRC-3", "U" }, ctx.CRS_SapTransaction.Where(f => f.DocumentNumber == "D3").OrderBy(f => f.SourceDocument).Select(f => f.SourceDocument));
				Assert.Equal(1, ctx.CRS_SapContract.Count());
			}
		}

		// --- 7. SppHelper и ДЗО проекта ---

		[Fact]
		public void SppCodesGiveDrillTypeInvestCodeAndDzo()
		{
			Assert.Equal(
				new[] { DrillTypeEnum.EvaluationProduction, DrillTypeEnum.Injection, DrillTypeEnum.Appraisal, (DrillTypeEnum) (-1), (DrillTypeEnum) (-1) },
				new[] { Spp1, "100007.301.15-0001", "100007.301.01-0001", "100007.301.07-0001", "СПП" }.Select(SppHelper.GetDrillTypeFromSpp).ToArray());
			var spp = new CRS_sap_spp { uidSpp = Spp1, ClusterName = "5" };
			// The investment project code is 301 in both formats and 0 when the code cannot be
			// parsed.
			Assert.Equal((DrillTypeEnum.EvaluationProduction, 301, 301, 0), (spp.DrillType(), spp.КодИнвестПроекта(),
				new CRS_sap_spp { uidSpp = "100007.301.15-0001" }.КодИнвестПроекта(), new CRS_sap_spp { uidSpp = "X" }.КодИнвестПроекта()));
			// A cluster name of "0-0" or null counts as not in a cluster.
			Assert.Equal((true, false, false), (spp.IsInCluster(), new CRS_sap_spp { ClusterName = "0-0" }.IsInCluster(), new CRS_sap_spp().IsInCluster()));
			Assert.Equal(((Guid?) Dzo1, (Guid?) null), (CrsIntegrationHelper.TryGetVelnenixCompanyFromSapBe("1000"), CrsIntegrationHelper.TryGetVelnenixCompanyFromSapBe("9999")));
			Assert.Equal(new[] { "2000" }, CrsIntegrationHelper.GetSapBeFromVelnenixCompany(CoreDataTests.Dzo2));
			Assert.Empty(CrsIntegrationHelper.GetSapBeFromVelnenixCompany(Guid.NewGuid()));
			// шаблоны ДЗО 1020: длинное имя без слова «скважина» отвергается быстро, имя со словом «скважина» разбирается на месторождение, куст и скважину
			var name = "Южное Куст 5 " + new string('x', 40);
			foreach (var r in new[] { SppHelper.DefaultWithClusterMap["1020"][0], SppHelper.DefaultWoClusterMap["1020"][0] })
				Assert.False(new System.Text.RegularExpressions.Regex(r.ToString(), r.Options, TimeSpan.FromSeconds(5)).IsMatch(name));
			var m = SppHelper.DefaultWithClusterMap["1020"][0].Match("Южное Куст 5 Бурение скважины 101");
			// The named groups ln, cn and wn hold the field, cluster and well.
			Assert.Equal(("Южное", "5", "101"), (m.Groups["ln"].Value, m.Groups["cn"].Value, m.Groups["wn"].Value));
		}

		// --- 8. НСИ ---

		[Fact]
		public void LoadFromNsiPagesThroughDirectoryWithBasicAuth()
		{
			// Mono: клиент SOAP подменяет систему конфигурации на веб-конфигурацию (HttpConfigurationSystem), которая
			// в процессе тестов не видит crs.Tests.dll.config; после теста возвращаем прежнюю
			var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
			// The field may be absent, hence the null-conditional access.
			var savedConfig = configSystem?.GetValue(null);
			try
			{
				LoadFromNsi();
			}
			finally
			{
				configSystem?.SetValue(null, savedConfig);
			}
		}

		static void LoadFromNsi()
		{
			// Five wells at two per page make three pages of 2, 2 and 1.
			var wells = Enumerable.Range(1, 5).Select(i => new NsiWell { Code = "W" + i, Name = "Скважина " + i, Deposit = "F1" }).ToArray();
			using (var server = new NsiDirectoryServer(CrsIntegrationHelper.KsuUserName, CrsIntegrationHelper.KsuPassword, wells, 2))
			{
				var loaded = CrsIntegrationHelper.LoadFromNsi<NsiWellDirectoryClient, NsiWellPage, NsiWell>(
					(client, request) => client.GetWells(request), page => page.Items, page => page.PageCount, "127.0.0.1:" + server.Port);

				Assert.Equal(wells.Select(f => (f.Code, f.Name)), loaded.Select(f => (f.Code, f.Name)));
				// Each page is requested once, starting from 1, and none is refused with the
				// service credentials.
				Assert.Equal(new[] { 1, 2, 3 }, server.Pages);
				Assert.Equal(0, server.Rejected);
			}
			// Other credentials are refused, and the refusal surfaces as a WebException.
			using (var server = new NsiDirectoryServer("other", "secret", wells, 2))
				Assert.ThrowsAny<System.Net.WebException>(() => CrsIntegrationHelper.LoadFromNsi<NsiWellDirectoryClient, NsiWellPage, NsiWell>(
					(client, request) => client.GetWells(request), page => page.Items, page => page.PageCount, "127.0.0.1:" + server.Port));
		}

		[Fact]
		public void UsoiCodifierGivesOilFields()
		{
			var file = Path.Combine(Path.GetTempPath(), "usoi-" + Guid.NewGuid() + ".xlsx");
			try
			{
				var wb = new XSSFWorkbook();
				var sheet = wb.CreateSheet("Кодификатор");
				// под строкой заголовка: код, наименование и уровень (число)
				var rows = new[] { ("10", "Общество", 2), ("1001", "Южно-Приобское", 3), ("1002", "Восточное", 3), ("100201", "Куст 7", 4) };
				// Row 0 is the header and column 0 stays empty, so data starts in column 1.
				sheet.CreateRow(0).CreateCell(1).SetCellValue("Код");
				for (var i = 0; i < rows.Length; i++)
				{
					var row = sheet.CreateRow(i + 1);
					row.CreateCell(1).SetCellValue(rows[i].Item1);
					row.CreateCell(2).SetCellValue(rows[i].Item2);
					row.CreateCell(3).SetCellValue(rows[i].Item3);
				}
				using (var fs = File.Create(file))
					wb.Write(fs);

				var result = CrsIntegrationHelper.GetUsoiCompanyStructure(file);

				// Only the level 3 rows come back, typed as oil fields; the rows at levels 2 and 4
				// are left out.
				Assert.Equal(new[] { ("1001", "Южно-Приобское"), ("1002", "Восточное") }, result.Select(f => (f.Dbid, f.Name)));
				Assert.All(result, f => Assert.Equal(v_company_structure.OilField, f.UidType));
			}
			finally
			{
				File.Delete(file);
			}
		}

		/// <summary>
		/// A staging table without a primary key, used by the DeleteIfNoPrimaryKey check.
		/// </summary>
		[Table("it_nsi_stage")]
		class NsiStageRow
		{
			[Column] public string Code { get; set; }
		}

		[Fact]
		public void NsiStructureFromDbMatchesWritesAndStageCleanup()
		{
			using (var ctx = CleanDb())
			{
				ctx.Insert(new CRS_nsi_field { Code = "F1", Name = "Южно-Приобское месторождение" });
				// A name starting with # is left out of the structure.
				ctx.Insert(new CRS_nsi_field { Code = "F0", Name = "#Техническая запись" });
				ctx.Insert(new CRS_nsi_field { Code = "F2", Name = "Восточное месторождение" });
				ctx.Insert(new CRS_nsi_well_cluster { Code = "C5", Name = "Куст 5", Owner = "F1" });
				ctx.Insert(new CRS_nsi_well_cluster { Code = "C7", Name = "Куст 7", Owner = "F1" });
				CRS_nsi_well NsiWell(string code, string group, string deposit, string license) =>
					new CRS_nsi_well { Code = code, Name = "Скв " + code, ShaftGeologicalNumber = code.Substring(1), Group = group, Deposit = deposit, LicenseArea = license, timeCreation = DateTime.Now, timeEditing = DateTime.Now };
				ctx.Insert(NsiWell("W101", "C5", "F1", "F1"));
				ctx.Insert(NsiWell("W102", null, "F1", "F1"));
				ctx.Insert(NsiWell("W103", null, null, "F1"));
				// лицензионный участок — одно месторождение, залежь (или куст) — другое
				ctx.Insert(NsiWell("W104", null, "F2", "F1"));
				ctx.Insert(NsiWell("W105", "C5", "F1", "F2"));

				var structure = (CS[]) Call("GetNsiCompanyStructureFromDb", ctx);

				Assert.Equal(
					new[] { ("C5", "F1", "Куст 5"), ("C7", "F1", "Куст 7"), ("F1", null, "Южно-Приобское месторождение"), ("F2", null, "Восточное месторождение"),
						("W101", "C5", "101"), ("W102", "F1", "102"), ("W103", "F1", "103"), ("W104", "F2", "104"), ("W105", "C5", "105") },
					structure.OrderBy(f => f.Dbid).Select(f => (f.Dbid, f.UidParent, f.Name)));
				Assert.Equal(v_company_structure.well, structure.Single(f => f.Dbid == "W102").UidType);

				// сопоставление скважин и месторождений по наименованиям
				var pad = structure.Single(f => f.Dbid == "C5");
				// "К-5" is taken as the same cluster as "Куст 5".
				var samePad = (Func<CS, bool>) Call("SameWellOrClusterName", pad);
				Assert.True(samePad(new CS { Name = "К-5", UidType = v_company_structure.well_cluster }));
				// The "м/р" and "месторождение" forms of one name match each other.
				var found = (CS[]) Call("FindLocality",
					new CS { Name = "Южно-Приобское м/р", UidType = v_company_structure.OilField }, structure);
				Assert.Equal(new[] { "F1" }, found.Select(f => f.Dbid));

				var velnenix = new CS { Dbid = Guid.NewGuid().ToString(), Name = "101" };
				var nsi = structure.Single(f => f.Dbid == "W101");
				// The match is written twice, first without and then with an SPP. The second call
				// adds uidSAP, and the velnenix name replaces the NSI one.
				Call("WriteMatchInDb", ctx, new GenericIdentity("nsi"), velnenix, nsi, null);
				Call("WriteMatchInDb", ctx, new GenericIdentity("nsi"), velnenix, nsi, new CS { Dbid = Spp1 });
				var w = ctx.CRS_nsi_well.Single(f => f.Code == "W101");
				Assert.Equal(((Guid?) Guid.Parse(velnenix.Dbid), Spp1, "101", "nsi"), (w.uidVelnenixObject, w.uidSAP, w.Name, w.editorName));

				// The table is dropped first in case an earlier run left it behind.
				ctx.DropTable<NsiStageRow>(throwExceptionIfNotExists: false);
				ctx.CreateTable<NsiStageRow>();
				try
				{
					ctx.Insert(new NsiStageRow { Code = "1" });
					ctx.Insert(new NsiStageRow { Code = "2" });
					// All rows go from the keyless table. CRS_nsi_well has a key, so 0 rows are
					// deleted and its 5 wells stay.
					Assert.Equal((2, 0), (ctx.DeleteIfNoPrimaryKey<NsiStageRow>(), ctx.DeleteIfNoPrimaryKey<CRS_nsi_well>()));
					Assert.Equal((0, 5), (ctx.GetTable<NsiStageRow>().Count(), ctx.CRS_nsi_well.Count()));
				}
				finally
				{
					ctx.DropTable<NsiStageRow>();
				}
			}
		}
	}
}
