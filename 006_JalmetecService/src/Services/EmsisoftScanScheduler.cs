/*
 * Keeps one running scan scheduler in line with the settings passed to ApplySchedule, and starts a
 * scan through the handler when a scheduled window comes round. ApplySchedule compares the
 * incoming settings with the copy held by the registry service. It then rebuilds the scheduler
 * from the hour and weekday, resumes from the stored start and end ticks, or leaves the current
 * scheduler as it is. The scheduler calls MainSchedulerCallback when a window is reached and
 * MissedSchedulerCallback when one passed without running. Both callbacks share _scheduleSettings:
 * they raise its MissedCount, may start a scan and persist the next window. Dispose drops and
 * disposes the current scheduler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Utils;
using Jalmetec.Tools.ExtensionMethods;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;
using Serilog;

namespace Jalmetec.Service.Services
{
    public class EmsisoftScanScheduler : IEmsisoftScanScheduler, IDisposable
    {
        private readonly IMavHandler _mavHandler;
        private readonly IBrinefenRegistryService _brinefenRegistryService;
        private readonly ITime _timeServices;
        /// <summary>
        /// Set from the schedule's frequency on each ApplySchedule call and read only when resuming
        /// from stored ticks; ReCreateScheduler picks its factory from the settings' frequency
        /// instead.
        /// </summary>
        private Freq _frequency;
        private Scheduler _scanScheduler;
        /// <summary>
        /// Last settings accepted by ApplySchedule. The callbacks change its MissedCount and ticks
        /// and write it back through the registry service, so this object is also the state that
        /// gets persisted.
        /// </summary>
        private EmsisoftScanScheduleSettings _scheduleSettings;

        public EmsisoftScanScheduler(
            IBrinefenRegistryService brinefenRegistryService,
            ITime timeServices,
            IMavHandler mavHandler
        )
        {
            _brinefenRegistryService = brinefenRegistryService;
            _timeServices = timeServices;
            _mavHandler = mavHandler;
        }

        private Scheduler ScanScheduler
        {
            get => _scanScheduler;
            // Swaps in the new scheduler atomically and disposes the one it replaced, so assigning
            // null disposes the current scheduler and assigning a new one disposes the old one.
            set => Interlocked.Exchange(ref _scanScheduler, value)?.Dispose();
        }

        /// <summary>
        /// Create a new Emsisoft scan scheduler
        /// If the schedule settings are identical to the current one, and the schedule is still valid, do nothing.
        /// If they are different or the schedule is no longer valid (e.g. time has passed), re-create the scheduler service.
        /// </summary>
        public void ApplySchedule(EmsisoftScanScheduleSettings newSettings)
        {
            using (LogScope.Push("EmsisoftScanScheduler"))
            {
                try
                {
                    // Invalid settings are logged and ignored before _scheduleSettings is touched,
                    // so the current scheduler and stored settings stay as they were.
                    if (!newSettings.Schedule.Validate(out var validationResults))
                    {
                        Log.Warning("Scan schedule is invalid.  Validation results: {@results}", validationResults);
                        return;
                    }

                    _scheduleSettings = newSettings;

                    var newSchedule = _scheduleSettings.Schedule;
                    var oldSettings = _brinefenRegistryService.GetEmsisoftScanSchedule(_scheduleSettings.Schedule.Id)
                        .GetValueOrDefault();

                    // Only Daily and Weekly are accepted; any other frequency throws, and the
                    // catch below turns that into an error log.
                    switch (newSchedule.Frequency)
                    {
                        case EmsisoftScanSchedule.ScanFrequency.Daily:
                            _frequency = Freq.Daily;
                            break;
                        case EmsisoftScanSchedule.ScanFrequency.Weekly:
                            _frequency = Freq.Weekly;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("Invalid frequency.");
                    }

                    // Changed settings rebuild the scheduler from hour and weekday and persist the
                    // new settings. Equal settings with a live scheduler match neither branch, so
                    // nothing changes.
                    if (!_scheduleSettings.ArePropertiesEqual(oldSettings))
                    {
                        ReCreateScheduler();

                        _brinefenRegistryService.SetEmsisoftScanSchedule(_scheduleSettings);

                    }
                    else if (ScanScheduler == null)
                    {
                        // Same settings but no scheduler yet: try to resume the window that the
                        // callbacks last persisted.
                        var startTick = oldSettings.StartTick;
                        var endTick = oldSettings.EndTick;

                        // A stored start already in the past, or an end before the start, cannot
                        // be resumed, so a fresh window is computed instead. For example, a stored
                        // start of 09:00 today, checked at 10:00, triggers the rebuild.
                        if ((startTick < DateTime.Now || endTick < startTick))
                        {
                            ReCreateScheduler();
                        }
                        else
                        {
                            Log.Information(
                                $"Create Scan Scheduler ({newSchedule.Frequency}, {startTick}, {endTick})");
                            // Weekday stays null for daily schedules; only weekly ones convert the
                            // schedule's WeekDay.
                            var weekday = (DayOfWeek?) null;
                            if (newSettings.Schedule.Frequency == EmsisoftScanSchedule.ScanFrequency.Weekly)
                            {
                                weekday = Scheduler.ConvertToDayOfWeek(newSchedule.WeekDay);
                            }
                            // Resumes at exactly the stored ticks instead of recomputing them from
                            // DayHour.
                            ScanScheduler =
                                new Scheduler(_frequency, startTick, endTick, 0, 0, 0, weekday, 0,
                                    _timeServices, MainSchedulerCallback, MissedSchedulerCallback);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error applying Emsisoft scan schedule.");
                }
            }
        }


        public void Dispose()
        {
            try
            {
                // Assigning null goes through the setter, which disposes the running scheduler.
                ScanScheduler = null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error disposing Emsisoft scan schedule.");
            }
        }

        /// <summary>
        /// Runs when a scan window is reached. MissedCount is raised before the scan and reset to
        /// zero only on success, so a failed or throwing run also counts toward the threshold in
        /// MissedSchedulerCallback. Being async void, it catches everything itself, since a caller
        /// could not observe its exceptions.
        /// </summary>
        private async void MainSchedulerCallback(DateTime nextStartTick, DateTime nextEndTick)
        {
            using (LogScope.Push("EmsisoftScanScheduler"))
            {
                try
                {
                    Log.Information("Scheduler starting for schedule: {@schedule}", _scheduleSettings);

                    _scheduleSettings.MissedCount++;
                    var result = await _mavHandler.StartScan(_scheduleSettings.Schedule.Quarantine,
                        _scheduleSettings.Schedule.Silent, _scheduleSettings.Schedule.Type);

                    if (result)
                    {
                        _scheduleSettings.MissedCount = 0;
                    }
                    else
                    {
                        Log.Warning("Scheduled scan was unable to run.  Waiting for next window.");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error running scheduler.");
                }
                finally
                {
                    // Whatever the outcome, the next window reported by the scheduler and the
                    // current MissedCount are written back; ApplySchedule later resumes from these
                    // ticks.
                    _scheduleSettings.StartTick = nextStartTick;
                    _scheduleSettings.EndTick = nextEndTick;
                    _brinefenRegistryService.SetEmsisoftScanSchedule(_scheduleSettings);
                }
            }
        }

        /// <summary>
        /// Runs for a window that passed without a scan; repeated misses eventually force an
        /// immediate scan.
        /// </summary>
        private async void MissedSchedulerCallback(DateTime nextStartTick, DateTime nextEndTick)
        {
            using (LogScope.Push("EmsisoftScanScheduler"))
            {
                try
                {
                    Log.Information("Missed scheduler starting for schedule: {@schedule}", _scheduleSettings);
                    _scheduleSettings.MissedCount++;

                    // Counts of 1 and 2 only log. At 3 the scan starts at once: success resets the
                    // count to zero, and failure leaves it at 3, so the next miss (4) tries again.
                    if (_scheduleSettings.MissedCount >= 3)
                    {
                        Log.Information("{count} schedules have been missed.  Running scan now.",
                            _scheduleSettings.MissedCount);

                        var result = await _mavHandler.StartScan(_scheduleSettings.Schedule.Quarantine,
                            _scheduleSettings.Schedule.Silent,
                            _scheduleSettings.Schedule.Type);

                        if (result)
                        {
                            _scheduleSettings.MissedCount = 0;
                        }
                        else
                        {
                            Log.Warning("Scheduled scan was unable to run.  Waiting for next window.");
                        }
                    }
                    else
                    {
                        Log.Information("{count} schedules have been missed.  Waiting for next window.",
                            _scheduleSettings.MissedCount);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error running scheduler.");
                }
                finally
                {
                    _scheduleSettings.StartTick = nextStartTick;
                    _scheduleSettings.EndTick = nextEndTick;
                    _brinefenRegistryService.SetEmsisoftScanSchedule(_scheduleSettings);
                }
            }
        }

        /// <summary>
        /// Builds a scheduler from the hour-of-day and weekday settings rather than from stored
        /// ticks.
        /// </summary>
        private void ReCreateScheduler()
        {
            // The old scheduler is disposed before the replacement is created.
            ScanScheduler = null;

            // The window is one hour starting at DayHour, so DayHour 14 gives 14:00 to 15:00.
            var startTime = TimeSpan.FromHours(_scheduleSettings.Schedule.DayHour);
            var endTime = startTime.Add(TimeSpan.FromHours(1));

            switch (_scheduleSettings.Schedule.Frequency)
            {
                case EmsisoftScanSchedule.ScanFrequency.Daily:
                    Log.Information("Create daily Emsisoft scan scheduler ({startTime}, {endTime})", startTime,
                        endTime);
                    ScanScheduler = Scheduler.CreateDaily(startTime, endTime, 0, 0, _timeServices, MainSchedulerCallback,
                        MissedSchedulerCallback);
                    break;
                case EmsisoftScanSchedule.ScanFrequency.Weekly:
                    Log.Information("Create weekly Emsisoft scan scheduler ({startTime}, {endTime}, {weekDay})", startTime,
                        endTime, _scheduleSettings.Schedule.WeekDay);
                    ScanScheduler = Scheduler.CreateWeekly(_scheduleSettings.Schedule.WeekDay, startTime, endTime, 0, 0,
                        _timeServices, MainSchedulerCallback, MissedSchedulerCallback);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
