namespace crs.model.Integration.Sap
{
  /// <summary>
  /// Договор (доп. соглашение) из пакета SAP BW; имена полей — как в SAP
  /// </summary>
  public class BwModel
  {
    public string RequestId { get; set; }
    /// <summary>Номер договора</summary>
    public string ZZDOG_NUM { get; set; }
    /// <summary>Балансовая единица (код БЕ)</summary>
    public string ZZBUKRS { get; set; }
    /// <summary>Номер документа</summary>
    public string DOKNR { get; set; }
    /// <summary>Номер родительского документа</summary>
    public string PRENR { get; set; }
    /// <summary>Код поставщика</summary>
    public string ZZLIFNR { get; set; }
    /// <summary>Наименование поставщика</summary>
    public string ZZLIFNR_NAME { get; set; }
    /// <summary>Вид документа</summary>
    public string ZZVID_DOP_T { get; set; }
    /// <summary>Дата подписания (yyyy-MM-dd)</summary>
    public string ZDATUM_SIGNER { get; set; }
    /// <summary>Дата начала (yyyy-MM-dd)</summary>
    public string ZBEGIN { get; set; }
    /// <summary>Дата окончания (yyyy-MM-dd)</summary>
    public string ZEND { get; set; }
    /// <summary>Стоимость с НДС</summary>
    public string ZZDOG_COST { get; set; }
    /// <summary>Стоимость без НДС</summary>
    public string ZZDOG_COST_N { get; set; }
    /// <summary>Ставка НДС, %</summary>
    public string ZSTAVKA_NDS { get; set; }
    /// <summary>Валюта договора</summary>
    public string WAERS { get; set; }
    /// <summary>Валюта расчетов</summary>
    public string WAERS_PAY { get; set; }
    /// <summary>Признак удаления ("X")</summary>
    public string LOEDK { get; set; }
  }
}
