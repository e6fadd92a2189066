/*
 * Loads the installer's embedded JSON configuration once, on first access, and wraps the outcome
 * in a Result. Success carries an EmbeddedConfig with non-empty API and update URLs. A missing
 * resource, a parse error or a blank URL is logged and becomes a failure. The config also derives
 * the logging environment from its update URL.
 */
using System;
using System.Text;
using CSharpFunctionalExtensions;
using Newtonsoft.Json;
using ZenveVia.Common.Tools.Logging;
using Serilog;

namespace LanlaLia
{
    public static class EmbeddedConfiguration
    {
        /// <summary>
        /// Lazy runs the loader at most once per process, so every reader of Value shares the same
        /// Result, including a cached failure; the loader catches all exceptions, so Value itself
        /// does not throw.
        /// </summary>
        public static Lazy<Result<EmbeddedConfig>> ConfigLazy = new Lazy<Result<EmbeddedConfig>>(() =>
        {
            try
            {
                var jsonConvertType = typeof(JsonConvert);

                Log.Debug("Reading embedded config while using Newtonsoft.Json, ImageRuntimeVersion: {imageRuntimeVersion}, AssemblyQualifiedName: {assemblyQualifiedName}, GlobalAssemblyCache: {globalAssemblyCache}, Version: {version}",
                    jsonConvertType.Assembly.ImageRuntimeVersion,
                    jsonConvertType.AssemblyQualifiedName,
                    jsonConvertType.Assembly.GlobalAssemblyCache,
                    jsonConvertType.Assembly.GetName().Version
                );

                var memberName = "LanlaLia.config.json";

                using var stream = typeof(EmbeddedConfiguration).Assembly.GetManifestResourceStream(memberName);

                if (stream == null)
                {
                    throw new Exception("Resource " + memberName + " is not found in " + typeof(EmbeddedConfiguration).Assembly.FullName + ".");
                }

                var data = new byte[(int)stream.Length];
                stream.Read(data, 0, data.Length);
                var result = Encoding.UTF8.GetString(data).Trim();


                Log.Information("Loaded json string from resource {configJson}: {result}", memberName, result);

                var embeddedConfig = JsonConvert.DeserializeObject<EmbeddedConfig>(result);

                // Only these two URLs are required, so CloudLogsUrl may be empty in a successful
                // result. An empty JSON string makes DeserializeObject return null; the property
                // access then throws, and the catch turns that into a failure.
                if (string.IsNullOrWhiteSpace(embeddedConfig.ApiUrl) || string.IsNullOrWhiteSpace(embeddedConfig.UpdateUrl))
                {
                    throw new Exception($"Config has been successfully read, but some of the urls is empty. ApiUrl: '{embeddedConfig.ApiUrl}', UpdateUrl: '{embeddedConfig.UpdateUrl}'");
                }

                return Result.Ok(embeddedConfig);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception while reading config");
                return Result.Fail<EmbeddedConfig>("Something wrong with configuration");
            }

        });
    }

    public sealed class EmbeddedConfig
    {
        public EmbeddedConfig(string apiUrl, string updateUrl, string cloudLogsUrl)
        {
            ApiUrl = apiUrl;
            UpdateUrl = updateUrl;
            CloudLogsUrl = cloudLogsUrl;
        }

        public string ApiUrl { get; }

        public string UpdateUrl { get; }

        public string CloudLogsUrl { get; }

        /// <summary>
        /// Chooses Production only when UpdateUrl contains the production host name, compared
        /// case-insensitively; any other update URL maps to Staging.
        /// </summary>
        public Logger.Mode Environment => UpdateUrl.IndexOf("production.deviceservices.example", StringComparison.OrdinalIgnoreCase) < 0
            ? Logger.Mode.Staging
            : Logger.Mode.Production;
    }
}
