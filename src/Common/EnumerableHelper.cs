/*
 * Turns a null sequence into an empty one so callers can enumerate without a null check.
 */
using System.Collections.Generic;
using System.Linq;

namespace crs.Common
{
    public static class EnumerableHelper
    {
        public static IEnumerable<T> EmptyIfNull<T>(IEnumerable<T> source)
        {
            return source ?? Enumerable.Empty<T>();
        }
    }
}
