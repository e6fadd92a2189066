/*
 * Wraps the name that WatchdogFileUtils turns into a watchdog's file name; three shared instances
 * cover the main service, its updater and the live-service heartbeat.
 */
namespace ZenveVia.Common.Tools
{
    public class WatchdogName
    {
        public static WatchdogName MainService = new WatchdogName("MainService");
        
        public static WatchdogName MainServiceUpdater = new WatchdogName("MainServiceUpdater");
        
        public static WatchdogName LiveServiceHeartbeat = new WatchdogName("LiveServiceHeartbeat");
        
        public string Name { get; }

        public WatchdogName(string name)
        {
            Name = name;
        }
    }
}
