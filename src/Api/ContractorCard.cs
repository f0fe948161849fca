using System;

namespace crs.Api
{
  /// <summary>
  ///   Карточка подрядчика
  /// </summary>
  public class ContractorCard
  {
    /// <summary>
    ///   Наименование подрядчика
    /// </summary>
    public string CompanyName { get; set; }

    /// <summary>
    ///   Линии (виды сервиса) подрядчика
    /// </summary>
    public LineInfo[] LineInfos { get; set; }

    /// <summary>
    ///   Затраты SAP по договорам подрядчика
    /// </summary>
    public BenchItem[] BenchSummary { get; set; }

    /// <summary>
    ///   Затраты SAP по скважинам
    /// </summary>
    public WellBenchItem[] BenchWells { get; set; }

    /// <summary>
    ///   Месторождения, на которых работал подрядчик
    /// </summary>
    public LocalityInfo[] Localities { get; set; }

    /// <summary>
    ///   Сумма затрат, руб.
    /// </summary>
    public decimal AmountTotal { get; set; }

    /// <summary>
    ///   Линия (вид сервиса) подрядчика
    /// </summary>
    public class LineInfo
    {
      public Guid? LineId { get; set; }
      public string LineName { get; set; }
      public string LineAbbr { get; set; }

      /// <summary>
      ///   Цель бурения
      /// </summary>
      public string DrillType { get; set; }

      /// <summary>
      ///   Время бурения, сут.
      /// </summary>
      public double TotalDurationDays { get; set; }

      /// <summary>
      ///   НПВ по вине подрядчика, сут.
      /// </summary>
      public double TotalNpvDays { get; set; }

      /// <summary>
      ///   НПВ по причинам
      /// </summary>
      public NpvItem[] Npv { get; set; }

      /// <summary>
      ///   Количество буровых установок
      /// </summary>
      public int DrillRigCount { get; set; }

      /// <summary>
      ///   Оборудование (буровые установки) по месторождениям
      /// </summary>
      public EquipmentInfo[] Equipment { get; set; }

      /// <summary>
      ///   Физические показатели
      /// </summary>
      public ParameterOut[] Parameters { get; set; }

      /// <summary>
      ///   Затраты по договорам и категориям
      /// </summary>
      public CostItem[] FinParameters { get; set; }

      /// <summary>
      ///   Договоры Lotus
      /// </summary>
      public AgreementItem[] Agreements { get; set; }

      /// <summary>
      ///   Договоры из карточек договоров
      /// </summary>
      public CardAgreementInfo[] CardAgreements { get; set; }

      /// <summary>
      ///   Количество действующих договоров
      /// </summary>
      public int ActualAgreementCount { get; set; }

      /// <summary>
      ///   Стоимость действующих договоров
      /// </summary>
      public decimal ActualAgreementCost { get; set; }

      /// <summary>
      ///   Количество пробуренных скважин
      /// </summary>
      public int DrilledWellsCount { get; set; }

      /// <summary>
      ///   НПВ по причине
      /// </summary>
      public class NpvItem
      {
        public Guid LostTimeReasonId { get; set; }
        public string ReasonName { get; set; }
        public string ReasonAbbrValue { get; set; }

        /// <summary>
        ///   Продолжительность, с
        /// </summary>
        public double Duration { get; set; }
      }

      /// <summary>
      ///   Оборудование на месторождении
      /// </summary>
      public class EquipmentInfo
      {
        public string EquipmentName { get; set; }
        public string LocalityName { get; set; }
        public int Count { get; set; }
      }

      /// <summary>
      ///   Затраты по договору и категории затрат SAP
      /// </summary>
      public class CostItem
      {
        /// <summary>
        ///   Номер договора (внутренний договор SAP)
        /// </summary>
        public string ContractId { get; set; }

        /// <summary>
        ///   Валюта платежа по договору
        /// </summary>
        public string ContractPaymentCurrency { get; set; }

        public Guid? CategoryId { get; set; }
        public string CategoryName { get; set; }
        public Guid? SubCategoryId { get; set; }
        public string SubCategoryName { get; set; }

        /// <summary>
        ///   Услуга ЕКУБРД
        /// </summary>
        public string EkubrdService { get; set; }

        /// <summary>
        ///   Сумма, руб.
        /// </summary>
        public double Ammount { get; set; }
      }
    }

    /// <summary>
    ///   Месторождение, на котором работал подрядчик
    /// </summary>
    public class LocalityInfo
    {
      public Guid LocalityId { get; set; }
      public string LocalityName { get; set; }
      public Guid DzoId { get; set; }
      public string DzoName { get; set; }
    }
  }
}
