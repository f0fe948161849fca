-- Схема базы данных CRS для PostgreSQL: планы бурения (сущности src/Crs.Db/DrillPlan.cs).
-- Выполняется после core.sql.

-- Планы бурения. Документ плана - XML crs.model.DrillPlanEditor.Plan.DrillPlanDatas в "dataContent".
-- "status" - тип плана (crs.DrillPlan.DrillPlanType), "reviewStatus" - статус согласования
-- (DrillPlanStatus / DrillPlanStatusEnum), "uidKind" - вид плана (DrillPlanKind).
create table "CRS_drill_plan" (
  "dbid" uuid not null,
  "name" text,
  "year" integer not null,
  "status" integer not null,
  "reviewStatus" integer not null,
  "uidKind" integer not null,
  "uidCompany" uuid not null,
  "dataContent" text,
  "timeObsolete" timestamp,
  primary key ("dbid")
);

create view "CRS_v_drill_plan" as
  select "dbid", "name", "year", "status", "reviewStatus", "uidKind", "uidCompany", "dataContent", "timeObsolete"
  from "CRS_drill_plan";

-- Задания на бурение. Документ - XML crs.model.DrillTask.Task.DrillTaskDatas в "dataContent".
create table "CRS_drill_task" (
  "dbid" uuid not null,
  "dataContent" text,
  primary key ("dbid")
);

create view "CRS_v_drill_task" as
  select "dbid", "dataContent" from "CRS_drill_task";

-- Плановые скважины ("dbid" - DrillPlanWell.Id документа плана)
create table "CRS_ref_well" (
  "dbid" uuid not null,
  "name" text,
  "uidDrillPlan" uuid,
  "uidWSWell" uuid,
  "dn7kind" integer,
  "dn7type" integer,
  "uidFluidType" uuid,
  "uidNarZakazWell" uuid,
  "uidKind" uuid,
  "uidCategory" uuid,
  "offset" double precision,
  "hasPilot" boolean,
  "hydrofracturing" integer,
  "uidFormation" uuid,
  primary key ("dbid")
);

create index "IX_CRS_ref_well_uidWSWell" on "CRS_ref_well" ("uidWSWell");
create index "IX_CRS_ref_well_uidNarZakazWell" on "CRS_ref_well" ("uidNarZakazWell");

create table "CRS_ref_cluster" (
  "dbid" uuid not null,
  "name" text,
  "uidWSCluster" uuid,
  primary key ("dbid")
);

create table "CRS_ref_field" (
  "dbid" uuid not null,
  "value" text,
  "uidWSLocality" uuid,
  primary key ("dbid")
);

create table "CRS_ref_structure_company" (
  "dbid" uuid not null,
  "name" text,
  primary key ("dbid")
);

-- Справочник работ: идентификаторы - crs.DrillPlan.RefWorkItems
create table "CRS_ref_work" (
  "dbid" uuid not null,
  "value" text,
  primary key ("dbid")
);

insert into "CRS_ref_work" ("dbid", "value") values
  ('fd27e13f-f621-4e96-8091-37c6f21313b4', 'Монтаж'),
  ('44a1bed7-36a7-4d75-98ba-871c49e561d0', 'Бурение'),
  ('5ae52790-b5b6-4d34-8875-16468c6d3f2b', 'Освоение'),
  ('796a86a9-3ec7-4bce-b19e-78d232c49e16', 'ВНР'),
  ('1fbafbc8-1073-41e1-bfe8-6d19e0002230', 'Ввод в эксплуатацию'),
  ('3639883f-091b-4807-8fbe-67d8bd09c3a4', 'Мобилизация'),
  ('7bb00d81-1570-4131-8258-c96a19160207', 'Демобилизация'),
  ('a4561279-9476-4764-a4db-70bfaf2bc72e', 'Строительство дорог');

-- Помесячная статистика плановых скважин: проходка, м; длительности, сут
create table "CRS_drill_stat" (
  "uidWell" uuid not null,
  "year" integer not null,
  "month" integer not null,
  "penetration" double precision,
  "vmrDuration" double precision not null default 0,
  "drillingDuration" double precision not null default 0,
  "explorationDuration" double precision not null default 0,
  primary key ("uidWell", "year", "month")
);

-- Плановые работы по скважинам планов ("uidWork" - CRS_ref_work.dbid)
create table "CRS_drill_work" (
  "dbid" uuid not null,
  "uidDrillPlan" uuid,
  "uidWell" uuid,
  "uidWork" uuid not null,
  "beginDate" timestamp not null,
  "endDate" timestamp not null,
  primary key ("dbid")
);

create index "IX_CRS_drill_work_plan_well" on "CRS_drill_work" ("uidDrillPlan", "uidWell");

-- Интервалы работ бурения скважин (время и глубины начала и конца)
create table "wsr_drill_base_work" (
  "dbid" uuid not null,
  "uidVelnenixGtm" uuid not null,
  "uidStage" uuid,
  "uidLostTimeReason" uuid,
  "timeBegin" timestamp not null,
  "timeEnd" timestamp not null,
  "mdStart" real not null,
  "mdFinal" real not null,
  primary key ("dbid")
);

create view "wsr_v_drill_base_work" as
  select "dbid", "uidVelnenixGtm", "uidStage", "uidLostTimeReason", "timeBegin", "timeEnd", "mdStart", "mdFinal" from "wsr_drill_base_work";
