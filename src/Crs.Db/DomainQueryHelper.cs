using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using crs.Helpers;

namespace Crs.Db
{
  /// <summary>
  /// Запросы к доменным таблицам с учетом прав пользователя
  /// </summary>
  public static class DomainQueryHelper
  {
    public static class Acl
    {
      /// <summary>
      /// Пользователям головного офиса доступны все ДЗО
      /// </summary>
      public static bool UseCeresWay { get; set; }
    }

    /// <summary>
    /// Скважины ДЗО, доступных пользователю
    /// </summary>
    public static IQueryable<CRS_velnenix_well> GetTableVelnenixWell(this CrsContext ctx, IIdentity identity,
      Expression<Func<CRS_velnenix_well, bool>> predicate = null)
    {
      IQueryable<CRS_velnenix_well> query = ctx.CRS_velnenix_well;
      // A null identity skips the company filter, and wells of every ДЗО are returned.
      if (identity != null)
      {
        var allowedDzos = CrsDataHelper.GetAllowedDzo(identity);
        // The list of allowed ДЗО is sent to the database as an IN list. An empty list returns no
        // wells.
        query = query.Where(f => allowedDzos.Contains(f.uidVelnenixCompany));
      }
      if (predicate != null)
      {
        // The caller's predicate is added after the access filter, so it can only narrow the
        // result.
        query = query.Where(predicate);
      }
      return query;
    }
  }

  /// <summary>
  /// Права пользователя на ДЗО и бизнес-единицы SAP
  /// </summary>
  public sealed class ACL
  {
    private readonly Guid[] _dzos;
    private readonly string[] _sapBes;

    public ACL(IEnumerable<Guid> dzos, IEnumerable<string> sapBes)
    {
      // A null sequence throws. Duplicate ДЗО are dropped.
      _dzos = dzos.Distinct().ToArray();
      // Blank codes are dropped. "be1" and "BE1" count as one code, and the first spelling is
      // kept.
      _sapBes = sapBes.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();
    }

    public IEnumerable<Guid> GetAllowedDzos()
    {
      return _dzos;
    }

    public IEnumerable<string> GetAllowedSapBes()
    {
      return _sapBes;
    }
  }
}
