using System;
using crs.model.DrillPlanEditor.Plan;

namespace crs.DrillPlan
{
  /// <summary>
  ///   Работы справочника работ плана бурения (CRS_ref_work.dbid, CRS_drill_work.uidWork).
  ///   Атрибут <see cref="WorkKindAttribute"/> связывает работу с видом работы редактора плана
  ///   (см. CrsDataHelper.GetRefWorkId): на одно поле один вид, несколько полей могут нести одну работу.
  /// </summary>
  public static class RefWorkItems
  {
    /// <summary>
    ///   Вышкомонтажные работы (ВМР)
    /// </summary>
    [WorkKind(DrillPlanWorkKind.BuildingMerge)]
    public static readonly Guid Монтаж = new Guid("fd27e13f-f621-4e96-8091-37c6f21313b4");

    /// <summary>
    ///   Бурение скважины
    /// </summary>
    [WorkKind(DrillPlanWorkKind.DrillWell)]
    public static readonly Guid Бурение = new Guid("44a1bed7-36a7-4d75-98ba-871c49e561d0");

    /// <summary>
    ///   Бурение скважины в составе куста: та же работа "Бурение"
    /// </summary>
    [WorkKind(DrillPlanWorkKind.DrillClusterWell)]
    public static readonly Guid БурениеКустовойСкважины = Бурение;

    /// <summary>
    ///   Освоение скважины
    /// </summary>
    [WorkKind(DrillPlanWorkKind.BuildingGis)]
    public static readonly Guid Освоение = new Guid("5ae52790-b5b6-4d34-8875-16468c6d3f2b");

    /// <summary>
    ///   Вывод на режим (ВНР)
    /// </summary>
    [WorkKind(DrillPlanWorkKind.BuildingTest)]
    public static readonly Guid Внр = new Guid("796a86a9-3ec7-4bce-b19e-78d232c49e16");

    /// <summary>
    ///   Ввод скважины в эксплуатацию
    /// </summary>
    [WorkKind(DrillPlanWorkKind.DevelopmentStart)]
    public static readonly Guid ВводВЭксплуатацию = new Guid("1fbafbc8-1073-41e1-bfe8-6d19e0002230");

    /// <summary>
    ///   Мобилизация буровой установки на куст
    /// </summary>
    public static readonly Guid Мобилизация = new Guid("3639883f-091b-4807-8fbe-67d8bd09c3a4");

    /// <summary>
    ///   Демобилизация буровой установки с куста
    /// </summary>
    public static readonly Guid Демобилизация = new Guid("7bb00d81-1570-4131-8258-c96a19160207");

    /// <summary>
    ///   Строительство дорог к кусту
    /// </summary>
    public static readonly Guid СтроительствоДорог = new Guid("a4561279-9476-4764-a4db-70bfaf2bc72e");
  }
}
