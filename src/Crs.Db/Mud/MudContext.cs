/*
 * Linq to DB connection to the mud database, built either from the named configuration entry or
 * from an explicit provider and connection string.
 */
using LinqToDB.Data;

namespace Mud.Db
{
  /// <summary>
  /// База данных буровых растворов (Mud)
  /// </summary>
  public partial class MudContext : DataConnection
  {
    public const string MudConnectionStringName = "DraledexDatabaseServer.Mud";

    public MudContext() : base(MudConnectionStringName)
    {
    }

    public MudContext(string providerName, string connectionString) : base(providerName, connectionString)
    {
    }
  }
}
