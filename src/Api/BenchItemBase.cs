namespace crs.Api
{
  /// <summary>
  ///   Строка затрат по договору: договор, поставщик SAP, ссылка на договор в Lotus
  /// </summary>
  public class BenchItemBase
  {
    /// <summary>
    ///   Номер договора
    /// </summary>
    public string ContractId { get; set; }

    /// <summary>
    ///   Код поставщика SAP
    /// </summary>
    public string ContractorId { get; set; }

    /// <summary>
    ///   Ссылка на договор в Lotus
    /// </summary>
    public string LotusLink { get; set; }

    /// <summary>
    ///   Поставщик SAP сопоставлен с организацией Velnenix
    /// </summary>
    public bool HasSapVelnenixRelation { get; set; }
  }
}
