/*
 * Turns off the operating system's automatic Windows Update schedule on install and restores it on
 * uninstall, as an installation component. On Windows 11 x64 it writes NoAutoUpdate=1 and
 * AUOptions=2 as policy values. On other systems it empties the policy key and sets the Windows
 * Update Agent notification level to disabled. Before the policy key is changed, its values are
 * backed up once to AutoUpdateCopy under the product key. Uninstall empties the policy key, copies
 * the backup back, deletes it, and outside Windows 11 x64 returns the agent to scheduled
 * installation. Both operations report errors as a Result instead of throwing.
 */
using CSharpFunctionalExtensions;
using Jalmetec.Contracts;
using PeltaVio;
using Microsoft.Win32;
using Serilog;
using System;
using System.Threading.Tasks;
using WUApiLib;

namespace Jalmetec.Service.Services.WindowsUpdates
{
    public class WindowsUpdatesOSScheduleDisabler : IWindowsUpdatesOSScheduleDisabler, IInstallationComponent<object, object>
    {
        // SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU
        private readonly string autoUpdateKey;

        private readonly string autoUpdateCopyKey;

        /// <summary>
        /// If reading ProductKey throws, the error is only logged and autoUpdateCopyKey stays null.
        /// Any later step using it then throws inside Result.Try, giving a failed Result.
        /// </summary>
        public WindowsUpdatesOSScheduleDisabler(IRegistryService registryService)
        {
            try
            {
                this.autoUpdateKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
                this.autoUpdateCopyKey = registryService.ProductKey + @"\AutoUpdateCopy";
            }
            catch (Exception e)
            {
                Log.Error(e, "Error creating WindowsUpdaterService");
            }
        }

        public Task<Result> Install(object installOptions)
        {
            // The registry and COM work runs synchronously; the Task is already complete when
            // returned.
            var result = this.DisabledOSWindowsUpdates();

            return Task.FromResult(result);
        }

        public Task<Result> Uninstall(object uninstallOptions)
        {
            var result = this.RestoreOSWindowsUpdates();

            return Task.FromResult(result);
        }


        private Result DisabledOSWindowsUpdates()
        {
            return Result.Try(() =>
            {
                if (PeltaVio.OperatingSystem.check() == PeltaVio.OperatingSystem.Windows.Win11x64)
                {
                    using (var key = Registry.LocalMachine.CreateSubKey(this.autoUpdateKey))
                    {
                        var keyData = new[]
                        {
                            ("NoAutoUpdate", (object) 1),
                            ("AUOptions", (object) 2),
                        };

                        // When the key already holds the two disabling values, nothing is backed
                        // up or rewritten, so a repeated install keeps the existing backup.
                        if (key.Contains(keyData))
                        {
                            Log.Information("The WindowsUpdate registry key already contains disabled auto-update settings. Skip disabling action.");
                            return;
                        }

                        // The backup must come before DeleteAllValues, or the original policy
                        // values would be lost.
                        this.SaveWindowsAutoUpdateSettings(key);

                        // Every other policy value is removed, so only the two values below
                        // remain.
                        key.DeleteAllValues();

                        foreach (var (name, value) in keyData)
                        {
                            key.SetValue(name, value, RegistryValueKind.DWord);
                        }

                        Log.Information("Windows Update registry key set to disable auto-updates. Key: {autoUpdateKey}, NoAutoUpdate value: 1, AUOptions value: 2", this.autoUpdateKey);
                    }
                }
                else
                {
                    // On other systems the policy key is backed up and emptied first so leftover
                    // policy values do not override the agent setting below.
                    using (var key = Registry.LocalMachine.CreateSubKey(this.autoUpdateKey))
                    {
                        this.SaveWindowsAutoUpdateSettings(key);
                        key.DeleteAllValues();
                    }

                    Log.Debug("Disabling automatic windows updates.");
                    // Uses the Windows Update Agent COM automatic-updates object.
                    IAutomaticUpdates2 updates = new AutomaticUpdatesClass();
                    // careful of WUA deadlocks here
                    updates.Settings.NotificationLevel = AutomaticUpdatesNotificationLevel.aunlDisabled;
                    updates.Settings.Save();
                    Log.Information("Automatic windows updates disabled");
                }
            });
        }

        private Result RestoreOSWindowsUpdates()
        {
            return Result.Try(() =>
            {
                // CreateSubKey makes sure the policy key exists. OpenSubKey opens the backup
                // read-only and gives null when it is absent.
                using (var key = Registry.LocalMachine.CreateSubKey(this.autoUpdateKey))
                using (var copyKey = Registry.LocalMachine.OpenSubKey(this.autoUpdateCopyKey))
                {
                    // The key is cleared before restoring, so the values written by Install are
                    // removed even when no backup exists.
                    key.DeleteAllValues();

                    Log.Information("Windows Update registry key set to enable auto-updates.  Deleted all values in key {autoUpdateKey}.", this.autoUpdateKey);

                    if (copyKey == null)
                    {
                        Log.Information("Not found the {autoUpdateCopyKey} key in order to restore auto-update setting in the registry", this.autoUpdateCopyKey);
                        // This return leaves the whole lambda, so the backup deletion and the
                        // agent re-enable step below are skipped too.
                        return;
                    }

                    copyKey.CopyValuesTo(key);
                }

                // The backup is removed only after it has been copied back, so a later Install
                // takes a fresh one.
                Registry.LocalMachine.DeleteLastSubKeyTree(this.autoUpdateCopyKey);

                // On Windows 11 x64 only the restored registry values are relied on.
                if (PeltaVio.OperatingSystem.check() != PeltaVio.OperatingSystem.Windows.Win11x64)
                {
                    // careful of WUA deadlocks here
                    IAutomaticUpdates2 updates = new AutomaticUpdatesClass();
                    Log.Debug("Changing Windows Update NotificationLevel from {oldNotificationLevel} to {newNotificationLevel}.", updates.Settings.NotificationLevel, AutomaticUpdatesNotificationLevel.aunlScheduledInstallation);
                    // Scheduled installation is set unconditionally rather than restored from a
                    // saved level.
                    updates.Settings.NotificationLevel = AutomaticUpdatesNotificationLevel.aunlScheduledInstallation;
                    updates.EnableService();
                    updates.Settings.Save();
                }
            });
        }

        private void SaveWindowsAutoUpdateSettings(RegistryKey key)
        {
            RegistryKey saveKey = null;

            try
            {
                // check if is alreday saved - check by the autoUpdateCopy key is exists
                saveKey = Registry.LocalMachine.OpenSubKey(this.autoUpdateCopyKey, writable: true);
                // An existing backup is kept. Overwriting it would save already-disabled values
                // and lose the original settings.
                if (saveKey != null)
                {
                    Log.Information("The {autoUpdateCopyKey} key already contains saved auto-update settings. Skip the saving action", this.autoUpdateCopyKey);
                    return;
                }

                Log.Information("Try to create {autoUpdateCopyKey} key to store auto-update settings.", this.autoUpdateCopyKey);

                // create a new autoUpdateCopy key
                saveKey = Registry.LocalMachine.CreateSubKey(this.autoUpdateCopyKey, writable: true);

                if (saveKey == null)
                {
                    Log.Error("Error creating the {autoUpdateCopyKey} key", this.autoUpdateCopyKey);
                    return;
                }

                // Copies every value of the live policy key into the backup key.
                key.CopyValuesTo(saveKey);
            }
            finally
            {
                // Only the backup key is disposed here; the passed-in policy key stays owned by
                // the caller's using block.
                saveKey?.Dispose();
            }
        }
    }
}
