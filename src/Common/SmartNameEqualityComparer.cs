/*
 * Compares names loosely. Both strings lose spaces, punctuation and the letter x in Latin and
 * Cyrillic, and uppercase Latin letters shaped like Cyrillic ones are swapped for those. The
 * results are then equal if they match ignoring case, or if one contains the other. ReplaceAll
 * does the normalizing and IsIntersected the containment test.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace crs.Common
{
    internal sealed class SmartNameEqualityComparer : IEqualityComparer<string>
    {
        private static readonly Tuple<char, char>[] EnRuSameLetters =
        {
            Tuple.Create('A', 'А'),
            Tuple.Create('B', 'В'),
            Tuple.Create('E', 'Е'),
            Tuple.Create('K', 'К'),
            Tuple.Create('M', 'М'),
            Tuple.Create('O', 'О'),
            Tuple.Create('T', 'Т'),
            Tuple.Create('X', 'Х'),
            Tuple.Create('Y', 'У'),
        };
        private const string Ignored = " -_=+.,xхXХ~!@#$%^&*(){}[]'\"?|\\/\t><?";
        private static readonly char[] IgnoredChars = Ignored.ToCharArray().Distinct().ToArray();
        private static readonly string[] IgnoredStrings = IgnoredChars.Select(f => new string(f, 1)).Distinct().ToArray();

        public bool Equals(string x, string y)
        {
            // A null equals only another null.
            if (x == null || y == null)
            {
                return string.Equals(x, y, StringComparison.InvariantCultureIgnoreCase);
            }

            x = ReplaceAll(x);
            y = ReplaceAll(y);

            // Example: "MK-12" becomes "МК12" and Cyrillic "МК 12Б" becomes "МК12Б", which
            // contains it, so the two names are equal.
            return string.Equals(x, y, StringComparison.InvariantCultureIgnoreCase) || IsIntersected(x, y);
        }

        public int GetHashCode(string obj)
        {
            // Equals признает равными и имена, одно из которых входит в другое: согласованный с ним хеш только общий
            return 0;
        }

        private static string ReplaceAll(string str)
        {
            if (str == null) return null;
            // Each pass strips every ignored character, and the loop stops once none are left.
            while (str.IndexOfAny(IgnoredChars) >= 0)
            {
                str = IgnoredStrings.Aggregate(str, (current, s) => current.Replace(s, ""));
            }

            // Only uppercase Latin letters are mapped, so lowercase Latin stays distinct from
            // Cyrillic.
            str = EnRuSameLetters.Aggregate(str, (current, i) => current.Replace(i.Item1, i.Item2));

            return str.Trim().Replace(",", ".");
        }

        private static bool IsIntersected(string x, string y)
        {
            // Blank names never match by containment, but two names that both reduce to empty are
            // still equal in Equals.
            if (string.IsNullOrWhiteSpace(x) || string.IsNullOrWhiteSpace(y))
            {
                return false;
            }

            return x.IndexOf(y, StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                   y.IndexOf(x, StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        public static readonly SmartNameEqualityComparer Default = new SmartNameEqualityComparer();
    }
}
