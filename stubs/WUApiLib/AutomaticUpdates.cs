// Stands in for the Windows Update Agent's automatic-update settings (WUApiLib AutomaticUpdatesClass):
// the settings are kept in settings.txt in the stand-in's store folder and written by Save.

namespace WUApiLib
{
    public interface IAutomaticUpdatesSettings
    {
        AutomaticUpdatesNotificationLevel NotificationLevel { get; set; }
        AutomaticUpdatesScheduledInstallationDay ScheduledInstallationDay { get; set; }
        int ScheduledInstallationTime { get; set; }
        bool Required { get; }
        void Save();
    }

    public interface IAutomaticUpdates2
    {
        IAutomaticUpdatesSettings Settings { get; }
        void EnableService();
    }

    public class AutomaticUpdatesClass : IAutomaticUpdates2
    {
        private readonly AutomaticUpdatesSettings settings = AutomaticUpdatesSettings.Load();

        public IAutomaticUpdatesSettings Settings => settings;

        public bool ServiceEnabled => WuStore.ReadSettings().TryGetValue("ServiceEnabled", out var v) ? bool.Parse(v) : true;

        public void EnableService()
        {
            var values = WuStore.ReadSettings();
            values["ServiceEnabled"] = bool.TrueString;
            WuStore.WriteSettings(values);
        }
    }

    internal class AutomaticUpdatesSettings : IAutomaticUpdatesSettings
    {
        public AutomaticUpdatesNotificationLevel NotificationLevel { get; set; }
        public AutomaticUpdatesScheduledInstallationDay ScheduledInstallationDay { get; set; }
        public int ScheduledInstallationTime { get; set; }

        // No group policy exists in the stand-in, so nothing is required by policy.
        public bool Required => false;

        internal static AutomaticUpdatesSettings Load()
        {
            var values = WuStore.ReadSettings();
            string Get(string name, string fallback) => values.TryGetValue(name, out var v) ? v : fallback;
            return new AutomaticUpdatesSettings
            {
                NotificationLevel = (AutomaticUpdatesNotificationLevel)int.Parse(Get("NotificationLevel", "4")),
                ScheduledInstallationDay = (AutomaticUpdatesScheduledInstallationDay)int.Parse(Get("ScheduledInstallationDay", "0")),
                ScheduledInstallationTime = int.Parse(Get("ScheduledInstallationTime", "3"))
            };
        }

        public void Save()
        {
            var values = WuStore.ReadSettings();
            values["NotificationLevel"] = ((int)NotificationLevel).ToString();
            values["ScheduledInstallationDay"] = ((int)ScheduledInstallationDay).ToString();
            values["ScheduledInstallationTime"] = ScheduledInstallationTime.ToString();
            WuStore.WriteSettings(values);
        }
    }
}
