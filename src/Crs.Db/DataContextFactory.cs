/*
 * Creates the CRS, UDP and RDTS database contexts, and the caller owns each returned connection
 * and must dispose it. An RDTS context can be pointed at one wellbore's own database.
 * GetConnectionString resolves a named entry from the application configuration.
 */
using System;
using System.Configuration;
using System.Security.Principal;
using Crs.Db.Rdts;

namespace Crs.Db
{
  /// <summary>
  /// Создает контексты баз данных по строкам подключения из конфигурации
  /// </summary>
  public static class DataContextFactory
  {
    public const string CrsConnectionStringName = "DraledexDatabaseServer";
    public const string UdpsysConnectionStringName = "DraledexDatabaseServer.Sys";
    public const string RdtsConnectionStringName = "DraledexDatabaseServer.Rdts";

    public static CrsContext CreateCrsContext(IIdentity identity = null)
    {
      return new CrsContext();
    }

    public static UdpContext CreateUdpsysContext()
    {
      return new UdpContext();
    }

    /// <summary>
    /// Контекст RDTS; для ствола — его собственная база данных
    /// </summary>
    public static RdtsContext CreateRdtsContext(Guid? wellboreId)
    {
      var ctx = new RdtsContext();
      // With no wellbore, the context keeps the database named in its connection string.
      if (wellboreId != null)
      {
        ctx.SetDefaultDatabase(wellboreId.Value);
      }
      return ctx;
    }

    internal static ConnectionStringSettings GetConnectionString(string name)
    {
      // A missing entry throws ConfigurationErrorsException with the key in its message, so
      // callers never receive null.
      return ConfigurationManager.ConnectionStrings[name]
             ?? throw new ConfigurationErrorsException($"Не задана строка подключения {name}");
    }
  }
}
