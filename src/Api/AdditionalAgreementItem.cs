using System;

namespace crs.Api
{
  /// <summary>
  ///   Договор СЭД Lotus для карточек (строится по CRS_doc_contract); без вложенных документов —
  ///   так выглядят приложения, протоколы и доп. соглашения основного договора
  /// </summary>
  public class AdditionalAgreementItem
  {
    /// <summary>
    ///   Идентификатор (CRS_doc_contract.dbid)
    /// </summary>
    public Guid objUID { get; set; }

    /// <summary>
    ///   Основной договор (CRS_doc_contract.uidParent)
    /// </summary>
    public Guid? uidParent { get; set; }

    /// <summary>
    ///   Идентификатор документа Lotus
    /// </summary>
    public string DocId { get; set; }

    /// <summary>
    ///   Идентификатор базового документа Lotus
    /// </summary>
    public string BaseDocId { get; set; }

    public string lotusID { get; set; }
    public string DocTypeName { get; set; }

    /// <summary>
    ///   Номер договора
    /// </summary>
    public string externalID { get; set; }

    /// <summary>
    ///   Ссылка на документ в Lotus
    /// </summary>
    public string link { get; set; }

    /// <summary>
    ///   ДЗО СМБ (строкой)
    /// </summary>
    public string branchUID { get; set; }
    public string branchName { get; set; }
    public string serviceCode { get; set; }
    public string serviceName { get; set; }
    public string contractorName { get; set; }

    public DateTime? signatureDate { get; set; }
    public DateTime? startDate { get; set; }
    public DateTime? finalDate { get; set; }
    public string durationType { get; set; }
    public bool? isClosed { get; set; }

    /// <summary>
    ///   Цена без НДС
    /// </summary>
    public double? price { get; set; }

    /// <summary>
    ///   Цена с НДС
    /// </summary>
    public double? priceVAT { get; set; }

    /// <summary>
    ///   Сумма НДС
    /// </summary>
    public double? vat { get; set; }

    /// <summary>
    ///   Валюта договора
    /// </summary>
    public string ContractCurrency { get; set; }

    /// <summary>
    ///   Сумма проводок SAP по договору
    /// </summary>
    public decimal? sapSum { get; set; }
  }
}
