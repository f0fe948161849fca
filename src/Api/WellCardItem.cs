using System;
using System.Collections.Generic;

namespace crs.Api
{
  /// <summary>
  ///   Карточка скважины
  /// </summary>
  public class WellCardItem
  {
    public string LocalityName { get; set; }
    public string ClusterName { get; set; }
    public string WellName { get; set; }
    public DateTime? DrillBegin { get; set; }
    public DateTime? DrillEnd { get; set; }
    public DateTime? ExplorationBegin { get; set; }
    public DateTime? ExplorationEnd { get; set; }
    public DateTime? VnrBegin { get; set; }
    public DateTime? VnrEnd { get; set; }
    public DateTime? ExploitationBegin { get; set; }
    public string DrillRig { get; set; }

    /// <summary>
    ///   Подрядчики по линиям сервиса
    /// </summary>
    public WellContractorLineInfo[] Contractors { get; set; }

    /// <summary>
    ///   Буровой подрядчик
    /// </summary>
    public string DrillingContractor { get; set; }

    /// <summary>
    ///   Разрешительные документы
    /// </summary>
    public RdItem[] RdDocs { get; set; }

    /// <summary>
    ///   Проектно-сметная документация
    /// </summary>
    public PsdItem[] PsdDocs { get; set; }

    /// <summary>
    ///   Документы ЭДО
    /// </summary>
    public EdsItem[] EdsDocs { get; set; }

    /// <summary>
    ///   Физические показатели
    /// </summary>
    public ParameterOut[] Parameters { get; set; }

    /// <summary>
    ///   Финансовые показатели
    /// </summary>
    public ParameterOut[] FinParameters { get; set; }

    /// <summary>
    ///   НПВ по причинам и виновникам
    /// </summary>
    public List<WellNpvItem> Npv { get; set; }

    /// <summary>
    ///   НПВ всего, сут.
    /// </summary>
    public double NpvDuration { get; set; }

    /// <summary>
    ///   Доля НПВ во времени строительства, %
    /// </summary>
    public double NpvPc { get; set; }

    /// <summary>
    ///   Время бурения, сут.
    /// </summary>
    public double NpvDrillingDurationTotal { get; set; }

    /// <summary>
    ///   Цель бурения
    /// </summary>
    public string DrillType { get; set; }

    /// <summary>
    ///   Профиль скважины по ДН-7
    /// </summary>
    public string Dn7Type { get; set; }

    /// <summary>
    ///   Подтип скважины по ДН-7
    /// </summary>
    public string Dn7SubType { get; set; }

    /// <summary>
    ///   Категория скважины
    /// </summary>
    public string CategoryType { get; set; }

    /// <summary>
    ///   Договоры по скважине
    /// </summary>
    public CardAgreementInfo[] WellAgreements { get; set; }

    /// <summary>
    ///   Затраты SAP по скважине
    /// </summary>
    public BenchItem[] BenchItems { get; set; }

    /// <summary>
    ///   Элементы СПП скважины через ";"
    /// </summary>
    public string SppId { get; set; }

    /// <summary>
    ///   Подрядчик скважины
    /// </summary>
    public class WellContractorInfo
    {
      public Guid ContractorId { get; set; }
      public string ContractorName { get; set; }
      public string ContractorAbbrName { get; set; }
      public string ContractorReducedName { get; set; }
    }

    /// <summary>
    ///   Подрядчик скважины по линии сервиса
    /// </summary>
    public class WellContractorLineInfo : WellContractorInfo
    {
      public Guid LineId { get; set; }
      public string LineName { get; set; }
    }

    /// <summary>
    ///   НПВ по причине (уровни дерева причин), виновнику и линии сервиса
    /// </summary>
    public class WellNpvItem
    {
      public Guid LostTimeReasonId { get; set; }
      public string ReasonLevel1 { get; set; }
      public string ReasonLevel2 { get; set; }
      public string ReasonLevel3 { get; set; }
      public string ReasonLevel4 { get; set; }
      public Guid? CauserCompanyId { get; set; }
      public string CauserCompanyName { get; set; }
      public Guid? CauserCompanyLineId { get; set; }
      public string CauserCompanyLineName { get; set; }

      /// <summary>
      ///   Продолжительность, сут.
      /// </summary>
      public double Duration { get; set; }
    }
  }
}
