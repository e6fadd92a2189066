using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.SystemInfo
{
    /// <summary>
    /// Startup type and status are free strings, with no enum constraining their values.
    /// </summary>
    [DataContract]
    public class ServiceItem
    {
        [DataMember(Name = "service_name")]
        public string ServiceName { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "display_name")]
        public string DisplayName { get; set; }

        [DataMember(Name = "executable_path")]
        public string ExecutablePath { get; set; }

        /// <summary>
        /// Any text is accepted; no set of values is enforced here.
        /// </summary>
        [DataMember(Name = "startup_type")]
        public string StartupType { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }
    }
}
