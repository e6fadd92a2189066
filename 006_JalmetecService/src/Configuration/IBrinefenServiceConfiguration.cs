/*
 * Get-only configuration of seven URL strings and one channel name, which implementations supply
 * and callers cannot change.
 */
namespace Jalmetec.Service.Configuration
{
    public interface IBrinefenServiceConfiguration
    {
        string ApiUrl { get; }
        string CloudLogsUrl { get; }
        string JalmetecLiveInstallerUrl { get; }
        string LogDumperUrl { get; }
        string OvermindUpdateUrl { get; }
        string PubnubChannelName { get; }
        string UpdateUrl { get; }
        string WebSocketUrl { get; }
    }
}
