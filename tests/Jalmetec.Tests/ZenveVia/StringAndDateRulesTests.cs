using System;
using Xunit;

namespace Jalmetec.Tests.Part007
{
    // The schedulers read policy numbers with ToIntOrDefault/ToInt32 and find monthly dates with
    // FindNextDayOfWeekFromDate (nth weekday, -1 for the last one, next month once passed).
    public class StringAndDateRulesTests
    {
        [Fact]
        public void Numbers_that_do_not_parse_give_zero_or_null()
        {
            Assert.Equal(12, "12".ToIntOrDefault());
            Assert.Equal(0, "twelve".ToIntOrDefault());
            Assert.Equal(0, ((string)null).ToIntOrDefault());
            Assert.Equal(7, "7".ToInt32());
            Assert.Null("7x".ToInt32());
            Assert.True("Windows Defender".Contains("defender", StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void Finds_the_nth_weekday_of_the_month()
        {
            // March 2024 starts on a Friday: its second Monday is the 11th.
            Assert.Equal(new DateTime(2024, 3, 11), DateTimeUtils.FindNextDayOfWeekFromDate(new DateTime(2024, 3, 1), DayOfWeek.Monday, 2));
            Assert.Equal(new DateTime(2024, 3, 29), DateTimeUtils.FindNextDayOfWeekFromDate(new DateTime(2024, 3, 1), DayOfWeek.Friday, -1));
            Assert.Equal(new DateTime(2024, 3, 22), DateTimeUtils.FindNextDayOfWeekFromDate(new DateTime(2024, 3, 1), DayOfWeek.Friday, -2));
        }

        [Fact]
        public void Takes_the_next_month_once_this_months_date_has_passed()
        {
            Assert.Equal(new DateTime(2024, 3, 11), DateTimeUtils.FindNextDayOfWeekFromDate(new DateTime(2024, 3, 11), DayOfWeek.Monday, 2));
            Assert.Equal(new DateTime(2024, 4, 8), DateTimeUtils.FindNextDayOfWeekFromDate(new DateTime(2024, 3, 12), DayOfWeek.Monday, 2));
            Assert.Equal(new DateTime(2025, 1, 31), DateTimeUtils.FindNextDayOfWeekFromDate(new DateTime(2024, 12, 28), DayOfWeek.Friday, -1));
        }
    }
}
