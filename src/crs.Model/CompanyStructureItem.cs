using System;

namespace crs.model
{
  /// <summary>
  ///   Объект структуры компании (месторождение, куст, скважина) в плоском списке
  /// </summary>
  public class CompanyStructureItem
  {
    public Guid dbid { get; set; }
    public string name { get; set; }

    /// <summary>
    ///   Тип объекта (v_company_structure.OilField, well_cluster, well, ...)
    /// </summary>
    public Guid uidType { get; set; }

    /// <summary>
    /// Parent object in the same structure; null when the item has no parent.
    /// </summary>
    public Guid? uidParent { get; set; }
    public DateTime? timeCreation { get; set; }
  }
}
