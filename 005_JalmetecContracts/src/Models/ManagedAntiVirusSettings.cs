/*
 * Managed antivirus settings under snake_case keys, behind IManagedAntiVirusSettings: feature
 * flags, license data, installer links and two ScanOptions blocks.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class ManagedAntiVirusSettings : IManagedAntiVirusSettings
    {
        [DataMember(Name = "scan")]
        public bool Scan { get; set; }

        [DataMember(Name = "different_license")]
        public bool DifferentLicense { get; set; }

        [DataMember(Name = "real_time_protection")]
        public bool RealTimeProtection { get; set; }

        [DataMember(Name = "anti_phishing")]
        public bool AntiPhishing { get; set; }

        /// <summary>
        /// ScanSchedule stays a raw string; unlike EmsisoftScanSchedule it is not split into
        /// frequency, day and hour.
        /// </summary>
        [DataMember(Name = "scan_schedule")]
        public string ScanSchedule { get; set; }

        [DataMember(Name = "license")]
        public string License { get; set; }

        [DataMember(Name = "installer_url")]
        public string InstallerURL { get; set; }

        /// <summary>
        /// Three installer links coexist, a generic one plus 32-bit and 64-bit specific ones;
        /// nothing here picks between them.
        /// </summary>
        [DataMember(Name = "installer_url_32")]
        public string InstallerURL_32 { get; set; }

        [DataMember(Name = "installer_url_64")]
        public string InstallerURL_64 { get; set; }

        /// <summary>
        /// Enabled is nullable, so an absent key stays distinct from false; the other flags default
        /// to false.
        /// </summary>
        [DataMember(Name = "enabled")]
        public bool? Enabled { get; set; }

        [DataMember(Name = "custom_license")]
        public bool CustomLicense { get; set; }

        [DataMember(Name = "eam_settings")]
        public List<int> EamSettings { get; set; }

        [DataMember(Name = "schedule_opts")]
        public ScanOptions ScheduleOptions { get; set; }

        [DataMember(Name = "scan_opts")]
        public ScanOptions ScanOptions { get; set; }
    }
}
