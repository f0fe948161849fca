/*
 * Decides whether two REF_company records are the same company. After NormalizeCompanyName, they
 * are equal when their names match ignoring case, or when their non-empty abbreviations match.
 * This is not transitive: A may match B by name and B match C by abbreviation while A and C
 * differ.
 */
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

            // && binds tighter than ||, so abbreviations count only when x's is non-empty; two
            // records with empty abbreviations never match through them.
            return string.Equals(xName, yName, StringComparison.InvariantCultureIgnoreCase)
                   || !string.IsNullOrEmpty(xAbbr) && string.Equals(xAbbr, yAbbr, StringComparison.InvariantCultureIgnoreCase);
        }

        public int GetHashCode(REF_company obj)
        {
            // Equals признает равными по наименованию или по сокращению: согласованный с ним хеш только общий
            return 0;
        }

        internal static readonly CompanyNameEqualityComparer Default = new CompanyNameEqualityComparer();
    }
}
