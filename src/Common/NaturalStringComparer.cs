/*
 * Orders strings with the Windows shlwapi StrCmpLogicalW function, optionally reversed.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

namespace crs.Common
{
    /// <summary>
    /// Компаратор для сортировки строки с учетом числовых значений
    /// при сортировке абв123з и абв5б  (5 &lt; 123)
    /// </summary>
    public sealed class NaturalStringComparer : IComparer<string>
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int StrCmpLogicalW(string psz1, string psz2);
        readonly int _modifier = 1;

        public NaturalStringComparer(bool descending)
        {
            if (descending)
            {
                // Descending order flips the sign of the native result.
                _modifier = -1;
            }
        }
        public NaturalStringComparer() :this(false){}

        public static readonly NaturalStringComparer Default = new NaturalStringComparer();

        public int Compare(string x, string y)
        {
            // Nulls compare as empty strings. For example, "abc5" against "abc123" is negative
            // ascending and positive descending.
            return StrCmpLogicalW(x ?? "", y ?? "") * _modifier;
        }
    }
}
