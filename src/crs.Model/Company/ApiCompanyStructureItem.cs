using System;

namespace crs.Api
{
  /// <summary>
  ///   Объект структуры компании (месторождение, куст, скважина, владелец) для выдачи по API
  /// </summary>
  public class CompanyStructureItem
  {
    public Guid dbid { get; set; }
    public string name { get; set; }

    /// <summary>
    ///   Тип объекта (v_company_structure.OilField, well_cluster, well, owner, ...)
    /// </summary>
    public Guid uidType { get; set; }

    public Guid? uidParent { get; set; }
    public DateTime? timeCreation { get; set; }
  }
}
