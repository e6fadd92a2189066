using System.Collections.Generic;
using System.Runtime.Serialization;
using Jalmetec.Contracts.Models.ResourceMonitoring;

namespace Jalmetec.Contracts.Models
{
    /// <summary>
    /// Service options for the agent. The list properties start empty, but an explicit null in the
    /// payload can replace them.
    /// </summary>
    [DataContract]
    public class BrinefenOptions
    {
        [DataMember(Name = "system_tray_hover_text")]
        public string SystemTrayText { get; set; }

        [DataMember(Name = "hide_system_tray")]
        public bool? SystemTrayHidden { get; set; }

        [DataMember(Name = "bitdefender_enabled")]
        public bool? BitdefenderEnabled { get; set; }

        [DataMember(Name = "bitdefender_installer_url")]
        public string BitdefenderInstallerUrl { get; set; }

        [DataMember(Name = "noop_windows_updates")]
        public bool? NoopWindowsUpdates { get; set; }

        [DataMember(Name = "alert_on_cpu_usage")]
        public AlertOnUsage AlertOnCpuUsage { get; set; }

        [DataMember(Name = "alert_on_mem_usage")]
        public AlertOnUsage AlertOnMemoryUsage { get; set; }

        [DataMember(Name = "application_management_policy")]
        public ApplicationManagementPolicy ApplicationManagementPolicy { get; set; }

        [DataMember(Name = "teamviewer")]
        public TeamViewerOptions TeamViewer { get; set; }

        /// <summary>
        /// ScreenConnect used to be called TeamViewer, but the API has not updated yet (TeamViewer is its own product?)
        /// </summary>
        [DataMember(Name = "screenconnect")]
        public ScreenConnectOptions ScreenConnect { get; set; }

        [DataMember(Name = "splashtop")]
        public SplashtopOptions Splashtop { get; set; }

        /// <summary>
        /// low_hd_threshold is the legacy single percent; GetLowHddSpaceThresholds prefers
        /// low_hd_thresholds.
        /// </summary>
        [DataMember(Name = "low_hd_threshold")]
        public double? LowHddSpaceThreshold { get; set; }

        [DataMember(Name = "low_hd_thresholds")]
        public LowHddSpaceThreshold[] LowHddSpaceThresholds { get; set; }

        [DataMember(Name = "low_hd_threshold_default")]
        public LowHddSpaceThreshold LowHddThresholdDefault { get; set; }

        [DataMember(Name = "uninstall_code")]
        public string UninstallCode { get; set; }

        [DataMember(Name = "system_tray_menu_items")]
        public IList<SystemTrayMenuItem> SystemTrayMenuItems { get; set; } = new List<SystemTrayMenuItem>();

        [DataMember(Name = "event_log")]
        public IList<EventLogPolicy> EventLogPolicies { get; set; } = new List<EventLogPolicy>();

        [DataMember(Name = "windows_patch_policies")]
        public IList<WindowsPatchPolicy> WindowsPatchPolicies { get; set; } = new List<WindowsPatchPolicy>();

        [DataMember(Name = "webroot_key")]
        public string WebRootKey { get; set; }

        /// <summary>
        /// This flag decides server side whether an uninstall code should be issued to this device (non logged in agent users).
        /// Configured in Brinefen settings UI.
        /// </summary>
        [DataMember(Name = "enable_uninstall_code")]
        public bool? UninstallCodeEnabled { get; set; } = false;

        /// <summary>
        /// This flag decides server side whether webroot antimalware protection should be enabled on this device (non logged in agent users).
        /// Configured in Brinefen settings UI.
        /// </summary>
        [DataMember(Name = "webroot_enabled")]
        public bool? WebRootEnabled { get; set; } = false;

        /// <summary>
        /// Contact details for the in app contact form.
        /// </summary>
        [DataMember(Name = "contact")]
        public BrinefenContact Contact { get; set; }

        /// <summary>
        /// Allow UI access in the agent without needing to log in.
        /// </summary>
        [DataMember(Name = "attended_access")]
        public bool AttendedAccess { get; set; }

        /// <summary>
        /// Unlike the other lists, this one has no initializer and may be null.
        /// </summary>
        [DataMember(Name = "emsisoft_scan_schedules")]
        public IList<EmsisoftScanSchedule> EmsisoftScanSchedules { get; set; }

        /// <summary>
        /// Whether we the Emsisoft antivirus scan schedule should be enforced (only applied when UseJalmetecPolicy).
        /// Otherwise the user might schedule their antivirus scans to fit their needs.
        /// </summary>
        [DataMember(Name = "emsisoft_managed")]
        public bool EmsisoftManaged { get; set; }

        /// <summary>
        /// Browser Protection allows users to search the web, browse websites, and experience a safe, ad-free browser protection without previously installing it on their computer.
        /// </summary>
        [DataMember(Name = "emsisoft_browser")]
        public bool EmsisoftBrowser { get; set; }

        /// <summary>
        /// Each monitor list defaults to an empty list.
        /// </summary>
        [DataMember(Name = "process_monitors")]
        public IList<ProcessMonitor> ProcessMonitors { get; set; } = new List<ProcessMonitor>();

        [DataMember(Name = "service_monitors")]
        public IList<ServiceMonitor> ServiceMonitors { get; set; } = new List<ServiceMonitor>();
    }
}
