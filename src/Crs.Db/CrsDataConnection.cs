using LinqToDB.Data;

namespace Crs.Db
{
  /// <summary>
  /// Подключение к базам CRS и UDP_SYS: BeginTransaction ведет себя как в linq2db, для которого писался код
  /// </summary>
  public abstract class CrsDataConnection : DataConnection
  {
    protected CrsDataConnection(string configurationString) : base(configurationString)
    {
    }

    protected CrsDataConnection(string providerName, string connectionString) : base(providerName, connectionString)
    {
    }

    /// <summary>
    /// Незавершенная транзакция откатывается, и начинается новая
    /// </summary>
    public override DataConnectionTransaction BeginTransaction()
    {
      DisposeTransaction();
      return base.BeginTransaction();
    }
  }
}
