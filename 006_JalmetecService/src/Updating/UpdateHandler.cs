/*
 * Handles Squirrel lifecycle hooks for the installed Windows service; only the update hook does
 * real work, and the other hooks just log. On update it marks the service for delayed automatic
 * start in the registry and stops the service. If the service does not stop within five minutes,
 * its runner process is killed. It then moves the newly installed runner executables up one folder
 * and starts the service again. Runner replacement keeps a .bak copy during the swap and, on
 * failure, tries to restore the new or the old runner. Errors are logged rather than thrown, so
 * the hook itself does not fail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;
using ZenveVia.Common.Tools;
using Serilog;
using Squirrel;

namespace Jalmetec.Service.Updating
{
    public static class UpdateHandler
    {
        public static void Initialize()
        {
            // Squirrel calls these callbacks when the process is launched for an install, update
            // or uninstall event, or on first run.
            SquirrelAwareApp.HandleEvents(
                onInitialInstall: v => { Log.Debug(@"onInitialInstall"); },
                onAppUpdate: OnAppUpdate,
                onAppUninstall: v => { Log.Debug(@"onAppUninstall"); },
                onFirstRun: () => { Log.Debug(@"onFirstRun"); });
        }

        private static void OnAppUpdate(Version version)
        {
            Log.Debug($"Update version {version}: {Assembly.GetEntryAssembly().Location}");

            // The product name serves as the Windows service name, which also names the registry
            // key used below.
            var serviceName = ProductNameProvider.Instanse.Name;
            SetDelayedAutostart(serviceName);

            var spService = new ServiceController(serviceName);
            try
            {
                // Stop is requested only from Running or StartPending; any other state goes
                // straight to waiting for Stopped.
                if (spService.Status == ServiceControllerStatus.Running
                    || spService.Status == ServiceControllerStatus.StartPending)
                {
                    spService.Stop();
                }

                try
                {
                    // The ServiceProcess TimeoutException is caught by its full name because it
                    // differs from System.TimeoutException. After the kill, the code goes on to
                    // MoveRunnersUp and Start without checking the status again.
                    spService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(5));
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    Log.Warning("Jalmetec service is not stopped during updating process, try to kill the process.");
                    KillServiceProcess();
                }

                // Runners are replaced while the service is stopped, because the service runner
                // executable is one of the swapped files.
                MoveRunnersUp();
                spService.Start();
            }
            catch(Exception exc)
            {
                // Any failure, including one from Start, is logged and swallowed.
                Log.Fatal(exc, "Error restarting the service during updating process.");
            }
            finally
            {
                // The finally block writes this line whether or not the restart succeeded, at
                // Fatal, Serilog's highest level.
                Log.Fatal($"[Stat] {ProductNameProvider.Instanse.Name} has been updated to {version}");
            }
        }

        private static void SetDelayedAutostart(string serviceName)
        {
            try
            {
                // Opens HKLM\System\CurrentControlSet\Services\<name> for writing;
                // DelayedAutostart set to 1 makes an automatic service start with a delay after
                // boot.
                const string registryFormat = @"System\CurrentControlSet\Services\{0}";
                using (var key = Registry.LocalMachine.OpenSubKey(string.Format(registryFormat, serviceName), true))
                {
                    // A missing key means no service by that name is registered; this is logged
                    // and nothing is written.
                    if (key == null)
                    {
                        Log.Error($"Error setting DelayedAutostart for '{serviceName}'. The registry key is null.");
                        return;
                    }

                    key.SetValue(@"DelayedAutostart", 1, RegistryValueKind.DWord);
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc, $"Error setting DelayedAutostart for '{serviceName}'.");
            }
        }

        private static void KillServiceProcess()
        {
            Log.Warning("Kill Jalmetec service during updating process.");
            
            var processName = ProductNameProvider.Instanse.Name + ".Service.Runner";
            var processes = Process.GetProcessesByName(processName);
            foreach (var process in processes)
            {
                // Each matching process is killed and waited on for up to two minutes, then a
                // fixed one-minute pause follows, so two processes take at least two minutes.
                process.Kill();
                process.WaitForExit(1000 * 120);
                System.Threading.Thread.Sleep(1000 * 60);
            }
        }

        private static void MoveRunnersUp()
        {
            try
            {
                var applicationDirectory = Path.GetDirectoryName(typeof(UpdateHandler).Assembly.Location);
                // The destination is the parent of the folder that holds this assembly.
                var banditDirectory      = Path.Combine(applicationDirectory, "..");

                // The service runner goes first, then the app runner; a failure in one is handled
                // inside MoveRunner and does not stop the other.
                MoveRunner(applicationDirectory, banditDirectory, ProductNameProvider.Instanse.Name + ".Service.Runner.exe");
                MoveRunner(applicationDirectory, banditDirectory, ProductNameProvider.Instanse.Name + ".App.Runner.exe");
            }
            catch (Exception exc)
            {
                Log.Error(exc, "Error updating runners: Not found directories.");
            }
        }

        private static void MoveRunner(string sourceDirectory, string destDirectory, string nameFile)
        {
            var sourcePath = Path.Combine(sourceDirectory, nameFile);
            var destPath = Path.Combine(destDirectory, nameFile);
            var backupPath = destPath + ".bak";
            try
            {
                if (!File.Exists(sourcePath))
                {
                    Log.Warning($"The '{sourcePath}' file is not found. The Runner will not have been updated.");
                    return;
                }

                // Any leftover .bak from an earlier attempt is removed before the swap, and the
                // new backup is removed once the swap succeeded.
                FileUtils.DeleteFileIfExistSafe(backupPath, out _);
                // File.Replace moves the source over the destination and keeps the old destination
                // as the backup, so the source file is gone afterwards.
                File.Replace(sourcePath, destPath, backupPath, true);
                FileUtils.DeleteFileIfExistSafe(backupPath, out _);
                
                Log.Debug($"The {nameFile} runner has been updated.");
            }
            catch (Exception exc)
            {
                // Recovery runs before the error is logged; it catches and logs its own failures,
                // so this catch block cannot throw from it.
                DoubleCheckRunner(sourcePath, destPath, backupPath);
                Log.Error(exc, "Error updating runners: Not updated {0}", nameFile);
            }
        }

        private static void DoubleCheckRunner(string sourcePath, string destPath, string backupPath)
        {
            // try to restore and return operation.
            try
            {
                // Recovery prefers the new runner if it is still in the source folder, then the
                // .bak copy of the old one; only if neither reaches the destination is a fatal
                // entry logged.
                if (!File.Exists(destPath) && File.Exists(sourcePath))
                {
                    TryMoveFile(sourcePath, destPath);
                }

                if (!File.Exists(destPath) && File.Exists(backupPath))
                {
                    TryMoveFile(backupPath, destPath);
                }

                if (!File.Exists(destPath))
                {
                    Log.Fatal($"The runner does not exist: {sourcePath}, {destPath}, {backupPath}");
                }
            }
            catch (Exception exc)
            {
                Log.Fatal(exc, $"Error double checking the runner: {sourcePath}, {destPath}, {backupPath}");
            }
        }

        private static void TryMoveFile(string sourcePath, string destPath)
        {
            try
            {
                // File.Copy without overwrite works here only because both callers first check
                // that the destination is missing. If the delete fails after the copy, both files
                // remain and only a warning is logged.
                File.Copy(sourcePath, destPath);
                FileUtils.DeleteFile(sourcePath);
            }
            catch (Exception exc)
            {
                Log.Warning(exc, $"Error moving the file from '{sourcePath}' to '{destPath}'.");
            }
        }
    }
}
