/*
 * Date helpers: a distance in calendar months and an overlap test for closed date ranges.
 */
using System;

namespace crs.Common
{
    public static class DateTimeHelper
    {
        public static int GetMonthDifference(DateTime startDate, DateTime endDate)
        {
            // Days are ignored and argument order does not matter: 31 Jan 2019 and 1 Mar 2019 give
            // |0*12 + 1 - 3| = 2.
            return Math.Abs((12 * (startDate.Year - endDate.Year)) + startDate.Month - endDate.Month);
        }

        //для пересечения диапазонов 1.02.19-28.02.19 и 12.02.19 - 1.03.19
        public static bool IsOverlap(DateTime start1, DateTime end1, DateTime start2, DateTime end2)
        {
            // Both ends are inclusive, so ranges sharing one day overlap; each start is taken to
            // be no later than its end.
            return start1 <= end2 && start2 <= end1;
        }
    }
}
