using CSharpFunctionalExtensions;
using Microsoft.Win32;

namespace ZenveVia.Common.Tools.Services
{
    public interface IPowershellDetectorService
    {
        Result<(bool found, string version)> DetectClassicPowershell();
    }

    /// <summary>
    /// Finds Windows PowerShell (not PowerShell Core) by its engine key: 3 for versions 3 to 5.1,
    /// else 1 for version 2.
    /// </summary>
    public class PowershellDetectorService : IPowershellDetectorService
    {
        /// <summary>
        /// Order matters: the 3 key is read first, so version 2 is reported only when the 3 key
        /// gives no value.
        /// </summary>
        private static readonly string[] EngineKeys =
        {
            @"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine",
            @"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine",
        };

        private readonly ICommonRegistryService _commonRegistryService;

        public PowershellDetectorService(ICommonRegistryService commonRegistryService)
        {
            _commonRegistryService = commonRegistryService;
        }

        public Result<(bool found, string version)> DetectClassicPowershell()
        {
            foreach (var engineKey in EngineKeys)
            {
                // The 64-bit view avoids registry redirection in a 32-bit process. A missing value
                // comes back as null, not as a failure.
                var version = _commonRegistryService.GetString(RegistryHive.LocalMachine, RegistryView.Registry64, engineKey, "PowerShellVersion", allowMissing: true);
                // A registry error ends the search instead of trying the next key.
                if (version.IsFailure)
                    return Result.Fail<(bool found, string version)>(version.Error);
                if (version.Value != null)
                    return Result.Ok((true, version.Value));
            }

            return Result.Ok((false, (string)null));
        }
    }
}
