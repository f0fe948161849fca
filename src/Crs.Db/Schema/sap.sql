-- Схема базы данных CRS для PostgreSQL: интеграция с SAP (проводки, договоры, поставщики, СПП, наборы затрат),
-- СЭД Lotus (договоры), НСИ и OIS Production. Выполняется после core.sql (нужна таблица "CRS_velnenix_well").
-- Имена таблиц и столбцов — как у классов и свойств Crs.Db (src/Crs.Db/Sap.cs, Integration/Nsi.cs, Integration/Ois.cs).

create table "CRS_SapTransaction" (
  "WorkBreakdownStructure" text,
  "SourceDocument" text,
  "DocumentNumber" text,
  "PositionCode" text,
  "creatorName" text,
  "editorName" text,
  "timeCreation" timestamp not null,
  "timeEditing" timestamp not null,
  "RequestId" text,
  "TransactionDate" timestamp,
  "Period" text,
  "Group" text,
  "Well" text,
  "Deposit" text,
  "DepositName" text,
  "Ammount" numeric not null default 0,
  "Quantity" numeric,
  "UnitOfMeasure" text,
  "CostCategory" text,
  "CostCategoryName" text,
  "CostItem" text,
  "CostItemName" text,
  "EkubrdService" text,
  "EkubrdServiceName" text,
  "DeletionMark" text,
  "UnconfirmedPurchaseDocument" text,
  "ChargeDate" timestamp,
  "DocumentDate" timestamp,
  "Contractor" text,
  "ContractorName" text,
  "ExternalContract" text,
  "ChargeDocumentMark" text,
  "ActDate" timestamp,
  "DeliveryDate" timestamp,
  "DzoCode" text,
  "DzoName" text,
  "WellType" text,
  "WellTypeName" text,
  "CommissionMark" text,
  "InternalContract" text,
  "Plant" text,
  "PlantName" text,
  "WorkBreakdownStructureName" text,
  "orderText" text,
  "calculatedCategory" uuid,
  "calculatedSubCategory" uuid,
  primary key ("WorkBreakdownStructure", "SourceDocument", "DocumentNumber", "PositionCode")
);

create table "CRS_SapContract" (
  "PurchaseDocument" text,
  "PurchaseDocumentItem" text,
  "creatorName" text,
  "editorName" text,
  "timeCreation" timestamp not null,
  "timeEditing" timestamp not null,
  "RequestId" text,
  "Customer" text,
  "Deposit" text,
  "DepositName" text,
  "DzoCode" text,
  "DzoName" text,
  "EkubrdServiceName" text,
  "StartDate" timestamp,
  "EndDate" timestamp,
  "Group" text,
  "InternalCurrency" text,
  "Material" text,
  "NetPrice" numeric,
  "Quantity" numeric,
  "UnitOfMeasurement" text,
  "Plant" text,
  "PrincipalContract" text,
  "Vendor" text,
  "VendorName" text,
  "Well" text,
  "WorkBreakdownStructure" text,
  "ExternalContractNumber" text,
  primary key ("PurchaseDocument", "PurchaseDocumentItem")
);

create table "CRS_SapVendor" (
  "code" text,
  "VendorName" text,
  "uidVelnenixCompany" uuid,
  "creatorName" text,
  "editorName" text,
  "timeCreation" timestamp not null,
  "timeEditing" timestamp not null,
  primary key ("code")
);

create table "CRS_sap_spp" (
  "uidSpp" text,
  "uidVelnenixGtm" uuid,
  "manualVelnenixWell" boolean not null default false,
  "notCostSpp" boolean not null default false,
  "isDeleted" boolean not null default false,
  "uidVelnenixLocality" uuid,
  "SppName" text,
  "DzoCode" text,
  "DepositName" text,
  "ParsedDepositName" text,
  "ClusterName" text,
  "ParsedClusterName" text,
  "WellName" text,
  "ParsedWellName" text,
  "ManualWellName" text,
  "sapWellType" text,
  "minTransactionDate" timestamp,
  "maxTransactionDate" timestamp,
  "dn7Type" integer,
  "dn7SubType" integer,
  "mtoTzrDrilling" numeric,
  "mtoTzrOsvoenie" numeric,
  "creatorName" text,
  "editorName" text,
  "timeCreation" timestamp not null,
  "timeEditing" timestamp not null,
  primary key ("uidSpp")
);

create table "CRS_sap_calculation_set" (
  "dbid" uuid not null,
  "uidParent" uuid,
  "name" text,
  "locName" uuid not null,
  "isMto" boolean not null default false,
  "creatorName" text,
  "editorName" text,
  "timeCreation" timestamp not null,
  "timeEditing" timestamp not null,
  primary key ("dbid")
);

