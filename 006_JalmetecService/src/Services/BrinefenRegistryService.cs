/*
 * Persists agent settings and state as registry values under a per-product subkey of a root key,
 * with one getter and one setter for each setting that report problems as a Result instead of
 * throwing. Flags, dates and strings go through the private helpers at the bottom. Objects are
 * stored as JSON strings, either through the base class's GetJson/SetJson or inline for scan
 * schedules and patch policies, which sit one level deeper in their own subkeys keyed by id. A
 * getter fails when its subkey or value is absent, so callers see "never stored" as a failure.
 * Setters create missing subkeys on demand, so no setup call is needed first.
 */
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services.Triggers;
using Microsoft.Win32;
using Newtonsoft.Json;
using ZenveVia.Common.Tools;
using Serilog;
using System;
using System.Globalization;
using System.Linq;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// Each instance is bound to the RootKey and ProductKey held by the base class, and every
    /// member reads or writes beneath ProductKey.
    /// </summary>
    public class BrinefenRegistryService : BrinefenRegistryServiceBase, IBrinefenRegistryService
    {
        /// <summary>
        /// Value names under the product key, except the four used as subkey names for schedules,
        /// policies, trigger statuses and log lines; renaming one means values already written
        /// under the old name are no longer found.
        /// </summary>
        private const string WindowsUpdateServiceWasDisabledKey = "WindowsUpdateServiceWasDisabled";
        private const string ManagedWindowsUpdatesEnabledKey = "ManagedWindowsUpdatesEnabled";
        private const string EmsisoftScanSchedulesKey = "EmsisoftScanSchedules";
        private const string WindowsUpdatePoliciesKey = "WindowsPatchPolicies";
        /// <summary>
        /// Appended to a policy id to form sibling value names, so a policy with id p keeps its
        /// JSON in p and its window in p_StartTick and p_EndTick.
        /// </summary>
        private const string WindowsUpdatePolicyStartTickPostfix = "_StartTick";
        private const string WindowsUpdatePolicyEndTickPostfix = "_EndTick";
        private const string ApplicationManagementPolicyKey = "ApplicationManagementPolicy";
        private const string ApplicationManagementPolicyStartTickKey = "ApplicationManagementPolicy_StartTick";
        private const string ApplicationManagementPolicyEndTickKey = "ApplicationManagementPolicy_EndTick";
        private const string UninstallCodeEnabledKey = "PolicyUninstallCodeEnabled";
        private const string UninstallCodeKey = "PolicyUninstallCode";
        private const string TriggerStatusesKey = "TriggerStatuses";
        /// <summary>
        /// These two use different text formats: the check time is written in round-trip "O" format
        /// and the crash date as yyyyMMdd, each matched by the parser its getter uses.
        /// </summary>
        private const string PreviousAppCrashCheckTime = "last_app_crash_check";
        private const string PreviousAppCrashDate = "last_app_crash";
        private const string BrinefenOptionsKey = "BrinefenOptions";
        private const string JalmetecOptionsKey = "JalmetecOptions";
        private const string LogLinesKey = "LogLines";
        private const string RemoteAppsKey = "remote_apps";
        private const string EmsisoftLastScanDateKey = "last_scan_date";
        private const string EmsisoftLastReportUploadDateKey = "last_scancheck_date";
        private const string OurSplashtopInstallFlagKey = "OurSplashtopInstallFlag";

        /// <summary>
        /// Arguments are forwarded unchanged to the base class, which supplies the RootKey and
        /// ProductKey used throughout.
        /// </summary>
        public BrinefenRegistryService(string productKey = null, string zenveViaKey = null,
            RegistryKey registryRootKey = null) : base(productKey, zenveViaKey, registryRootKey)
        {
        }

        /// <summary>
        /// The factories pass only the product key and leave the other base arguments null.
        /// </summary>
        public static IBrinefenRegistryService GetBrinefenRegistryService() => new BrinefenRegistryService("Brinefen");

        public static IBrinefenRegistryService GetJalmetecRegistryService() => new BrinefenRegistryService("Jalmetec");

        #region Service

        public Result<bool> GetWindowsUpdateServiceWasDisabled() =>
            GetBool(RootKey, ProductKey, WindowsUpdateServiceWasDisabledKey);

        public Result SetWindowsUpdateServiceWasDisabled(bool value) =>
            SetBool(RootKey, ProductKey, WindowsUpdateServiceWasDisabledKey, value);

        public Result SetManagedWindowsUpdatesEnabled(bool isEnabled) =>
            SetBool(RootKey, ProductKey, ManagedWindowsUpdatesEnabledKey, isEnabled);

        public Result<bool> GetManagedWindowsUpdatesEnabled() =>
            GetBool(RootKey, ProductKey, ManagedWindowsUpdatesEnabledKey);

        /// <summary>
        /// Returns a failure when the subkey or the id's value is missing, and otherwise whatever
        /// SafeDeserialize makes of the stored JSON string.
        /// </summary>
        public Result<EmsisoftScanScheduleSettings> GetEmsisoftScanSchedule(string scheduleId)
        {
            try
            {
                // OpenSubKey opens read-only and returns null rather than throwing when the path
                // is absent, hence the null check below.
                var path = ProductKey + "\\" + EmsisoftScanSchedulesKey;
                using (var schedulesKey = RootKey.OpenSubKey(path))
                {
                    if (schedulesKey == null)
                        return Result.Fail<EmsisoftScanScheduleSettings>("Schedules subkey is null");

                    var val = schedulesKey.GetValue(scheduleId);
                    return val != null
                        ? JsonSafeConvert.SafeDeserialize<EmsisoftScanScheduleSettings>(val.ToString())
                        : Result.Fail<EmsisoftScanScheduleSettings>("Schedule value doesn't exist.");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while reading Emsisoft scan schedules from Brinefen registry settings.");
                return Result.Fail<EmsisoftScanScheduleSettings>(ex.Message);
            }
        }

        /// <summary>
        /// The JSON is stored under the schedule's own id, so saving a schedule with an existing id
        /// replaces it; a null Schedule throws inside the try and comes back as a failure.
        /// </summary>
        public Result SetEmsisoftScanSchedule(EmsisoftScanScheduleSettings scheduleSettings)
        {
            try
            {
                var path = ProductKey + "\\" + EmsisoftScanSchedulesKey;
                // CreateSubKey returns the subkey opened for writing, creating it and any missing
                // parents first.
                using (var schedulesKey = RootKey.CreateSubKey(path))
                {
                    if (schedulesKey == null)
                        return Result.Fail("Schedules subkey is null.");

                    schedulesKey.SetValue(scheduleSettings.Schedule.Id, JsonConvert.SerializeObject(scheduleSettings));
                    return Result.Ok();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while writing Emsisoft scan schedules to Brinefen registry settings.");
                return Result.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Only policy.Id is used for the lookup; the stored copy is returned, not the argument.
        /// </summary>
        public Result<WindowsPatchPolicy> GetWindowsPatchPolicy(WindowsPatchPolicy policy)
        {
            try
            {
                var path = ProductKey + "\\" + WindowsUpdatePoliciesKey;
                using (var policiesSubkey = RootKey.OpenSubKey(path))
                {
                    if (policiesSubkey == null)
                        return Result.Fail<WindowsPatchPolicy>("policiesSubKey is null");

                    var val = policiesSubkey.GetValue(policy.Id);
                    return val != null
                        ? JsonSafeConvert.SafeDeserialize<WindowsPatchPolicy>(val.ToString())
                        : Result.Fail<WindowsPatchPolicy>("Policy val doesn't exist");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while reading windows patch policies from brinefen registry settings");
                return Result.Fail<WindowsPatchPolicy>(ex.Message);
            }
        }

        /// <summary>
        /// Same layout as the schedules: one JSON value per policy id inside the policies subkey,
        /// overwritten on each save.
        /// </summary>
        public Result SetWindowsPatchPolicy(WindowsPatchPolicy policy)
        {
            try
            {
                var path = ProductKey + "\\" + WindowsUpdatePoliciesKey;
                using (var policiesSubkey = RootKey.CreateSubKey(path))
                {
                    if (policiesSubkey == null)
                        return Result.Fail("policiesSubKey is null");

                    policiesSubkey.SetValue(policy.Id, JsonConvert.SerializeObject(policy));
                    return Result.Ok();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while reading windows patch policies from brinefen registry settings");
                return Result.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Start and end ticks sit beside the policy JSON in the policies subkey, written with
        /// SetDateTime's default conversion and read back by DateTime.Parse.
        /// </summary>
        public Result<DateTime> GetWindowsPatchPolicyStartTick(WindowsPatchPolicy policy) =>
            GetDateTime(RootKey, ProductKey + "\\" + WindowsUpdatePoliciesKey,
                policy.Id + WindowsUpdatePolicyStartTickPostfix);

        public Result SetWindowsPatchPolicyStartTick(WindowsPatchPolicy policy, DateTime startTick) =>
            SetDateTime(RootKey, ProductKey + "\\" + WindowsUpdatePoliciesKey,
                policy.Id + WindowsUpdatePolicyStartTickPostfix, startTick);

        public Result<DateTime> GetWindowsPatchPolicyEndTick(WindowsPatchPolicy policy) =>
            GetDateTime(RootKey, ProductKey + "\\" + WindowsUpdatePoliciesKey,
                policy.Id + WindowsUpdatePolicyEndTickPostfix);

        public Result SetWindowsPatchPolicyEndTick(WindowsPatchPolicy policy, DateTime endTick) =>
            SetDateTime(RootKey, ProductKey + "\\" + WindowsUpdatePoliciesKey,
                policy.Id + WindowsUpdatePolicyEndTickPostfix, endTick);

        /// <summary>
        /// Unlike patch policies there is a single application management policy, kept as one JSON
        /// value directly under the product key with its start and end ticks beside it.
        /// </summary>
        public Result<ApplicationManagementPolicy> GetApplicationManagementPolicy() =>
            GetJson<ApplicationManagementPolicy>(RootKey, ProductKey, ApplicationManagementPolicyKey);

        public Result SetApplicationManagementPolicy(ApplicationManagementPolicy policy) =>
            SetJson(RootKey, ProductKey, ApplicationManagementPolicyKey, policy);

        public Result<DateTime> GetApplicationManagementPolicyStartTick() =>
            GetDateTime(RootKey, ProductKey, ApplicationManagementPolicyStartTickKey);

        public Result SetApplicationManagementPolicyStartTick(DateTime startTick) =>
            SetDateTime(RootKey, ProductKey, ApplicationManagementPolicyStartTickKey, startTick);

        public Result<DateTime> GetApplicationManagementPolicyEndTick() =>
            GetDateTime(RootKey, ProductKey, ApplicationManagementPolicyEndTickKey);

        public Result SetApplicationManagementPolicyEndTick(DateTime endTick) =>
            SetDateTime(RootKey, ProductKey, ApplicationManagementPolicyEndTickKey, endTick);

        // возвращает Result окончательного статуса
        // true/false - значение параметра
        // null - параметра нет в реестре
        public Result<(bool?, string)> GetUninstallCode() =>
            GetNullableBool(RootKey, ProductKey, UninstallCodeEnabledKey)
                .Merge(GetString(RootKey, ProductKey, UninstallCodeKey));

        /// <summary>
        /// Both writes run before Result.Combine sees them, so one failing does not skip the other;
        /// a null flag is written as an empty string, which GetNullableBool turns back into null.
        /// </summary>
        public Result SetUninstallCode(bool? uninstallCodeEnabled, string uninstallCode) =>
            Result.Combine(SetNullableBool(RootKey, ProductKey, UninstallCodeEnabledKey, uninstallCodeEnabled),
                SetString(RootKey, ProductKey, UninstallCodeKey, uninstallCode));

        #endregion

        #region AlertTrigger

        /// <summary>
        /// The value name is the trigger's Key inside the TriggerStatuses subkey; a trigger never
        /// saved yields a failure, not false.
        /// </summary>
        public Result<bool> GetTriggerPreviousStatus(Trigger trigger) =>
            GetBool(RootKey, ProductKey + "\\" + TriggerStatusesKey, trigger.Key);

        public Result SetTriggerPreviousStatus(Trigger trigger)
        {
            // Only the runtime type decides the stored status: true for an AlertedTrigger, false
            // for any other trigger.
            var value = trigger is AlertedTrigger;
            return SetBool(RootKey, ProductKey + "\\" + TriggerStatusesKey, trigger.Key, value);
        }

        #endregion

        #region AppCrashTrigger

        public Result<DateTime> GetPreviousAppCrashCheckTime() =>
            GetDateTime(RootKey, ProductKey, PreviousAppCrashCheckTime);

        /// <summary>
        /// The "O" round-trip format is culture-independent, so the getter's plain DateTime.Parse
        /// can read it back.
        /// </summary>
        public Result SetPreviousAppCrashCheckTime(DateTime lastAppCrashCheckTime) =>
            SetDateTime(RootKey, ProductKey, PreviousAppCrashCheckTime, lastAppCrashCheckTime,
                time => time.ToString("O"));

        /// <summary>
        /// Reads with the same yyyyMMdd pattern the setter writes, so only the calendar day
        /// survives: a crash at any hour of a day is read back as midnight of that day.
        /// </summary>
        public Result<DateTime> GetPreviousAppCrashDate() => GetDateTime(RootKey, ProductKey,
            PreviousAppCrashDate, s => DateTime.ParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture));

        public Result SetPreviousAppCrashDate(DateTime lastCrashDate) =>
            SetDateTime(RootKey, ProductKey, PreviousAppCrashDate, lastCrashDate, date => date.ToString("yyyyMMdd"));

        #endregion

        #region TrayIconOptions

        /// <summary>
        /// The trigger name itself is used as the value name directly under the product key, so it
        /// shares that namespace with the constants above.
        /// </summary>
        public Result<bool> GetTriggerWindowEnabled(string triggerName) =>
            GetBool(RootKey, ProductKey, triggerName);

        public Result SetTriggerWindowEnabled(string triggerName, bool value) =>
            SetBool(RootKey, ProductKey, triggerName, value);

        #endregion

        public Result<BrinefenOptions> GetBrinefenOptions() =>
            GetJson<BrinefenOptions>(RootKey, ProductKey, BrinefenOptionsKey, false);

        public Result SetBrinefenOptions(BrinefenOptions brinefenOptions) =>
            SetJson(RootKey, ProductKey, BrinefenOptionsKey, brinefenOptions);

        public Result<JalmetecOptions> GetJalmetecOptions() =>
            GetJson<JalmetecOptions>(RootKey, ProductKey, JalmetecOptionsKey, false);

        public Result SetJalmetecOptions(JalmetecOptions jalmetecOptions) =>
            SetJson(RootKey, ProductKey, JalmetecOptionsKey, jalmetecOptions);

        /// <summary>
        /// One value name per log and day: the date as yyyy-MM-dd, an underscore, then the suffix
        /// with every dot removed, e.g. a suffix of ".log" gives a name ending in "_log".
        /// </summary>
        private static string GetLogLineKey(LogNameWithPath logNameWithPath) =>
            $"{logNameWithPath.Date:yyyy-MM-dd}_{logNameWithPath.LogSuffix.Replace(".", "")}";

        /// <summary>
        /// Each day and log pair keeps only the last line written, since the setter overwrites the
        /// same value name.
        /// </summary>
        public Result<string> GetLastLogLineByDay(LogNameWithPath logNameWithPath) =>
            GetString(RootKey, ProductKey + "\\" + LogLinesKey,
                GetLogLineKey(logNameWithPath));

        public Result SetLastLogLineByDay(LogNameWithPath logNameWithPath, string logLine) =>
            SetString(RootKey, ProductKey + "\\" + LogLinesKey,
                GetLogLineKey(logNameWithPath),
                logLine);
        /// <summary>
        /// Получить список приложений для удаленного управления
        /// </summary>
        public Result<RemoteApplication[]> GetRemoteApps() =>
            GetJson<RemoteApplication[]>(RootKey, ProductKey, RemoteAppsKey);
        /// <summary>
        /// Передать список приложений для удаленного управления
        /// </summary>
        public Result SetRemoteApps(RemoteApplication[] remoteApps) =>
            SetJson(RootKey, ProductKey, RemoteAppsKey, remoteApps);

        public Result<DateTime> GetEmsisoftLastScanDate() =>
            GetDateTime(RootKey, ProductKey, EmsisoftLastScanDateKey);

        /// <summary>
        /// Written in the current culture's default format; the getter's DateTime.Parse also uses
        /// the current culture, which is what lets it read the text back.
        /// </summary>
        public Result SetEmsisoftLastScanDate(DateTime date) =>
            SetDateTime(RootKey, ProductKey, EmsisoftLastScanDateKey, date, d => d.ToString(CultureInfo.CurrentCulture));

        public Result<DateTime> GetEmsisoftLastReportUploadDate() =>
            GetDateTime(RootKey, ProductKey, EmsisoftLastReportUploadDateKey);

        public Result SetEmsisoftLastReportUploadDate(DateTime date) =>
            SetDateTime(RootKey, ProductKey, EmsisoftLastReportUploadDateKey, date,
                d => d.ToString(CultureInfo.CurrentCulture));

        public Result<bool> GetOurSplashtopInstallFlag() =>
            GetBool(RootKey, ProductKey, OurSplashtopInstallFlagKey);

        public Result SetOurSplashtopInstallFlag(bool flag) =>
            SetBool(RootKey, ProductKey, OurSplashtopInstallFlagKey, flag);

        #region Private

        /// <summary>
        /// A missing subkey and a missing value both give a logged warning and a failure; otherwise
        /// bool.Parse runs, so text other than True or False in any case ends in the catch as a
        /// failure.
        /// </summary>
        private static Result<bool> GetBool(RegistryKey rootKey, string keyStr, string name)
        {
            try
            {
                using (var key = rootKey.OpenSubKey(keyStr))
                {
                    if (key?.GetValue(name) == null)
                    {
                        Log.Warning("key: {key} or value: {valueName} null", keyStr, name);
                        return Result.Fail<bool>("key: " + keyStr + " or value: " + name + " null");
                    }

                    return Result.Ok(bool.Parse(key.GetValue(name).ToString()));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while reading {name} from brinefen registry settings", name);
                return Result.Fail<bool>(ex.Message);
            }
        }

        private static Result SetBool(RegistryKey rootKey, string keyStr, string name, bool value)
        {
            try
            {
                // CreateSubKey with writable true opens or creates the subkey; SetValue stores the
                // bool as its string form "True" or "False", which GetBool parses back.
                using (var key = rootKey.CreateSubKey(keyStr, true))
                {
                    key.SetValue(name, value);
                    return Result.Ok();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while writing {value} to {name} of brinefen registry settings", value, name);
                return Result.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Three outcomes: failure when the subkey is missing, Ok(null) when the value is absent or
        /// an empty string, and Ok(true or false) otherwise; unparsable text reaches the catch as a
        /// failure.
        /// </summary>
        private static Result<bool?> GetNullableBool(RegistryKey rootKey, string keyStr, string name)
        {
            try
            {
                using (var key = rootKey.OpenSubKey(keyStr))
                {
                    if (key == null)
                    {
                        Log.Warning("key: {key} null", keyStr, name);
                        return Result.Fail<bool?>("key: " + keyStr + " null");
                    }

                    if (key.GetValue(name) == null || key.GetValue(name).ToString() == "")
                        return Result.Ok<bool?>(null);

                    return Result.Ok<bool?>(bool.Parse(key.GetValue(name).ToString()));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while reading {name} from brinefen registry settings", name);
                return Result.Fail<bool?>(ex.Message);
            }
        }

        private static Result SetNullableBool(RegistryKey rootKey, string keyStr, string name, bool? value)
        {
            try
            {
                using (var key = rootKey.CreateSubKey(keyStr, true))
                {
                    // An empty string stands for null because a registry value cannot hold null;
                    // GetNullableBool maps it back.
                    if (value != null)
                        key.SetValue(name, value);
                    else
                        key.SetValue(name, "");
                    return Result.Ok();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while writing {value} to {name} of brinefen registry settings", value, name);
                return Result.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Without parseFunc the stored text goes through DateTime.Parse under the current culture,
        /// so callers that wrote with a custom format must pass the matching parser.
        /// </summary>
        private static Result<DateTime> GetDateTime(RegistryKey rootKey, string keyStr, string name,
            Func<string, DateTime> parseFunc = null)
        {
            try
            {
                using (var key = rootKey.OpenSubKey(keyStr))
                {
                    if (key?.GetValue(name) == null)
                    {
                        Log.Warning("key: {key} or value: {valueName} null", keyStr, name);
                        return Result.Fail<DateTime>("key: " + keyStr + " or value: " + name + " null");
                    }

                    return Result.Ok(parseFunc != null
                        ? parseFunc(key.GetValue(name).ToString())
                        : DateTime.Parse(key.GetValue(name).ToString()));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while reading {name} from brinefen registry settings", name);
                return Result.Fail<DateTime>(ex.Message);
            }
        }

        private static Result SetDateTime(RegistryKey rootKey, string keyStr, string name, DateTime value,
            Func<DateTime, string> serializeFunc = null)
        {
            try
            {
                using (var key = rootKey.CreateSubKey(keyStr, true))
                {
                    // The cast to object lets ?? choose either the serialized string or the raw
                    // DateTime; SetValue stores a DateTime as its ToString text in the current
                    // culture.
                    var serializedValue = (object)serializeFunc?.Invoke(value) ?? value;
                    key.SetValue(name, serializedValue);
                    return Result.Ok();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while writing {value} to {name} of brinefen registry settings", value, name);
                return Result.Fail(ex.Message);
            }
        }

        #endregion
    }
}
