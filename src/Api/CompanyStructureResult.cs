using System.Collections.Generic;

namespace crs.Api
{
  /// <summary>
  ///   Дерево структуры компании: месторождения - площади - кусты - скважины
  /// </summary>
  public class CompanyStructureResult
  {
    /// <summary>
    ///   Время построения, с
    /// </summary>
    public int buildTime { get; set; }

    /// <summary>
    ///   Дерево по названиям
    /// </summary>
    public List<CompanyStructureResultItem> data { get; set; }

    /// <summary>
    ///   Дерево по названиям с идентификаторами объектов
    /// </summary>
    public List<CompanyStructureResultItem> data2 { get; set; }
  }

  /// <summary>
  ///   Узел дерева структуры компании
  /// </summary>
  public class CompanyStructureResultItem
  {
    /// <summary>
    /// Node name shown in the tree. The object's identifier, when the tree carries one, is kept
    /// apart in uidType.
    /// </summary>
    public string name { get; set; }

    /// <summary>
    ///   Дочерние узлы
    /// </summary>
    public List<CompanyStructureResultItem> value { get; set; }

    /// <summary>
    ///   Идентификатор объекта (строкой)
    /// </summary>
    public string uidType { get; set; }
  }
}
