-- Схема базы данных CRS для PostgreSQL: документы скважин, карточки скважины и подрядчика, аналитика
-- (сущности src/Crs.Db/Docs.cs, Card.cs, Entity/VBgePsdxfi.cs). Выполняется после core.sql.

-- Документы ---------------------------------------------------------------------------------------

-- Вид документа
create table "CRS_ref_doc_type" (
  "dbid" uuid not null,
  "value" text,
  primary key ("dbid")
);

-- Документ (файл): разрешительный, проектный, договор Lotus.
-- "timeCreation", "creatorName" - когда и кем загружен (заполняются базой, в сущности их нет).
create table "CRS_doc_object" (
  "dbid" uuid not null,
  "uidDocType" uuid,
  "name" text,
  "fileType" text,
  "frontPage" bytea,
  "size" integer,
  "fileLink" text,
  "timeCreation" timestamp not null default now(),
  "creatorName" text default current_user,
  primary key ("dbid")
);

-- Привязка документа к объекту (скважине)
create table "CRS_document2object" (
  "uidDocument" uuid not null,
  "uidObject" uuid not null,
  primary key ("uidDocument", "uidObject")
);

-- Реквизиты разрешительного документа
create table "CRS_doc_sanction" (
  "dbid" uuid not null,
  "projectNumber" text,
  "developmentDate" timestamp,
  primary key ("dbid")
);

-- Реквизиты проектного документа (ПСД). В сущности CRS_doc_project только "dbid";
-- остальные столбцы читает представление "VBgePsdxfi".
-- Знаки условий ("...Sign") - crs.model.Api.Range.SignRange, "profileType" - Dn7WellTypeEnum,
-- "categoryType" - WellCategoryEnum, "drillType" - DrillTypeEnum.
create table "CRS_doc_project" (
  "dbid" uuid not null,
  "uidBranch" uuid,
  "uidLocality" uuid,
  "profileType" integer,
  "categoryType" integer,
  "drillType" integer,
  "requireGosExpertiza" boolean not null default false,
  "requireEcoExpertiza" boolean not null default false,
  "requirePromExpertiza" boolean not null default false,
  "gosExpertizaDate" timestamp,
  "offsetActualSign" integer,
  "offsetActual" real,
  "offsetActualIntervalGreaterValue" real,
  "measuredDepthActualSign" integer,
  "measuredDepthActual" real,
  "measuredDepthActualIntervalGreaterValue" real,
  "verticalDepthActualSign" integer,
  "verticalDepthActual" double precision,
  "verticalDepthActualIntervalGreaterValue" real,
  "casingDiameterActualSign" integer,
  "casingDiameterActual" real,
  "casingDiameterActualIntervalGreaterValue" real,
  "casingShoeDepthActualSign" integer,
  "casingShoeDepthActual" real,
  "casingShoeDepthActualIntervalGreaterValue" real,
  primary key ("dbid")
);

-- Геологические горизонты проектного документа
create table "CRS_doc_project_ref_horizon" (
  "uidDocProject" uuid not null,
  "uidHorizon" uuid not null,
  primary key ("uidDocProject", "uidHorizon")
);

-- Виды документов, на которые ссылается код (Crs.Db.RefDocObject)
insert into "CRS_ref_doc_type" ("dbid", "value") values
  ('46ED32C7-2B9C-4C9E-A0AA-83C159796BA4', 'Заключение экологической экспертизы'),
  ('6FFEB54D-9257-406C-B497-2A147D594642', 'Заключение экспертизы промышленной безопасности');

-- Справочники карточек ------------------------------------------------------------------------------

-- Месторождение (площадь)
create table "REF_locality" (
  "dbid" uuid not null,
  "name" text,
  "reducedName" text,
  "uidType" uuid,
  primary key ("dbid")
);

-- Цель бурения (id = DrillTypeEnum)
create table "CRS_ref_drill_type" (
  "id" integer not null,
  "value" text,
  primary key ("id")
);

