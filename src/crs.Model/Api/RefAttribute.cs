namespace crs.model.Api
{
  /// <summary>
  ///   Описание атрибута (показателя) для справочника атрибутов API
  /// </summary>
  public class RefAttribute
  {
    public RefAttribute()
    {
    }

    public RefAttribute(string code, string title, string description, int kind = 0, string unit = null)
    {
      Code = code;
      Title = title;
      Description = description;
      Kind = kind;
      Unit = unit;
    }

    /// <summary>
    ///   Код атрибута
    /// </summary>
    public string Code { get; set; }

    /// <summary>
    ///   Заголовок
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    ///   Описание
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    ///   Вид атрибута: 0 - справочный, 1 - абсолютный показатель, 2 - относительный показатель
    /// </summary>
    public int Kind { get; set; }

    /// <summary>
    ///   Единица измерения
    /// </summary>
    public string Unit { get; set; }
  }
}
