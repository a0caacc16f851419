/*
 * Computes week-of-year and week-of-month numbers for a date under the current culture's calendar,
 * week rule and first day of week.
 */
using System;
using System.Globalization;

namespace Welverio.CB.XBRL_Converter.Helpers
{
    public static class ExtDateTime
    {
        public static int GetWeekOfYear(this DateTime date)
        {
            DateTimeFormatInfo ci = DateTimeFormatInfo.CurrentInfo;
            return ci.Calendar.GetWeekOfYear(date, ci.CalendarWeekRule, ci.FirstDayOfWeek);
        }

        public static int GetWeekOfMonth(this DateTime date)
        {
            // For example, a date in week 10 of a month whose first day falls in week 9 gives 10 -
            // 9 + 1 = 2.
            return date.GetWeekOfYear() - new DateTime(date.Year, date.Month, 1).GetWeekOfYear() + 1;
        }
    }
}
