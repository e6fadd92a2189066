using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    /// <summary>
    /// The legacy "teamviewer" options object; nothing reads its fields, the ScreenConnect
    /// settings are in ScreenConnectOptions.
    /// </summary>
    [DataContract]
    public class TeamViewerOptions
    {
    }
}
