/*
 * Runs the install schedule for one Windows patch policy through a single Scheduler timer, and
 * saves the policy and its next window through the registry service. ApplyPolicy compares the
 * incoming policy, as JSON, with the stored copy. A change rebuilds the timer from the policy's
 * window and then saves the policy; an unchanged policy with no running timer resumes from the
 * stored start and end ticks. Both timer callbacks install or skip updates and then store the next
 * window's ticks, which a later resume reads back. ApplyPolicy and Dispose swap or clear the timer
 * under one lock.
 */
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Utils;
using ZenveVia.Common.Tools;
using Serilog;
using System;

namespace Jalmetec.Service.Services.WindowsUpdates
{
    public class WindowsUpdaterScheduler : IDisposable
    {
        private readonly IBrinefenRegistryService _brinefenRegistryService;
        private readonly IWindowsUpdatesInstaller _windowsUpdatesInstaller;
        /// <summary>
        /// Clock handed to each Scheduler built here; system time is used when the constructor gets
        /// none.
        /// </summary>
        private readonly ITime _timeServices;
        /// <summary>
        /// Held by ApplyPolicy and Dispose, so building a replacement timer and disposing the
        /// current one cannot interleave.
        /// </summary>
        private readonly object _updateSchedulerGuard = new object();
        /// <summary>
        /// Replaced on each ApplyPolicy call; the callbacks read it when they fire, so they act on
        /// the latest policy, not the one in force when their timer was built.
        /// </summary>
        private WindowsPatchPolicy _policy;
        /// <summary>
        /// Null until a timer is built and again after Dispose; ApplyPolicy uses null to decide
        /// whether to resume from stored ticks.
        /// </summary>
        private Scheduler _updateScheduler;

        public WindowsUpdaterScheduler(
            WindowsPatchPolicy policy,
            IBrinefenRegistryService brinefenRegistryService,
            IWindowsUpdatesInstaller windowsUpdatesInstaller,
            ITime timeServices = null)
        {
            _brinefenRegistryService = brinefenRegistryService;
            _windowsUpdatesInstaller = windowsUpdatesInstaller;
            _timeServices = timeServices ?? new SystemTime();
            _policy = policy;
        }

