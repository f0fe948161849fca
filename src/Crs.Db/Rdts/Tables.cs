using System;
using LinqToDB.Mapping;

namespace Crs.Db.Rdts.Tables
{
  /// <summary>
  /// Индекс времени записи RDTS
  /// </summary>
  public class DATA_TIMEINDEX
  {
    [PrimaryKey]
    public int IdIndex { get; set; }
    public DateTime TimePoint { get; set; }
  }

  /// <summary>
  /// Значения параметров по индексу времени
  /// </summary>
  public class DATA_TIMESEEK
  {
    /// <summary>
    /// Composite key in the order IdIndex, IdFile. IdIndex matches DATA_TIMEINDEX.IdIndex, giving
    /// one value per file per time point.
    /// </summary>
    [PrimaryKey(0)]
    public int IdIndex { get; set; }
    [PrimaryKey(1)]
    public int IdFile { get; set; }
    public double? OtherPoint { get; set; }
  }
}
