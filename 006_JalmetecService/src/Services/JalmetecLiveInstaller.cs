/*
 * Makes sure the JalmetecLive agent service is installed for shops that have it enabled.
 * CheckAndInstall first checks the shop flag, then looks for a running service of that name. If
 * one is running, TryToUninstall reads its registry entry and either removes a legacy install or
 * refuses when it finds the modern runner executable. When installation goes ahead, DownloadSetup
 * fetches the installer into the temp folder. InstallAndRunService then runs it silently into a
 * LiveAgent folder under the install path and deletes the setup file. The private steps log
 * failures and return rather than throw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using Jalmetec.Service.Services.Api;
using Jalmetec.Tools;
using ZenveVia.Common.Tools;
using Serilog;

namespace Jalmetec.Service.Services
{
    public interface IJalmetecLiveInstaller
    {
        void CheckAndInstall();
        void CheckAndInstall(string installPath);
    }

    public class JalmetecLiveInstaller : IJalmetecLiveInstaller
    {
        private readonly IStorageService storageService;
        private readonly IRegistryService registryService;

        public JalmetecLiveInstaller(IStorageService storageService, IRegistryService registryService)
        {
            this.storageService = storageService;
            this.registryService = registryService;
        }

        public void CheckAndInstall()
        {
            // Takes the parent of the folder that holds the executing assembly: an assembly at
            // C:\App\Service\x.dll gives C:\App, so the agent lands in C:\App\LiveAgent.
            var installPath = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            CheckAndInstall(installPath);
        }

        public void CheckAndInstall(string installPath)
        {
            Log.Information("Checking JalmetecLive serivce.");
            // A null flag counts as disabled, since only an explicit true passes this check.
            if (storageService.Shop.LiveAgentEnabled != true)
            {
                Log.Information("JalmetecLive is disabled for this user. Installation skipped.");
                return;
            }

            var installed = ServiceController.GetServices().FirstOrDefault(p => p.ServiceName == "JalmetecLive");
            // A service that exists but is not running skips the uninstall step and goes straight
            // to download and install.
            if (installed != null && installed.Status == ServiceControllerStatus.Running)
            {
                Log.Information("JalmetecLive serivce is installed and running.");
                // False means either the modern agent is present or removal failed; in both cases
                // the current install is kept.
                if (!TryToUninstall())
                {
                    Log.Information("Jalmetec Live was not uninstalled. Installation skipped.");
                    return;
                }
            }

            Log.Information("JalmetecLive serivce not found. Installation started.");

            var setupPath = DownloadSetup();
            if (string.IsNullOrEmpty(setupPath))
                return;

            InstallAndRunService(setupPath, installPath);
        }

        private bool TryToUninstall()
        {
            try
            {
                var registryKey = registryService.Open("SYSTEM\\CurrentControlSet\\Services\\JalmetecLive");
                var path = registryKey?.GetValue("ImagePath")?.ToString();
                // A missing ImagePath is treated as nothing to remove, so installation continues.
                if (string.IsNullOrEmpty(path))
                {
                    Log.Information("Can't find registry record about JalmetecLive service. Uninstall skipped.");
                    return true;
                }

                // Takes the first quote-delimited segment as the executable path: "C:\A\Agent.exe"
                // -k yields C:\A\Agent.exe. An unquoted value has no quote to split on and is kept
                // whole.
                path = path.Split(new[] {'"'}, StringSplitOptions.RemoveEmptyEntries)[0].Trim('"');
                Log.Information($"The current jalmetec path: {path}");
                if (path.EndsWith("JalmetecLive.Service.Runner.exe"))
                {
                    Log.Information("Modern kabutolive detected. Installation of JalmetecLive skipped.");
                    return false;
                }

                // Stop failures, such as an already stopped service or the 45-second wait running
                // out, are swallowed so that sc delete below still runs.
                try
                {
                    var service = new ServiceController("JalmetecLive");
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45));

                    ProcessUtils.ExecuteHiddenApp(TimeSpan.FromSeconds(45), "sc.exe", "stop \"JalmetecLive\"");
                }
                catch{}

                // After the service entry is deleted, the agent runner process tree is
                // force-killed before the folder holding the old executable is removed.
                ProcessUtils.ExecuteHiddenApp(TimeSpan.FromSeconds(45), "sc.exe", "delete \"JalmetecLive\"");
                ProcessUtils.ExecuteHiddenApp(TimeSpan.FromSeconds(45), "taskkill", "/f /im JalmetecLive.Agent.Runner.exe /t");
                FileUtils.DeleteDirectoryIfExist(Path.GetDirectoryName(path));
                Log.Information("Legacy jalmetec live uninstalled.");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Can't delete KabutLive service.");
                return false;
            }

            return true;
        }

        private void InstallAndRunService(string setupPath, string installPath)
        {
            try
            {
                // The LiveAgent folder is deleted and recreated, so the installer starts in an
                // empty directory, which also becomes its working directory.
                var liveAgentPath = Path.Combine(installPath, "LiveAgent");
                FileUtils.DeleteDirectoryIfExist(liveAgentPath);
                FileUtils.CreateDirectoryIfNotExist(liveAgentPath);

                Log.Information($"JalmetecLive service installation path: {liveAgentPath}");

                // Path.Combine with one argument returns setupPath unchanged. /VERYSILENT is the
                // installer's only argument, and the runas verb requests elevation.
                var startInfo = new ProcessStartInfo {
                    WorkingDirectory = liveAgentPath,
                    FileName = Path.Combine(setupPath),
                    Arguments = "/VERYSILENT",
                    CreateNoWindow = true,
                    Verb = "runas"
                };
            
                var process = new Process {
                    StartInfo = startInfo
                };

                process.OutputDataReceived += (s, e) => Log.Information($"Recovery serivce installation: {e.Data}");
                process.ErrorDataReceived += (s, e) => Log.Information($"Recovery serivce installation: {e.Data}");

                Log.Information(
                    $"Process start settings. WorkingDir: {process.StartInfo.WorkingDirectory}, FileName: {process.StartInfo.FileName}, Args: {process.StartInfo.Arguments}");
                process.Start();
                // Waits at most 10 × 60 × 1000 = 600,000 ms. On timeout it returns without
                // deleting the setup file or reading an exit code, and the process is left
                // running.
                if (!process.WaitForExit(10 * 60 * 1000))
                {
                    Log.Information("Jalmetec Recovery Service installation is still running after ten minutes.");
                    return;
                }
                FileUtils.DeleteFileIfExist(setupPath);
                // The exit code is only logged; a non-zero code is not treated as failure.
                Log.Information($"Jalmetec Recovery Service installation completed with code {process.ExitCode}");
            }
            catch (Exception ex)
            {
                Log.Information($"Error on Recovery service isntallation: {ex.Message}.");
            }
        }
        

        private string DownloadSetup()
        {
            try
            {
                const string fileName = "JalmetecLive.Installer-latest.exe";
                var url = FileConfiguration.JalmetecLiveInstallerUrl;
                // Path.GetTempFileName returns an absolute path, so Path.Combine yields that path
                // with the installer name appended, e.g.
                // C:\Temp\tmp1A.tmp.JalmetecLive.Installer-latest.exe, which keeps each download's
                // name unique.
                var filePath = Path.Combine(Path.GetTempPath(), $"{Path.GetTempFileName()}.{fileName}");
                Log.Information($"Downloading file form `{url}` to `{filePath}`");

                using (var client = new WebClient())
                {
                    client.DownloadFile(url, filePath);
                }

                Log.Information($"File saved to `{filePath}`");
                return filePath;
            }
            catch (Exception ex)
            {
                Log.Information($"Failed to download kabutolive setup: {ex.Message}.");
                // Returning null tells CheckAndInstall to stop before installing.
                return null;
            }
        }
    }
}