create table "CRS_sap_calculation_set_items" (
  "dbid" uuid not null,
  "uidSet" uuid not null,
  "CostCategoryItem" text,
  "CostItem" text,
  "EkubrdService" text,
  "creatorName" text,
  "editorName" text,
  "timeCreation" timestamp not null,
  "timeEditing" timestamp not null,
  primary key ("dbid")
);

create table "CRS_doc_contract" (
  "dbid" uuid not null,
  "uidParent" uuid,
  "uidVelnenixCompany" uuid,
  "externalID" text,
  "IsDeleted" boolean not null default false,
  "lotusDocumentID" text,
  "lotusBaseDocumentID" text,
  "lotusInnerID" text,
  "lotusDocumentTypeName" text,
  "lotusBranchCode" text,
  "lotusBranchName" text,
  "lotusServiceCode" text,
  "lotusServiceName" text,
  "uidLotusContractor" text,
  "lotusContractorName" text,
  "lotusCreationDate" timestamp,
  "lotusUpdateDate" timestamp,
  "lotusSignatureDate" timestamp,
  "lotusDzoSignatureDate" timestamp,
  "lotusContractorSignatureDate" timestamp,
  "lotusStartDate" timestamp,
  "lotusFinalDate" timestamp,
  "lotusDurationType" text,
  "lotusIsClosed" boolean,
  "lotusPrice" double precision,
  "lotusPriceVAT" double precision,
  "lotusVATvalue" double precision,
  "ContractCurrency" text,
  "PaymentCurrency" text,
  "sapAmmount" numeric,
  primary key ("dbid")
);

create table "CRS_ref_structure_company2be" (
  "code" integer not null,
  "uidCompany" uuid not null,
  primary key ("code")
);

create table "CRS_nsi_well" (
  "Code" text,
  "Name" text,
  "ShaftGeologicalNumber" text,
  "Group" text,
  "Deposit" text,
  "LicenseArea" text,
  "uidVelnenixObject" uuid,
  "uidSAP" text,
  "creatorName" text,
  "editorName" text,
  "timeCreation" timestamp not null,
  "timeEditing" timestamp not null,
  primary key ("Code")
);

create table "CRS_nsi_field" (
  "Code" text,
  "Name" text,
  primary key ("Code")
);

create table "CRS_nsi_oil_field" (
  "Code" text,
  "Name" text,
  primary key ("Code")
);

create table "CRS_nsi_well_cluster" (
  "Code" text,
  "Name" text,
  "Owner" text,
  primary key ("Code")
);

create table "CRS_nsi_UnitsOfMeasurement_item" (
  "Code" text,
  "FullName" text,
  "SAPERP60" text,
  primary key ("Code")
);

create table "CRS_ois_well" (
  "wellId" text,
  "dzoId" text,
  "localityName" text,
  "clusterName" text,
  "wellName" text,
  primary key ("wellId")
);

create table "CRS_ois_wellbore" (
  "wellboreId" text,
  "wellId" text,
  "wellboreName" text,
  primary key ("wellboreId")
);


create index "IX_CRS_SapTransaction_Contractor" on "CRS_SapTransaction" ("Contractor");
create index "IX_CRS_SapTransaction_CostKey" on "CRS_SapTransaction" ("CostCategory", "CostItem", "EkubrdService");
create index "IX_CRS_SapContract_Vendor" on "CRS_SapContract" ("Vendor");
create index "IX_CRS_sap_spp_uidVelnenixGtm" on "CRS_sap_spp" ("uidVelnenixGtm");
create index "IX_CRS_sap_calculation_set_items_uidSet" on "CRS_sap_calculation_set_items" ("uidSet");
create index "IX_CRS_doc_contract_lotusDocumentID" on "CRS_doc_contract" ("lotusDocumentID");
create index "IX_CRS_doc_contract_lotusInnerID" on "CRS_doc_contract" ("lotusInnerID");
create index "IX_CRS_ois_wellbore_wellId" on "CRS_ois_wellbore" ("wellId");

