/*
 * Finds the next date, on or after a given moment, that falls on the nth or nth-last given weekday
 * of a month, and relabels a DateTime's Kind. FindNextDayOfWeekFromDate picks a calculator by the
 * sign of the number and applies it to the date's month. If that result is earlier than the date,
 * it applies the calculator to the following month.
 */
using System;

namespace System
{
    public static class DateTimeUtils
    {
        /// <summary>
        /// MaxValue.Date minus its own day number is 30 November 9999. First-of-month dates before
        /// it can safely call AddMonths(1); December 9999 uses MaxValue.Date instead.
        /// </summary>
        private static readonly DateTime DateTimeMaxValueMonthStart = DateTime.MaxValue.Date - TimeSpan.FromDays(DateTime.MaxValue.Day);

        /// <summary>
        /// use dayOfWeekNumberInMonth = -1 for last week of month
        /// </summary>
        public static DateTime FindNextDayOfWeekFromDate(DateTime date, DayOfWeek dayOfWeek, int dayOfWeekNumberInMonth)
        {
            var findNextDayOfWeekInMonth = GetFindNextDayOfWeekInMonthDelegate(dayOfWeekNumberInMonth);
            var firstDayOfTargetMonth = new DateTime(date.Year, date.Month, 1);
            var nextMonthlySegment = findNextDayOfWeekInMonth.Invoke(firstDayOfTargetMonth, dayOfWeek, dayOfWeekNumberInMonth);
            // The comparison includes the time of day, so a date with a time part moves past a
            // same-day match, which is at midnight, into the next month.
            if (nextMonthlySegment < date)
            {
                var firstDayOfTargetMonthNextMonth = firstDayOfTargetMonth.AddMonths(1);
                nextMonthlySegment = findNextDayOfWeekInMonth.Invoke(firstDayOfTargetMonthNextMonth, dayOfWeek, dayOfWeekNumberInMonth);
            }

            return nextMonthlySegment;
        }

        private static Func<DateTime, DayOfWeek, int, DateTime> GetFindNextDayOfWeekInMonthDelegate(int dayOfWeekNumberInMonth)
        {
            return dayOfWeekNumberInMonth >= 0 ? (Func<DateTime, DayOfWeek, int, DateTime>) GetNthDayOfWeekInMonth : GetNthLastDayOfWeekInMonth;
        }

        private static DateTime GetNthDayOfWeekInMonth(DateTime firstDayOfMonth, DayOfWeek dayOfWeek, int nth)
        {
            // Example: the month starts on Wednesday (3), the target is Monday (1) and nth is 2.
            // (1-3+7)%7 = 5 and 5+7 = 12, so the result is the 13th.
            return firstDayOfMonth.AddDays(((int) dayOfWeek - (int) firstDayOfMonth.DayOfWeek + 7) % 7 + (nth - 1) * 7);
        }

        private static DateTime GetNthLastDayOfWeekInMonth(DateTime firstDayOfMonth, DayOfWeek dayOfWeek, int nth)
        {
            var lastDayOfTargetMonth = firstDayOfMonth < DateTimeMaxValueMonthStart
                                           ? firstDayOfMonth.AddMonths(1).AddDays(-1)
                                           : DateTime.MaxValue.Date;
            
            // C# remainder keeps the dividend's sign, so the first term is between -6 and 0 and
            // steps back to the month's last matching weekday. (nth+1)*7 then adds 0 for -1 or -7
            // for -2. Example: the month ends on Friday (5) and the target is Monday (1):
            // (1-5-7)%7 = -4.
            return lastDayOfTargetMonth.AddDays(((int) dayOfWeek - (int) lastDayOfTargetMonth.DayOfWeek - 7) % 7 + (nth + 1) * 7);
        }

        public static DateTime AsLocal(this DateTime dt) => DateTime.SpecifyKind(dt, DateTimeKind.Local);
        public static DateTime AsUtc(this DateTime dt) => DateTime.SpecifyKind(dt, DateTimeKind.Utc);
    }
}
