using System.Linq;
using Jalmetec.Contracts.Models;
using Xunit;

namespace Jalmetec.Tests.Contracts
{
    // Validate checks every attribute (Range too, not only Required), as an Emsisoft schedule
    // with an out-of-range day or hour must be refused.
    public class ValidationModelBaseRulesTests
    {
        [Theory]
        [InlineData(0, 0)]
        [InlineData(6, 23)]
        public void ScheduleInRangeIsValid(int weekDay, int dayHour)
        {
            var schedule = new EmsisoftScanSchedule { Id = "s1", WeekDay = weekDay, DayHour = dayHour };

            Assert.True(schedule.Validate(out var results));
            Assert.Empty(results);
        }

        [Theory]
        [InlineData(7, 12, "WeekDay")]
        [InlineData(-1, 12, "WeekDay")]
        [InlineData(3, 24, "DayHour")]
        public void ScheduleOutOfRangeIsRefusedNamingTheMember(int weekDay, int dayHour, string member)
        {
            var schedule = new EmsisoftScanSchedule { Id = "s1", WeekDay = weekDay, DayHour = dayHour };

            Assert.False(schedule.Validate(out var results));
            Assert.Equal(member, results.Single().MemberNames.Single());
        }

        [Fact]
        public void EveryFailingMemberIsReported()
        {
            var schedule = new EmsisoftScanSchedule { WeekDay = 9, DayHour = 30 };

            Assert.False(schedule.Validate(out var results));
            Assert.Equal(new[] { "DayHour", "WeekDay" }, results.Select(r => r.MemberNames.Single()).OrderBy(n => n));
        }
    }
}
