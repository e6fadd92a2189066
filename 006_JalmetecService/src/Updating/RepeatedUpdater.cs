/*
 * Runs an endless background loop that checks an update feed through Squirrel's UpdateManager and
 * installs newer releases. Start hands Update to the thread pool. Each pass waits a randomized
 * delay and skips the pass when disk space is low. It then tries a delta update through
 * UpdateInternal and, only if that attempt throws, tries a full update. Before a release is
 * applied, UI processes are asked to close through Notifier and are awaited or killed, so Notifier
 * must be assigned before the first release is applied.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Jalmetec.Service.ClientCommunication;
using NuGet;
using ZenveVia.Common.Tools;
using Serilog;
using Squirrel;

namespace Jalmetec.Service.Updating
{
    public class RepeatedUpdater : IDisposable
    {
        private readonly string _url;
        private readonly string _agent;
        private readonly TimeSpan _delay;
        private readonly Random _random;
        private readonly UpdateManager _updateManager;

        public IClientNotifier Notifier { get; set; }

        public RepeatedUpdater(string url, string agent, TimeSpan delay)
        {            
            _url          = url   ?? throw new ArgumentNullException(nameof(url));
            _agent        = agent ?? throw new ArgumentNullException(nameof(agent));
            _delay        = delay;
            _random       = new Random();

            Log.Information("Repeater updater configured with: " + url);
            // The manager installs under the parent of the entry assembly's folder and downloads
            // through GetDownloader, so its requests carry _agent.
            _updateManager = new UpdateManager(url, ProductNameProvider.Instanse.Name, GetRootDirectory(), GetDownloader());
        }

        public void Start()
        {
            // The returned task is not kept, so nothing here awaits the loop or observes
            // exceptions that escape Update.
            Task.Run((Func<Task>) Update).ConfigureAwait(false);
        }

        private async Task Update()
        {
            Log.Debug("Updater is started.");

            while (true)
            {
                // The wait is _delay varied by the Variate extension with the shared Random, so it
                // changes from pass to pass.
                await Task.Delay(_delay.Variate(_random, 1d, 2d));
                if (!IsFreeSpaceEnough())
                {
                    continue;
                }

                // True means the delta pass finished or only hit a DNS failure, so the full-update
                // retry is skipped; false triggers a second pass that ignores deltas.
                if (await UpdateInternal())
                {
                    continue;
                }

                await UpdateInternal(true);
            }
        }

        private async Task<bool> UpdateInternal(bool ignoreDeltaUpdates = false)
        {
            Version currentVersion;
            // The assembly version is only a fallback for the comparison and a value for error
            // messages; if it cannot be read it stays null.
            try
            {
                currentVersion = GetType().Assembly.GetName().Version;
            }
            catch
            {
                currentVersion = null;
            }

            try
            {
                var updateInfo = await _updateManager.CheckForUpdate(ignoreDeltaUpdates);
                var oldVersion = updateInfo.CurrentlyInstalledVersion?.Version;
                if (oldVersion == null)
                {
                    oldVersion = currentVersion != null ? new SemanticVersion(currentVersion) : new SemanticVersion(0, 0, 0, 0);
                }

                var newVersion = updateInfo.FutureReleaseEntry.Version;
                Log.Debug($@"oldVersion: {oldVersion}, newVersion: {newVersion}");
                if (oldVersion < newVersion)
                {
                    Log.Information("Found a new version: {0}", newVersion);
                    // Order matters: packages are downloaded first, UI processes are closed only
                    // after the download succeeded, and only then are the releases applied.
                    await _updateManager.DownloadReleases(updateInfo.ReleasesToApply);
                    ShutdownUIApplications();
                    await _updateManager.ApplyReleases(updateInfo);
                }

                // The watchdog beat is written only when the check ran without an exception,
                // including passes where nothing was newer.
                WatchdogFileUtils.WriteBeat(ProductNameProvider.Instanse.MainName, WatchdogName.MainServiceUpdater);
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.NameResolutionFailure)
            {
                // A DNS failure counts as being offline: it is logged at debug level and the
                // method still returns true, so no full-update retry follows.
                Log.Debug($"{ex.Message}, no internet connection most likely");
            }
            catch (Exception ex)
            {
                // A failed delta pass logs a warning and a failed full pass logs an error; both
                // return false.
                if (ignoreDeltaUpdates)
                {
                    Log.Error(ex, @"Error on full update from {prevVersion}", currentVersion?.ToString() ?? @"<unknown>");
                }
                else
                {
                    Log.Warning(ex, @"Error on delta update from {prevVersion}", currentVersion?.ToString() ?? @"<unknown>");
                }

                return false;
            }

            return true;
        }

        private bool IsFreeSpaceEnough()
        {
            try
            {
                var freeSpace = FileUtils.GetAvailableFreeSpace(PathUtils.GetApplicationDirectory());
                // Below the threshold the pass is skipped; for example, 300,000,000 free bytes
                // shows as 286 MB after the two integer divisions.
                if (freeSpace < 524288000) // 500 MB
                {
                    var spaceInMegabytes = (freeSpace / 1024) / 1024;
                    Log.Warning($"The free space {spaceInMegabytes} MB is not enough for updating product.");
                    return false;
                }

                return true;
            }
            catch (Exception exc)
            {
                Log.Error(exc, "Error checking free space during updating product.");
                // If free space cannot be measured, updating goes ahead rather than being blocked.
                return true;
            }
        }

        private string GetRootDirectory()
        {
            // Two levels up from the entry assembly file: for root\app\X.exe the result is root.
            var path = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
            Log.Debug("The root directory: {0}", path);
            return path;
        }

        private IFileDownloader GetDownloader()
        {
            // Each WebClient built by this factory gets the configured user agent header.
            return new FileDownloader(() =>
            {
                var webClient = WebClientUtils.Create();
                webClient.Headers[HttpRequestHeader.UserAgent] = _agent;
                return webClient;
            });
        }

        private void ShutdownUIApplications()
        {
            Log.Debug("Shutdown UI Apps during updating process.");
            var productName = ProductNameProvider.Instanse.Name + ".App.Runner";
            // The process list is taken before the shutdown request, so only processes running at
            // that moment are awaited.
            var processes = Process.GetProcessesByName(productName);

            Notifier.ApplicationShutdownRequired();

            foreach (var process in processes)
            {
                // After the notification, each process gets up to five minutes to exit. If it is
                // still running, it is killed and given one more minute.
                if (!process.WaitForExit((int) TimeSpan.FromMinutes(5).TotalMilliseconds))
                {
                    Log.Warning(productName + " is not stopped during updating process, kill the process.");
                    process.Kill();
                    process.WaitForExit((int) TimeSpan.FromMinutes(1).TotalMilliseconds);
                }
            }
        }

        public void Dispose()
        {
            _updateManager.Dispose();
        }
    }
}
