using System;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services;
using Jalmetec.Service.Utils;
using Microsoft.Win32;
using Xunit;

namespace Jalmetec.Tests.Part006.Engine
{
    // A schedule scans once inside each hour-long window from its DayHour; a missed window counts,
    // and the third missed one in a row scans at once. Stored state lives in a throw-away key.
    public class EmsisoftScanSchedulerTests : IDisposable
    {
        readonly string vendorKey = @"Software\JalmetecTests\" + Guid.NewGuid().ToString("N");
        readonly BrinefenRegistryService registry;
        /// <summary>
        /// Records every scan asked for and answers true unless its Result is changed.
        /// </summary>
        readonly FakeMavHandler mav = new FakeMavHandler();

        public EmsisoftScanSchedulerTests()
        {
            registry = new BrinefenRegistryService("Brinefen", vendorKey, Registry.CurrentUser);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(vendorKey, false);
        }

        /// <summary>
        /// A single daily quick schedule with Id "s1", set to quarantine and not silent; Scans
        /// entries read (true, false, Quick).
        /// </summary>
        static EmsisoftScanScheduleSettings Daily(int hour) => new EmsisoftScanScheduleSettings(new EmsisoftScanSchedule
        {
            Id = "s1",
            Frequency = EmsisoftScanSchedule.ScanFrequency.Daily,
            Type = EmsisoftScanSchedule.ScanType.Quick,
            DayHour = hour,
            Quarantine = true,
            Silent = false
        });

        EmsisoftScanScheduler Start(FakeTime time, EmsisoftScanScheduleSettings settings)
        {
            var scheduler = new EmsisoftScanScheduler(registry, time, mav);
            scheduler.ApplySchedule(settings);
            return scheduler;
        }

        [Fact]
        public void Scans_once_inside_each_daily_window()
        {
            var time = new FakeTime(new DateTime(2024, 5, 6, 8, 0, 0));
            using (Start(time, Daily(10)))
            {
                // 23 polls of 5 min from 08:00 reach 09:55, still before the 10:00 window.
                time.Advance(TimeSpan.FromMinutes(5), 23);
                Assert.Empty(mav.Scans);

                // 12 more polls reach 10:55, inside the 10:00–11:00 window, and give exactly one
                // scan.
                time.Advance(TimeSpan.FromMinutes(5), 12);
                Assert.Equal(new[] { (true, false, EmsisoftScanSchedule.ScanType.Quick) }, mav.Scans);

                var stored = registry.GetEmsisoftScanSchedule("s1").Value;
                // After a scan, the stored window moves to the next day's 10:00–11:00 and the
                // missed count is reset.
                Assert.Equal(new DateTime(2024, 5, 7, 10, 0, 0), stored.StartTick);
                Assert.Equal(new DateTime(2024, 5, 7, 11, 0, 0), stored.EndTick);
                Assert.Equal(0, stored.MissedCount);

                // 12 × 24 polls of 5 min make 24 hours, which takes in one more daily window.
                time.Advance(TimeSpan.FromMinutes(5), 12 * 24);
                Assert.Equal(2, mav.Scans.Count);
            }
        }

        [Fact]
        public void The_third_missed_window_scans_at_once()
        {
            // Starting at 12:00, after today's window, counts as one missed window at once.
            var time = new FakeTime(new DateTime(2024, 5, 6, 12, 0, 0));
            using (Start(time, Daily(10)))
            {
                Assert.Empty(mav.Scans);
                Assert.Equal(1, registry.GetEmsisoftScanSchedule("s1").Value.MissedCount);

                // Down for three days: each poll catches up one missed window.
                time.Advance(TimeSpan.FromDays(3));
                Assert.Empty(mav.Scans);
                // This poll brings the count to three, so a scan runs outside any window and the
                // count goes back to zero.
                time.Advance(TimeSpan.FromMinutes(5));

                Assert.Single(mav.Scans);
                Assert.Equal(0, registry.GetEmsisoftScanSchedule("s1").Value.MissedCount);
            }
        }

        [Fact]
        public void A_refused_scan_counts_as_missed()
        {
            // The fake now refuses every scan.
            mav.Result = false;
            // Starting 2 min before the window, one 5-min poll lands at 10:03, inside it.
            var time = new FakeTime(new DateTime(2024, 5, 6, 9, 58, 0));
            using (Start(time, Daily(10)))
            {
                time.Advance(TimeSpan.FromMinutes(5));

                Assert.Single(mav.Scans);
                // The scan was asked for but refused, so the window counts as missed.
                Assert.Equal(1, registry.GetEmsisoftScanSchedule("s1").Value.MissedCount);
            }
        }

        [Fact]
        public void Weekly_scans_wait_for_their_day()
        {
            // 2024-05-06 is a Monday; WeekDay 3 is Wednesday.
            var settings = Daily(10);
            settings.Schedule.Frequency = EmsisoftScanSchedule.ScanFrequency.Weekly;
            settings.Schedule.WeekDay = 3;
            var time = new FakeTime(new DateTime(2024, 5, 6, 8, 0, 0));
            using (Start(time, settings))
            {
                // 12 × 48 polls make 48 h, from Monday 08:00 to Wednesday 08:00, which is still
                // before the window.
                time.Advance(TimeSpan.FromMinutes(5), 12 * 48);
                Assert.Empty(mav.Scans);

                // 36 more polls make 3 h, to 11:00, which covers Wednesday's 10:00 window.
                time.Advance(TimeSpan.FromMinutes(5), 12 * 3);
                Assert.Single(mav.Scans);
                // The next window is a week later.
                Assert.Equal(new DateTime(2024, 5, 15, 10, 0, 0), registry.GetEmsisoftScanSchedule("s1").Value.StartTick);
            }
        }

        [Fact]
        public void An_invalid_schedule_is_not_applied()
        {
            var time = new FakeTime(new DateTime(2024, 5, 6, 8, 0, 0));
            // 24 is no hour of the day, so the schedule is rejected and nothing is stored.
            using (Start(time, Daily(24)))
            {
                time.Advance(TimeSpan.FromMinutes(5), 12 * 48);

                Assert.Empty(mav.Scans);
                Assert.True(registry.GetEmsisoftScanSchedule("s1").IsFailure);
            }
        }
    }
}
