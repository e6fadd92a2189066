/*
 * Splashtop install flag, installer link and deploy code; IsInstall is nullable, so a missing key
 * stays distinct from false.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class SplashtopOptions
    {
        [DataMember(Name = "install_byo_splashtop")]
        public bool? IsInstall { get; set; }

        [DataMember(Name = "installer_byo_splashtop")]
        public string InstallerUrl { get; set; }

        [DataMember(Name = "deploy_code_byo_splashtop")]
        public string DeployCode { get; set; }
    }
}
