/*
 * Seeds a shared database fixture of two wells, contractors, lost-time incidents, daily well
 * statistics, documents, purchase contracts, cost transactions, agreements and a work order. The
 * tests then check the well card, contractor card, agreement list, plan values and PSD feed built
 * from these rows. WellCardData seeds once per test class through IClassFixture and passes the
 * same table list to the cleanup before seeding and on disposal. The three identities differ only
 * in their seeded profiles: Reader has the three reader roles plus the first DZO, NoRoles has only
 * the first DZO, and OtherDzo has the reader roles plus the second DZO.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using crs.Api;
using crs.Helpers;
using crs.model.DrillPlanEditor.Plan;
using Crs.Db;
using Crs.Db.Integration.Velnenix;
using LinqToDB;
using LinqToDB.Data;
using Xunit;
using DrillPlanKind = crs.DrillPlan.DrillPlanKind;
using DrillPlanStatus = crs.DrillPlan.DrillPlanStatus;

namespace crs.Tests
{
	/// <summary>
	/// Скважина с НПВ, подрядчиками, СПП, проводками SAP, договорами, документами и наряд-заказом
	/// для карточек скважины и подрядчика
	/// </summary>
	public sealed class WellCardData : IDisposable
	{
		// ДЗО из ProjectGuid2DzoBindings (App.config): БЕ 1000 и 2000
		public static readonly Guid Dzo1 = new Guid("65BA3794-6B62-4ABC-9393-FBEC2687FEDD");
		/// <summary>
		/// Owner of the second well. OtherDzo is bound to this DZO, so the first well is hidden
		/// from that identity.
		/// </summary>
		public static readonly Guid Dzo2 = new Guid("466D752E-577E-4CAA-BBA6-F5B5DCB60661");
		public static readonly Guid Contractor = new Guid("10000000-0000-0000-0000-000000000001");
		/// <summary>
		/// Its REF_company row names Contractor as uidParent. That is why cards asked for by this
		/// id, or lines it works on, report the parent company.
		/// </summary>
		public static readonly Guid ContractorChild = new Guid("10000000-0000-0000-0000-000000000002");
		/// <summary>
		/// Owns vendor V2 and the deleted contract. Its 700000 transaction must stay out of the
		/// contractor's totals.
		/// </summary>
		public static readonly Guid OtherContractor = new Guid("10000000-0000-0000-0000-000000000003");
		/// <summary>
		/// Taken from the library constant rather than a literal. The seeded drilling line row must
		/// carry the same id, because the tests read its name back through it.
		/// </summary>
		public static readonly Guid DrillLine = ref_company_line.бурение_скважин;
		public static readonly Guid CementLine = new Guid("20000000-0000-0000-0000-000000000002");
		public static readonly Guid Locality = new Guid("30000000-0000-0000-0000-000000000001");
		public static readonly Guid Cluster = new Guid("30000000-0000-0000-0000-000000000002");
		/// <summary>
		/// Owned by Dzo1 and holds every statistic, document, contract and the work order. Gtm2 has
		/// only one stat row and its drilling contractor.
		/// </summary>
		public static readonly Guid Gtm1 = new Guid("40000000-0000-0000-0000-000000000001");
		public static readonly Guid Gtm2 = new Guid("40000000-0000-0000-0000-000000000002");
		/// <summary>
		/// ReasonMid sits under a root reason that has no constant, and ReasonLeaf sits under
		/// ReasonMid, so the chain is three levels deep. ReasonWait is a child of ReasonOrg.
		/// </summary>
		public static readonly Guid ReasonMid = new Guid("50000000-0000-0000-0000-000000000001");
		public static readonly Guid ReasonLeaf = new Guid("50000000-0000-0000-0000-000000000002");
		public static readonly Guid ReasonOrg = new Guid("50000000-0000-0000-0000-000000000003");
		public static readonly Guid ReasonWait = new Guid("50000000-0000-0000-0000-000000000004");
		/// <summary>
		/// Rd and Psd are linked to the first well. Eco is linked to the Psd document rather than
		/// to a well, so it surfaces only as the PSD's eco-inspection date.
		/// </summary>
		public static readonly Guid Rd = new Guid("60000000-0000-0000-0000-000000000001");
		public static readonly Guid Psd = new Guid("60000000-0000-0000-0000-000000000002");
		public static readonly Guid Eco = new Guid("60000000-0000-0000-0000-000000000003");
		/// <summary>
		/// AgreementAdd has Agreement as its parent and should appear as its single linked
		/// document. AgreementDeleted is flagged IsDeleted.
		/// </summary>
		public static readonly Guid Agreement = new Guid("70000000-0000-0000-0000-000000000001");
		public static readonly Guid AgreementAdd = new Guid("70000000-0000-0000-0000-000000000002");
		public static readonly Guid AgreementDeleted = new Guid("70000000-0000-0000-0000-000000000003");
		/// <summary>
		/// Matches the first well's uidNarZakazWell. The work-order sheet costs and the position
		/// value are reached through this id.
		/// </summary>
		public static readonly Guid NzWell = new Guid("80000000-0000-0000-0000-000000000001");

		/// <summary>
		/// Each identity name matches a seeded udp_Users name, and that is how its profiles in
		/// udp_UserProfiles are found.
		/// </summary>
		public static readonly IIdentity Reader = new GenericIdentity("physfin", "test");
		public static readonly IIdentity NoRoles = new GenericIdentity("noroles", "test");
		public static readonly IIdentity OtherDzo = new GenericIdentity("otherdzo", "test");

		/// <summary>
		/// Covers every table written by the seed SQL and by the plan test, so the fixture's
		/// cleanup also reaches the rows that test adds.
		/// </summary>
		static readonly string[] Tables =
		{
			"udp_UserProfiles", "udp_Profiles", "udp_Users", "REF_company", "REF_operator", "REF_company_line", "REF_losttime_reason",
			"REF_locality", "CRS_velnenix_well", "CRS_velnenix_well_contractor", "wsr_losttime_incident", "CRS_well_stat_by_set",
			"CRS_ref_drill_type", "CRS_ref_category_type", "CRS_document2object", "CRS_doc_sanction", "CRS_doc_project", "CRS_doc_object",
			"CRS_sap_spp", "CRS_SapVendor", "CRS_SapContract", "CRS_SapTransaction", "CRS_doc_contract", "CRS_ref_well",
			"CRS_nar_zakaz_position2stage", "CRS_nar_zakaz_position", "CRS_nar_zakaz_stage", "CRS_nar_zakaz_well", "CRS_nar_zakaz", "CRS_drill_plan", "CRS_ref_structure_company",
		};

		/// <summary>
		/// Cleaning before the insert clears leftovers from an aborted earlier run that would
		/// otherwise collide with the fixed keys in Sql.
		/// </summary>
		public WellCardData()
		{
			// Setup and teardown each open their own connection and dispose it when done.
			using (var ctx = Db.Crs())
			{
				Clean(ctx);
				ctx.Execute(Sql);
			}
		}

		/// <summary>
		/// xUnit calls this after the last test of the class. It clears the same tables again.
		/// </summary>
		public void Dispose()
		{
			using (var ctx = Db.Crs())
				Clean(ctx);
		}

		static void Clean(DataConnection ctx)
		{
			Db.Clean(ctx, Tables);
		}

		/// <summary>
		/// Stat durations are in seconds. January gives 1684800 + 43200 = 1728000 s = 20 days, and
		/// February gives 2246400 + 172800 = 2419200 s = 28 days, for 48 drilling days in total.
		/// The rows that carry uidIncident hold the 0.5 and 2 days of lost time, and the 432000 s
		/// row is 5 days of exploration. The three transactions total 2.7 million, and 2.0 million
		/// of that comes from the contractor and its child.
		/// </summary>
		const string Sql = @"
insert into ""udp_Users"" (""id"", ""name"", ""person"") values (1, 'physfin', 'Иванов И.И.'), (2, 'noroles', 'Петров П.П.'), (3, 'otherdzo', 'Сидоров С.С.');
insert into ""udp_Profiles"" (""id"", ""name"", ""uidCompany"", ""Be"") values
  (1, 'CRS_PHYSIC_READER', null, null), (2, 'CRS_FIN_READER', null, null), (3, 'CRS_AGREEMENT_READER', null, null),
  (10, 'DZO1', '65BA3794-6B62-4ABC-9393-FBEC2687FEDD', '1000'), (11, 'DZO2', '466D752E-577E-4CAA-BBA6-F5B5DCB60661', '2000');
insert into ""udp_UserProfiles"" (""idUser"", ""idProfile"") values (1, 1), (1, 2), (1, 3), (1, 10), (2, 10), (3, 1), (3, 2), (3, 3), (3, 11);

insert into ""REF_company"" (""dbid"", ""uidParent"", ""name"", ""abbrName"", ""fullName"") values
  ('65BA3794-6B62-4ABC-9393-FBEC2687FEDD', null, 'ДЗО Первое', 'ДЗО-1', 'ООО ДЗО Первое'),
  ('466D752E-577E-4CAA-BBA6-F5B5DCB60661', null, 'ДЗО Второе', 'ДЗО-2', 'ООО ДЗО Второе'),
  ('10000000-0000-0000-0000-000000000001', null, 'Буровая компания', 'БК', 'ООО Буровая компания'),
  ('10000000-0000-0000-0000-000000000002', '10000000-0000-0000-0000-000000000001', 'Буровая компания Цемент', 'БК-Ц', 'ООО Буровая компания Цемент'),
  ('10000000-0000-0000-0000-000000000003', null, 'Другая компания', 'ДК', 'ООО Другая компания');
insert into ""REF_operator"" (""dbid"", ""name"") values ('65BA3794-6B62-4ABC-9393-FBEC2687FEDD', 'ДЗО Первое'), ('466D752E-577E-4CAA-BBA6-F5B5DCB60661', 'ДЗО Второе');
insert into ""REF_company_line"" (""dbid"", ""value"", ""abbrValue"") values
  ('C1E5F7A2-4B3D-4E6F-8A9B-0C1D2E3F4A51', 'Бурение скважин', 'Бурение'),
  ('20000000-0000-0000-0000-000000000002', 'Цементирование', 'Цемент');
insert into ""REF_losttime_reason"" (""dbid"", ""uidParent"", ""value"") values
  ('2B8F2C8A-7E55-4F5B-9F0E-3C1D2A6B7E01', null, 'Аварии'),
  ('50000000-0000-0000-0000-000000000001', '2B8F2C8A-7E55-4F5B-9F0E-3C1D2A6B7E01', 'Прихваты'),
  ('50000000-0000-0000-0000-000000000002', '50000000-0000-0000-0000-000000000001', 'Прихват бурильной колонны'),
  ('50000000-0000-0000-0000-000000000003', null, 'Организационные'),
  ('50000000-0000-0000-0000-000000000004', '50000000-0000-0000-0000-000000000003', 'Ожидание транспорта');
insert into ""REF_locality"" (""dbid"", ""name"") values ('30000000-0000-0000-0000-000000000001', 'Месторождение Северное');
insert into ""CRS_ref_drill_type"" (""id"", ""value"") values (6, 'Эксплуатационное бурение');
insert into ""CRS_ref_category_type"" (""id"", ""value"") values (1, 'Нефтяная');

insert into ""CRS_velnenix_well"" (""uidVelnenixGtm"", ""uidVelnenixWell"", ""isActiveGtm"", ""uidVelnenixCompany"", ""uidVelnenixLocality"", ""uidVelnenixCluster"",
  ""dzoName"", ""dzoShortName"", ""localityName"", ""clusterName"", ""wellName"", ""drillType"", ""profileType"", ""dn7CodeActual"", ""categoryType"", ""uidGeoTarget"",
  ""grpCount"", ""pilotCount"", ""DrillRig"", ""uidDrillRig"", ""drillCompany"", ""uidDrillCompany"",
  ""drillBeginActual"", ""drillEndActual"", ""explorationBeginActual"", ""explorationEndActual"",
  ""measuredDepthActual"", ""offsetPlanned"", ""penetrationActual"", ""debitMassActual"", ""debitVolumeActual"", ""uidNarZakazWell"",
  ""isDeleted"", ""isInCluster"", ""timeEditing"") values
  ('40000000-0000-0000-0000-000000000001', '40000000-0000-0000-0000-0000000000A1', true, '65BA3794-6B62-4ABC-9393-FBEC2687FEDD',
   '30000000-0000-0000-0000-000000000001', '30000000-0000-0000-0000-000000000002',
   'ДЗО Первое', 'ДЗО-1', 'Месторождение Северное', 'Куст 5', 'Скв 501', 6, 1, null, 1, 0,
   1, 0, 'БУ-3000 №7', '90000000-0000-0000-0000-000000000001', 'ООО Буровая компания', '10000000-0000-0000-0000-000000000001',
   '2023-01-10', '2023-03-05', '2023-03-06', '2023-03-20',
   3000, 500, 3000, 0, 0, '80000000-0000-0000-0000-000000000001', false, true, now()),
  ('40000000-0000-0000-0000-000000000002', '40000000-0000-0000-0000-0000000000A2', true, '466D752E-577E-4CAA-BBA6-F5B5DCB60661',
   '30000000-0000-0000-0000-000000000001', '30000000-0000-0000-0000-000000000002',
   'ДЗО Второе', 'ДЗО-2', 'Месторождение Северное', 'Куст 5', 'Скв 502', 6, 1, null, 1, 0,
   0, 0, 'БУ-3000 №8', '90000000-0000-0000-0000-000000000002', 'ООО Буровая компания', '10000000-0000-0000-0000-000000000001',
   '2023-02-01', '2023-02-25', null, null,
   2500, 300, 2500, 0, 0, null, false, true, now());
insert into ""CRS_velnenix_well_contractor"" (""dbid"", ""uidVelnenixGtm"", ""uidContractor"", ""uidContractorLine"", ""workTimeBegin"") values
  (gen_random_uuid(), '40000000-0000-0000-0000-000000000001', '10000000-0000-0000-0000-000000000001', 'C1E5F7A2-4B3D-4E6F-8A9B-0C1D2E3F4A51', '2023-01-10'),
  (gen_random_uuid(), '40000000-0000-0000-0000-000000000001', '10000000-0000-0000-0000-000000000002', '20000000-0000-0000-0000-000000000002', '2023-02-20'),
  (gen_random_uuid(), '40000000-0000-0000-0000-000000000002', '10000000-0000-0000-0000-000000000001', 'C1E5F7A2-4B3D-4E6F-8A9B-0C1D2E3F4A51', '2023-02-01');
insert into ""wsr_losttime_incident"" (""dbid"", ""timeBegin"", ""timeEnd"", ""uidReason"", ""uidCauserCompany"", ""uidCauserCompanyLine"") values
  ('A0000000-0000-0000-0000-000000000001', '2023-02-10', '2023-02-12', '50000000-0000-0000-0000-000000000002', '10000000-0000-0000-0000-000000000001', 'C1E5F7A2-4B3D-4E6F-8A9B-0C1D2E3F4A51'),
  ('A0000000-0000-0000-0000-000000000002', '2023-01-15', '2023-01-15 12:00', '50000000-0000-0000-0000-000000000004', '10000000-0000-0000-0000-000000000002', '20000000-0000-0000-0000-000000000002');
-- январь: 20 сут бурения, 1500 м; февраль: 28 сут, 1500 м (из них 2 сут НПВ - прихват по вине бурового подрядчика); март: освоение 5 сут
insert into ""CRS_well_stat_by_set"" (""uidGtm"", ""year"", ""month"", ""day"", ""uidCalculationSet"", ""duration"", ""penetration"", ""uidIncident"") values
  ('40000000-0000-0000-0000-000000000001', 2023, 1, 10, '7A1C0E52-3B7D-4C8E-9E0A-5F1B2C3D4E02', 1684800, 1500, null),
  ('40000000-0000-0000-0000-000000000001', 2023, 1, 15, '7A1C0E52-3B7D-4C8E-9E0A-5F1B2C3D4E02', 43200, 0, 'A0000000-0000-0000-0000-000000000002'),
  ('40000000-0000-0000-0000-000000000001', 2023, 2, 1, '7A1C0E52-3B7D-4C8E-9E0A-5F1B2C3D4E02', 2246400, 1500, null),
  ('40000000-0000-0000-0000-000000000001', 2023, 2, 10, '7A1C0E52-3B7D-4C8E-9E0A-5F1B2C3D4E02', 172800, 0, 'A0000000-0000-0000-0000-000000000001'),
  ('40000000-0000-0000-0000-000000000001', 2023, 3, 6, '7A1C0E52-3B7D-4C8E-9E0A-5F1B2C3D4E03', 432000, 0, null),
  ('40000000-0000-0000-0000-000000000002', 2023, 2, 1, '7A1C0E52-3B7D-4C8E-9E0A-5F1B2C3D4E02', 2073600, 2500, null);

-- документы: разрешение на скважину, ПСД на скважину и заключение экологической экспертизы к ПСД
insert into ""CRS_doc_object"" (""dbid"", ""uidDocType"", ""name"", ""fileType"", ""size"", ""fileLink"", ""creatorName"") values
  ('60000000-0000-0000-0000-000000000001', null, 'Разрешение на бурение', '.pdf', 1024, null, 'physfin'),
  ('60000000-0000-0000-0000-000000000002', null, 'Проект строительства', '.pdf', 2048, null, 'physfin'),
  ('60000000-0000-0000-0000-000000000003', '46ED32C7-2B9C-4C9E-A0AA-83C159796BA4', 'Заключение ЭЭ', '.pdf', 512, null, 'physfin');
insert into ""CRS_doc_sanction"" (""dbid"", ""projectNumber"", ""developmentDate"") values
  ('60000000-0000-0000-0000-000000000001', 'Р-123', '2022-12-01'),
  ('60000000-0000-0000-0000-000000000002', 'ПР-7', '2022-11-01'),
  ('60000000-0000-0000-0000-000000000003', 'ЭЭ-1', '2022-11-20');
insert into ""CRS_doc_project"" (""dbid"", ""uidBranch"", ""uidLocality"", ""profileType"", ""categoryType"", ""drillType"", ""requireEcoExpertiza"", ""offsetActualSign"", ""offsetActual"") values
  ('60000000-0000-0000-0000-000000000002', '65BA3794-6B62-4ABC-9393-FBEC2687FEDD', '30000000-0000-0000-0000-000000000001', 1, 1, 6, true, 1, 500);
insert into ""CRS_document2object"" (""uidDocument"", ""uidObject"") values
  ('60000000-0000-0000-0000-000000000001', '40000000-0000-0000-0000-000000000001'),
  ('60000000-0000-0000-0000-000000000002', '40000000-0000-0000-0000-000000000001'),
  ('60000000-0000-0000-0000-000000000003', '60000000-0000-0000-0000-000000000002');

-- SAP: СПП скважины, поставщики, договоры (позиции документов закупки) и проводки
insert into ""CRS_sap_spp"" (""uidSpp"", ""uidVelnenixGtm"", ""DzoCode"", ""timeCreation"", ""timeEditing"") values
  ('SPP-501', '40000000-0000-0000-0000-000000000001', '1000', now(), now());
insert into ""CRS_SapVendor"" (""code"", ""VendorName"", ""uidVelnenixCompany"", ""timeCreation"", ""timeEditing"") values
  ('V1', 'ООО Буровая компания', '10000000-0000-0000-0000-000000000001', now(), now()),
  ('V1C', 'ООО Буровая компания Цемент', '10000000-0000-0000-0000-000000000002', now(), now()),
  ('V2', 'ООО Другая компания', '10000000-0000-0000-0000-000000000003', now(), now());
insert into ""CRS_SapContract"" (""PurchaseDocument"", ""PurchaseDocumentItem"", ""DzoCode"", ""Vendor"", ""WorkBreakdownStructure"", ""StartDate"", ""EndDate"", ""ExternalContractNumber"", ""timeCreation"", ""timeEditing"") values
  ('4600000001', '10', '1000', 'V1', 'SPP-501', '2022-12-01', '2099-12-31', 'БК-1/22', now(), now()),
  ('4600000001', '20', '1000', 'V1', 'SPP-501', '2022-11-01', '2030-12-31', 'БК-1/22', now(), now()),
  ('4600000002', '10', '1000', 'V2', 'SPP-501', '2022-12-01', '2023-06-30', 'ДК-2/22', now(), now());
insert into ""CRS_SapTransaction"" (""WorkBreakdownStructure"", ""SourceDocument"", ""PositionCode"", ""DocumentNumber"", ""TransactionDate"", ""Ammount"", ""Contractor"", ""ContractorName"", ""DzoCode"",
  ""InternalContract"", ""calculatedCategory"", ""calculatedSubCategory"", ""timeCreation"", ""timeEditing"") values
  ('SPP-501', 'SAP', '1', 'D1', '2023-02-15', 1500000, 'V1', 'ООО Буровая компания', '1000', '4600000001', '3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A20', '3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A21', now(), now()),
  ('SPP-501', 'SAP', '1', 'D2', '2023-03-01', 500000, 'V1C', 'ООО Буровая компания Цемент', '1000', '4600000001', '3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A20', '3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A22', now(), now()),
  ('SPP-501', 'SAP', '1', 'D3', '2023-02-20', 700000, 'V2', 'ООО Другая компания', '1000', '4600000002', '3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A30', '3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A31', now(), now());

-- договоры Lotus: основной с доп. соглашением и удаленный
insert into ""CRS_doc_object"" (""dbid"", ""name"", ""fileLink"") values
  ('70000000-0000-0000-0000-000000000001', '4600000001', 'notes://lotus/ag1'),
  ('70000000-0000-0000-0000-000000000002', '4600000001/1', 'notes://lotus/ag1-1');
insert into ""CRS_doc_contract"" (""dbid"", ""uidParent"", ""uidVelnenixCompany"", ""externalID"", ""IsDeleted"", ""lotusDocumentID"", ""lotusBaseDocumentID"",
  ""lotusDocumentTypeName"", ""lotusBranchName"", ""lotusServiceName"", ""lotusContractorName"", ""lotusSignatureDate"", ""lotusStartDate"", ""lotusFinalDate"",
  ""lotusPrice"", ""lotusPriceVAT"", ""lotusVATvalue"", ""ContractCurrency"", ""PaymentCurrency"") values
  ('70000000-0000-0000-0000-000000000001', null, '65BA3794-6B62-4ABC-9393-FBEC2687FEDD', '4600000001', false, 'L-1', null,
   'Договор', 'ДЗО Первое', 'Бурение  скважин', 'ООО Буровая компания', '2022-11-15', '2022-12-01', '2099-12-31', 1000000, 1200000, 200000, 'RUB', 'RUB'),
  ('70000000-0000-0000-0000-000000000002', '70000000-0000-0000-0000-000000000001', '65BA3794-6B62-4ABC-9393-FBEC2687FEDD', '4600000001/1', false, 'L-2', 'L-1',
   'Доп. соглашение', 'ДЗО Первое', 'Бурение скважин', 'ООО Буровая компания', '2023-01-20', '2023-01-20', '2099-12-31', 100000, 120000, 20000, 'RUB', 'RUB'),
  ('70000000-0000-0000-0000-000000000003', null, '65BA3794-6B62-4ABC-9393-FBEC2687FEDD', '4600000002', true, 'L-3', null,
   'Договор', 'ДЗО Первое', 'Освоение', 'ООО Другая компания', '2022-11-15', '2022-12-01', '2023-06-30', 1, 1, 0, 'USD', 'USD');

-- наряд-заказ скважины: листовые затраты и комплексы работ
insert into ""CRS_nar_zakaz"" (""dbid"", ""fileName"", ""timeCreation"", ""timeEditing"") values ('80000000-0000-0000-0000-0000000000FF', 'nz.xlsx', now(), now());
insert into ""CRS_nar_zakaz_well"" (""dbid"", ""uidNarZakaz"", ""sheetName"", ""sheetVmrCost"", ""sheetDrillingCost"", ""sheetExplorationCost"", ""sheetTotalCost"", ""timeCreation"", ""timeEditing"") values
  ('80000000-0000-0000-0000-000000000001', '80000000-0000-0000-0000-0000000000FF', 'Скв 501', 5000000, 30000000, 15000000, 50000000, now(), now());
insert into ""CRS_nar_zakaz_stage"" (""dbid"", ""uidNarZakazWell"", ""stageName"", ""timeCreation"", ""timeEditing"") values
  ('80000000-0000-0000-0000-000000000011', '80000000-0000-0000-0000-000000000001', 'Эксплуатационная колонна', now(), now());
insert into ""CRS_nar_zakaz_position"" (""dbid"", ""uidNarZakazWell"", ""complexName"", ""serviceName"", ""servicePrice"", ""timeCreation"", ""timeEditing"") values
  ('80000000-0000-0000-0000-000000000021', '80000000-0000-0000-0000-000000000001', 'Бурение', 'Суточная ставка', 1000000, now(), now());
insert into ""CRS_nar_zakaz_position2stage"" (""dbid"", ""uidNarZakazWell"", ""uidNarZakazStage"", ""uidNarZakazPosition"", ""positionValue"", ""timeCreation"", ""timeEditing"") values
  ('80000000-0000-0000-0000-000000000031', '80000000-0000-0000-0000-000000000001', '80000000-0000-0000-0000-000000000011', '80000000-0000-0000-0000-000000000021', 25.5, now(), now());
insert into ""CRS_ref_well"" (""dbid"", ""name"", ""uidDrillPlan"", ""uidWSWell"", ""uidNarZakazWell"") values
  ('80000000-0000-0000-0000-000000000041', 'Скв 501', null, '40000000-0000-0000-0000-000000000001', '80000000-0000-0000-0000-000000000001');
";
	}

	/// <summary>
	/// All tests share one WellCardData instance. The plan test adds rows of its own, to tables
	/// that the fixture's Dispose also clears.
	/// </summary>
	public class WellCardTests : IClassFixture<WellCardData>
	{
		[Fact]
		public async Task GetWellCard_ReaderSeesWholeCard()
		{
			using (var ctx = Db.Crs())
			{
				// Reader has all three reader roles plus Dzo1, so no section of the card is
				// blanked.
				var card = await CrsAnaliticHelperEx.GetWellCard(ctx, WellCardData.Reader, WellCardData.Gtm1);
				Assert.Equal("Месторождение Северное", card.LocalityName);
				Assert.Equal("Куст 5", card.ClusterName);
				Assert.Equal("Скв 501", card.WellName);
				// The begin date comes from drillBeginActual and the end date from
				// explorationEndActual, so the card spans both drilling and exploration.
				Assert.Equal(new DateTime(2023, 1, 10), card.DrillBegin);
				Assert.Equal(new DateTime(2023, 3, 20), card.ExplorationEnd);
				// The type and category text come from the numeric drillType 6 and categoryType 1,
				// joined to the reference rows seeded in Sql.
				Assert.Equal("Эксплуатационное бурение", card.DrillType);
				Assert.Equal("Нефтяная", card.CategoryType);
				Assert.Equal("ООО Буровая компания", card.DrillingContractor);
				// подрядчики по линиям: дочка приведена к головной компании
				Assert.Equal(new[] { WellCardData.DrillLine, WellCardData.CementLine }, card.Contractors.Select(f => f.LineId).ToArray());
				Assert.Equal("Бурение скважин", card.Contractors[0].LineName);
				Assert.All(card.Contractors, f => Assert.Equal(WellCardData.Contractor, f.ContractorId));
				// документы
				Assert.Equal(WellCardData.Rd, Assert.Single(card.RdDocs).DocId);
				var psd = Assert.Single(card.PsdDocs);
				Assert.Equal(WellCardData.Psd, psd.DocId);
				// DocFile is the document name joined with its fileType extension.
				Assert.Equal("Проект строительства.pdf", psd.DocFile);
				// This is the developmentDate of the Eco document, which is linked to Psd through
				// CRS_document2object.
				Assert.Equal(new DateTime(2022, 11, 20), psd.ecoInspectionFileDate);
				// Resolved from creatorName through the person column of the udp_Users row with
				// that name.
				Assert.Equal("Иванов И.И.", psd.UploaderUserName);
				// Read from offsetActual of the project row.
				Assert.Equal(500f, psd.OffsetActualInterval.Value);
				// НПВ: 2 сут прихвата (Аварии / Прихваты / ...) и 0,5 сут ожидания; 2,5 из 48 сут бурения
				Assert.Equal(2.5, card.NpvDuration);
				// 2.5 / 48 * 100 = 5.2083..., which rounds to two decimals as 5.21.
				Assert.Equal(5.21, card.NpvPc);
				Assert.Equal(48, card.NpvDrillingDurationTotal);
				// The two days come from the 172800 s stat row that carries this incident. The
				// causer company and line come from the incident's own columns.
				var stuck = card.Npv.Single(f => f.LostTimeReasonId == WellCardData.ReasonLeaf);
				Assert.Equal(2, stuck.Duration);
				// The leaf sits at depth three, so the fourth level repeats it instead of staying
				// empty.
				Assert.Equal(new[] { "Аварии", "Прихваты", "Прихват бурильной колонны", "Прихват бурильной колонны" },
					new[] { stuck.ReasonLevel1, stuck.ReasonLevel2, stuck.ReasonLevel3, stuck.ReasonLevel4 });
				// The abbrName of the causer company is used, not its full name.
				Assert.Equal("БК", stuck.CauserCompanyName);
				Assert.Equal("Бурение скважин", stuck.CauserCompanyLineName);
				// физические показатели скважины
				Assert.Equal(3000, card.Parameters.Single(f => f.Parameter == "penetration").TrendValue);
				Assert.Equal(1, card.Parameters.Single(f => f.Parameter == "drilledWells").TrendValue);
				// договоры SAP по СПП скважины
				Assert.Equal("SPP-501", card.SppId);
				// The two items of document 4600000001 collapse into one agreement. The other
				// vendor's contract still appears because it is booked to the same WBS element.
				Assert.Equal(new[] { "4600000001", "4600000002" }, card.WellAgreements.Select(f => f.AgreementId).ToArray());
				var agreement = card.WellAgreements[0];
				Assert.Equal("V1", agreement.ContractorId);
				// Of the two items of 4600000001, the earlier start date is the one reported.
				Assert.Equal(new DateTime(2022, 11, 1), agreement.StartDate);
				// финансы: затраты SAP по скважине, Н-З и строки затрат со ссылкой на Lotus
				Assert.Equal(2.7, card.FinParameters.Single(f => f.Parameter == TblSapCalculationSet.СтроительствоСкважины.ToString().ToUpperInvariant()).TrendValue, 6);
				// 25.5 is the positionValue of the only position-to-stage link, whose position
				// belongs to the complex "Бурение".
				Assert.Equal(25.5, card.FinParameters.Single(f => f.DisplayName == "Н-З: Бурение").TrendValue);
				// One bench item per seeded transaction. LotusLink is the fileLink of the document
				// object whose name equals the contract number.
				Assert.Equal(3, card.BenchItems.Length);
				Assert.Equal("notes://lotus/ag1", card.BenchItems.First(f => f.ContractId == "4600000001").LotusLink);
			}
		}

		[Fact]
		public async Task GetWellCard_BlanksByRolesAndDzo()
		{
			using (var ctx = Db.Crs())
			{
				// только ДЗО, без ролей читателя: НПВ и показатели обнулены, финансов нет
				var card = await CrsAnaliticHelperEx.GetWellCard(ctx, WellCardData.NoRoles, WellCardData.Gtm1);
				Assert.Equal("Скв 501", card.WellName);
				Assert.Empty(card.Npv);
				Assert.Equal(0, card.NpvDuration);
				Assert.Equal(0, card.NpvPc);
				// The parameter entries are still listed, so the card keeps its shape, but every
				// TrendValue is zero.
				Assert.NotEmpty(card.Parameters);
				Assert.All(card.Parameters, f => Assert.Equal(0, f.TrendValue));
				Assert.Empty(card.FinParameters);
				Assert.Empty(card.BenchItems);
				Assert.Empty(card.WellAgreements);

				// скважина чужого ДЗО не показывается
				Assert.Null(await CrsAnaliticHelperEx.GetWellCard(ctx, WellCardData.OtherDzo, WellCardData.Gtm1));
			}
		}

		[Fact]
		public async Task GetWellCardAsync_CardFromMergedResult()
		{
			using (var ctx = Db.Crs())
			{
				// Compares the async path with GetWellCard field by field. NPV reasons are sorted
				// before comparison, so row order does not matter.
				var card = await ctx.GetWellCardAsync(WellCardData.Reader, WellCardData.Gtm1);
				var full = await CrsAnaliticHelperEx.GetWellCard(ctx, WellCardData.Reader, WellCardData.Gtm1);
				Assert.Equal(full.WellName, card.WellName);
				Assert.Equal(full.DrillType, card.DrillType);
				Assert.Equal(full.CategoryType, card.CategoryType);
				Assert.Equal(full.NpvDuration, card.NpvDuration);
				Assert.Equal(full.NpvPc, card.NpvPc);
				Assert.Equal(full.NpvDrillingDurationTotal, card.NpvDrillingDurationTotal);
				Assert.Equal(full.Contractors.Select(f => f.LineName), card.Contractors.Select(f => f.LineName));
				Assert.Equal(full.Npv.Select(f => f.ReasonLevel4).OrderBy(f => f), card.Npv.Select(f => f.ReasonLevel4).OrderBy(f => f));
			}
		}

		[Fact]
		public void GetContractorCard2_LinesNpvCostsAgreementsBench()
		{
			using (var ctx = Db.Crs())
			{
				// карточка запрошена по дочке: показывается головной подрядчик
				var card = ctx.GetContractorCard2(WellCardData.Reader, WellCardData.ContractorChild, new DateTime(2023, 1, 1), new DateTime(2023, 3, 31));
				// Asking by ContractorChild still returns the parent's abbreviated name.
				Assert.Equal("БК", card.CompanyName);
				// OrderBy on a boolean key puts DrillLine first, because false sorts before true.
				// This makes the check independent of the card's own line order.
				Assert.Equal(new[] { WellCardData.DrillLine, WellCardData.CementLine }, card.LineInfos.Select(f => f.LineId.Value).OrderBy(f => f != WellCardData.DrillLine).ToArray());

				var drilling = card.LineInfos.Single(f => f.LineId == WellCardData.DrillLine);
				Assert.Equal("Bur", drilling.DrillType);
				Assert.Equal("Бурение", drilling.LineAbbr);
				// Only the 2-day stuck incident is charged to the drilling line. The half-day wait
				// was caused by the child company on the cementing line.
				Assert.Equal(2, drilling.TotalNpvDays);
				var npv = Assert.Single(drilling.Npv);
				Assert.Equal("Прихват бурильной колонны", npv.ReasonName);
				Assert.Equal("Аварии", npv.ReasonAbbrValue);
				// Reader sees only Dzo1 wells, so the second well's rig and drilling are left out:
				// one rig and one drilled well.
				Assert.Equal(1, drilling.DrillRigCount);
				Assert.Equal("БУ-3000 №7", Assert.Single(drilling.Equipment).EquipmentName);
				Assert.Equal(1, drilling.DrilledWellsCount);
				// среднемесячные показатели: 3000 м за 3 месяца
				Assert.Equal(1000, drilling.Parameters.Single(f => f.Parameter == "penetration").TrendValue);
				// One object per month of the three-month window.
				Assert.Equal(3, drilling.Parameters.Single(f => f.Parameter == "penetration").Objects.Length);
				// предыдущее окно второго квартала (31.12-01.04) задевает четыре месяца, но длиной в три: 3000 м за 3 месяца
				var q2 = ctx.GetContractorCard2(WellCardData.Reader, WellCardData.Contractor, new DateTime(2023, 4, 1), new DateTime(2023, 6, 30));
				Assert.Equal(1000, q2.LineInfos.Single(f => f.LineId == WellCardData.DrillLine).Parameters.Single(f => f.Parameter == "penetration").PrevTrendValue);
				// окно в два месяца (не месяц, квартал или год): предыдущее — 30.01-01.04 того же года, 1500 м за 2 месяца
				var aprMay = ctx.GetContractorCard2(WellCardData.Reader, WellCardData.Contractor, new DateTime(2023, 4, 1), new DateTime(2023, 5, 31));
				Assert.Equal(750, aprMay.LineInfos.Single(f => f.LineId == WellCardData.DrillLine).Parameters.Single(f => f.Parameter == "penetration").PrevTrendValue);
				// затраты SAP по поставщикам подрядчика и его дочки (без другой компании)
				Assert.Equal(2000000m, card.AmountTotal);
				Assert.Equal(new[] { 1500000d, 500000d }, drilling.FinParameters.Select(f => f.Ammount).OrderByDescending(f => f).ToArray());
				// Both counted transactions cite contract 4600000001, whose record uses RUB.
				Assert.All(drilling.FinParameters, f => Assert.Equal("RUB", f.ContractPaymentCurrency));
				Assert.Equal("Бурение", drilling.FinParameters[0].CategoryName);
				// договоры Lotus по затратам и договоры SAP по СПП скважин
				Assert.Equal("4600000001", Assert.Single(drilling.Agreements).externalID);
				Assert.Equal("4600000001", Assert.Single(drilling.CardAgreements).AgreementId);
				Assert.Equal(1, drilling.ActualAgreementCount);
				// бенч по скважинам
				Assert.Equal(3, card.BenchSummary.Length);
				Assert.Equal(3, card.BenchWells.Length);
				// Both seeded wells lie in the same locality, so a single entry results.
				Assert.Equal(WellCardData.Locality, Assert.Single(card.Localities).LocalityId);
			}
		}

		[Fact]
		public void GetContractorCard2_WithinRoles()
		{
			using (var ctx = Db.Crs())
			{
				// NoRoles lacks the reader roles, so only the company header is filled.
				var card = ctx.GetContractorCard2(WellCardData.NoRoles, WellCardData.Contractor, new DateTime(2023, 1, 1), new DateTime(2023, 3, 31));
				Assert.Equal("БК", card.CompanyName);
				Assert.Empty(card.LineInfos);
				Assert.Empty(card.Localities);
				Assert.Empty(card.BenchSummary);
				Assert.Empty(card.BenchWells);
			}
		}

		[Fact]
		public void GetAgreementItems_ContractsWithAdditionalAgreements()
		{
			// The deleted contract is dropped and the additional agreement is nested under its
			// parent, which leaves one top-level item.
			var items = CrsAnaliticHelperEx.GetAgreementItems().DefaultSort();
			var item = Assert.Single(items);
			Assert.Equal("4600000001", item.externalID);
			Assert.Equal("notes://lotus/ag1", item.link);
			Assert.Equal("Бурение скважин", item.serviceName);
			// The count matches the single child row whose uidParent is Agreement.
			Assert.Equal(1, item.linkedDocsCount);
			Assert.Equal("4600000001/1", Assert.Single(item.LinkedDocs).externalID);
			// The same reference across two calls shows that the result is cached between calls
			// rather than rebuilt.
			Assert.Same(items[0].LinkedDocs, CrsAnaliticHelperEx.GetAgreementItems()[0].LinkedDocs);
		}

		[Fact]
		public void GetPhysPlanParametersAndGetFinParameters_PlanValuesFromDrillPlanAndWorkOrder()
		{
			using (var ctx = Db.Crs())
			{
				// утвержденный план бурения ДЗО: скважина плана сопоставлена скважине Velnenix
				Guid field = Guid.NewGuid(), cluster = Guid.NewGuid(), part = Guid.NewGuid(), well = Guid.NewGuid(), partWell = Guid.NewGuid();
				var plan = new DrillPlanDatas
				{
					DrillField = { new DrillPlanField { Id = field, Name = "Месторождение Северное" } },
					DrillCluster = { new DrillPlanCluster { Id = cluster, FieldId = field, Name = "Куст 5" } },
					DrillClusterPart = { new DrillPlanClusterPart { Id = part, ClusterId = cluster, IsActive = true } },
					DrillWell = { new DrillPlanWell { Id = well, ClusterId = cluster, Name = "Скв 501", VelnenixWellId = WellCardData.Gtm1 } },
					DrillPartWell = { new DrillPlanPartWell { Id = partWell, WellId = well, PartId = part, IsActive = true } },
					DrillWork =
					{
						new DrillPlanWork { Id = Guid.NewGuid(), PartWellId = partWell, Kind = DrillPlanWorkKind.DrillClusterWell, IsActive = true,
							BeginDate = new DateTime(2023, 1, 5), EndDate = new DateTime(2023, 2, 14), Metrage = 3200 },
						new DrillPlanWork { Id = Guid.NewGuid(), PartWellId = partWell, Kind = DrillPlanWorkKind.BuildingGis, IsActive = true,
							BeginDate = new DateTime(2023, 2, 15), EndDate = new DateTime(2023, 2, 25) },
					},
				};
				// Adds Dzo1 to the structure table that the plan's uidCompany refers to. Both this
				// table and CRS_drill_plan are on the fixture's cleanup list.
				ctx.Execute("insert into \"CRS_ref_structure_company\" (\"dbid\", \"name\") values ('65BA3794-6B62-4ABC-9393-FBEC2687FEDD', 'ДЗО-1')");
				// The plan is stored as serialized XML in dataContent, with status Active and kind
				// PlanCommon, all bound as parameters.
				ctx.Execute("insert into \"CRS_drill_plan\" (\"dbid\", \"name\", \"year\", \"status\", \"reviewStatus\", \"uidKind\", \"uidCompany\", \"dataContent\") " +
					"values (:id, 'План 2023', 2023, 0, :status, :kind, '65BA3794-6B62-4ABC-9393-FBEC2687FEDD', :xml)",
					new DataParameter("id", Guid.NewGuid()), new DataParameter("status", (int)DrillPlanStatus.Active),
					new DataParameter("kind", (int)DrillPlanKind.PlanCommon), new DataParameter("xml", CrsDataHelper.SerializeXml(plan)));

				// A bare card that sets only the parameter names. The two helpers fill
				// PlanTrendValue for the names present.
				var card = new WellCardItem
				{
					Parameters = new[] { "drillingDuration", "explorationDuration", "penetration", "rop" }.Select(f => new ParameterOut { Parameter = f }).ToArray(),
					FinParameters = new[] { TblSapCalculationSet.СтроительствоСкважины, TblSapCalculationSet.Вмр, TblSapCalculationSet.Бурение, TblSapCalculationSet.Освоение }
						.Select(f => new ParameterOut { Parameter = f.ToString().ToUpperInvariant() }).ToArray(),
				};
				ctx.GetPhysPlanParameters(WellCardData.Reader, card, WellCardData.Gtm1);
				// Plan costs come from the work-order sheet: total, VMR, drilling and exploration
				// costs of 50, 5, 30 and 15 million, in the same order in which FinParameters was
				// built.
				ctx.GetFinParameters(WellCardData.Reader, card, WellCardData.Gtm1);

				var plans = card.Parameters.ToDictionary(f => f.Parameter, f => f.PlanTrendValue);
				// 40 and 10 are the day spans of the DrillClusterWell and BuildingGis works. 3200
				// is the drilling work's Metrage.
				Assert.Equal(40, plans["drillingDuration"]);
				Assert.Equal(10, plans["explorationDuration"]);
				Assert.Equal(3200, plans["penetration"]);
				Assert.Equal(12.5, plans["rop"]);
				// наряд-заказ: затраты листа скважины, млн руб.
				Assert.Equal(new[] { 50d, 5d, 30d, 15d }, card.FinParameters.Select(f => f.PlanTrendValue).ToArray());
			}
		}

		[Fact]
		public async Task GetWellCardAsync_NotShownOutsideDzoOrUnknown()
		{
			using (var ctx = Db.Crs())
			{
				// OtherDzo sees only Dzo2, and a random id matches no well. Both cases return
				// null.
				Assert.Null(await ctx.GetWellCardAsync(WellCardData.OtherDzo, WellCardData.Gtm1));
				Assert.Null(await ctx.GetWellCardAsync(WellCardData.Reader, Guid.NewGuid()));
			}
		}

		[Fact]
		public void GetPsdOdataItems_AllOrOneDocumentWithinDzo()
		{
			using (var ctx = Db.Crs())
			{
				// A null id lists every PSD the user may see. Only Psd has a project row, and its
				// branch is Dzo1.
				var item = Assert.Single(ctx.GetPsdOdataItems(WellCardData.Reader, null));
				Assert.Equal(WellCardData.Psd, item.objUID);
				Assert.Equal("65BA3794-6B62-4ABC-9393-FBEC2687FEDD", item.branchId);
				Assert.Equal(new DateTime(2022, 11, 20), item.ecoInspectionFileDate);
				Assert.Single(ctx.GetPsdOdataItems(WellCardData.Reader, WellCardData.Psd));
				// Rd has no project row, so asking for it by id returns nothing.
				Assert.Empty(ctx.GetPsdOdataItems(WellCardData.Reader, WellCardData.Rd));
				// OtherDzo is bound to Dzo2, outside the PSD's branch.
				Assert.Empty(ctx.GetPsdOdataItems(WellCardData.OtherDzo, null));
			}
		}
	}
}
