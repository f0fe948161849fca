namespace crs.Api
{
  /// <summary>
  ///   Вид договорного документа
  /// </summary>
  public enum ContractType
  {
    /// <summary>
    ///   Договор
    /// </summary>
    Договор = 0,

    /// <summary>
    ///   Дополнительное соглашение
    /// </summary>
    ДС = 1,
  }
}
