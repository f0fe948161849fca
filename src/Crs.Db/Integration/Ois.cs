using LinqToDB;
using LinqToDB.Mapping;

namespace Crs.Db
{
  /// <summary>
  /// Скважина из OIS Production
  /// </summary>
  public class CRS_ois_well
  {
    /// <summary>Идентификатор скважины OIS (CRS_velnenix_well.uidProduction)</summary>
    [PrimaryKey]
    public string wellId { get; set; }
    /// <summary>ДЗО OIS</summary>
    public string dzoId { get; set; }
    /// <summary>
    /// Stored as text from OIS, with no link to a field table.
    /// </summary>
    public string localityName { get; set; }
    /// <summary>Куст; пусто или "0" — скважина вне куста</summary>
    public string clusterName { get; set; }
    public string wellName { get; set; }
  }

  /// <summary>
  /// Ствол скважины из OIS Production
  /// </summary>
  public class CRS_ois_wellbore
  {
    /// <summary>
    /// One well can have many wellbores, joined by wellId.
    /// </summary>
    [PrimaryKey]
    public string wellboreId { get; set; }
    /// <summary>Скважина OIS (CRS_ois_well.wellId)</summary>
    public string wellId { get; set; }
    public string wellboreName { get; set; }
  }

  public partial class CrsContext
  {
    /// <summary>
    /// Well and wellbore are separate tables. Join them on wellId.
    /// </summary>
    public ITable<CRS_ois_well> CRS_ois_well => this.GetTable<CRS_ois_well>();
    public ITable<CRS_ois_wellbore> CRS_ois_wellbore => this.GetTable<CRS_ois_wellbore>();
  }
}
