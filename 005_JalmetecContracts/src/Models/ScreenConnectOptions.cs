/*
 * ScreenConnect install flag, installer link and instance id; the installer link is read from the
 * installer_byo_teamviewer key, not a screenconnect key.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class ScreenConnectOptions
    {
        [DataMember(Name = "install_byo_screenconnect")]
        public bool? IsInstall { get; set; }

        [DataMember(Name = "installer_byo_teamviewer")]
        public string InstallerUrl { get; set; }

        [DataMember(Name = "screenconnect_instance_id")]
        public string InstanceId { get; set; }
    }
}
