using System;
using System.Collections.Generic;

namespace Crs.Db.Integration.Velnenix
{
  /// <summary>
  /// Линии (виды сервиса) подрядчиков Velnenix (REF_company_line.dbid)
  /// </summary>
  public static class ref_company_line
  {
    /// <summary>
    /// Must equal REF_company_line.dbid. The drilling contractor subcategory in
    /// TblSapCalculationSet.DefaultSets also uses it.
    /// </summary>
    public static readonly Guid бурение_скважин = new Guid("C1E5F7A2-4B3D-4E6F-8A9B-0C1D2E3F4A51");

    /// <summary>
    /// Порядок вывода линий в карточках
    /// </summary>
    public static readonly IList<Guid> OrderedLines = new[] { бурение_скважин };
  }
}
