/*
 * Supplies hard-coded endpoint defaults that BrinefenServiceConfiguration uses as its starting
 * configuration. Each property is expression-bodied and returns the same literal on every read.
 */
namespace Jalmetec.Service.Configuration
{
    internal static class FallbackConfiguration
    {
        public static string ApiUrl => "https://app.example";
        public static string UpdateUrl => "https://downloads.example/agent/main/updates/"; 
        public static string OvermindUpdateUrl => "https://downloads.example/agent/overmind/updates/";
        public static string JalmetecLiveInstallerUrl => "https://downloads.example/agent/liveagent/installers/LiveAgent.Installer-latest.exe";
        public static string LogDumperUrl => "https://ld.example";
        public static string PubnubChannelName => "PUBNUB_SUBSCRIBE_KEY";
        public static string WebSocketUrl => "wss://realtime.example/socket";
        public static string CloudLogsUrl => "";
    }
}
