/*
 * Holds fixed module ids and names, a process-wide registry mapping ids to names that starts
 * empty, and named sets of role strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Crs.Db
{
  /// <summary>
  /// Модули (приложения) CRS, от имени которых пишется журнал udp_Log
  /// </summary>
  public static class CeresModule
  {
    /// <summary>
    /// Only the web and service ids have matching name constants here.
    /// </summary>
    public static readonly Guid WebId = new Guid("5E0E1C5C-8E4B-4C53-A1C2-1F6E2D3B4A01");
    public const string WebName = "CRS: веб-приложение";
    public static readonly Guid SvcId = new Guid("5E0E1C5C-8E4B-4C53-A1C2-1F6E2D3B4A02");
    public const string SvcName = "CRS: служба";
    public static readonly Guid AgreementServiceAppId = new Guid("5E0E1C5C-8E4B-4C53-A1C2-1F6E2D3B4A03");
    public static readonly Guid SapTransactionServiceAppId = new Guid("5E0E1C5C-8E4B-4C53-A1C2-1F6E2D3B4A04");
    public static readonly Guid DrillProjectAppId = new Guid("5E0E1C5C-8E4B-4C53-A1C2-1F6E2D3B4A05");
  }

  /// <summary>
  /// Зарегистрированные модули: id → имя
  /// </summary>
  public static class Modules
  {
    /// <summary>
    /// The registry is shared by every caller. Indexer writes replace an existing name. Add through
    /// this IDictionary interface throws on a duplicate id.
    /// </summary>
    public static readonly IDictionary<Guid, string> Items = new ConcurrentDictionary<Guid, string>();
  }

  /// <summary>
  /// Наборы ролей
  /// </summary>
  public static class MidanoRoles
  {
    public static readonly IEnumerable<string> Admins = new[] { "MIDANO_ADMIN" };
    /// <summary>
    /// Opers is a subset of AdvOpers, and CRS_REPORT_READER appears in all three non-admin sets, so
    /// these sets overlap rather than form ranks.
    /// </summary>
    public static readonly IEnumerable<string> AdvOpers = new[] { "CRS_PHYSIC_READER", "CRS_PHYSIC_WRITER", "CRS_PLAN_READER", "CRS_REPORT_READER" };
    public static readonly IEnumerable<string> Opers = new[] { "CRS_PHYSIC_READER", "CRS_REPORT_READER" };
    public static readonly IEnumerable<string> Users = new[] { "CRS_FIN_READER", "CRS_REPORT_READER" };
  }
}
