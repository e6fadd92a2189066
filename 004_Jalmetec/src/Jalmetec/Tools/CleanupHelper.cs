/*
 * Undoes a failed install in four steps: it removes the Windows service registration, stops the
 * product's runner processes, deletes the product's registry keys and then deletes the install
 * folder. Each step catches and logs its own exceptions, so a failure in one step never stops the
 * later ones, and the caller never sees an exception. The processes are stopped before the files
 * are deleted, so the deletion does not run while executables from that folder are still running.
 * Every name used here, including the service, processes, registry subkeys and folder, comes from
 * ProductNameProvider.Instanse.Name.
 */
using System;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;
using Serilog;
using System.Diagnostics;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Jalmetec.Tools
{
    public static class CleanupHelper
    {
        /// <summary>
        /// installPath is the parent folder. Only the subfolder named after the product is removed,
        /// not installPath itself.
        /// </summary>
        public static void CleanupUnsuccessfulInstall(string installPath)
        {
            Log.Debug("Cleanup unsuccessful install");
            UnregisterService();
            KillProcesses(); 
            CleanupRegistry();
            DeleteInstallation(installPath);
            Log.Information("Cleanup unsuccessful install complete");
        }

        /// <summary>
        /// The service runners and the app runners are handled in separate try blocks, so an error
        /// while listing or killing one group still lets the other group be handled.
        /// </summary>
        private static void KillProcesses()
        {
            try
            {
                Log.Debug("Killing Service.Runner");
                // GetProcessesByName matches the process name without the .exe extension, so the
                // name is the product name plus ".Service.Runner".
                var processes = Process.GetProcessesByName(ProductNameProvider.Instanse.Name + ".Service.Runner");

                foreach (var p in processes)
                {
                    p.KillProcessTree();
                    // Pauses one second after each kill before moving to the next process. Killing
                    // N processes takes at least N seconds.
                    Thread.Sleep(1000);
                }
            }
            catch(Exception e)
            {
                Log.Error(e, "Exception while killing service processes of unsuccessful installation");
            }

            try
            {
                Log.Debug("Killing App.Runner");
                var processes = Process.GetProcessesByName(ProductNameProvider.Instanse.Name + ".App.Runner");

                foreach (var p in processes)
                {
                    p.KillProcessTree();
                    Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception while killing app processes of unsuccessful installation");
            }
        }

        private static void DeleteInstallation(string installPath)
        {
            try
            {
                // Example: with installPath C:\Apps and product name P, this deletes C:\Apps\P if
                // that folder exists.
                FileUtils.DeleteDirectoryIfExist(Path.Combine(installPath, ProductNameProvider.Instanse.Name));
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception while cleaning up files of unsuccessful installation");
            }
        }

        private static void CleanupRegistry()
        {
            try
            {
                // On a 64-bit OS, 32-bit registry writes to HKLM\SOFTWARE are redirected under
                // Wow6432Node, so the product key is looked for there.
                var reg = Environment.Is64BitOperatingSystem ? @"SOFTWARE\Wow6432Node\ZenveVia\" : @"SOFTWARE\ZenveVia\";
                Log.Debug("Trying to clean registry, key: {key}, subkey: {subkey}", reg, ProductNameProvider.Instanse.Name);
                // Passing false for throwOnMissingSubKey makes an absent key a no-op, not an
                // error.
                Registry.LocalMachine.DeleteSubKeyTree(reg + @"\" + ProductNameProvider.Instanse.Name, false);
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception while cleaning up our registry branch of unsuccessful installation");
            }

            try
            {
                Log.Debug("Trying to clean registry of installed program");
                // The product-named key under Uninstall is what lists the program among installed
                // programs. Removing it drops that entry.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductNameProvider.Instanse.Name, false);
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception while cleaning up uninstall registry branch of unsuccessful installation");
            }
        }

        private static void UnregisterService()
        {
            try
            {
                Log.Debug("Trying unregister service");
                // Returns early when no installed service has the product's name, so Uninstall is
                // only called for a service that exists.
                if (ServiceController.GetServices().All(s => s.ServiceName != ProductNameProvider.Instanse.Name))
                {
                    Log.Debug("Service not found");
                    return;
                }

                // The uninstaller writes its own log to ServiceUninstaller.log in the logger's
                // directory. The null argument means no command-line parameters.
                var ctxParams = new InstallContext(Path.Combine(Logger.LogDirectory, "ServiceUninstaller.log"), null);
                ServiceInstaller installer = new ServiceInstaller
                {
                    Context = ctxParams,
                    ServiceName = ProductNameProvider.Instanse.Name
                };
                // A null saved state is passed, so the uninstall uses only the ServiceName and
                // Context set above.
                installer.Uninstall(null);
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception while unregistering service of unsuccessful installation");
            }
        }
    }
}