-- Проводки SAP для аналитики (класс CRS_v_sap_transaction): одна строка на каждую проводку "CRS_SapTransaction",
-- то есть аналитика считает ровно то, что загрузила интеграция. Сверх столбцов таблицы:
--   uidVelnenixGtm  — скважина, с которой сопоставлен СПП проводки ("CRS_sap_spp" по коду СПП);
--   calculatedCategory/calculatedSubCategory — без пустых значений: не разнесенные проводки идут
--                     в TblSapCalculationSet.СтроительствоСкважиныПрочие;
--   DrillType       — цель бурения (коды DrillTypeEnum): скважины СМБ, иначе код цели из СПП (01, 02, 15 —
--                     как SppHelper.GetDrillTypeFromSpp), иначе 99 = DrillType.ООНБ (объекты общего назначения);
--   IsCreditPc      — кредитовая проводка (отрицательная сумма: сторно, перенос затрат в ОС);
--   IsExcludedSpp   — СПП не относится к затратам скважин (notCostSpp) или удален.
create view "CRS_v_sap_transaction" as
select
  t."WorkBreakdownStructure",
  t."WorkBreakdownStructureName",
  t."SourceDocument",
  t."DocumentNumber",
  t."PositionCode",
  t."RequestId",
  t."TransactionDate",
  t."Period",
  t."Group",
  t."Well",
  t."Deposit",
  t."DepositName",
  t."Ammount",
  t."Quantity",
  t."UnitOfMeasure",
  t."CostCategory",
  t."CostCategoryName",
  t."CostItem",
  t."CostItemName",
  t."EkubrdService",
  t."EkubrdServiceName",
  t."DeletionMark",
  t."UnconfirmedPurchaseDocument",
  t."ChargeDate",
  t."DocumentDate",
  t."Contractor",
  t."ContractorName",
  t."ExternalContract",
  t."ChargeDocumentMark",
  t."ActDate",
  t."DeliveryDate",
  t."DzoCode",
  t."DzoName",
  t."WellType",
  t."WellTypeName",
  t."CommissionMark",
  t."InternalContract",
  t."Plant",
  t."PlantName",
  t."orderText",
  coalesce(t."calculatedCategory", '3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a01'::uuid) as "calculatedCategory",
  coalesce(t."calculatedSubCategory", '3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a01'::uuid) as "calculatedSubCategory",
  spp."uidVelnenixGtm",
  coalesce(w."drillType", sppDrill."code", 99) as "DrillType",
  t."Ammount" < 0 as "IsCreditPc",
  coalesce(spp."notCostSpp", false) or coalesce(spp."isDeleted", false) as "IsExcludedSpp"
from "CRS_SapTransaction" t
  left join "CRS_sap_spp" spp on spp."uidSpp" = t."WorkBreakdownStructure"
  left join "CRS_velnenix_well" w on w."uidVelnenixGtm" = spp."uidVelnenixGtm"
  cross join lateral (
    select case when c."str" ~ '^[0-9]+$' and c."str"::integer in (1, 2, 15) then c."str"::integer end as "code"
    from (
      select case
        when substr(t."WorkBreakdownStructure", 7, 1) = '.'
          then split_part(translate(t."WorkBreakdownStructure", '-', '.'), '.', 3)
        when substr(t."WorkBreakdownStructure", 8, 1) = '.' and length(t."WorkBreakdownStructure") > 14
          then substr(t."WorkBreakdownStructure", 12, 2)
      end as "str"
    ) c
  ) sppDrill;

-- Наборы затрат по умолчанию (TblSapCalculationSet.DefaultSets; CheckRootSapCategories поддерживает их и сам).
insert into "CRS_sap_calculation_set" ("dbid", "uidParent", "name", "locName", "isMto", "creatorName", "editorName", "timeCreation", "timeEditing")
select v."dbid"::uuid, v."uidParent"::uuid, v."name", gen_random_uuid(), v."isMto", 'schema', 'schema', now(), now()
from (values
  ('3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a10', null, 'ВМР', false),
  ('3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a11', '3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a10', 'Вышкомонтажные работы', false),
  ('3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a12', '3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a10', 'МТО и ТЗР', true),
  ('3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a20', null, 'Бурение', false),
  ('3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a21', '3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a20', 'Услуги бурового подрядчика', false),
  ('3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a22', '3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a20', 'Сервисы при бурении', false),
  ('3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a23', '3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a20', 'МТО и ТЗР', true),
  ('3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a30', null, 'Освоение', false),
  ('3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a31', '3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a30', 'Услуги по освоению', false),
  ('3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a32', '3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a30', 'МТО и ТЗР', true),
  ('3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a40', null, 'ГРП', false),
  ('3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a41', '3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a40', 'Услуги ГРП', false),
  ('3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a42', '3c7a2e10-5b1d-4e8f-a9c0-7d2b6e4f1a40', 'МТО и ТЗР', true)
) as v("dbid", "uidParent", "name", "isMto");
