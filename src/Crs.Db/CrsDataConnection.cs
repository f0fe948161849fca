using LinqToDB.Data;

namespace Crs.Db
{
  /// <summary>
  /// Подключение к базам CRS и UDP_SYS: BeginTransaction при незавершенной транзакции начинает новую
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
      // Any pending transaction is disposed without a commit, so its uncommitted work is rolled
      // back. Starting a second transaction discards the first instead of nesting or throwing.
      DisposeTransaction();
      return base.BeginTransaction();
    }
  }
}
