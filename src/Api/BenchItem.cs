using System;

namespace crs.Api
{
  /// <summary>
  ///   Затраты SAP по скважине (сопоставление затрат, "бенч")
  /// </summary>
  public class BenchItem : BenchItemBase
  {
    /// <summary>
    ///   Скважина (ГТМ Velnenix), к которой отнесены затраты
    /// </summary>
    public Guid? VelnenixWellId { get; set; }

    /// <summary>
    ///   Расчетный набор
    /// </summary>
    public string SetName { get; set; }

    /// <summary>
    ///   Расчетный поднабор
    /// </summary>
    public string SubSetName { get; set; }

    public string CostCategoryName { get; set; }
    public string CostItemName { get; set; }
    public string WorkBreakdownStructureName { get; set; }

    /// <summary>
    ///   Сумма затрат, руб.
    /// </summary>
    public double Ammount { get; set; }

    /// <summary>
    ///   Вид договорного документа
    /// </summary>
    public ContractType ContractType { get; set; }

    /// <summary>
    ///   Валюта платежа по договору
    /// </summary>
    public string ContractPaymentCurrency { get; set; }

    /// <summary>
    ///   Цены договора с НДС по валютам
    /// </summary>
    public PriceCurrencyPair[] ContractPriceCurrencyPairsVAT { get; set; }

    /// <summary>
    ///   Скважина (ГТМ)
    /// </summary>
    public Guid? WellId { get; set; }

    /// <summary>
    ///   ДО (филиал)
    /// </summary>
    public Guid? BranchId { get; set; }

    /// <summary>
    ///   Куст
    /// </summary>
    public Guid? ClusterId { get; set; }

    /// <summary>
    ///   Подрядчик
    /// </summary>
    public Guid? CompanyId { get; set; }

    /// <summary>
    ///   Глубина начала работ, м
    /// </summary>
    public double? DepthStart { get; set; }

    /// <summary>
    ///   Глубина окончания работ, м
    /// </summary>
    public double? DepthFinish { get; set; }

    /// <summary>
    ///   Проходка, м
    /// </summary>
    public double? Distance { get; set; }

    /// <summary>
    ///   Проходка по данным подрядчика, м
    /// </summary>
    public double? DistanceOrig { get; set; }

    /// <summary>
    ///   Проходка без ВПБ, м
    /// </summary>
    public double? DistanceOrigExceptVpbDistance { get; set; }

    /// <summary>
    ///   Начало бурения
    /// </summary>
    public DateTime? DrillBegin { get; set; }

    /// <summary>
    ///   Окончание бурения
    /// </summary>
    public DateTime? DrillEnd { get; set; }

    /// <summary>
    ///   Продолжительность бурения, сут.
    /// </summary>
    public double? DrillingDuration { get; set; }

    /// <summary>
    ///   МНО ГИС
    /// </summary>
    public bool? IsMnoGis { get; set; }

    /// <summary>
    ///   Нефтяная скважина
    /// </summary>
    public bool? IsOilWell { get; set; }

    /// <summary>
    ///   Нефтяная скважина (по динамике)
    /// </summary>
    public bool? IsOilWellDynamic { get; set; }

    /// <summary>
    ///   Затраты можно распределять
    /// </summary>
    public bool? CanSpread { get; set; }

    /// <summary>
    ///   Внутренний договор категории
    /// </summary>
    public string CatInternalContract { get; set; }

    /// <summary>
    ///   Номер категории
    /// </summary>
    public string CatNumber { get; set; }

    /// <summary>
    ///   Вид работ категории
    /// </summary>
    public string CatWorkType { get; set; }

    /// <summary>
    ///   Код поставщика SAP
    /// </summary>
    public string Contractor { get; set; }

    /// <summary>
    ///   Линия бурения
    /// </summary>
    public Guid? DrillingLineId { get; set; }

    /// <summary>
    ///   Буровая установка
    /// </summary>
    public string DrillRig { get; set; }

    /// <summary>
    ///   Буровая установка (идентификатор)
    /// </summary>
    public Guid? DrillRigId { get; set; }

    /// <summary>
    ///   Цель бурения
    /// </summary>
    public string DrillType { get; set; }

    /// <summary>
    ///   ДЗО
    /// </summary>
    public Guid? DzoId { get; set; }

