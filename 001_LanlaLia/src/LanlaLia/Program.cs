/*
 * Entry point of the installer. It sets up local logging and adds remote logging when the registry
 * holds a device UUID and customer name and the embedded config loaded. It then configures HTTP
 * defaults and parses the command line into an InstallationConfig. After checks for an existing
 * service, the runtime version, root certificates and authorization, it runs the install-path
 * cleanup. Then it picks a path: console install, customer-facing installer, direct Brinefen
 * install, or the Jalmetec configuration form with its own message loop. Helpers at the end read
 * embedded certificate resources.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using CSharpFunctionalExtensions;
using Fclp;
using Flurl.Http;
using LanlaLia;
using LanlaLia.Utils;
using Jalmetec.Tools;
using PeltaVio;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;
using Serilog;
using File = System.IO.File;

namespace LanlaLia
{
    internal static class Program
    {
        /// <summary>
        /// STAThread is required by the Windows Forms dialogs and message loops started from this
        /// thread. Returns 0 on success and 1 on a parse failure or any exception caught here;
        /// install paths return the installer's own code.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                var enableLocalLoggingResult = Logger.ConfigureLocal(enable: true, semver: AssemblyExt.GetAssemblyVersion(typeof(Program)));

                var registryWrapper = new InstallerRegistryWrapper();

                var deviceUuidResult = registryWrapper.GetDeviceUuid();
                var customerNameResult = registryWrapper.GetCustomerName();

                var embeddedConfigResult = EmbeddedConfiguration.ConfigLazy.Value;

                // Remote logging needs all three values. If any read fails, only local logging
                // stays active and startup goes on.
                if (deviceUuidResult.IsSuccess && customerNameResult.IsSuccess && embeddedConfigResult.IsSuccess)
                {
                    Logger.ConfigureRemote(
                        rollbarToken: Logger.MainModuleRollbarToken,
                        environment: embeddedConfigResult.Value.Environment,
                        deviceUuid: deviceUuidResult.Value,
                        customerName: customerNameResult.Value,
                        fullComputerName: "",
                        activeDirectoryDomain: "",
                        semver: AssemblyExt.GetAssemblyVersion(typeof(Program)),
                        cloudLogsUrl: embeddedConfigResult.Value.CloudLogsUrl);
                }

                InitFlurl();

                // ToString(3) keeps only major.minor.build, for example 1.2.3 from 1.2.3.4.
                var semanticVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

                Log.Debug("============================");
                Log.Information("Starting LanlaLia v {semverVersion}, args: '{args}'", semanticVersion, string.Join(" ", args));
                Log.Debug("============================\n");

                // The config result is passed in so that the -u option can default to the embedded
                // API URL.
                Result<InstallationConfig> TryParseCommandsResult = TryParseCommands(args, embeddedConfigResult);

                (bool _, bool TryParseCommandsIsFailure, InstallationConfig installationConfig, string TryParseCommandsResultError) = TryParseCommandsResult;

                // installationConfig is null when parsing failed, so the parse failure is checked
                // first.
                if (TryParseCommandsIsFailure)
                {
                    Log.Error("Installer: Error when parsing command args: {error}", TryParseCommandsResultError);
                    return 1;
                }

                // Reached only after a successful parse, so the error can use the parsed
                // console-mode and migration settings.
                if (embeddedConfigResult.IsFailure)
                {
                    DebugHandler.ShowErrorAndCloseProcess(
                        consoleMode: installationConfig.ConsoleMode,
                        "Can't read embedded configuration, try re-download installer",
                        "Installer" + installationConfig.IsMigration);
                }

                Log.Debug("Command args has been successfully parsed");

                // This check runs again later inside install_jalmetec. This early call stops the run
                // before any UI opens.
                ExistingInstallationChecker.CheckServiceIsInstalled(installationConfig);

                CheckDotNet(installationConfig);

                CheckMissingCertificates();

                var authResult = AuthHandler.TryCheckAuth(installationConfig, semanticVersion);

                if (authResult.IsFailure)
                {
                    DebugHandler.ShowErrorAndCloseProcess(
                        consoleMode: installationConfig.ConsoleMode,
                        errorMessage: authResult.Error,
                        source: "Installer" + installationConfig.IsMigration);
                }

                // Runs the unsuccessful-install cleanup on the target path before any install path
                // starts.
                CleanupHelper.CleanupUnsuccessfulInstall(installationConfig.InstallPath);

                // --console, or --msi, which also turns on console mode, installs at once with no
                // forms.
                if (installationConfig.ConsoleMode)
                {
                    return Installer.install_jalmetec(isConsoleMode: true, installationConfig);
                }

                // The Jalmetec product uses the customer installer only when CustomerFacing is set;
                // Brinefen always installs directly with windows.
                if (installationConfig.CustomerFacing && ProductNameProvider.Instanse.Name == "Jalmetec")
                {
                    // The progress form covers the wait while shop details are fetched by API key.
                    // It is closed before the customer installer is shown modally, and install
                    // data is cleaned up after that dialog closes.
                    var installProgress = new frmProgress(installationConfig);
                    installProgress.Show();
                    installProgress.BringToFront();
                    installProgress.set_message("Please wait. Loading...");

                    var installer = new frmCustomerInstaller(Installer.get_shop_info_via_key(installationConfig), installationConfig);

                    installProgress.Close();

                    installer.ShowDialog();
                    Installer.cleanup_files();
                }
                else if (ProductNameProvider.Instanse.Name == "Brinefen")
                {
                    return Installer.install_jalmetec(isConsoleMode: false, installationConfig: installationConfig);
                }
                else
                {
                    // Any other product, including Jalmetec without CustomerFacing, fetches the
                    // language list from the API. It fills the shared configuration form, reached
                    // through the same cached instance both times.
                    string[] langs = PeltaVio.LanguageHandler.get_languages(installationConfig.Url.ToString(), installationConfig.ApiKey);

                    Installer.GetFrmJalmetecConfig(installationConfig).set_language_list(langs, installationConfig.Language);
                    Installer.GetFrmJalmetecConfig(installationConfig).Show();

                    // The main window loads asynchronously because we have to wait for it to fetch languages, to avoid locking the main UI we initialize a default MessageLoop
                    Application.Run();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Installer: Error starting LanlaLia");
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Applies process-wide defaults to Flurl calls: HTTP clients come from
        /// BrinefenHttpClientFactory, and requests time out after five minutes. Main runs it before
        /// parsing arguments and before the auth check.
        /// </summary>
        private static void InitFlurl()
        {
            FlurlHttp.Configure(flurlSettings =>
            {
                flurlSettings.HttpClientFactory = new BrinefenHttpClientFactory();
                flurlSettings.Timeout = TimeSpan.FromMinutes(5);
            });
        }

        /// <summary>
        /// Returns a filled InstallationConfig, or a failure carrying the parser's error text or an
        /// exception message. Each option writes into the config through its callback, and the
        /// defaults set here are what each option falls back to.
        /// </summary>
        private static Result<InstallationConfig> TryParseCommands(string[] args, Result<EmbeddedConfig> embeddedConfigResult)
        {
            try
            {
                // Wraps the value after the first -k or --key (any case) in double quotes before
                // parsing, so -k abc-123 becomes -k "abc-123". Only the first key option changes,
                // a key flag given as the last argument is left alone, and the caller's args array
                // is modified in place.
                for (var i = 0; i < args.Length; ++i)
                {
                    if (!(args[i]?.Equals("-k", StringComparison.OrdinalIgnoreCase) ?? false)
                        && !(args[i]?.Equals("--key", StringComparison.OrdinalIgnoreCase) ?? false)
                    )
                    {
                        continue;
                    }

                    if (i + 1 < args.Length)
                    {
                        args[i + 1] = "\"" + args[i + 1] + "\""; // add quote
                        break;
                    }
                }

                var installationConfig = new InstallationConfig();

                var p = new FluentCommandLineParser();

                p.Setup<string>('k', "key")
                    .Callback(arg => installationConfig.ApiKey = arg)
                    .SetDefault("");

                p.Setup<string>('n', "customer-name")
                    .Callback(arg => installationConfig.CustomerName = arg)
                    .SetDefault(Environment.MachineName)
                    .WithDescription("Device name");

                p.Setup<string>('p', "customer-phone")
                    .Callback(arg => installationConfig.CustomerPhone = arg)
                    .SetDefault("")
                    .WithDescription("Device contact phone number");

                p.Setup<string>('c', "customer")
                    .Callback(arg => installationConfig.CompanyName = arg)
                    .SetDefault("")
                    .WithDescription("Customer associated with device");

                p.Setup<bool>('m', "migration")
                    .Callback(arg => installationConfig.MigrationMode = arg)
                    .SetDefault(false)
                    .WithDescription("The migration mode.");

                var path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

                if (string.IsNullOrEmpty(path))
                {
                    path = System.Environment.GetEnvironmentVariable("ProgramFiles");
                }

                // Default: Program Files (x86)\ZenveVia, or Program Files when that folder is
                // empty, as on 32-bit Windows.
                path = System.IO.Path.Combine(path, "ZenveVia");

                p.Setup<string>('i', "install-path")
                    .Callback(arg => installationConfig.InstallPath = arg)
                    .SetDefault(path)
                    .WithDescription(ProductNameProvider.Instanse.Name + "'s installation path");

                p.Setup<string>('l', "language")
                    .Callback(arg => installationConfig.Language = arg)
                    .SetDefault("")
                    .WithDescription("Language pack used for Jalmetec");

                p.Setup<bool>("mav")
                    .Callback(arg => installationConfig.MAV = arg)
                    .SetDefault(false)
                    .WithDescription("Jalmetec upgrade for managed antivirus");

                p.Setup<bool>("pm")
                    .Callback(arg => installationConfig.PatchManagement = arg)
                    .SetDefault(false)
                    .WithDescription("Jalmetec upgrade for patch management (requires monitoring)");

                p.Setup<bool>("monitoring")
                    .Callback(arg => installationConfig.Monitoring = arg)
                    .SetDefault(false)
                    .WithDescription("Jalmetec upgrade sends health checks to Jalmetec Dashboard");

                // -u sets the API URL through SetUrlFromString. Its default is the embedded
                // ApiUrl, or an empty string when the embedded config failed; in that case Main
                // reports the embedded-config error after parsing.
                p.Setup<string>('u')
                    .Callback(arg => installationConfig.SetUrlFromString(arg))
                    .SetDefault(embeddedConfigResult.IsSuccess ? embeddedConfigResult.Value.ApiUrl : "");

                p.Setup<bool>("console")
                    .Callback(arg => installationConfig.ConsoleMode = arg)
                    .SetDefault(false);

                // A true --msi also turns on ConsoleMode; a false value never turns it off.
                p.Setup<bool>("msi")
                    .Callback(arg =>
                    {
                        installationConfig.MSI = arg;
                        if (arg)
                        {
                            installationConfig.ConsoleMode = true;
                        }
                    })
                    .SetDefault(false);

                p.Setup<int>("customerid")
                    .Callback(val => installationConfig.CustomerId = val)
                    .SetDefault(0);

                p.Setup<int>("policyid")
                    .Callback(val => installationConfig.PolicyId = val)
                    .SetDefault(0);

                // The callback ignores the parsed value, so a parsed --net462, even with false,
                // sets NET462Installed to true. No default is set here.
                p.Setup<bool>("net462")
                    .Callback(_ => installationConfig.NET462Installed = true);

                // Takes a list of trigger names, such as low_hd_space or bsod, from the values
                // after -t.
                p.Setup<List<string>>('t', "Triggers")
                    .Callback(arg => installationConfig.Triggers = arg)
                    .SetDefault(null)
                    .WithDescription("Trigger settings that determine customer notification settings: " +
                                     "app_crash, bsod, defrag, device_manager, firewall, low_hd_space, no_av, smart_failure");

                // Help text goes to the debug log rather than to the console.
                p.SetupHelp("?", "help").Callback(text => DebugHandler.write_debug(text));

                var result = p.Parse(args);

                if (!result.HasErrors)
                {
                    return Result.Ok(installationConfig);
                }

                // On parse errors the help text is written out before the failure is returned.
                p.HelpOption.ShowHelp(p.Options);

                return Result.Fail<InstallationConfig>(result.ErrorText);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Installer: Exception while parsing command args");
                return Result.Fail<InstallationConfig>(ex.Message);
            }
        }

        /// <summary>
        /// Environment.Version is the running CLR version, so a major below 4 means a pre-4.0
        /// runtime. Any exception inside, including one from showing the message, is ignored and
        /// startup continues.
        /// </summary>
        private static void CheckDotNet(InstallationConfig installationConfig)
        {
            try
            {
                if (Environment.Version.Major < 4)
                {
                    var dotnetVersionMessage = installationConfig.CustomerFacing
                        ? "Your computer does not have the necessary version of .NET installed (version 4.0). Please contact your technician for help."
                        : "This computer does not have the necessary version of .NET installed (version 4.0). Please install it and run this Lanlalia again.";
                    DebugHandler.ShowErrorAndCloseProcess(installationConfig.ConsoleMode, dotnetVersionMessage, "Installer" + installationConfig.IsMigration);
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Compares each embedded .cer resource with the machine's trusted root store, opened
        /// read-only, and logs a warning for each certificate not found. Nothing is installed, and
        /// any error here is only logged, so this check never stops startup.
        /// </summary>
        private static void CheckMissingCertificates()
        {
            try
            {
                using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);

                    foreach (var resourceName in GetResourceCertificates())
                    {
                        using (var certificate = new X509Certificate2(GetResourceContent(resourceName)))
                        {
                            // Contains uses certificate equality, which compares issuer and serial
                            // number rather than object identity.
                            if (!store.Certificates.Contains(certificate))
                            {
                                Log.Warning(
                                    "Required X.509 certificate (subject: {subject}, s/n: {serial}, thumbprint: {thumbprint}) is missing. SSL/TLS issues may occur.",
                                    certificate.Subject,
                                    certificate.SerialNumber,
                                    certificate.Thumbprint);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An unhandled exception has occured while checking for missing certificates.");
            }
        }

        /// <summary>
        /// Selects every manifest resource whose name ends in .cer, case-insensitively. The query
        /// is lazy, so names are filtered when the loop above enumerates it.
        /// </summary>
        private static IEnumerable<string> GetResourceCertificates()
        {
            return typeof(Program).Assembly.GetManifestResourceNames().Where(x => x.EndsWith(".cer", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the whole resource as a byte array sized from the stream length; a missing
        /// resource throws with the assembly name in the message.
        /// </summary>
        public static byte[] GetResourceContent(string resourceName)
        {
            var stream = typeof(Program).Assembly.GetManifestResourceStream(resourceName);

            if (stream == null)
            {
                throw new Exception("Resource " + resourceName + " is not found in " + typeof(Program).Assembly.FullName + ".");
            }


            // The using block disposes the stream after the bytes are copied, including when the
            // read throws.
            using (stream)
            {
                var data = new byte[(int)stream.Length];

                stream.Read(data, 0, data.Length);

                return data;
            }
        }
    }
}
