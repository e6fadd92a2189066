using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.ResourceMonitoring
{
    [DataContract]
    public class ProcessMonitor : MonitorBase
    {
        [DataMember(Name = "processes")]
        public IList<ProcessInfo> Processes { get; set; } = new List<ProcessInfo>();

        /// <summary>
        /// Checks are skipped while no user is signed in.
        /// </summary>
        [DataMember(Name = "require_user")]
        public bool RequireUser { get; set; }
    }
}
