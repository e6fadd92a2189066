using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.ResourceMonitoring
{
    /// <summary>
    /// One watched process; the paths are used to start it again.
    /// </summary>
    [DataContract]
    public class ProcessInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "kill_or_restart")]
        public bool KillOrRestart { get; set; }

        [DataMember(Name = "path_32_bit")]
        public string Path32Bit { get; set; }

        [DataMember(Name = "path_64_bit")]
        public string Path64Bit { get; set; }

        [DataMember(Name = "run_as_system")]
        public bool RunAsSystem { get; set; }
    }
}
