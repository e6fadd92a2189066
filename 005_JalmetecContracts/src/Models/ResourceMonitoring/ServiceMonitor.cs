using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.ResourceMonitoring
{
    [DataContract]
    public class ServiceMonitor : MonitorBase
    {
        [DataMember(Name = "services")]
        public IList<ServiceInfo> Services { get; set; } = new List<ServiceInfo>();

        /// <summary>
        /// Whether a disabled service counts as not running.
        /// </summary>
        [DataMember(Name = "disabled_is_not_running")]
        public bool DisabledIsNotRunning { get; set; }
    }
}
