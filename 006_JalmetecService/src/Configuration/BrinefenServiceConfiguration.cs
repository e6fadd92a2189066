/*
 * Holds the service's endpoint settings as one lazily built, process-wide instance. The first read
 * of Instance builds an object from the FallbackConfiguration values and hands it to
 * FileConfiguration.ParseConfigJson. Whatever that returns becomes the instance, and every later
 * read returns the same object. The DataMember names are the keys used when the object is read
 * from or written to JSON.
 */
using Jalmetec.Tools;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace Jalmetec.Service.Configuration
{
    [DataContract]
    public class BrinefenServiceConfiguration : IBrinefenServiceConfiguration
    {
        [DataMember(Name = "ApiUrl")] public string ApiUrl { get; private set; }
        [DataMember(Name = "UpdateUrl")] public string UpdateUrl { get; private set; }
        [DataMember(Name = "OvermindUpdateUrl")] public string OvermindUpdateUrl { get; private set; }
        [DataMember(Name = "JalmetecLiveInstallerUrl")] public string JalmetecLiveInstallerUrl { get; private set; }
        [DataMember(Name = "LogDumperUrl")] public string LogDumperUrl { get; private set; }
        /// <summary>
        /// The JSON key is lowercase "pubnub", unlike the other keys, which match their property
        /// names.
        /// </summary>
        [DataMember(Name = "pubnub")] public string PubnubChannelName { get; private set; }
        [DataMember(Name = "WebSocketUrl")] public string WebSocketUrl { get; private set; }
        [DataMember(Name = "CloudLogsUrl")] public string CloudLogsUrl { get; private set; }

        /// <summary>
        /// Sets every property in one call. The lazy factory below uses it to build the fallback
        /// object.
        /// </summary>
        internal BrinefenServiceConfiguration(string apiUrl, string updateUrl, string overmindUpdateUrl, string jalmetecLiveInstallerUrl, string logDumperUrl, string pubnubChannelName, string webSocketUrl, string cloudLogsUrl)
        {
            ApiUrl = apiUrl;
            UpdateUrl = updateUrl;
            OvermindUpdateUrl = overmindUpdateUrl;
            JalmetecLiveInstallerUrl = jalmetecLiveInstallerUrl;
            LogDumperUrl = logDumperUrl;
            PubnubChannelName = pubnubChannelName;
            WebSocketUrl = webSocketUrl;
            CloudLogsUrl = cloudLogsUrl;
        }

        /// <summary>
        /// Gives Json.NET a parameterless way to create the object before it fills the properties
        /// from the DataMember-named keys.
        /// </summary>
        [JsonConstructor]
        private BrinefenServiceConfiguration()
        {
        }

        /// <summary>
        /// A Lazy&lt;T&gt; made with the default constructor is thread-safe, so the factory runs at
        /// most once. If the factory throws, that exception is cached and rethrown on every later
        /// read of Instance.
        /// </summary>
        private static readonly Lazy<BrinefenServiceConfiguration> _brinefenConfigurationLazy = new Lazy<BrinefenServiceConfiguration>(() =>
        {
            var creationParameters = new BrinefenServiceConfiguration(FallbackConfiguration.ApiUrl, FallbackConfiguration.UpdateUrl, FallbackConfiguration.OvermindUpdateUrl, FallbackConfiguration.JalmetecLiveInstallerUrl, FallbackConfiguration.LogDumperUrl, FallbackConfiguration.PubnubChannelName, FallbackConfiguration.WebSocketUrl, FallbackConfiguration.CloudLogsUrl);
            // The fallback object is only the input. The value returned here, not the object built
            // above, is what Instance exposes.
            return FileConfiguration.ParseConfigJson(creationParameters);
        });

        public static BrinefenServiceConfiguration Instance => _brinefenConfigurationLazy.Value;
    }
}
