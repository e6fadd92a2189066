/*
 * Installs Windows updates through WUApiLib and, for the instance methods, reports the resulting
 * update state to the server once installation returns Ok. Each instance method delegates to a
 * static counterpart that takes the reboot service explicitly; those return Ok without doing
 * anything for any other product name. The shared InstallUpdates searches with a criteria string,
 * filters the results, accepts EULAs, then downloads and installs the remaining updates in one
 * batch. If a reboot is needed, it starts the reboot service on a background task. Failures
 * surface as exceptions that the static methods turn into Result.Fail.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services.Api;
using Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels;
using ZenveVia.Common.Tools;
using Serilog;
using WUApiLib;

namespace Jalmetec.Service.Services.WindowsUpdates
{
    public class WindowsUpdatesInstaller : IWindowsUpdatesInstaller
    {
        private readonly IWindowsUpdateRebootService windowsUpdateRebootService;
        private readonly IServerApi serverApi;
        private readonly IWindowsUpdatesData windowsUpdatesData;

        public WindowsUpdatesInstaller(
            IWindowsUpdateRebootService windowsUpdateRebootService,
            IServerApi serverApi,
            IWindowsUpdatesData windowsUpdatesData)
        {
            this.windowsUpdateRebootService = windowsUpdateRebootService;
            this.serverApi = serverApi;
            this.windowsUpdatesData = windowsUpdatesData;
        }

        public Result InstallAllAvailableUpdates()
        {
            // OnSuccess runs only for an Ok result, and a non-Brinefen product also returns Ok. In
            // that case GetUpdatesInformation returns null, which is then sent.
            return _InstallAllAvailableUpdates(windowsUpdateRebootService)
                .OnSuccess(() => { serverApi.SendUpdatesInformation(windowsUpdatesData.GetUpdatesInformation(true)).Wait(); });
        }

        /// <summary>
        /// Wait blocks the caller until the updates information has been sent. This happens only
        /// after the install returns Ok.
        /// </summary>
        public Result InstallUpdatesBy(WindowsPatchPolicy policy)
        {
            return _InstallUpdatesBy(windowsUpdateRebootService, policy)
                .OnSuccess(() => { serverApi.SendUpdatesInformation(windowsUpdatesData.GetUpdatesInformation(true)).Wait(); });
        }

        public Result InstallUpdate(WindowsPatchRebootSettings rebootSettings, string id, string[] kbs = null)
        {
            return _InstallUpdate(windowsUpdateRebootService, rebootSettings, id, kbs)
                .OnSuccess(() => { serverApi.SendUpdatesInformation(windowsUpdatesData.GetUpdatesInformation(true)).Wait(); });
        }

        /// <summary>
        /// Category All with reboot type Never, so the reboot service skips the restart.
        /// </summary>
        public static Result _InstallAllAvailableUpdates(IWindowsUpdateRebootService windowsUpdateRebootService)
        {
            return _InstallUpdatesBy(windowsUpdateRebootService,
                new WindowsPatchPolicy
                {
                    Categories = WindowsPatchCategory.All,
                    RebootSettings = new WindowsPatchRebootSettings { Type = WindowsPatchRebootType.Never }
                });
        }

        public static Result _InstallUpdatesBy(IWindowsUpdateRebootService windowsUpdateRebootService,
            WindowsPatchPolicy policy)
        {
            // A different product name counts as success, so the caller's OnSuccess step still
            // runs.
            if (ProductNameProvider.Instanse.Name != "Brinefen")
            {
                Log.Debug("WPM is Brinefen only, skipping {method}", nameof(InstallUpdatesBy));
                return Result.Ok();
            }

            try
            {
                // Passing false means that finding nothing to install only logs a warning, and the
                // method still returns Ok.
                InstallUpdates(windowsUpdateRebootService, policy.RebootSettings,
                    "IsInstalled=0 and DeploymentAction=*",
                    policy.Categories, errorIfNoUpdatesFound: false);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error installing all available updates");
                return Result.Fail(ex.Message);
            }
        }

        public static Result _InstallUpdate(IWindowsUpdateRebootService windowsUpdateRebootService,
            WindowsPatchRebootSettings rebootSettings,
            string id, string[] kbs = null)
        {
            if (ProductNameProvider.Instanse.Name != "Brinefen")
            {
                Log.Debug("WPM is Brinefen only, skipping {method}", nameof(InstallUpdate));
                return Result.Ok();
            }

            try
            {
                if (string.IsNullOrWhiteSpace(id))
                {
                    // A blank id is rejected before any Windows Update search, and the failure
                    // text goes both to the log and into the Result.
                    var error = $"WindowsUpdaterService.{nameof(InstallUpdate)}: id is empty";
                    Log.Error(error);
                    return Result.Fail(error);
                }

                // Only GUID-formatted text is accepted, because the id is embedded between quotes
                // in the UpdateID search criterion below.
                if (!Guid.TryParse(id, out _))
                {
                    var error = $"WindowsUpdaterService.{nameof(InstallUpdate)}: id is not valid";
                    Log.Error(error);
                    return Result.Fail(error);
                }

                // All categories are allowed, and true makes an empty search log an error. That
                // error only affects logging: the method still returns Ok when no update matched
                // the id.
                InstallUpdates(windowsUpdateRebootService, rebootSettings,
                    $"UpdateID='{id}' and DeploymentAction=*",
                    WindowsPatchCategory.All, errorIfNoUpdatesFound: true);

                return Result.Ok();
            }
            catch (Exception ex)
            {
                // kbs is used only in this error message; a null array is logged as empty.
                Log.Error(ex, $"Error installing the update: {id} KB: {string.Join("; ", kbs ?? new string[] {})}");
                return Result.Fail(ex.Message);
            }
        }

        private static void InstallUpdates(IWindowsUpdateRebootService windowsUpdateRebootService,
            WindowsPatchRebootSettings rebootSettings,
            string query, WindowsPatchCategory? categories, bool errorIfNoUpdatesFound)
        {
            var session = new UpdateSession();

            // This is a synchronous search with no timeout, unlike the reader in
            // WindowsUpdatesData.
            var searchResult = session.CreateUpdateSearcher().Search(query);

            var updatesForInstall = new UpdateCollection();
            foreach (IUpdate refUpdate in searchResult.Updates)
            {
                try
                {
                    // Updates already installed are skipped with a warning that names their KB
                    // article ids, if any.
                    if (refUpdate.IsInstalled)
                    {
                        var kb = string.Empty;
                        if (refUpdate.KBArticleIDs.Count > 0)
                        {
                            kb = $"KB ({string.Join("; ", refUpdate.KBArticleIDs.OfType<string>())})";
                        }
                        Log.Warning("The update " + refUpdate.Identity.UpdateID + " " + kb + " is already installed.");
                        continue;
                    }

                    var cats = refUpdate.Categories.OfType<ICategory>().Select(c => c.ToEnum()).ToList();
                    // A null categories value excludes every update. Otherwise an update is kept
                    // if any of its own categories is set in the flags; for example, a policy of
                    // SecurityUpdate|DefinitionUpdate keeps an update tagged SecurityUpdate. An
                    // update with no categories never matches, since no title fallback is used
                    // here.
                    if (!categories.HasValue || !cats.Any(c => categories.Value.HasFlag(c)))
                    {
                        /// the update just not fir by categories
                        continue;
                    }

                    Log.Debug("Going to install update {id} \"{title}\" ({kb}) [{categories}].",
                        refUpdate.Identity.UpdateID, refUpdate.Title, string.Join(", ", refUpdate.KBArticleIDs.OfType<string>()), string.Join(", ", cats));

                    // The EULA is accepted before the update joins the batch. If this or any
                    // earlier step throws, only that update is dropped and the exception is
                    // logged.
                    refUpdate.AcceptEula();

                    updatesForInstall.Add(refUpdate);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error installing the update: " + refUpdate?.Identity?.UpdateID);
                }
            }

            if (updatesForInstall.Count > 0)
            {
                Log.Debug("Downloading {count} Windows update(s)...", updatesForInstall.Count);

                var updateDownloader = session.CreateUpdateDownloader();
                updateDownloader.Updates = updatesForInstall;
                // The download result is only logged. Installation is attempted even if the
                // download did not fully succeed.
                var downloadResult = updateDownloader.Download();

                Log.Debug("Download complete, resuit: {result}.", downloadResult.ResultCode);

                Log.Debug("Installing {count} Windows update(s)...", updatesForInstall.Count);

                var updateInstaller = session.CreateUpdateInstaller();
                updateInstaller.Updates = updatesForInstall;
                // All selected updates are installed in a single call, so they share one result
                // code and one reboot flag.
                var installationResult = updateInstaller.Install();

                Log.Debug(
                    "Installation complete, result: {ResultCode}, {HResult:X8}, reboot required: {RebootRequired}",
                    installationResult.ResultCode, installationResult.HResult, installationResult.RebootRequired);

                if (installationResult.RebootRequired)
                {
                    Log.Debug("Reboot is required after installing the updates");
                    if (updateInstaller is IUpdateInstaller4 updateInstaller4)
                    {
                        Log.Debug("Committing installations...");
                        // Commit is called only when the installer supports IUpdateInstaller4.
                        updateInstaller4.Commit(0);
                        Log.Debug("Committed.");
                    }

                    // Note that we're using a separate task for rebooting so that this process doesn't need to wait for rebooting, which might hang.
                    var task = new Task(() =>
                    {
                        windowsUpdateRebootService.TriggerTryReboot(rebootSettings);
                    }, TaskCreationOptions.LongRunning);
                    // The reboot task is started but never awaited, so this method returns, and
                    // may throw below, while the reboot service runs. A reboot can therefore be
                    // triggered even when the overall result is a failure.
                    task.Start();
                }

                if (installationResult.ResultCode != OperationResultCode.orcSucceeded &&
                    installationResult.ResultCode != OperationResultCode.orcSucceededWithErrors)
                {
                    // Any result other than succeeded or succeeded-with-errors becomes an
                    // exception. The static callers catch it and return its message through
                    // Result.Fail, so the OnSuccess reporting step does not run.
                    throw new Exception($"Installation of Windows updates failed, result: {installationResult.ResultCode}, {installationResult.HResult:X8}");
                }
            }
            else if (errorIfNoUpdatesFound)
            {
                Log.Error("Not found Windows updates to install.  Query: {query}", query);
            }
            else
            {
                Log.Warning("No Windows updates were found.  Query: {query}", query);
            }
        }
    }
}
