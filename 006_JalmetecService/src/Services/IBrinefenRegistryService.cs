/*
 * Declares typed get/set pairs for stored service settings. These cover patch and
 * application-management policies with their start and end ticks, the uninstall code, trigger
 * status and window flags, crash-check times, options objects, last log lines, remote apps, scan
 * dates and schedules, and install and update flags. Every member returns a
 * CSharpFunctionalExtensions Result. Reading Value on a failed Result<T> throws, so callers must
 * test IsSuccess first.
 */
using System;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Utils;
using Jalmetec.Service.Services.Triggers;
using ZenveVia.Common.Tools;

namespace Jalmetec.Service.Services
{
    public interface IBrinefenRegistryService : IBrinefenRegistryServiceBase
    {
        Result<bool> GetWindowsUpdateServiceWasDisabled();
        Result SetWindowsUpdateServiceWasDisabled(bool value);

        /// <summary>
        /// Each patch-policy member takes a WindowsPatchPolicy, whereas the application-management
        /// members below take none.
        /// </summary>
        Result<WindowsPatchPolicy> GetWindowsPatchPolicy(WindowsPatchPolicy policy);
        Result SetWindowsPatchPolicy(WindowsPatchPolicy policy);
        Result<DateTime> GetWindowsPatchPolicyStartTick(WindowsPatchPolicy policy);
        Result SetWindowsPatchPolicyStartTick(WindowsPatchPolicy policy, DateTime startTick);
        Result<DateTime> GetWindowsPatchPolicyEndTick(WindowsPatchPolicy policy);
        Result SetWindowsPatchPolicyEndTick(WindowsPatchPolicy policy, DateTime endTick);

        Result<ApplicationManagementPolicy> GetApplicationManagementPolicy();
        Result SetApplicationManagementPolicy(ApplicationManagementPolicy policy);
        Result<DateTime> GetApplicationManagementPolicyStartTick();
        Result SetApplicationManagementPolicyStartTick(DateTime startTick);
        Result<DateTime> GetApplicationManagementPolicyEndTick();
        Result SetApplicationManagementPolicyEndTick(DateTime endTick);

        /// <summary>
        /// The enabled flag is a nullable bool, so a code can come back with no enabled value.
        /// </summary>
        Result<(bool? uninstallCodeEnabled, string uninstallCode)> GetUninstallCode();
        Result SetUninstallCode(bool? uninstallCodeEnabled, string uninstallCode);
        Result<bool> GetTriggerPreviousStatus(Trigger trigger);
        /// <summary>
        /// SetTriggerPreviousStatus takes only the Trigger, so the status it stores must come from
        /// that object.
        /// </summary>
        Result SetTriggerPreviousStatus(Trigger trigger);
        
        Result<DateTime> GetPreviousAppCrashCheckTime();
        Result SetPreviousAppCrashCheckTime(DateTime lastAppCrashCheckTime);
        Result<DateTime> GetPreviousAppCrashDate();
        Result SetPreviousAppCrashDate(DateTime lastCrashDate);

        Result<bool> GetTriggerWindowEnabled(string triggerName);
        Result SetTriggerWindowEnabled(string triggerName, bool value);

        Result<BrinefenOptions> GetBrinefenOptions();
        Result SetBrinefenOptions(BrinefenOptions brinefenOptions);

        Result<JalmetecOptions> GetJalmetecOptions();
        Result SetJalmetecOptions(JalmetecOptions jalmetecOptions);

        Result<string> GetLastLogLineByDay(LogNameWithPath logNameWithPath);
        Result SetLastLogLineByDay(LogNameWithPath logNameWithPath, string logLine);

        Result<RemoteApplication[]> GetRemoteApps();
        Result SetRemoteApps(RemoteApplication[] remoteApps);

        Result<DateTime> GetEmsisoftLastScanDate();
        Result SetEmsisoftLastScanDate(DateTime date);

        Result<DateTime> GetEmsisoftLastReportUploadDate();
        Result SetEmsisoftLastReportUploadDate(DateTime date);

        Result<bool> GetOurSplashtopInstallFlag();
        Result SetOurSplashtopInstallFlag(bool flag);

        Result SetManagedWindowsUpdatesEnabled(bool isEnabled);
        Result<bool> GetManagedWindowsUpdatesEnabled();

        Result<EmsisoftScanScheduleSettings> GetEmsisoftScanSchedule(string scheduleId);
        /// <summary>
        /// Unlike the getter, the setter has no schedule id parameter, so the id used on write
        /// comes from the settings object.
        /// </summary>
        Result SetEmsisoftScanSchedule(EmsisoftScanScheduleSettings scheduleSettings);
    }
}
