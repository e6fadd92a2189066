/*
 * Holds service addresses and a key, read once from config.json next to the assembly when the type
 * is first used. Any key that is absent, or a read that fails, falls back to a built-in constant.
 * Environment derives the logging mode from UpdateUrl. ParseConfigJson reads the same file again
 * on each call into a caller-chosen type. TestInit overwrites some of the values after the static
 * constructor has already run.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;
using Serilog;

namespace Jalmetec.Tools
{
    public static class FileConfiguration
    {
        public static string ApiUrl { get; private set; }

        private const string ApiUrlProduction = "https://app.product.example";

        /// <summary>
        /// Has no production constant. It is left empty when loading fails and becomes null when
        /// the key is absent.
        /// </summary>
        public static string OvermindUpdateUrl { get; private set; } = "";

        public static string UpdateUrl { get; private set; }

        private const string UpdateUrlProduction = "https://updates.product.example";

        public static string JalmetecLiveInstallerUrl { get; private set; }

        private const string JalmetecLiveInstallerUrlProduction = "https://staging-live.product.example/installers/JalmetecLive.Installer-latest.exe/";

        /// <summary>
        /// Unlike the other values, this one has a public setter, so any code can change it after
        /// loading.
        /// </summary>
        public static string CloudLogsUrl { get; set; } = "";


        public static string LogDumperUrl  { get; private set; }

        private const string LogDumperUrlProduction = "https://ld.logs.example";

        public static string Pubnub { get; private set; }

        private const string PubnubProduction = "YOUR_PUBNUB_SUBSCRIBE_KEY";

        public static string WebSocketUrl { get; private set; }

        private const string WebSocketUrlProduction = "";


        /// <summary>
        /// Runs once, on first use of the type. If the file is missing or the JSON is bad, the
        /// values with a *Production constant get it, and OvermindUpdateUrl and CloudLogsUrl stay
        /// empty.
        /// </summary>
        static FileConfiguration()
        {
            try
            {
                var fileContent = FileUtils.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(FileConfiguration).Assembly.Location), "config.json"));
                // Trim strips whitespace around the JSON. Reading a missing member through dynamic
                // on the parsed object gives null, which is what lets each ?? below choose its
                // fallback.
                dynamic config = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(fileContent).Trim());
                ApiUrl = config.ApiUrl ?? ApiUrlProduction;
                UpdateUrl = config.UpdateUrl ?? UpdateUrlProduction;
                JalmetecLiveInstallerUrl = config.JalmetecLiveInstallerUrl ?? JalmetecLiveInstallerUrlProduction;
                LogDumperUrl = config.LogDumperUrl ?? LogDumperUrlProduction;
                Pubnub = config.pubnub ?? PubnubProduction;
                WebSocketUrl = config.WebSocketUrl ?? "";
                // There is no ?? here or on the next line, so a config file without these keys
                // sets them to null, replacing the "" initializers.
                OvermindUpdateUrl = config.OvermindUpdateUrl;
                CloudLogsUrl = config.CloudLogsUrl;

            }
            catch
            {
                // Any exception ends up here, including a missing file or invalid JSON. It
                // overwrites every value that has a constant, even ones assigned before the
                // failure.
                ApiUrl = ApiUrlProduction;
                Pubnub = PubnubProduction;
                UpdateUrl = UpdateUrlProduction;
                JalmetecLiveInstallerUrl = JalmetecLiveInstallerUrlProduction;
                LogDumperUrl = LogDumperUrlProduction;
                WebSocketUrl = WebSocketUrlProduction;
            }
        }

        /// <summary>
        /// The mode is decided by a case-insensitive substring test on UpdateUrl. Example: the
        /// built-in UpdateUrlProduction does not contain "production.updates.example", so the
        /// fallback path gives Develop.
        /// </summary>
        public static Logger.Mode Environment =>
            UpdateUrl.IndexOf("production.updates.example", StringComparison.OrdinalIgnoreCase) >= 0 ? Logger.Mode.Production : Logger.Mode.Develop;

        /// <summary>
        /// The file is read again on every call, and the result is not cached. Any read or parse
        /// exception is logged and the caller's fallback is returned.
        /// </summary>
        public static T ParseConfigJson<T>(T fallback)
        {
            try
            {
                var fileContent = FileUtils.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(FileConfiguration).Assembly.Location), "config.json"));
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(fileContent).Trim());
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while deserializing config.json");
                return fallback;
            }
        }

        /// <summary>
        /// Sets five values and leaves LogDumperUrl, WebSocketUrl and CloudLogsUrl as loaded. The
        /// static constructor has already run before this body, so these values take precedence.
        /// </summary>
        internal static void TestInit(string apiUrl, string updateUrl, string overmindUpdateUrl, string liveInstallerUrl, string pubnubUrl)
        {
            ApiUrl = apiUrl;
            UpdateUrl = updateUrl;
            OvermindUpdateUrl = overmindUpdateUrl;
            JalmetecLiveInstallerUrl = liveInstallerUrl;
            Pubnub = pubnubUrl;
        }
    }
}
