using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.ResourceMonitoring
{
    /// <summary>
    /// A plain contract with no constructor, so both fields can be set after creation.
    /// </summary>
    [DataContract]
    public class ServiceInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "kill_or_restart")]
        public bool KillOrRestart { get; set; }
    }
}
