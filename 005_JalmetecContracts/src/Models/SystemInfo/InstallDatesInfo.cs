using System;
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.SystemInfo
{
    [DataContract]
    public class InstallDatesInfo
    {
        /// <summary>
        /// Each date may be null on its own. Under default DataMember settings, a null is still
        /// sent as the key with a null value.
        /// </summary>
        public InstallDatesInfo(DateTime? osInstall, DateTime? biosRelease, DateTime? systemVolume)
        {
            OsInstall = osInstall;
            BiosRelease = biosRelease;
            SystemVolume = systemVolume;
        }

        [DataMember(Name = "os_install")]
        public DateTime? OsInstall { get; private set; }

        [DataMember(Name = "bios_release")]
        public DateTime? BiosRelease { get; private set; }

        [DataMember(Name = "system_volume")]
        public DateTime? SystemVolume { get; private set; }
    }
}
