using System;
using Crs.Db;

namespace crs.Api
{
  /// <summary>
  ///   Показатель графика аналитики
  /// </summary>
  public class ChartParameterInfo
  {
    /// <summary>
    ///   Код показателя
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    ///   Наименование показателя
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///   Единица измерения
    /// </summary>
    public string Uom { get; set; }

    /// <summary>
    ///   Тип значения (финансовые показатели — денежные)
    /// </summary>
    public ParameterOut.ParamValueTypeEnum strType { get; set; } = ParameterOut.ParamValueTypeEnum.Currency;

    /// <summary>
    ///   Расчетные наборы SAP, затраты по которым составляют показатель (null — все)
    /// </summary>
    public Guid[] SetsIds { get; set; }

    /// <summary>
    ///   Профиль скважин, по которым считается показатель (null — все)
    /// </summary>
    public Dn7WellTypeEnum? ProfileType { get; set; }

    /// <summary>
    ///   Служебный показатель, не выводится в списке
    /// </summary>
    public bool Hidden { get; set; }
  }
}
