/*
 * Decides whether an agent product is installed, answering true, false, or a failure when only
 * leftovers remain. It first asks IInstalledProgramsService by product name, then by MsiId, and
 * only when neither reports an installation does it look on disk and in the service list for
 * remnants. Remnants turn the answer into a failed Result asking the user to clean up, so callers
 * can tell a clean machine from a half-removed one.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using CSharpFunctionalExtensions;
using Serilog;

namespace Jalmetec.Service.Services
{
    public class OurAgentDetectionService : IOurAgentDetectionService
    {
        private const string JalmetecProductName = "Jalmetec";
        private const string BrinefenProductName = "Brinefen";
        /// <summary>
        /// Fallback key passed to IsProgramInstalled when the product-name lookup does not report
        /// an installation; both products share it.
        /// </summary>
        private const string MsiId = "{B7F56D3D-2AD3-4021-9D36-3B9E9C9FBE33}";

        private readonly IInstalledProgramsService _installedProgramsService;

        public OurAgentDetectionService(IInstalledProgramsService installedProgramsService)
        {
            _installedProgramsService = installedProgramsService;
        }

        public Result<bool> IsJalmetecInstalled(string installPath)
        {
            return IsOurAgentInstalled(installPath, JalmetecProductName);
        }

        public Result<bool> IsBrinefenInstalled(string installPath)
        {
            return IsOurAgentInstalled(installPath, BrinefenProductName);
        }

        private Result<bool> IsOurAgentInstalled(string installPath, string productName)
        {
            // A failed or false name lookup is not final: the first OnBoth replaces it with the
            // MsiId lookup, so an entry found only under that key still counts as installed.
            return _installedProgramsService.IsProgramInstalled(productName)
                .OnBoth(
                    result => result.IsSuccess && result.Value
                        ? result
                        : _installedProgramsService.IsProgramInstalled(MsiId))
                .OnBoth(result =>
                {
                    // Anything but a successful true, including a failed MsiId lookup, falls
                    // through to the remnant check instead of propagating the lookup error.
                    if (result.IsSuccess && result.Value)
                    {
                        return Result.Ok(true);
                    }

                    // Example: no program entry but a non-empty install folder yields Fail rather
                    // than Ok(false); a failure from CheckSignsOfInstallation passes through
                    // OnSuccess unchanged.
                    return CheckSignsOfInstallation(installPath, productName)
                        .OnSuccess(signsOfInstallation => signsOfInstallation
                            ? Result.Fail<bool>("RMM agent installation is in the inconsistent state, please remove all remaining pieces and try installing it again")
                            : Result.Ok(false));
                });
        }

        private Result<bool> CheckSignsOfInstallation(string installPath, string productName)
        {
            // Result.Try turns an exception from folder or service enumeration into a failed
            // Result.
            return Result.Try(() =>
            {
                var programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                // Falls back to the ProgramFiles environment variable when the special-folder
                // lookup comes back blank.
                if (programFilesPath.IsNullOrWhiteSpace())
                {
                    programFilesPath = Environment.GetEnvironmentVariable("ProgramFiles");
                }

                var isTempSignsOfInstallationPresent = CheckIfInstallPathNotEmpty(Path.Combine(programFilesPath, "ZenveVia", productName));

                var isInstallSignsOfInstallationPresent = CheckIfInstallPathNotEmpty(Path.Combine(installPath, productName));

                // Exact, case-sensitive comparison of each service name with the product name.
                var isServiceSignsOfInstallationPresent = ServiceController.GetServices().Any(s => s.ServiceName == productName);

                if (isServiceSignsOfInstallationPresent)
                {
                    Log.Warning("Our service {productName} exists", productName);
                }

                // All three checks run before combining, so every sign found is logged, not just
                // the first.
                return isTempSignsOfInstallationPresent
                       || isInstallSignsOfInstallationPresent
                       || isServiceSignsOfInstallationPresent;
            });
        }

        private static bool CheckIfInstallPathNotEmpty(string installPath)
        {
            // Only top-level files count; a directory holding nothing but subfolders is treated as
            // empty.
            var isInstallPathNotEmpty = Directory.Exists(installPath) && Directory.GetFiles(installPath).Any();

            if (isInstallPathNotEmpty)
            {
                Log.Warning("Install path directory ({installPath}) isn't empty", installPath);
            }

            return isInstallPathNotEmpty;
        }
    }
}
