using System;
using System.Linq;
using System.Threading;

namespace Crs.Db.Integration
{
  /// <summary>
  /// CMS (профили сотрудников и карточки компаний): данные CMS в таблицах cms_* базы CRS
  /// </summary>
  public static class CmsHelper
  {
    /// <summary>
    /// Профили сотрудников компаний головной компании, выданные оператору для действия
    /// </summary>
    public static cms_OperProfile[] GetOperProfiles(Guid operatorId, Guid rootCompanyId, string operActionCode,
      CancellationToken cancellationToken = default)
    {
      // Cancellation is checked only before the query starts. A running query is not interrupted.
      cancellationToken.ThrowIfCancellationRequested();
      // A new context is opened per call and disposed on return.
      using (var ctx = DataContextFactory.CreateCrsContext())
      {
        // ToArray runs the query before the context is disposed. No match gives an empty array,
        // not null.
        return ctx.cms_OperProfile
          .Where(f => f.uidOperator == operatorId && f.uidRootCompany == rootCompanyId && f.operActionCode == operActionCode)
          .ToArray();
      }
    }

    /// <summary>
    /// Карточки компаний головной компании
    /// </summary>
    public static cms_CompanyCard[] GetCompanyCards(Guid rootCompanyId, CancellationToken cancellationToken = default)
    {
      cancellationToken.ThrowIfCancellationRequested();
      using (var ctx = DataContextFactory.CreateCrsContext())
      {
        // Same pattern as above: the array is filled while the context is open.
        return ctx.cms_CompanyCard
          .Where(f => f.uidRootCompany == rootCompanyId)
          .ToArray();
      }
    }
  }
}
