using System;
using Xunit;

namespace Jalmetec.Tests.Part007
{
    // The schedulers find monthly dates with FindNextDayOfWeekFromDate (nth weekday, -1 for the
    // last one, next month once passed).
    public class StringAndDateRulesTests
    {
        [Fact]
        public void Finds_the_nth_weekday_of_the_month_or_of_the_next_once_passed()
        {
            // March 2024 starts on a Friday: its second Monday is the 11th.
            Assert.Equal(new DateTime(2024, 3, 11), DateTimeUtils.FindNextDayOfWeekFromDate(new DateTime(2024, 3, 1), DayOfWeek.Monday, 2));
            Assert.Equal(new DateTime(2024, 3, 29), DateTimeUtils.FindNextDayOfWeekFromDate(new DateTime(2024, 3, 1), DayOfWeek.Friday, -1));
            Assert.Equal(new DateTime(2024, 4, 8), DateTimeUtils.FindNextDayOfWeekFromDate(new DateTime(2024, 3, 12), DayOfWeek.Monday, 2));
            Assert.Equal(new DateTime(2025, 1, 31), DateTimeUtils.FindNextDayOfWeekFromDate(new DateTime(2024, 12, 28), DayOfWeek.Friday, -1));
        }
    }
}
