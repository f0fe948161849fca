using System;
using System.Linq;
using LinqToDB;
using LinqToDB.Data;
using Crs.Db.Rdts.Tables;

namespace Crs.Db.Rdts
{
  /// <summary>
  /// Данные RDTS: у каждого ствола своя база данных
  /// </summary>
  public class RdtsContext : DataConnection
  {
    public RdtsContext() : base(DataContextFactory.RdtsConnectionStringName)
    {
    }

    public ITable<DATA_TIMEINDEX> DATA_TIMEINDEX => this.GetTable<DATA_TIMEINDEX>();
    public ITable<DATA_TIMESEEK> DATA_TIMESEEK => this.GetTable<DATA_TIMESEEK>();

    /// <summary>
    /// Имя базы данных ствола
    /// </summary>
    public static string GetDbName(Guid wellboreId)
    {
      // Format "N" gives 32 lowercase hex digits with no hyphens. The name is therefore 37
      // characters, within PostgreSQL's 63-character identifier limit, and needs no quoting.
      return "rdts_" + wellboreId.ToString("N");
    }

    public bool IsDbExists(Guid wellboreId)
    {
      var name = GetDbName(wellboreId);
      // count(*) is bigint in PostgreSQL, so it is cast to int for Query<int>. The name goes in as
      // a parameter, not as SQL text.
      return this.Query<int>("select count(*)::int from pg_database where datname = :name", new DataParameter("name", name)).Single() > 0;
    }

    /// <summary>
    /// Переключает подключение на базу данных ствола
    /// </summary>
    public void SetDefaultDatabase(Guid wellboreId)
    {
      // Switches this context's open connection, so all later queries go to the wellbore database.
      // Check IsDbExists first, because switching to a missing database fails.
      OpenDbConnection().ChangeDatabase(GetDbName(wellboreId));
    }
  }
}
