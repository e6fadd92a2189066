using ZenveVia.Common.Tools;
using Serilog;
using System;
using System.IO;

namespace Jalmetec.Tools
{
    public class LiveAgentUninstaller
    {
        public void Uninstall()
        {
            try
            {
                Log.Debug("Live Agent uninstalling.");

                var liveAgentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Northwind", "LiveAgent");

                if (!Directory.Exists(liveAgentFolder))
                {
                    Log.Debug("Live Agent not found.");
                    return;
                }

                var uninstallers = Directory.GetFiles(liveAgentFolder, "unins*.exe");
                if (uninstallers.Length > 0)
                {
                    if (uninstallers.Length > 1)
                    {
                        Log.Warning("Found several Live Agent uninstallers: " + string.Join("; ", uninstallers));
                    }

                    var uninstallerPath = uninstallers[0];

                    Log.Debug("Run Live Agent uninstaller: " + uninstallerPath);

                    var result = ProcessUtils.ExecuteHiddenApp(TimeSpan.FromMinutes(10), uninstallerPath, "/VERYSILENT");
                    Log.Debug($"Live agent Uninstall logs: {result}");

                    FileUtils.DeleteDirectoryIfExist(liveAgentFolder);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error uninstalling Live Agent.");
            }

            DoubleCheck();

            Log.Information("Live Agent uninstalled.");
        }

        private void DoubleCheck()
        {
            //killing
            try
            {
                var result = ProcessUtils.ExecuteHiddenApp(TimeSpan.FromSeconds(30), "cmd", $"/c taskkill /f /t /im {ProductNameProvider.Instanse.Name}Live.Agent.Runner.exe");
                Log.Information($"kill   =>  {result}");

                result = ProcessUtils.ExecuteHiddenApp(TimeSpan.FromSeconds(30), "cmd", $"/c sc stop {ProductNameProvider.Instanse.Name}Live");

                Log.Information($"stop  =>  {result}");

                result = ProcessUtils.ExecuteHiddenApp(TimeSpan.FromSeconds(30), "cmd", $"/c sc delete {ProductNameProvider.Instanse.Name}Live");
                Log.Information($"delete   =>  {result}");
            }
            catch (Exception e)
            {
                Log.Error(e, "Error DoubleCkeck scripts running.");
            }

            //delete folder
            try
            {
                var liveAgentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Northwind", "LiveAgent");

                Log.Information("Deleting the '" + liveAgentFolder + "' directory...");
                FileUtils.DeleteDirectoryIfExist(liveAgentFolder);
                Log.Information("The '" + liveAgentFolder + "' directory is deleted.");
            }
            catch (Exception e)
            {
                Log.Error(e, "Error DoubleCkeck the directory deleting.");
            }
        }
    }
}