    /// <summary>
    ///   Наименование ДЗО
    /// </summary>
    public string DzoName { get; set; }

    /// <summary>
    ///   Краткое наименование ДЗО
    /// </summary>
    public string DzoShortName { get; set; }

    /// <summary>
    ///   Наименование подрядчика
    /// </summary>
    public string CompanyName { get; set; }

    /// <summary>
    ///   Краткое наименование подрядчика
    /// </summary>
    public string CompanyShortName { get; set; }

    /// <summary>
    ///   Месторождение (поле)
    /// </summary>
    public string FieldField { get; set; }

    /// <summary>
    ///   Месторождение (идентификатор поля)
    /// </summary>
    public Guid? FieldId { get; set; }

    /// <summary>
    ///   Месторождение
    /// </summary>
    public Guid? LocalityId { get; set; }

    /// <summary>
    ///   Наименование месторождения
    /// </summary>
    public string LocalityName { get; set; }

    /// <summary>
    ///   Номер буровой установки
    /// </summary>
    public string RigNumber { get; set; }

    /// <summary>
    ///   Скорость СПО
    /// </summary>
    public double? RoundTripSpeed { get; set; }

    /// <summary>
    ///   ГТМ Velnenix
    /// </summary>
    public Guid? VelnenixGtmId { get; set; }

    /// <summary>
    ///   Вид работ ДО
    /// </summary>
    public string BranchCatWorkType { get; set; }

    /// <summary>
    ///   Ствол
    /// </summary>
    public string Wellbore { get; set; }

    /// <summary>
    ///   Вид работ
    /// </summary>
    public string WorkType { get; set; }

    /// <summary>
    ///   Год бурения
    /// </summary>
    public int? YearOfDrilling { get; set; }

    /// <summary>
    ///   Глубина точки
    /// </summary>
    public double? PositionDepth { get; set; }

    /// <summary>
    ///   Широта
    /// </summary>
    public double? PositionLatitude { get; set; }

    /// <summary>
    ///   Долгота
    /// </summary>
    public double? PositionLongitude { get; set; }

    /// <summary>
    ///   Широта забоя
    /// </summary>
    public double? PositionLatitude2 { get; set; }

    /// <summary>
    ///   Долгота забоя
    /// </summary>
    public double? PositionLongitude2 { get; set; }

    /// <summary>
    ///   Каротаж
    /// </summary>
    public string PositionLogging { get; set; }

    /// <summary>
    ///   Фактическая глубина, м
    /// </summary>
    public double? DepthActual { get; set; }

    /// <summary>
    ///   Вид документа проводки
    /// </summary>
    public string TransactionDocType { get; set; }

    /// <summary>
    ///   Дата проводки
    /// </summary>
    public DateTime? TransactionDate { get; set; }

    /// <summary>
    ///   Идентификатор распределения
    /// </summary>
    public string SpreadId { get; set; }

    /// <summary>
    ///   Балансовая единица SAP
    /// </summary>
    public string DzoCode { get; set; }

    /// <summary>
    ///   Средняя стоимость
    /// </summary>
    public double? CostAvg { get; set; }

    /// <summary>
    ///   Сумма проводки
    /// </summary>
    public double? TransactionSum { get; set; }

    /// <summary>
    ///   Наименование поставщика
    /// </summary>
    public string ContractorName { get; set; }

    /// <summary>
    ///   Категория затрат
    /// </summary>
    public string Category { get; set; }

    /// <summary>
    ///   ИНН подрядчика
    /// </summary>
    public string CompanyInn { get; set; }

    /// <summary>
    ///   Позиция СПП
    /// </summary>
    public string GPNSPPosition { get; set; }

    /// <summary>
    ///   Начало действия договора
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    ///   Окончание действия договора
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    ///   Балансодержатель
    /// </summary>
    public string BalanceHolder { get; set; }

    /// <summary>
    ///   Год отнесения затрат
    /// </summary>
    public int? AttributionYear { get; set; }

    /// <summary>
    ///   Общая глубина бурения, м
    /// </summary>
    public double? TotalDrillingDepth { get; set; }

    /// <summary>
    ///   КСГФ
    /// </summary>
    public string KSGF { get; set; }
  }
}
