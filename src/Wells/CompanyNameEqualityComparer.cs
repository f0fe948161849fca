using System;
using System.Collections.Generic;
using Crs.Db;
using crs.Helpers;

namespace crs.Common
{
    internal class CompanyNameEqualityComparer : IEqualityComparer<REF_company>
    {
        public bool Equals(REF_company x, REF_company y)
        {
            var xName = CrsAnaliticHelperEx.NormalizeCompanyName(x.name);
            var yName = CrsAnaliticHelperEx.NormalizeCompanyName(y.name);

            var xAbbr = CrsAnaliticHelperEx.NormalizeCompanyName(x.abbrName);
            var yAbbr = CrsAnaliticHelperEx.NormalizeCompanyName(y.abbrName);

            return string.Equals(xName, yName, StringComparison.InvariantCultureIgnoreCase)
                   || xAbbr != null && string.Equals(xAbbr, yAbbr, StringComparison.InvariantCultureIgnoreCase);
        }

        public int GetHashCode(REF_company obj)
        {
            var xName = CrsAnaliticHelperEx.NormalizeCompanyName(obj.name) ?? "";
            var xAbbr = CrsAnaliticHelperEx.NormalizeCompanyName(obj.abbrName) ?? "";
            return (xName + xAbbr).GetHashCode();
        }

        internal static readonly CompanyNameEqualityComparer Default = new CompanyNameEqualityComparer();
    }
}
