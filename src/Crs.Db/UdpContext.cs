/*
 * Data connection to the UDP_SYS database: the parameterless constructor uses the named connection
 * string, while the other takes a raw connection string and borrows the provider name from the
 * configured UDP_SYS entry.
 */
using System.Configuration;
using System.Linq;
using LinqToDB;
using LinqToDB.Data;

namespace Crs.Db
{
  /// <summary>
  /// База данных UDP_SYS: пользователи, профили, модули, журналы
  /// </summary>
  public partial class UdpContext : CrsDataConnection
  {
    public UdpContext() : base(DataContextFactory.UdpsysConnectionStringName)
    {
    }

    public UdpContext(string connectionString) : base(Settings.ConnectionStrings.DB_UdpSys.ProviderName, connectionString)
    {
    }

    public ITable<udp_Users> udp_Users => this.GetTable<udp_Users>();
    public ITable<udp_Modules> udp_Modules => this.GetTable<udp_Modules>();
    public ITable<udp_IntegrationLog> udp_IntegrationLog => this.GetTable<udp_IntegrationLog>();

    /// <summary>
    /// Настройки подключения к UDP_SYS из конфигурации
    /// </summary>
    public static class Settings
    {
      public static class ConnectionStrings
      {
        /// <summary>
        /// Expression-bodied, so each read looks up configuration anew and builds a new
        /// ConnectionSetting.
        /// </summary>
        public static ConnectionSetting DB_UdpSys =>
          new ConnectionSetting(DataContextFactory.GetConnectionString(DataContextFactory.UdpsysConnectionStringName));
      }

      public sealed class ConnectionSetting
      {
        /// <summary>
        /// Internal constructor: only code in this assembly, such as DB_UdpSys, creates settings.
        /// </summary>
        internal ConnectionSetting(ConnectionStringSettings settings)
        {
          ProviderName = settings.ProviderName;
          BaseConnectionString = settings.ConnectionString;
        }

        public string ProviderName { get; }
        public string BaseConnectionString { get; }
      }
    }

    /// <summary>
    /// Действующие пользователи
    /// </summary>
    public IQueryable<udp_Users> GetActiveUsersQuery()
    {
      // Returns an unexecuted query; callers can filter or project further before it runs against
      // the database.
      return udp_Users.Where(f => f.isActive);
    }
  }
}
