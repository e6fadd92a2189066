using System;
using System.Collections.Generic;
using Jalmetec.Service.Utils;
using Xunit;

namespace Jalmetec.Tests.Part006
{
    // The scheduler polls every five minutes: a poll inside the window runs the main callback once
    // and moves to the next window; a window passed unseen runs the missed callback after bootDelay
    // polls. The callbacks get the next window.
    public class SchedulerTests
    {
        static readonly DateTime Monday = new DateTime(2024, 1, 1);
        static readonly TimeSpan Poll = TimeSpan.FromMinutes(5);

        readonly List<(DateTime start, DateTime end)> runs = new List<(DateTime, DateTime)>();
        readonly List<(DateTime start, DateTime end)> missed = new List<(DateTime, DateTime)>();

        [Fact]
        public void Daily_window_runs_once_a_day_when_the_clock_reaches_it()
        {
            var time = new FakeTime(Monday);
            using (new SchedulerFactory().CreateDaily(TimeSpan.FromHours(2), TimeSpan.FromHours(4),
                       (s, e) => runs.Add((s, e)), (s, e) => missed.Add((s, e)), timeServices: time))
            {
                time.Advance(Poll, 23); // 01:55
                Assert.Empty(runs);

                time.Advance(Poll, 12 * 24); // a day of polls
                Assert.Equal(new[] { (Monday.AddDays(1).AddHours(2), Monday.AddDays(1).AddHours(4)) }, runs);

                time.Advance(Poll, 12 * 24);
                Assert.Equal(2, runs.Count);
                Assert.Empty(missed);
            }
        }

        [Fact]
        public void Daily_window_over_midnight_runs_at_once_when_started_inside_it()
        {
            var time = new FakeTime(Monday.AddMinutes(30));
            using (new SchedulerFactory().CreateDaily(TimeSpan.FromHours(22), TimeSpan.FromHours(2),
                       (s, e) => runs.Add((s, e)), timeServices: time))
            {
                Assert.Equal(new[] { (Monday.AddHours(22), Monday.AddDays(1).AddHours(2)) }, runs);
            }
        }

        [Fact]
        public void Interval_one_skips_every_other_day()
        {
            var time = new FakeTime(Monday);
            using (new SchedulerFactory().CreateDaily(TimeSpan.FromHours(2), TimeSpan.FromHours(4),
                       (s, e) => runs.Add((s, e)), interval: 1, timeServices: time))
            {
                time.Advance(Poll, 12 * 24 * 4);
                Assert.Equal(new[] { Monday.AddDays(2).AddHours(2), Monday.AddDays(4).AddHours(2) }, runs.ConvertAll(r => r.start));
            }
        }

        [Fact]
        public void Weekly_window_waits_for_its_weekday()
        {
            var time = new FakeTime(Monday);
            using (Scheduler.CreateWeekly("WE", TimeSpan.FromHours(10), TimeSpan.FromHours(11), 0, 0, time,
                       (s, e) => runs.Add((s, e)), (s, e) => missed.Add((s, e))))
            {
                time.Advance(Poll, 12 * 24 * 2); // to Wednesday 00:00
                Assert.Empty(runs);

                time.Advance(Poll, 12 * 11);
                var nextWednesday = Monday.AddDays(9);
                Assert.Equal(new[] { (nextWednesday.AddHours(10), nextWednesday.AddHours(11)) }, runs);
                Assert.Empty(missed);
            }
        }

        [Fact]
        public void Window_already_over_counts_as_missed_after_boot_delay_polls()
        {
            var time = new FakeTime(Monday.AddHours(3));
            using (Scheduler.CreateWeekly(DayOfWeek.Monday, TimeSpan.FromHours(1), TimeSpan.FromHours(2), 0, 2, time,
                       (s, e) => runs.Add((s, e)), (s, e) => missed.Add((s, e))))
            {
                Assert.Empty(missed); // first poll, at creation

                time.Advance(Poll);
                Assert.Equal(new[] { (Monday.AddDays(7).AddHours(1), Monday.AddDays(7).AddHours(2)) }, missed);
                Assert.Empty(runs);
            }
        }
    }
}
