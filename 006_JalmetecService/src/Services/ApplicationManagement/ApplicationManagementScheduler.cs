/*
 * Keeps one update scheduler in step with the application management policy and runs install,
 * upgrade, uninstall and status passes through the installer whenever it fires. ApplyPolicy
 * compares the incoming policy with the one stored by the registry service. A changed policy
 * rebuilds the scheduler from the policy window and is then stored. An unchanged policy only
 * builds a scheduler if none exists, and it resumes from stored start and end ticks when both can
 * be read. Both callbacks store the next ticks they are handed, and that pair is what a later
 * unchanged ApplyPolicy resumes from. Creating and disposing the scheduler happens under
 * _updateSchedulerGuard.
 */
using System;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Utils;
using Jalmetec.Tools.ExtensionMethods;
using Newtonsoft.Json;
using ZenveVia.Common.Tools;
using Serilog;

namespace Jalmetec.Service.Services.ApplicationManagement
{
    public class ApplicationManagementScheduler : IApplicationManagementScheduler, IDisposable
    {
        private readonly IBrinefenRegistryService _brinefenRegistryService;
        private readonly IStorageService _storageService;
        private readonly IApplicationManagementInstaller _packageManagementInstaller;
        private readonly ITime _timeServices;

        /// <summary>
        /// Replaced on every ApplyPolicy call. The callbacks read it when they run, so they always
        /// see the most recently applied policy.
        /// </summary>
        private ApplicationManagementPolicy _policy;
        /// <summary>
        /// Null until ApplyPolicy builds one, and null again after Dispose or after a monthly
        /// policy that has neither ByMonthDay nor ByDay.
        /// </summary>
        private Utils.Scheduler updateScheduler;
        private readonly object _updateSchedulerGuard = new object();

        /// <summary>
        /// No scheduler is created here. Nothing runs until ApplyPolicy is called.
        /// </summary>
        public ApplicationManagementScheduler(ApplicationManagementPolicy policy, IBrinefenRegistryService brinefenRegistryService, IStorageService storageService, IApplicationManagementInstaller packageManagementInstaller, ITime timeServices)
        {
            _brinefenRegistryService = brinefenRegistryService;
            _storageService = storageService;
            _packageManagementInstaller = packageManagementInstaller;
            _timeServices = timeServices;
            _policy = policy;
        }

