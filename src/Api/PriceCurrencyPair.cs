namespace crs.Api
{
  /// <summary>
  ///   Сумма в валюте
  /// </summary>
  public class PriceCurrencyPair
  {
    public PriceCurrencyPair()
    {
    }

    public PriceCurrencyPair(double price, string currency)
    {
      Price = price;
      Currency = currency;
    }

    public double Price { get; set; }

    /// <summary>
    ///   Код валюты (RUB, USD, ...)
    /// </summary>
    public string Currency { get; set; }
  }
}
