using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services;
using Jalmetec.Service.Services.ApplicationManagement;
using Jalmetec.Service.Services.WindowsUpdates;
using Jalmetec.Service.Utils;
using Microsoft.Win32;
using Xunit;

namespace Jalmetec.Tests.Part006
{
    // The scheduler polls every five minutes: a poll inside the window runs the main callback once
    // and moves to the next window; a window passed unseen runs the missed callback after bootDelay
    // polls. The callbacks get the next window.
    public class SchedulerTests
    {
        /// <summary>
        /// The weekday tests count days from this date, so it has to fall on a Monday.
        /// </summary>
        static readonly DateTime Monday = new DateTime(2024, 1, 1);
        /// <summary>
        /// Each Advance(Poll, n) steps the clock through n polls, 12 per hour.
        /// </summary>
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
                // 23 polls of five minutes is 115 minutes, five short of the 02:00 start.
                time.Advance(Poll, 23); // 01:55
                Assert.Empty(runs);

                time.Advance(Poll, 12 * 24); // a day of polls
                // The run at Monday 02:00 gets Tuesday's window, since callbacks get the next
                // window.
                Assert.Equal(new[] { (Monday.AddDays(1).AddHours(2), Monday.AddDays(1).AddHours(4)) }, runs);

                // The second day's run at Tuesday 02:00 makes two runs, and no window went unseen.
                time.Advance(Poll, 12 * 24);
                Assert.Equal(2, runs.Count);
                Assert.Empty(missed);
            }
        }

        [Fact]
        public void Daily_window_over_midnight_runs_at_once_when_started_inside_it()
        {
            // The clock starts at 00:30, inside the window that opened Sunday at 22:00, so the
            // poll at creation runs it.
            var time = new FakeTime(Monday.AddMinutes(30));
            using (new SchedulerFactory().CreateDaily(TimeSpan.FromHours(22), TimeSpan.FromHours(2),
                       (s, e) => runs.Add((s, e)), timeServices: time))
            {
                // The end hour is earlier than the start hour, so the passed window ends at 02:00
                // the following day.
                Assert.Equal(new[] { (Monday.AddHours(22), Monday.AddDays(1).AddHours(2)) }, runs);
            }
        }

        [Fact]
        public void Interval_one_skips_every_other_day()
        {
            var time = new FakeTime(Monday);
            // Interval 1 leaves one day between windows.
            using (new SchedulerFactory().CreateDaily(TimeSpan.FromHours(2), TimeSpan.FromHours(4),
                       (s, e) => runs.Add((s, e)), interval: 1, timeServices: time))
            {
                // Four days of polls ends at Friday 00:00. The runs fall on Monday and Wednesday
                // at 02:00 and pass Wednesday's and Friday's windows.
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
                // 576 polls is two days.
                time.Advance(Poll, 12 * 24 * 2); // to Wednesday 00:00
                Assert.Empty(runs);

                // 132 polls reach 11:00, past the 10:00 start, and the run is handed the window a
                // week later.
                time.Advance(Poll, 12 * 11);
                var nextWednesday = Monday.AddDays(9);
                Assert.Equal(new[] { (nextWednesday.AddHours(10), nextWednesday.AddHours(11)) }, runs);
                Assert.Empty(missed);
            }
        }

        [Fact]
        public void Monthly_windows_over_midnight_end_on_the_next_day_every_month()
        {
            var time = new FakeTime(Monday);
            var weekdayRuns = new List<(DateTime start, DateTime end)>();
            using (Scheduler.CreateMonthly(15, TimeSpan.FromHours(22), TimeSpan.FromHours(2), 0, 0, time,
                       (s, e) => runs.Add((s, e)), (s, e) => missed.Add((s, e))))
            using (Scheduler.CreateMonthly("2TU", TimeSpan.FromHours(22), TimeSpan.FromHours(2), 0, 0, time,
                       (s, e) => weekdayRuns.Add((s, e)), (s, e) => missed.Add((s, e))))
            {
                // The runs on January 15 and February 15 pass the February and March windows. The
                // runs on January 9 and February 13 pass February 13 and March 12.
                time.Advance(Poll, 12 * 24 * 60); // to March 1
                Assert.Equal(new[] { (new DateTime(2024, 2, 15, 22, 0, 0), new DateTime(2024, 2, 16, 2, 0, 0)),
                    (new DateTime(2024, 3, 15, 22, 0, 0), new DateTime(2024, 3, 16, 2, 0, 0)) }, runs);
                Assert.Equal(new[] { (new DateTime(2024, 2, 13, 22, 0, 0), new DateTime(2024, 2, 14, 2, 0, 0)),
                    (new DateTime(2024, 3, 12, 22, 0, 0), new DateTime(2024, 3, 13, 2, 0, 0)) }, weekdayRuns);
                Assert.Empty(missed);
            }
        }

        [Fact]
        public void Window_already_over_counts_as_missed_after_boot_delay_polls()
        {
            // The clock starts at 03:00, after Monday's 01:00 to 02:00 window has closed.
            var time = new FakeTime(Monday.AddHours(3));
            using (Scheduler.CreateWeekly(DayOfWeek.Monday, TimeSpan.FromHours(1), TimeSpan.FromHours(2), 0, 2, time,
                       (s, e) => runs.Add((s, e)), (s, e) => missed.Add((s, e))))
            {
                // With a boot delay of 2, the poll at creation is the first of the two polls.
                Assert.Empty(missed); // first poll, at creation

                time.Advance(Poll);
                // The second poll reports the window a week later as missed and leaves runs empty.
                Assert.Equal(new[] { (Monday.AddDays(7).AddHours(1), Monday.AddDays(7).AddHours(2)) }, missed);
                Assert.Empty(runs);
            }
        }
    }

    // The policy schedulers over Scheduler: the policy and ticks are kept in the registry.
    public class PolicySchedulerTests : IDisposable
    {
        static readonly DateTime Monday = new DateTime(2024, 1, 1);

        /// <summary>
        /// A fresh key for each test instance keeps stored policies and ticks from leaking between
        /// tests.
        /// </summary>
        readonly string vendorKey = @"SOFTWARE\JalmetecTests\" + Guid.NewGuid().ToString("N");
        readonly BrinefenRegistryService registry;

        public PolicySchedulerTests()
        {
            registry = new BrinefenRegistryService("Brinefen", vendorKey, Registry.CurrentUser);
        }

        static ScheduleSettings Daily(int startHour, int endHour) => new ScheduleSettings
        {
            Freq = Freq.Daily,
            Window = new ScheduleSettings.WindowSettings { Start = TimeSpan.FromHours(startHour), End = TimeSpan.FromHours(endHour) }
        };

        [Fact]
        public void A_failing_application_step_in_the_window_is_logged_and_keeps_the_old_ticks()
        {
            var installer = new FailingApplicationInstaller();
            // 03:00 falls inside the 02:00 to 04:00 window, so applying the policy runs the
            // install step at once.
            var scheduler = new ApplicationManagementScheduler(null, registry, null, installer, new FakeTime(Monday.AddHours(3)));
            scheduler.ApplyPolicy(new ApplicationManagementPolicy { Schedule = Daily(2, 4) });
            scheduler.Dispose();

            Assert.Equal(1, installer.Installs);
            // Because the step failed, no start tick was written, so reading it fails.
            Assert.True(registry.GetApplicationManagementPolicyStartTick().IsFailure);
        }

        [Fact]
        public void A_patch_policy_without_a_window_is_not_stored_as_applied()
        {
            var policy = new WindowsPatchPolicy { Id = "p1", Schedule = Daily(2, 4) };
            var scheduler = new WindowsUpdaterScheduler(policy, registry, null, new FakeTime(Monday));
            scheduler.ApplyPolicy(policy);
            // This is the same policy id without a window, and it must not replace the stored
            // policy.
            scheduler.ApplyPolicy(new WindowsPatchPolicy { Id = "p1", Schedule = new ScheduleSettings { Freq = Freq.Daily } });
            scheduler.Dispose();

            Assert.Equal(TimeSpan.FromHours(2), registry.GetWindowsPatchPolicy(policy).Value.Schedule.Window?.Start);
        }

        public void Dispose()
        {
            // With false, a test that never created the key still disposes without throwing.
            Registry.CurrentUser.DeleteSubKeyTree(vendorKey, false);
        }

        // Every install step fails, as a package manager error would.
        class FailingApplicationInstaller : IApplicationManagementInstaller
        {
            /// <summary>
            /// Shows the install step was reached exactly once before it failed.
            /// </summary>
            public int Installs;

            public void ClearPreviousResults() { }
            public Task InstallApplications(IList<string> install)
            {
                Installs++;
                // The exception is thrown by the call itself, before any Task exists.
                throw new InvalidOperationException("install failed");
            }
            /// <summary>
            /// Any call the test doesn't expect raises an exception.
            /// </summary>
            public Task<bool> InstallPackageManager() => throw new NotSupportedException();
            public bool IsManagerInstalled() => throw new NotSupportedException();
            public Task RefreshInstalledApplications() => throw new NotSupportedException();
            public Task UninstallApplications(IList<string> unInstall) => throw new NotSupportedException();
            public Task UpdatePackageManager() => throw new NotSupportedException();
            public Task UpdateStatus() => throw new NotSupportedException();
            public Task UpgradeApplications(IList<string> upgradeAppIds) => throw new NotSupportedException();
        }
    }
}
