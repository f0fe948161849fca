namespace crs.Api
{
  /// <summary>
  ///   Основной договор СЭД Lotus для карточек вместе с приложениями, протоколами и доп. соглашениями
  /// </summary>
  public class AgreementItem : AdditionalAgreementItem
  {
    /// <summary>
    ///   Приложения, протоколы и доп. соглашения (по дате подписания и началу действия)
    /// </summary>
    public AdditionalAgreementItem[] LinkedDocs { get; set; }

    public int linkedDocsCount { get; set; }
  }
}
