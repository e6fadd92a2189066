/*
 * Installs a companion agent. It first downloads the agent's installer into the temp folder, after
 * checking that there is enough free space. It then runs that installer silently and elevated,
 * after adding firewall rules for two runner executables in a sibling folder. Afterwards it
 * deletes the installer and any other matching installers left in temp. A caller is expected to
 * call DownloadSetup and pass its non-null result to InstallAndRunService as the setup path. If an
 * exception interrupts the installation, the firewall rules are removed again.
 */
using System;
using System.Diagnostics;
using System.IO;
using ZenveVia.Common.Tools;
using Jalmetec.Tools;
using Serilog;

namespace Jalmetec.Service.Services
{
    public class LiveAgentInstaller
    {
        /// <summary>
        /// Rule names are the product name plus a fixed suffix; RemoveFirewallRules deletes by
        /// these same names, so adding and removing stay paired.
        /// </summary>
        private static readonly string LiveAgentRule = ProductNameProvider.Instanse.Name + "Live Agent";
        private static readonly string LiveServiceRule = ProductNameProvider.Instanse.Name + "Live Service";

        /// <summary>
        /// Adds Live Agent rules.
        /// </summary>
        public static void AddFirewallRules()
        {
            // Any failure is only logged and swallowed, so InstallAndRunService goes on to run the
            // installer even when the rules could not be added.
            try
            {
                // Takes the parent of the application directory and appends LiveAgent, so an
                // application directory C:\P\Service gives C:\P\LiveAgent.
                var jalmetecLiveFolderPath = Path.Combine(Path.GetDirectoryName(PathUtils.GetApplicationDirectory()), "LiveAgent");

                FirewallUtils.AddApplication(LiveAgentRule, Path.Combine(jalmetecLiveFolderPath, ProductNameProvider.Instanse.Name + "Live.Agent.Runner.exe"));
                FirewallUtils.AddApplication(LiveServiceRule, Path.Combine(jalmetecLiveFolderPath, ProductNameProvider.Instanse.Name + "Live.Service.Runner.exe"));
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error adding firewall rules for Live Agent");
            }
        }

