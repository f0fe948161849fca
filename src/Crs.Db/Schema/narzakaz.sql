-- Схема базы данных CRS для PostgreSQL: наряд-заказы (просьбники) скважин
-- (сущности src/Crs.Db/NarZakaz.cs, разбор и загрузка: crs.Helpers.NzHelper). Выполняется после core.sql и drillplan.sql.
-- На скважины наряд-заказа ссылаются CRS_ref_well."uidNarZakazWell" и CRS_velnenix_well."uidNarZakazWell" (без внешнего ключа:
-- NzHelper.DeleteNarZakaz обнуляет ссылку справочника скважин сам).

-- Наряд-заказ: загруженный файл Excel
create table "CRS_nar_zakaz" (
  "dbid" uuid not null,
  "fileName" text,
  "fileBytes" bytea,
  "hashValue" text,
  "creatorName" text,
  "editorName" text,
  "timeCreation" timestamp not null,
  "timeEditing" timestamp not null,
  primary key ("dbid")
);

create index "IX_CRS_nar_zakaz_hashValue" on "CRS_nar_zakaz" ("hashValue");

-- Скважина наряд-заказа (лист книги) с затратами из шапки листа и данными титульного листа
create table "CRS_nar_zakaz_well" (
  "dbid" uuid not null,
  "uidNarZakaz" uuid not null references "CRS_nar_zakaz" ("dbid"),
  "sheetName" text,
  "sheetVmrCost" double precision,
  "sheetDrillingCost" double precision,
  "sheetExplorationCost" double precision,
  "sheetMaterialCost" double precision,
  "sheetTotalCost" double precision,
  "sheetMinOffset" double precision,
  "sheetMaxOffset" double precision,
  "sheetWellType" text,
  "sheetGeoTarget" text,
  "sheetPilot" text,
  "sheetGrpCount" text,
  "sheetCasingCount" text,
  "sheetRemark" text,
  "parseStatus" integer not null default 0,
  "parseMessage" text,
  "creatorName" text,
  "editorName" text,
  "timeCreation" timestamp not null,
  "timeEditing" timestamp not null,
  primary key ("dbid")
);

create index "IX_CRS_nar_zakaz_well_uidNarZakaz" on "CRS_nar_zakaz_well" ("uidNarZakaz");

-- Этап (колонна) скважины; "uidStageKind" - Crs.Db.Integration.Velnenix.ref_stage_kind
create table "CRS_nar_zakaz_stage" (
  "dbid" uuid not null,
  "uidNarZakazWell" uuid not null references "CRS_nar_zakaz_well" ("dbid"),
  "stageName" text,
  "uidStageKind" uuid,
  "creatorName" text,
  "editorName" text,
  "timeCreation" timestamp not null,
  "timeEditing" timestamp not null,
  primary key ("dbid")
);

create index "IX_CRS_nar_zakaz_stage_uidNarZakazWell" on "CRS_nar_zakaz_stage" ("uidNarZakazWell");

-- Позиция (услуга) скважины с ценой за единицу
create table "CRS_nar_zakaz_position" (
  "dbid" uuid not null,
  "uidNarZakazWell" uuid not null references "CRS_nar_zakaz_well" ("dbid"),
  "complexName" text,
  "serviceName" text,
  "serviceDescription" text,
  "serviceContractor" text,
  "serviceUom" text,
  "servicePosition" text,
  "servicePrice" double precision not null,
  "creatorName" text,
  "editorName" text,
  "timeCreation" timestamp not null,
  "timeEditing" timestamp not null,
  primary key ("dbid")
);

create index "IX_CRS_nar_zakaz_position_uidNarZakazWell" on "CRS_nar_zakaz_position" ("uidNarZakazWell");

-- Объем позиции на этапе
create table "CRS_nar_zakaz_position2stage" (
  "dbid" uuid not null,
  "uidNarZakazWell" uuid not null references "CRS_nar_zakaz_well" ("dbid"),
  "uidNarZakazStage" uuid not null references "CRS_nar_zakaz_stage" ("dbid"),
  "uidNarZakazPosition" uuid not null references "CRS_nar_zakaz_position" ("dbid"),
  "positionValue" double precision not null,
  "creatorName" text,
  "editorName" text,
  "timeCreation" timestamp not null,
  "timeEditing" timestamp not null,
  primary key ("dbid")
);

create index "IX_CRS_nar_zakaz_position2stage_uidNarZakazWell" on "CRS_nar_zakaz_position2stage" ("uidNarZakazWell");
create index "IX_CRS_nar_zakaz_position2stage_uidNarZakazPosition" on "CRS_nar_zakaz_position2stage" ("uidNarZakazPosition");

-- План-факт выполнения позиции на этапе по дням
create table "CRS_nar_zakaz_position_day" (
  "dbid" uuid not null,
  "uidNarZakazPosition2Stage" uuid not null references "CRS_nar_zakaz_position2stage" ("dbid"),
  "day" timestamp not null,
  "positionValue" double precision,
  primary key ("dbid")
);

create index "IX_CRS_nar_zakaz_position_day_uidNarZakazPosition2Stage" on "CRS_nar_zakaz_position_day" ("uidNarZakazPosition2Stage");

-- Привязка наряд-заказа к объекту (скважине): у объекта не более одного наряд-заказа.
-- Уникальный "uidObject" - ключ InsertOrUpdate в NzHelper.AddOrBindNarZakaz (on conflict ("uidObject")).
create table "CRS_nar_zakaz2object" (
  "dbid" uuid not null,
  "uidObject" uuid not null,
  "uidNarZakaz" uuid not null references "CRS_nar_zakaz" ("dbid"),
  primary key ("dbid"),
  unique ("uidObject")
);

create index "IX_CRS_nar_zakaz2object_uidNarZakaz" on "CRS_nar_zakaz2object" ("uidNarZakaz");

-- Затраты скважины наряд-заказа по комплексам работ: сумма объем x цена
-- (то же, что NzHelper.GetNzWellComplexCostQuery)
create view "CRS_iv_nz_well" as
select p."uidNarZakazWell",
       p."complexName",
       sum(ps."positionValue" * p."servicePrice") as "Ammount"
  from "CRS_nar_zakaz_position2stage" ps
  join "CRS_nar_zakaz_position" p on p."dbid" = ps."uidNarZakazPosition"
  join "CRS_nar_zakaz_stage" s on s."dbid" = ps."uidNarZakazStage"
 group by p."uidNarZakazWell", p."complexName";