        public void ApplyPolicy(ApplicationManagementPolicy newPolicy)
        {
            try
            {
                lock (_updateSchedulerGuard)
                {
                    // Assigned before the comparison because ReCreateUpdateScheduler builds from
                    // _policy rather than from its argument.
                    _policy = newPolicy;

                    // This is the policy stored by an earlier call, or the default value when none
                    // is stored.
                    var oldPolicy = _brinefenRegistryService.GetApplicationManagementPolicy().GetValueOrDefault();

                    var serializedPolicy = JsonConvert.SerializeObject(oldPolicy);

                    // The policy is written to the registry only after the rebuild returns. A
                    // throw from ReCreateUpdateScheduler (no window, unknown frequency) lands in
                    // the catch and leaves the old policy stored.
                    if (!_policy.ArePropertiesEqual(oldPolicy))
                    {
                        ReCreateUpdateScheduler();

                        _brinefenRegistryService.SetApplicationManagementPolicy(_policy);
                    }
                    else
                    {
                        // For an unchanged policy, an existing scheduler is kept as it is, so
                        // reapplying the same policy does not reset its timing.
                        if (updateScheduler == null)
                        {
                            var startTickResult = _brinefenRegistryService.GetApplicationManagementPolicyStartTick();
                            var endTickResult = _brinefenRegistryService.GetApplicationManagementPolicyEndTick();

                            // If either stored tick cannot be read, the scheduler is built from
                            // the policy window instead of resuming.
                            if (startTickResult.IsFailure || endTickResult.IsFailure)
                            {
                                ReCreateUpdateScheduler();
                            }
                            else
                            {
                                var startTick = startTickResult.Value;
                                var endTick = endTickResult.Value;

                                Log.Information($"Create Update Scheduler ({newPolicy.Schedule.Freq}, {startTick}, {endTick})");

                                // When ByDay is blank, dayOfweek stays null and dateOrder stays 0.
                                DayOfWeek? dayOfweek = null;
                                var dateOrder = 0;
                                if (!newPolicy.Schedule.ByDay.IsNullOrWhiteSpace())
                                {
                                    dayOfweek = Utils.Scheduler.ConvertToDayOfWeek(newPolicy.Schedule.ByDay, out dateOrder);
                                }

                                // The scheduler starts from the ticks saved by the last callback
                                // rather than from the window, so a pending window survives a
                                // restart.
                                updateScheduler = new Utils.Scheduler(
                                    newPolicy.Schedule.Freq,
                                    startTick,
                                    endTick,
                                    newPolicy.Schedule.Interval.ToIntOrDefault(),
                                    newPolicy.BootDelayInMins.GetValueOrDefault(),
                                    newPolicy.Schedule.ByMonthDay.ToIntOrDefault(),
                                    dayOfweek,
                                    dateOrder,
                                    _timeServices,
                                    MainSchedulerCallback,
                                    MissedSchedulerCallback
                                );
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error applying application management policy.");
            }
        }

        /// <summary>
        /// ReCreateUpdateScheduler also calls this. Monitor locks are reentrant, so taking the
        /// guard again on the same thread does not block. Failures are logged, not rethrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                lock (_updateSchedulerGuard)
                {
                    updateScheduler?.Dispose();
                    updateScheduler = null;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error disposing application management policy.");
            }
        }

        private void ReCreateUpdateScheduler()
        {
            // Without a window no schedule can be built; the old scheduler is left running in this
            // case, and the throw keeps ApplyPolicy from storing the policy.
            if (_policy.Schedule.Window is null)
            {
                throw new InvalidOperationException($"Policy.Schedule.Window is null.  Abort {nameof(ReCreateUpdateScheduler)}.");
            }

            // From this point the old scheduler is gone. If no case below assigns a new one,
            // updateScheduler stays null.
            Dispose();

            switch (_policy.Schedule.Freq)
            {
                case Freq.Daily:
                    Log.Information($"Create daily application management scheduler ({_policy.Schedule.Window.Start}, {_policy.Schedule.Window.End}, {_policy.Schedule.Interval})");
                    updateScheduler = Utils.Scheduler.CreateDaily(
                        _policy.Schedule.Window.Start,
                        _policy.Schedule.Window.End,
                        _policy.Schedule.Interval.ToIntOrDefault(),
                        _policy.BootDelayInMins.GetValueOrDefault(),
                        _timeServices,
                        MainSchedulerCallback,
                        MissedSchedulerCallback
                    );
                    break;

                case Freq.Weekly:
                    Log.Information($"Create weekly application management scheduler ({_policy.Schedule.Window.Start}, {_policy.Schedule.Window.End}, {_policy.Schedule.Interval}, {_policy.Schedule.ByDay})");
                    updateScheduler = Utils.Scheduler.CreateWeekly(_policy.Schedule.ByDay,
                        _policy.Schedule.Window.Start,
                        _policy.Schedule.Window.End,
                        _policy.Schedule.Interval.ToIntOrDefault(),
                        _policy.BootDelayInMins.GetValueOrDefault(),
                        _timeServices,
                        MainSchedulerCallback,
                        MissedSchedulerCallback
                    );
                    break;

                case Freq.Monthly:
                    Log.Information($"Create monthly application management scheduler ({_policy.Schedule.Window.Start}, {_policy.Schedule.Window.End}, {_policy.Schedule.Interval}, {_policy.Schedule.ByDay}, {_policy.Schedule.ByMonthDay})");
                    // A nonzero month day takes precedence over ByDay. For example, ByMonthDay
                    // "15" with ByDay also set schedules by day of month.
                    var monthDay = _policy.Schedule.ByMonthDay.ToIntOrDefault();
                    if (monthDay != 0)
                    {
                        updateScheduler = Utils.Scheduler.CreateMonthly(
                            monthDay,
                            _policy.Schedule.Window.Start,
                            _policy.Schedule.Window.End,
                            _policy.Schedule.Interval.ToIntOrDefault(),
                            _policy.BootDelayInMins.GetValueOrDefault(),
                            _timeServices,
                            MainSchedulerCallback,
                            MissedSchedulerCallback
                        );
                    }
                    else if (!_policy.Schedule.ByDay.IsNullOrWhiteSpace())
                    {
                        updateScheduler = Utils.Scheduler.CreateMonthly(
                            _policy.Schedule.ByDay,
                            _policy.Schedule.Window.Start,
                            _policy.Schedule.Window.End,
                            _policy.Schedule.Interval.ToIntOrDefault(),
                            _policy.BootDelayInMins.GetValueOrDefault(),
                            _timeServices,
                            MainSchedulerCallback,
                            MissedSchedulerCallback
                        );
                    }
                    else
                    {
                        // Neither parameter is set, so only a log entry is written. No exception
                        // is thrown, so ApplyPolicy still stores the policy and no scheduler runs.
                        Log.Error("Params not found for monthly application management scheduler (" +
                                  $"{nameof(_policy.Schedule.ByMonthDay)}: {_policy.Schedule.ByMonthDay}" +
                                  $", {nameof(_policy.Schedule.ByDay)}: {_policy.Schedule.ByDay}" +
                                  ")");
                    }

                    break;

                default:
                    // This throw comes after Dispose, so the old scheduler is already stopped.
                    // ApplyPolicy logs the error and does not store the policy.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// async void, so a failing step is caught and logged here, where the scheduler cannot see
        /// it. Steps run in order: install, upgrade, uninstall, then status.
        /// </summary>
        private async void MainSchedulerCallback(DateTime nextStartTick, DateTime nextEndTick)
        {
            try
            {
                // The @ operator makes Serilog log the policy as a structured object.
                Log.Information("{methodName}: Scheduler starting for policy: {@policy}", nameof(MainSchedulerCallback), _policy);

                // Results of the previous run are cleared before the steps start, so the status
                // reflects this run only.
                _packageManagementInstaller.ClearPreviousResults();
                // When the settings are null, each step receives null. The installer passes that
                // on as a null array.
                await _packageManagementInstaller.InstallApplications(_storageService?.PatchManagementSettings?.Install);
                await _packageManagementInstaller.UpgradeApplications(_storageService?.PatchManagementSettings?.Upgrade);
                await _packageManagementInstaller.UninstallApplications(_storageService?.PatchManagementSettings?.Uninstall);
                await _packageManagementInstaller.UpdateStatus();

                // The next ticks are saved only after every step succeeds. If any step throws, the
                // catch skips these writes and the stored ticks are not advanced.
                _brinefenRegistryService.SetApplicationManagementPolicyStartTick(nextStartTick);
                _brinefenRegistryService.SetApplicationManagementPolicyEndTick(nextEndTick);
            }
            catch (Exception e)
            {
                Log.Error(e, "{methodName}: Error running application management.", nameof(MainSchedulerCallback));
            }
        }

        /// <summary>
        /// Handles a window that passed without running. The work runs only if BootDelayInMins has
        /// any value, including 0.
        /// </summary>
        private async void MissedSchedulerCallback(DateTime nextStartTick, DateTime nextEndTick)
        {
            try
            {
                Log.Information("{methodName}: Missed scheduler starting for policy: {@policy}", nameof(MissedSchedulerCallback), _policy);

                if (_policy.BootDelayInMins.HasValue)
                {
                    _packageManagementInstaller.ClearPreviousResults();
                    await _packageManagementInstaller.InstallApplications(_storageService?.PatchManagementSettings?.Install);
                    await _packageManagementInstaller.UpgradeApplications(_storageService?.PatchManagementSettings?.Upgrade);
                    await _packageManagementInstaller.UninstallApplications(_storageService?.PatchManagementSettings?.Uninstall);
                    await _packageManagementInstaller.UpdateStatus();
                }
                else
                {
                    Log.Information("\"If offline, run at next boot\" isn't set.  Waiting until next window.");
                }

                // Unlike MainSchedulerCallback, the ticks advance even when the work was skipped,
                // so a missed window is not retried.
                _brinefenRegistryService.SetApplicationManagementPolicyStartTick(nextStartTick);
                _brinefenRegistryService.SetApplicationManagementPolicyEndTick(nextEndTick);
            }
            catch (Exception e)
            {
                Log.Error(e, "{methodName}: Error running application management.", nameof(MissedSchedulerCallback));
            }
        }
    }
}