-- Категория скважины (id = WellCategoryEnum)
create table "CRS_ref_category_type" (
  "id" integer not null,
  "value" text,
  primary key ("id")
);

-- Виды объектов скважин (Crs.Db.REF_drill_type)
create table "REF_drill_type" (
  "dbid" uuid not null,
  "value" text,
  primary key ("dbid")
);

insert into "REF_drill_type" ("dbid", "value") values
  ('F5AE52EE-F2EC-4412-B140-0AE1F623305C', 'ЗБС');

-- Объединение линий (видов сервиса) подрядчиков: дочерняя линия -> корневая
create table "REF_merged_company_line" (
  "child" uuid not null,
  "root" uuid not null,
  "is_deleted" boolean not null,
  primary key ("child", "root")
);

-- Операторы (ДЗО) с порядковым номером и организацией: оператор - это организация с тем же "dbid".
-- "num" - порядок по наименованию.
create view "REF_v_operator" as
  select op."dbid",
         (row_number() over (order by op."name"))::integer as "num",
         coalesce(c."abbrName", op."name") as "abbrName"
  from "REF_operator" op
  left join "REF_company" c on c."dbid" = op."dbid";

-- Скважины Velnenix (представление над CRS_velnenix_well, те же столбцы)
create view "CRS_velnenix_well_v" as
  select w.* from "CRS_velnenix_well" w;

-- Этапы (интервалы) строительства скважины Velnenix: план и факт
create table "CRS_velnenix_well_stage" (
  "uidVelnenixGtm" uuid not null,
  "stageNum" integer not null,
  "uidVelnenixWell" uuid not null,
  "stageName" text,
  "shortStageName" text,
  "stageTimeBegin" timestamp,
  "stageTimeEnd" timestamp,
  "uidCasingKind" uuid,
  "casingDiameterActual" double precision,
  "casingShoeDepthActual" double precision,
  "casingShoeDepthPlanned" double precision,
  "casingDurationActual" double precision,
  "casingDurationPlanned" double precision,
  "drillingDurationPlanned" double precision,
  "testingDurationActual" double precision,
  "testingDurationPlanned" double precision,
  "penetrationActual" double precision,
  "tvdBottomActual" double precision,
  primary key ("uidVelnenixGtm", "stageNum")
);

-- Стволы скважины Velnenix (у каждого ствола своя база RDTS)
create table "CRS_velnenix_well_stady_wellbore" (
  "uidVelnenixGtm" uuid not null,
  "uidVelnenixWellbore" uuid not null,
  primary key ("uidVelnenixGtm", "uidVelnenixWellbore")
);

-- Суточная отчетность: кусты, скважины, работы (ГТМ)
create table "wsr_well_cluster" (
  "dbid" uuid not null,
  "name" text,
  "isCluster" boolean not null,
  "uidLocality" uuid,
  primary key ("dbid")
);

create table "wsr_well" (
  "dbid" uuid not null,
  "name" text,
  "uidWellCluster" uuid,
  primary key ("dbid")
);

create table "wsr_well_work" (
  "dbid" uuid not null,
  "uidWell" uuid not null,
  "uidOperator" uuid,
  primary key ("dbid")
);