        /// <summary>
        /// Clears temporary Live Agent installers.
        /// </summary>
        public static void ClearTempFiles()
        {
            var tempDirectoryPath = Path.GetTempPath();

            try
            {
                ulong fileCount = 0;

                // The pattern matches the files DownloadSetup creates, whose names end in the
                // product name plus this suffix. Only the top level of the temp folder is
                // searched.
                foreach (string filePath in Directory.EnumerateFiles(tempDirectoryPath, "*Live.Installer-latest.exe", SearchOption.TopDirectoryOnly))
                {
                    fileCount++;

                    if (!FileUtils.DeleteFileSafe(filePath, out var error))
                    {
                        Log.Error("The temporary file '" + filePath + "' is not deleted: " + error);
                    }
                }

                // Each match counts, including files that failed to delete. More than one means
                // several installers had piled up, which is logged as an error.
                if (fileCount > 1)
                {
                    Log.Error("The customer had the issue of many downloaded Live agent installers: {countInstallers}.", fileCount);
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error clearing KL installers from the '" + tempDirectoryPath + "' directory.");
            }
        }

        /// <summary>
        /// Installs Live Agent.
        /// </summary>
        public void InstallAndRunService(string setupPath, string installPath)
        {
            // Rules are added before the installer runs; the catch below removes them only if an
            // exception is thrown, not on a nonzero exit code.
            AddFirewallRules();

            try
            {
                // Path.Combine with one argument returns it unchanged. /VERYSILENT is passed to
                // the installer and the runas verb requests elevation.
                var si = new ProcessStartInfo
                {
                    FileName = Path.Combine(setupPath),
                    Arguments = "/VERYSILENT",
                    CreateNoWindow = true,
                    Verb = "runas"
                };

                var p = new Process
                {
                    StartInfo = si,
                };

                p.OutputDataReceived += (s, e) =>
                {
                    Log.Debug(ProductNameProvider.Instanse.Name + "Live service installation: " + e.Data);
                };
                p.ErrorDataReceived += (s, e) =>
                {
                    Log.Debug(ProductNameProvider.Instanse.Name + "Live service installation: " + e.Data);
                };

                Log.Debug("Process start settings. WorkingDir: " + p.StartInfo.WorkingDirectory + ", FileName: " + p.StartInfo.FileName + ", Args: " + p.StartInfo.Arguments);

                p.Start();
                // Waits at most 600000 ms, which is ten minutes. On timeout it only logs a
                // warning; ExitCode is read only after a completed wait.
                if (!p.WaitForExit(600000))
                {
                    Log.Warning("Live Service installation is still running after ten minutes.");
                }
                else
                {
                    Log.Information("Live Service installation completed with code {exitCode}", p.ExitCode);
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error Live service installation.");
                RemoveFirewallRules();
            }
            finally
            {
                // Runs whether the install succeeded, timed out or threw, so the downloaded
                // installer is always targeted for deletion.
                if (!FileUtils.DeleteFileIfExistSafe(setupPath, out var error))
                {
                    Log.Error("Error Live installer deleting (" + setupPath + "): " + error);
                }
            }

            // Sweeps any other installers left in temp, such as those from earlier runs.
            ClearTempFiles();
        }

        /// <summary>
        /// Downloads Live Agent.
        /// </summary>
        public string DownloadSetup()
        {
            try
            {
                // Null is returned without downloading when less than 500 MB is free or the check
                // itself fails.
                if (!IsFreeSpaceEnough())
                {
                    return null;
                }

                var setupName = ProductNameProvider.Instanse.Name + "Live.Installer-latest.exe";
                // GetTempFileName creates a uniquely named empty file; only its name is reused as
                // a prefix, e.g. tmp1A2B.tmp becomes
                // tmp1A2B.tmp.<product>Live.Installer-latest.exe.
                var tempFile = Path.Combine(Path.GetTempPath(), Path.GetFileName(Path.GetTempFileName()) + "." + setupName);
                var remoteFilePath = FileConfiguration.JalmetecLiveInstallerUrl;

                Log.Debug("Downloading file form `" + remoteFilePath + "` to `" + tempFile + "`");

                using (var client = WebClientUtils.Create())
                {
                    client.DownloadFile(remoteFilePath, tempFile);
                }

                Log.Debug("File saved to `" + tempFile + "`");

                return tempFile;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Failed downloading Live Agent installer.");
                // A failed download returns null just like low space, so the caller cannot tell
                // the two apart.
                return null;
            }
        }

        /// <summary>
        /// Gets whether the minimum threshold of free space for downloading Live Agent is reached.
        /// </summary>
        private bool IsFreeSpaceEnough()
        {
            try
            {
                long freeSpace = FileUtils.GetAvailableFreeSpace(Path.GetTempPath());

                // 500 * 1024 * 1024 is 524,288,000 bytes. The MB figure in the warning uses
                // integer division, so 300.7 MB is shown as 300.
                if (freeSpace < 500 * 1024 * 1024)
                {
                    long mByte = freeSpace / (1024 * 1024);

                    Log.Warning(string.Format("The free space {0} MB is not enough for downloading Live agent.", mByte));
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error checking free space during downloading Live agent.");
                return false;
            }
        }

        /// <summary>
        /// Remove Live Agent rules.
        /// </summary>
        private void RemoveFirewallRules()
        {
            try
            {
                // Both removals share one try, so if the first throws the second is skipped.
                FirewallUtils.RemoveApplicationByName(LiveAgentRule);
                FirewallUtils.RemoveApplicationByName(LiveServiceRule);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error removing firewall rules for Live Agent");
            }
        }
    }
}
