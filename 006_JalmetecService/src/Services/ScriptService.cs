using System;
using System.Collections.Generic;
using System.IO;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.ClientCommunication;
using Jalmetec.Service.Configuration;
using Jalmetec.Service.Services.Api.WebModels.ActionModels;
using Serilog;
using ZenveVia.Common.Tools;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// Runs scripts sent by the server. The script body is written to a file in the scripts
    /// folder, its required files are downloaded beside it, and it runs either in the logged-on
    /// user's session through the tray app (run as "user") or here as the service account.
    /// </summary>
    public class ScriptService : IScriptService
    {
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(30);

        private readonly IClientNotifier _notifier;
        private readonly BrinefenServiceConfiguration _configuration;

        public ScriptService(IClientNotifier notifier, BrinefenServiceConfiguration configuration)
        {
            _notifier = notifier;
            _configuration = configuration;
        }

        private static string ScriptsDirectory => PathUtils.ToProgramDataPath("scripts");

        /// <summary>
        /// Creates the scripts folder and removes what earlier runs left in it.
        /// </summary>
        public void Initialize()
        {
            try
            {
                FileUtils.CreateDirectoryIfNotExist(ScriptsDirectory);
                FileUtils.CleanupDirectoryIfExist(ScriptsDirectory);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error initializing the scripts folder {folder}.", ScriptsDirectory);
            }
        }

        public ProcessUtils.ProcessResult RunScript(ScriptSettings settings)
        {
            string scriptPath = null;
            try
            {
                Log.Information("Running script {id} {name} ({type}, as {runAs}).", settings.Id, settings.Name, settings.Type, settings.RunAs);

                var (extension, interpreter, argumentsFormat) = GetInterpreter(settings.Type);
                if (extension == null)
                    return ProcessUtils.ProcessResult.CreateFailed($"Unsupported script type '{settings.Type}'.");

                if (settings.RequiredFiles != null && !DownloadRequiredFiles(settings.RequiredFiles))
                    return ProcessUtils.ProcessResult.CreateFailed("Downloading the required files failed.");

                FileUtils.CreateDirectoryIfNotExist(ScriptsDirectory);
                scriptPath = Path.Combine(ScriptsDirectory, $"script-{settings.Id}-{Guid.NewGuid():N}{extension}");
                FileUtils.WriteAllText(scriptPath, settings.Body ?? string.Empty);

                var timeout = settings.MaxRunMinutes > 0 ? TimeSpan.FromMinutes(settings.MaxRunMinutes) : DefaultTimeout;
                var arguments = string.Format(argumentsFormat, scriptPath);

                var result = string.Equals(settings.RunAs, "user", StringComparison.OrdinalIgnoreCase)
                    ? _notifier.ExecuteHiddenApp(timeout, interpreter, arguments)
                    : ProcessUtils.ExecuteHiddenApp(timeout, interpreter, arguments, ScriptsDirectory, true);

                Log.Information("Script {id} finished: {result}", settings.Id, result);
                return result;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error running script {id}.", settings?.Id);
                return ProcessUtils.ProcessResult.CreateFailed(e.Message);
            }
            finally
            {
                if (scriptPath != null)
                    FileUtils.DeleteFileSafe(scriptPath, out _);
            }
        }

        /// <summary>
        /// Downloads each file into the scripts folder under its destination name (a rooted
        /// destination is used as it is). Returns false if any download fails.
        /// </summary>
        public bool DownloadRequiredFiles(List<RequiredFile> files)
        {
            var allDownloaded = true;
            foreach (var file in files)
            {
                try
                {
                    var destination = Path.IsPathRooted(file.Destination)
                        ? file.Destination
                        : Path.Combine(ScriptsDirectory, file.Destination);
                    FileUtils.CreateDirectoriesAlongFilePath(destination);

                    using (var client = WebClientUtils.Create())
                    {
                        client.DownloadFile(file.URL, destination);
                    }

                    Log.Debug("Downloaded {url} to {destination}.", file.URL, destination);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error downloading required file {url} to {destination}.", file.URL, file.Destination);
                    allDownloaded = false;
                }
            }

            return allDownloaded;
        }

        /// <summary>
        /// The file extension, the program that runs the script and its arguments ({0} = script
        /// path) by script type; null extension for a type that can't be run.
        /// </summary>
        private static (string extension, string interpreter, string argumentsFormat) GetInterpreter(string type)
        {
            switch ((type ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "powershell":
                case "ps1":
                    return (".ps1", "powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{0}\"");
                case "batch":
                case "bat":
                case "cmd":
                    return (".bat", "cmd.exe", "/c \"{0}\"");
                case "vbscript":
                case "vbs":
                    return (".vbs", "cscript.exe", "//NoLogo \"{0}\"");
                default:
                    return (null, null, null);
            }
        }
    }
}