-- Проектные документы (ПСД) с реквизитами проекта: строка на документ и объект, к которому он привязан
create view "VBgePsdxfi" as
  select o."dbid" as "DocId",
         d2o."uidObject",
         o."name" || coalesce(o."fileType", '') as "DocFile",
         o."name" as "DocName",
         o."uidDocType",
         t."value" as "DocumentTypeName",
         s."developmentDate" as "DocDate",
         s."projectNumber",
         p."profileType" as "profileTypeId",
         case p."profileType" when 1 then 'Горизонтальная' when 2 then 'Наклонно-направленная' end as "profileType",
         p."uidLocality" as "projLocality",
         coalesce(l."name", w."localityName") as "LocalityName",
         coalesce(p."uidBranch", w."uidVelnenixCompany", '00000000-0000-0000-0000-000000000000'::uuid) as "BranchId",
         coalesce(c."abbrName", c."name", w."dzoShortName", w."dzoName") as "BranchName",
         o."timeCreation" as "UploadDate",
         o."creatorName" as "UploaderUserName",
         p."gosExpertizaDate" as "GgeDocDate",
         p."requireGosExpertiza",
         p."requireEcoExpertiza",
         p."requirePromExpertiza",
         p."categoryType",
         p."drillType",
         p."offsetActualSign",
         p."offsetActual",
         p."offsetActualIntervalGreaterValue",
         p."measuredDepthActualSign",
         p."measuredDepthActual",
         p."measuredDepthActualIntervalGreaterValue",
         p."verticalDepthActualSign",
         p."verticalDepthActual",
         p."verticalDepthActualIntervalGreaterValue",
         p."casingDiameterActualSign",
         p."casingDiameterActual",
         p."casingDiameterActualIntervalGreaterValue",
         p."casingShoeDepthActualSign",
         p."casingShoeDepthActual",
         p."casingShoeDepthActualIntervalGreaterValue"
  from "CRS_doc_object" o
  join "CRS_doc_project" p on p."dbid" = o."dbid"
  left join "CRS_doc_sanction" s on s."dbid" = o."dbid"
  left join "CRS_ref_doc_type" t on t."dbid" = o."uidDocType"
  left join "CRS_document2object" d2o on d2o."uidDocument" = o."dbid"
  left join "CRS_velnenix_well" w on w."uidVelnenixGtm" = d2o."uidObject"
  left join "REF_locality" l on l."dbid" = p."uidLocality"
  left join "REF_company" c on c."dbid" = coalesce(p."uidBranch", w."uidVelnenixCompany");

-- Рейтинг ДЗО -------------------------------------------------------------------------------------

-- Сводный показатель рейтинга ДЗО (Crs.Db.CRS_summary_param)
create table "CRS_summary_param" (
  "dbid" uuid not null,
  "value" text,
  primary key ("dbid")
);

insert into "CRS_summary_param" ("dbid", "value") values
  ('107B485D-F49C-4FCC-9FE2-5B0EE226A0C8', 'Потерянное время'),
  ('6D72F19B-EE38-44C0-9F99-9E97DC4A596E', 'Суммарное отработанное время'),
  ('52A67746-16B0-4F90-BEA4-5FCB0341700F', 'Прирост добычи от ввода новых скважин'),
  ('801703E3-15B9-476D-AF99-B20BDEAFB3E1', 'Эффективность инвестиций'),
  ('AAA09F1D-5CFC-47B5-8C5C-6174278A6032', 'Эффективное бурение'),
  ('5B1A97AF-B902-47C7-B031-6A4A56A77611', 'Реализовано идей'),
  ('58909A09-92C2-48AB-BA6A-1F21EDF1641B', 'Смертельных случаев');

-- Единица измерения (Crs.Db.REF_unit)
create table "REF_unit" (
  "dbid" uuid not null,
  "value" text,
  primary key ("dbid")
);

insert into "REF_unit" ("dbid", "value") values
  ('DEFE5432-8F8D-4792-9B18-EC879305B3A9', 'час.'),
  ('AA1DD515-D99B-4186-850D-9C4982760927', 'т. тонн'),
  ('4E10E77F-0EAD-4090-AA8E-D51CB56B040E', 'руб/тонну'),
  ('2099667F-7EA2-49A9-96F4-4106F48E05C6', 'сут/1000м'),
  ('2CF0ADAB-E192-470A-93C5-639662D4F997', 'шт.');

-- Сводные показатели ДЗО по месяцам
create table "CRS_summary_data" (
  "dbid" uuid not null,
  "uidCompany" uuid not null,
  "uidParam" uuid not null,
  "uidUnit" uuid,
  "year" smallint not null,
  "month" smallint not null,
  "value" double precision,
  "timeEditing" timestamp not null,
  "userEditor" text,
  primary key ("dbid")
);
