/*
 * Typed linq2db connection to the CRS database. Each table property calls GetTable anew on every
 * read, which gives a lazily executed query root. Queries run on this connection only when they
 * are enumerated. The same partial class is extended with more tables in the document, drill-plan
 * and CMS entity files.
 */
using LinqToDB;
using LinqToDB.Data;

namespace Crs.Db
{
  /// <summary>
  /// База данных CRS
  /// </summary>
  public partial class CrsContext : CrsDataConnection
  {
    /// <summary>
    /// Opens the configuration entry named by DataContextFactory.CrsConnectionStringName.
    /// </summary>
    public CrsContext() : base(DataContextFactory.CrsConnectionStringName)
    {
    }

    /// <summary>
    /// Takes the provider and connection string directly, bypassing application configuration.
    /// </summary>
    public CrsContext(string providerName, string connectionString) : base(providerName, connectionString)
    {
    }

    public ITable<CRS_velnenix_well> CRS_velnenix_well => this.GetTable<CRS_velnenix_well>();
    public ITable<CRS_velnenix_well_contractor> CRS_velnenix_well_contractor => this.GetTable<CRS_velnenix_well_contractor>();
    public ITable<crs.Helpers.CRS_well_stat_by_set> CRS_well_stat_by_set => this.GetTable<crs.Helpers.CRS_well_stat_by_set>();
    public ITable<wsr_losttime_incident> wsr_losttime_incident => this.GetTable<wsr_losttime_incident>();
    public ITable<REF_losttime_reason> REF_losttime_reason => this.GetTable<REF_losttime_reason>();
    public ITable<REF_company> REF_company => this.GetTable<REF_company>();
    public ITable<REF_v_company> REF_v_company => this.GetTable<REF_v_company>();
    public ITable<REF_company_line> REF_company_line => this.GetTable<REF_company_line>();
    public ITable<REF_operator> REF_operator => this.GetTable<REF_operator>();
    public ITable<DB_map> DB_map => this.GetTable<DB_map>();
  }
}
