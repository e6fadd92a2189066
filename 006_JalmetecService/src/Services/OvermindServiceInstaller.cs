/*
 * Installs, checks and removes a Windows service whose executable is downloaded from a release
 * feed. Install goes through InstallIfNotAlready: it does nothing when IsJalmetec is set, keeps a
 * running service (only adjusting its display name and description), reinstalls a stopped one, and
 * otherwise installs fresh. A fresh install reads the RELEASES list, picks the highest version,
 * downloads that file with its hash, writes it to the ProgramData bin folder, runs it with install
 * and starts the service. Uninstall removes the service if present, then deletes bin files whose
 * names contain Overmind regardless of how removal went.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts;
using ZenveVia.Common.Tools;
using Serilog;
using UrlCombineLib;

namespace Jalmetec.Service.Services
{
    public class OvermindServiceInstaller : IOvermindServiceInstaller, IInstallationComponent<object, object>
    {
        /// <summary>
        /// Feed base URL; it is parsed as absolute only when installing, so a malformed value
        /// becomes a caught exception and failed Result, not a constructor error.
        /// </summary>
        private readonly string _updatesUrl;
        private readonly IExeRunner _exeRunner;
        private readonly IBrinefenHttpClient _brinefenHttpClient;
        /// <summary>
        /// The service name depends on the product name, while the sc commands at the
        /// running-service check use the literal BrinefenOvermind; they only match when the main
        /// name is Brinefen.
        /// </summary>
        private static readonly string OvermindServiceName = ProductNameProvider.Instanse.MainName + "Overmind";

        public OvermindServiceInstaller(string updatesUrl, IExeRunner exeRunner, IBrinefenHttpClient brinefenHttpClient = null)
        {
            _updatesUrl = updatesUrl;
            _exeRunner = exeRunner;
            // Without a client argument a default BrinefenHttpClient is created.
            _brinefenHttpClient = brinefenHttpClient ?? new BrinefenHttpClient();
        }

        public Task<Result> Install(object input)
        {
            return InstallIfNotAlready();
        }

        public Task<Result> Uninstall(object input)
        {
            // Uninstall runs synchronously; the Task only wraps the finished Result.
            return Task.FromResult(_Uninstall());
        }

        private async Task<Result> InstallIfNotAlready()
        {
            try
            {
                Log.Debug(nameof(OvermindServiceInstaller) + " InstallIfNotAlready");
                
                // Returns success without touching anything, so callers treat the step as done.
                if (ProductNameProvider.Instanse.IsJalmetec)
                {
                    Log.Warning("Overmind is disabled for Jalmetec right now");
                    return Result.Ok();
                }

                var updatesUrl = new Uri(_updatesUrl, UriKind.Absolute);
                
                Log.Debug("Checking if overmind service is already installed...");
                // A failed existence check aborts rather than installing over an unknown state.
                var existsRes = ServicesUtils.TryCheckIfExists(OvermindServiceName);
                if (existsRes.IsFailure)
                {
                    return Result.Fail(existsRes.Error);
                }

                if (existsRes.Value)
                {
                    Log.Debug("Overmind service is already installed, let's check if it's running");
                    // Disposed when the method returns, after the awaited chain has completed.
                    using var sc = new ServiceController(OvermindServiceName);
                    return await ServicesUtils.TryCheckIfRunning(sc)
                        .OnSuccess(async isRunning =>
                        {
                            if (isRunning)
                            {
                                Log.Debug("Overmind service is installed and running, all is good");

                                // The results of both sc calls are not inspected; the method
                                // returns Ok whatever they do.
                                _exeRunner.Run("sc", new[] { "config BrinefenOvermind DisplayName= \"BrinefenRecovery\"" }, TimeSpan.FromMinutes(2));
                                _exeRunner.Run("sc", new[] { "description BrinefenOvermind \"Brinefen recovery service\"" }, TimeSpan.FromMinutes(2));
                                return Result.Ok();
                            }

                            Log.Warning("Overmind service is installed, but not started, let's reinstall it");

                            // The uninstall Result is discarded, so a fresh Install follows even
                            // if removal failed.
                            _Uninstall();

                            return await Install(_brinefenHttpClient, updatesUrl);
                        })
                        .OnFailure(Log.Error);
                }

                // Reached only when the service does not exist.
                return await Install(_brinefenHttpClient, updatesUrl);
            }
            catch (Exception e)
            {
                // Any exception, including a UriFormatException from a bad feed URL or one thrown
                // while starting the service, becomes a failed Result carrying its message.
                Log.Error(e, "Error while overmind installation");
                return Result.Fail(e.Message);
            }
        }

        private static async Task<Result> Install(IBrinefenHttpClient brinefenHttpClient, Uri updatesUrl)
        {
            Log.Debug("Downloading RELEASES file...");
            // The chain carries Result<T, Exception>; any failed step skips the rest and reaches
            // OnFailure, and the final cast yields the plain Result returned to callers.
            return (Result)await brinefenHttpClient.GetString(updatesUrl.Combine("RELEASES"))
                .OnSuccess((releasesStr) =>
                {
                    Log.Debug("RELEASES file downloaded, parsing it...");
                    return SquirrelLikeUpdaterUtils.Parse(releasesStr);
                })
                .OnSuccess((availableReleases) =>
                {
                    // An empty list is an error, which also guarantees First below has an element.
                    if (!availableReleases.Any())
                    {
                        return Result.Fail<OvermindReleaseInfo, Exception>(
                            new Exception("No overmind releases available, there should be at least one"));
                    }
                    
                    // Highest Version wins regardless of order in RELEASES; among equal versions
                    // the first listed is kept, since OrderByDescending is stable.
                    var lastRelease = availableReleases.OrderByDescending(x => x.Version).First();
                    Log.Debug("Latest release available: {@lastRelease}", lastRelease);

                    return Result.Ok<OvermindReleaseInfo, Exception>(lastRelease);
                })
                .OnSuccess<OvermindReleaseInfo, Result, Exception>(async lastRelease =>
                {
                    // GetFile is given the release hash, and the next step runs only on success,
                    // which the log treats as a hash match.
                    return await brinefenHttpClient.GetFile(updatesUrl.Combine(lastRelease.Name), lastRelease.Hash)
                        .OnSuccess(async fileBytes =>
                        {
                            Log.Debug("File successfully downloaded and hash is matching, let's extract it to disk");

                            // The file name is built from MainName plus .Overmind, which is what
                            // lets the cleanup filter in _Uninstall find it.
                            var filePath = Path.Combine(PathUtils.ToProgramDataPath("bin"), ProductNameProvider.Instanse.MainName + ".Overmind.Service.exe");

                            await FileUtils.WriteAllBytesAsync(filePath, fileBytes);

                            return Result.Ok<string, Exception>(filePath);
                        })
                        .OnSuccess((filePath) =>
                        {
                            // Runs the downloaded executable hidden with the install argument,
                            // allowing up to five minutes.
                            var res = ProcessUtils.ExecuteHiddenApp(TimeSpan.FromMinutes(5), filePath, "install", true);

                            // Any run that did not complete correctly becomes a failure, with the
                            // full output logged.
                            if (!res.IsCompletedCorrectly)
                            {
                                Log.Error("Overmind service failed to install, output:\n{output}", res.ToAllOutput());

                                return Result.Fail<string, Exception>(new Exception("Overmind service failed to install"));
                            }

                            Log.Information("Overmind service successfully installed, output:\n{output}", res.ToAllOutput());

                            return Result.Ok<string, Exception>(filePath);
                        })
                        .OnSuccess<string, Result, Exception>((filePath) =>
                        {
                            Log.Debug("Let's start overmind service");

                            using var sc = new ServiceController(OvermindServiceName);
                            // If Running is not reached within five minutes WaitForStatus throws;
                            // that exception is not wrapped here and surfaces in the catch of
                            // InstallIfNotAlready.
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(5));

                            Log.Debug("Overmind service started");

                            return Result.Ok();
                        });
                })
                .OnFailure(exception =>
                {
                    // Logs only; the failed Result still reaches the caller.
                    Log.Error(exception, "Error while installing overmind service");
                });
        }

        /// <summary>
        /// Used both by Uninstall and before reinstalling a stopped service.
        /// </summary>
        private static Result _Uninstall()
        {
            try
            {
                Log.Debug("Uninstalling overmind service");

                return ServicesUtils.TryCheckIfExists(OvermindServiceName)
                    .OnSuccess((exists) =>
                    {
                        if (!exists)
                        {
                            Log.Debug("Overmind service isn't installed");
                            return Result.Ok();
                        }
                        else
                        {
                            Log.Debug("Overmind service is installed, let's uninstall it");
                            // The removal log is written to Overmind.Uninstaller.log in the
                            // ProgramData logs folder.
                            return ServicesUtils.TryUninstallService(OvermindServiceName, Path.Combine(PathUtils.ToProgramDataPath("logs"), "Overmind.Uninstaller.log"));
                        }
                    })
                    .OnSuccess(() => { Log.Debug("Overmind service uninstalled"); })
                    .OnBoth((_) =>
                    {
                        // Cleanup runs whether removal succeeded or failed, and this lambda
                        // returns Ok, so the method reports success even when TryUninstallService
                        // failed.
                        Log.Debug("Let's clean up files after overmind service");

                        // Enumeration sits outside the per-file try, so a missing bin folder
                        // throws to the outer catch and yields a failed Result.
                        Directory
                            .EnumerateFiles(PathUtils.ToProgramDataPath("bin"))
                            .Where(filepath =>
                            {
                                var filename = Path.GetFileName(filepath);
                                // Case-sensitive substring match, so every bin file whose name
                                // contains Overmind is removed, not only the downloaded
                                // executable.
                                return filename?.Contains("Overmind") == true;
                            })
                            .ToList()
                            .ForEach(filepath =>
                            {
                                // A failed deletion is logged and skipped so the remaining files
                                // are still tried.
                                try
                                {
                                    FileUtils.DeleteFile(filepath);
                                    Log.Debug("Overmind service {filepath} is deleted", filepath);
                                }
                                catch (Exception e)
                                {
                                    Log.Warning(e, "Error while trying to clean up overmind files");
                                }
                            });

                        Log.Information("Overmind service successfully uninstalled and cleaned");

                        return Result.Ok();
                    });
            }
            catch (Exception e)
            {
                // Only exceptions escaping the chain, such as those from enumerating the bin
                // folder, reach here.
                Log.Error(e, "Error while uninstalling overmind service");
                return Result.Fail(e.Message);
            }
        }
    }
}
