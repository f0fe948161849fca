using System;

namespace crs.Api
{
  /// <summary>
  ///   Договор из карточки договоров SAP, относящийся к скважине или подрядчику
  /// </summary>
  public class CardAgreementInfo
  {
    /// <summary>
    ///   Номер договора
    /// </summary>
    public string AgreementId { get; set; }

    /// <summary>
    ///   Код поставщика SAP
    /// </summary>
    public string ContractorId { get; set; }

    /// <summary>
    ///   Элемент СПП
    /// </summary>
    public string SppId { get; set; }

    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }

    /// <summary>
    ///   Ссылка на договор в Lotus
    /// </summary>
    public string LotusLink { get; set; }
  }
}
