using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using CSharpFunctionalExtensions;
using Serilog;
using Serilog.Sinks.Elasticsearch;
using Splat;

namespace ZenveVia.Common.Tools.Logging
{
    /// <summary>
    /// Sets up Serilog for a module. Local logging writes one file a day,
    /// ProgramData\&lt;MainName&gt;\logs\yyyyMMdd-&lt;MainName&gt;.&lt;Module&gt;.log, with lines starting
    /// "yyyy-MM-dd HH:mm:ss.fff" (the log dumpers parse both). Remote logging adds the identity of
    /// the device to every event and, when a cloud logs URL is given, sends events there.
    /// </summary>
    public static class Logger
    {
        public enum Mode
        {
            Develop,
            Staging,
            Production,
        }

        private const string OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Scope:l}{Message:lj}{NewLine}{Exception}";

        /// <summary>
        /// No Rollbar account is set up for this build, so the token is empty and only recorded.
        /// </summary>
        public static string MainModuleRollbarToken { get; } = "";

        public static string LogDirectory => PathUtils.ToProgramDataPath("logs");

        private static bool _console;
        private static string _semver;
        private static string _logName;

        /// <summary>
        /// The module is the calling assembly's name after its first dot-part (Jalmetec.Service
        /// gives "Service"); the installer's one-part assembly name gives "Installer".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Result ConfigureLocal(bool enable, string semver)
        {
            var nameParts = Assembly.GetCallingAssembly().GetName().Name.Split(new[] { '.' }, 2);
            return Result.Try(() =>
            {
                _console = enable;
                _semver = semver;
                _logName = $"{ProductNameProvider.Instanse.MainName}.{(nameParts.Length > 1 ? nameParts[1] : "Installer")}";
                Apply(CreateLocal());
            }, e => e.Message);
        }

        /// <summary>
        /// Routes Squirrel's Splat logging into this log.
        /// </summary>
        public static void ConfigureSquirrel()
        {
            Locator.CurrentMutable.RegisterConstant(new SplatLogger(), typeof(Splat.ILogger));
        }

        public static void ConfigureRemote(string rollbarToken, Mode environment, string deviceUuid, string customerName, string fullComputerName,
            string activeDirectoryDomain, string semver, string cloudLogsUrl)
        {
            ConfigureRemote(rollbarToken, environment, semver, cloudLogsUrl, null, null, new Dictionary<string, string>
            {
                { "DeviceUuid", deviceUuid },
                { "CustomerName", customerName },
                { "FullComputerName", fullComputerName },
                { "ActiveDirectoryDomain", activeDirectoryDomain },
            });
        }

        public static void ConfigureRemote(string rollbarToken, Mode environment, string deviceUuid, string customerId, string customerName,
            string shopName, string semver, string cloudLogsUrl, string user, string password)
        {
            ConfigureRemote(rollbarToken, environment, semver, cloudLogsUrl, user, password, new Dictionary<string, string>
            {
                { "DeviceUuid", deviceUuid },
                { "CustomerId", customerId },
                { "CustomerName", customerName },
                { "ShopName", shopName },
            });
        }

        private static void ConfigureRemote(string rollbarToken, Mode environment, string semver, string cloudLogsUrl, string user, string password,
            Dictionary<string, string> identity)
        {
            try
            {
                var configuration = CreateLocal()
                    .Enrich.WithProperty("Environment", environment);
                foreach (var property in identity)
                    configuration = configuration.Enrich.WithProperty(property.Key, property.Value);

                if (!string.IsNullOrWhiteSpace(cloudLogsUrl))
                {
                    configuration = configuration.WriteTo.Elasticsearch(new ElasticsearchSinkOptions(new Uri(cloudLogsUrl))
                    {
                        DetectElasticsearchVersion = false,
                        ModifyConnectionSettings = settings => user == null ? settings : settings.BasicAuthentication(user, password),
                    });
                }

                Apply(configuration);
                Log.Information("Remote logging configured: environment {environment}, Rollbar token set: {rollbarTokenSet}, cloud logs URL: '{cloudLogsUrl}'",
                    environment, !string.IsNullOrEmpty(rollbarToken), cloudLogsUrl);
            }
            catch (Exception e)
            {
                Log.Error(e, "Can't configure remote logging");
            }
        }

        private static LoggerConfiguration CreateLocal()
        {
            var configuration = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .Enrich.FromLogContext()
                .Enrich.WithProperty("Version", _semver)
                .WriteTo.RollingFile(Path.Combine(LogDirectory, "{Date}-" + _logName + ".log"), outputTemplate: OutputTemplate);
            return _console ? configuration.WriteTo.Console(outputTemplate: OutputTemplate) : configuration;
        }

        /// <summary>
        /// The old logger is closed first, so its file is free for the new one.
        /// </summary>
        private static void Apply(LoggerConfiguration configuration)
        {
            Log.CloseAndFlush();
            Log.Logger = configuration.CreateLogger();
        }
    }
}
