using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.SystemInfo
{
    /// <summary>
    /// Hardware and OS inventory sent with the system information request.
    /// </summary>
    [DataContract]
    public class SystemInformation
    {
        /// <summary>
        /// Arrays left unset are sent as null rather than empty.
        /// </summary>
        [DataMember(Name = "cpu")]
        public Cpu[] Cpu { get; set; }

        /// <summary>
        /// The wire name is singular while the property holds a list.
        /// </summary>
        [DataMember(Name = "antivirus")]
        public Antivirus[] AntivirusList { get; set; }

        [DataMember(Name = "motherboard")]
        public Motherboard Motherboard { get; set; }

        [DataMember(Name = "computer")]
        public Computer Computer { get; set; }

        [DataMember(Name = "operating_system")]
        public OperatingSystem OperatingSystem { get; set; }

        [DataMember(Name = "video_card")]
        public Video[] VideoCard { get; set; }

        /// <summary>
        /// Independent of OperatingSystem.RebootPending; the two can disagree.
        /// </summary>
        [DataMember(Name = "reboot_required")]
        public bool RebootRequired { get; set; }

        [DataMember(Name = "user")]
        public string User { get; set; }

        [DataMember(Name = "last_user")]
        public string LastUser { get; set; }

        [DataMember(Name = "network_adapters")]
        public NetworkAdapter[] NetworkAdapters { get; set; }

        /// <summary>
        /// A separate object from the entries in NetworkAdapters; nothing here links them.
        /// </summary>
        [DataMember(Name = "primary_network_adapter")]
        public NetworkAdapter PrimaryNetworkAdapter { get; set; }

        [DataMember(Name = "ram")]
        public Ram[] Ram { get; set; }

        /// <summary>
        /// Total installed memory in GiB.
        /// </summary>
        [DataMember(Name = "ram_total")]
        public int RamTotal { get; set; }

        [DataMember(Name = "hdd")]
        public Hdd[] Hdd { get; set; }

        /// <summary>
        /// The system disk and the total across disks are reported separately.
        /// </summary>
        [DataMember(Name = "system_disk_space")]
        public SpaceInfo SystemDiskSpace { get; set; }

        [DataMember(Name = "total_disks_space")]
        public SpaceInfo TotalDisksSpace { get; set; }

        [DataMember(Name = "install_dates")]
        public InstallDatesInfo InstallDates { get; set; }
    }
}