        /// <summary>
        /// Example: after a restart the same policy arrives again, the JSON strings match and
        /// _updateScheduler is null, so the timer is rebuilt from the stored ticks rather than the
        /// window. That keeps the pending window. Errors are logged, not thrown, so one bad policy
        /// does not stop the caller.
        /// </summary>
        public void ApplyPolicy(WindowsPatchPolicy newPolicy)
        {
            try
            {
                lock (_updateSchedulerGuard)
                {
                    _policy = newPolicy;
                    // Comparison is by serialized JSON, so a change to any field counts, including
                    // fields not used for scheduling; when the stored copy cannot be read,
                    // GetValueOrDefault supplies the default instead of failing.
                    string newJson = Newtonsoft.Json.JsonConvert.SerializeObject(_policy);
                    string oldJson = Newtonsoft.Json.JsonConvert.SerializeObject(_brinefenRegistryService.GetWindowsPatchPolicy(_policy).GetValueOrDefault());

                    if (newJson != oldJson)
                    {
                        ReCreateUpdateScheduler();
                        // Reached only after a timer was built; the new start and end ticks are
                        // written later by the callbacks, not here.
                        _brinefenRegistryService.SetWindowsPatchPolicy(_policy);
                        return;
                    }

                    // Same policy and a live timer means nothing to do, so repeated calls with an
                    // unchanged policy keep the current timer and its progress.
                    if (_updateScheduler != null)
                        return;

                    var startTick = _brinefenRegistryService.GetWindowsPatchPolicyStartTick(_policy);
                    var endTick = _brinefenRegistryService.GetWindowsPatchPolicyEndTick(_policy);
                    // Without both stored ticks there is no window to resume, so the timer is
                    // computed fresh from the policy's window.
                    if (startTick.IsFailure || endTick.IsFailure)
                    {
                        ReCreateUpdateScheduler();
                        return;
                    }

                    Log.Information($"Create Update Scheduler ({newPolicy.Schedule.Freq}, {startTick.Value}, {endTick.Value})");

                    // With a blank ByDay, dayOfWeek stays null and dateOrder 0; otherwise
                    // ConvertToDayOfWeek fills dateOrder through its out parameter.
                    DayOfWeek? dayOfWeek = null;
                    int dateOrder = 0;
                    if (!System.StringHelper.IsNullOrWhiteSpace(newPolicy.Schedule.ByDay))
                        dayOfWeek = Scheduler.ConvertToDayOfWeek(newPolicy.Schedule.ByDay, out dateOrder);

                    // Resumes the stored window by passing the saved ticks, where the fresh build
                    // passes the window start and end; no earlier timer exists on this path, so
                    // nothing is disposed.
                    _updateScheduler = new Scheduler(
                        newPolicy.Schedule.Freq,
                        startTick.Value,
                        endTick.Value,
                        newPolicy.Schedule.Interval.ToIntOrDefault(),
                        newPolicy.BootDelayInMins ?? 0,
                        newPolicy.Schedule.ByMonthDay.ToIntOrDefault(),
                        dayOfWeek,
                        dateOrder,
                        _timeServices,
                        MainSchedulerCallback,
                        MissedSchedulerCallback);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error applying Windows Patch Policy");
            }
        }

        public void Dispose()
        {
            try
            {
                lock (_updateSchedulerGuard)
                {
                    _updateScheduler?.Dispose();
                    _updateScheduler = null;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error disposing Windows Patch Policy");
            }
        }

        /// <summary>
        /// Picks a factory by the current policy's frequency and swaps the new timer in; its two
        /// callers both sit inside ApplyPolicy's lock.
        /// </summary>
        private void ReCreateUpdateScheduler()
        {
            // A missing window leaves any existing scheduler running and, by throwing, stores
            // nothing new. The next ApplyPolicy call therefore still sees a difference and tries
            // again.
            if (_policy.Schedule.Window == null)
            {
                throw new InvalidOperationException("policy.Schedule.Window is null, abort ReCreateUpdateScheduler");
            }

            // The previous timer is released once its replacement is built, so a policy that
            // throws below leaves it running.
            var previousScheduler = _updateScheduler;
            switch (_policy.Schedule.Freq)
            {
                case Freq.Daily:
                    Log.Information($"Create daily Update Scheduler ({_policy.Schedule.Window.Start}, " +
                                    $"{_policy.Schedule.Window.End}, {_policy.Schedule.Interval})");
                    _updateScheduler = Scheduler.CreateDaily(
                        _policy.Schedule.Window.Start,
                        _policy.Schedule.Window.End,
                        _policy.Schedule.Interval.ToIntOrDefault(),
                        _policy.BootDelayInMins ?? 0,
                        _timeServices,
                        MainSchedulerCallback,
                        MissedSchedulerCallback);
                    break;
                case Freq.Weekly:
                    Log.Information($"Create weekly Update Scheduler ({_policy.Schedule.Window.Start}, {_policy.Schedule.Window.End}, " +
                                    $"{_policy.Schedule.Interval}, {_policy.Schedule.ByDay})");

                    _updateScheduler = Scheduler.CreateWeekly(
                        _policy.Schedule.ByDay,
                        _policy.Schedule.Window.Start,
                        _policy.Schedule.Window.End,
                        _policy.Schedule.Interval.ToIntOrDefault(),
                        _policy.BootDelayInMins ?? 0,
                        _timeServices,
                        MainSchedulerCallback,
                        MissedSchedulerCallback);
                    break;
                case Freq.Monthly:
                    Log.Information($"Create monthly Update Scheduler ({_policy.Schedule.Window.Start}, " +
                                    $"{_policy.Schedule.Window.End}, {_policy.Schedule.Interval}, {_policy.Schedule.ByDay}, {_policy.Schedule.ByMonthDay})");

                    // ByMonthDay wins over ByDay: with ByMonthDay "15" and ByDay also set, the
                    // first branch runs and ByDay is ignored; a ByMonthDay that converts to 0
                    // falls through to ByDay.
                    int monthDay = _policy.Schedule.ByMonthDay.ToIntOrDefault();
                    if (monthDay != 0)
                    {
                        _updateScheduler = Scheduler.CreateMonthly(
                            monthDay,
                            _policy.Schedule.Window.Start,
                            _policy.Schedule.Window.End,
                            _policy.Schedule.Interval.ToIntOrDefault(),
                            _policy.BootDelayInMins ?? 0,
                            _timeServices,
                            MainSchedulerCallback,
                            MissedSchedulerCallback);
                    }
                    else if (!System.StringHelper.IsNullOrWhiteSpace(_policy.Schedule.ByDay))
                    {
                        _updateScheduler = Scheduler.CreateMonthly(
                            _policy.Schedule.ByDay,
                            _policy.Schedule.Window.Start,
                            _policy.Schedule.Window.End,
                            _policy.Schedule.Interval.ToIntOrDefault(),
                            _policy.BootDelayInMins ?? 0,
                            _timeServices,
                            MainSchedulerCallback,
                            MissedSchedulerCallback);
                    }
                    else
                    {
                        // No scheduler can be created; like an unknown frequency this throws, so
                        // the old one keeps running and the policy is not saved.
                        throw new ArgumentException("Not found params for montly Update Scheduler (ByMonthDay: " + _policy.Schedule.ByMonthDay + ", ByDay: " + _policy.Schedule.ByDay + ")");
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            previousScheduler?.Dispose();
        }


        /// <summary>
        /// Fires for a window reached on time: installs by the policy (the log shows "all" when
        /// Categories is null), then stores the next window so a restart resumes from it instead of
        /// this one.
        /// </summary>
        private void MainSchedulerCallback(DateTime nextStartTick, DateTime nextEndTick)
        {
            Log.Information("Installing {categories} updates by the main schedule callback", _policy.Categories?.ToString() ?? "all");
            _windowsUpdatesInstaller.InstallUpdatesBy(_policy);
            _brinefenRegistryService.SetWindowsPatchPolicyStartTick(_policy, nextStartTick);
            _brinefenRegistryService.SetWindowsPatchPolicyEndTick(_policy, nextEndTick);
        }

        /// <summary>
        /// Fires for a missed window: updates install only when BootDelayInMins is set, even to 0,
        /// otherwise the window is skipped. Either way the stored ticks move on to the next window.
        /// </summary>
        private void MissedSchedulerCallback(DateTime nextStartTick, DateTime nextEndTick)
        {
            if (_policy.BootDelayInMins.HasValue)
            {
                Log.Information("Installing {categories} updates by the missed schedule callback", _policy.Categories?.ToString() ?? "all");
                _windowsUpdatesInstaller.InstallUpdatesBy(_policy);
            }
            _brinefenRegistryService.SetWindowsPatchPolicyStartTick(_policy, nextStartTick);
            _brinefenRegistryService.SetWindowsPatchPolicyEndTick(_policy, nextEndTick);
        }
    }
}
