using ZenveVia.Common.Tools;
using System.Collections.Generic;
using System.Linq;

namespace Jalmetec.Tools
{
    public static class LogFiles
    {
        public static IReadOnlyCollection<string> LogNames => new[]
        {
            "Service",
            "Service.Runner",
            "App",
            "App.Runner",
            "Pubnub",
            "Squirrel",
            "Installer",
            "Uninstaller",
            "Migration",
        }
        .Select(logName => $"{ProductNameProvider.Instanse.Name}.{logName}")
        .ToList();

        public static IReadOnlyCollection<string> LiveLogNames => new[]
        {
            "Service",
            "Service.Runner",
            "Agent",
            "Agent.Runner",
            "Pubnub",
            "Squirrel",
            "WebRtc",
        }
        .Select(logName => $"{ProductNameProvider.Instanse.Name}Live.{logName}")
        .ToList();
    }
}
