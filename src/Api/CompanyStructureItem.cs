namespace crs.Api
{
  /// <summary>
  ///   Объект структуры компании (месторождение, куст, скважина, владелец) для выдачи по API:
  ///   тот же объект, что crs.model.CompanyStructureItem
  /// </summary>
  public class CompanyStructureItem : crs.model.CompanyStructureItem
  {
  }
}
