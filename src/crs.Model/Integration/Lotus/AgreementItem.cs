using System;

namespace crs.model.Integration.Lotus
{
  /// <summary>
  /// Договор из СЭД Lotus, принимаемый веб-службой интеграции СЭД (переносится в CRS_doc_contract и CRS_doc_object)
  /// </summary>
  public class AgreementItem
  {
    /// <summary>Идентификатор документа Lotus</summary>
    public string DocumentId { get; set; }
    /// <summary>Идентификатор базового документа (для приложений и доп. соглашений)</summary>
    public string BaseDocumentId { get; set; }
    /// <summary>Номер договора</summary>
    public string ExternalID { get; set; }
    public string DocumentTypeName { get; set; }
    /// <summary>Ссылка на документ в Lotus</summary>
    public string LotusUrl { get; set; }
    /// <summary>Код БЕ (ДЗО) SAP подразделения</summary>
    public string BranchCode { get; set; }
    public string BranchName { get; set; }
    /// <summary>Код услуги по классификатору КТ-020</summary>
    public string Code_KT020 { get; set; }
    public string ServiceName { get; set; }
    /// <summary>Контрагент</summary>
    public string Contragent { get; set; }
    public DateTime SignDate { get; set; }
    public DateTime DzoSignDate { get; set; }
    public DateTime ContractorSignDate { get; set; }
    public DateTime BeginDate { get; set; }
    public DateTime EndDate { get; set; }
    public string DurationType { get; set; }
    public bool? IsClosed { get; set; }
    /// <summary>Стоимость без НДС</summary>
    public double? ValueNoNDS { get; set; }
    /// <summary>Стоимость с НДС</summary>
    public double? ValueWithNDS { get; set; }
    /// <summary>Сумма НДС</summary>
    public double? Nds { get; set; }
  }
}
