using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.ResourceMonitoring
{
    /// <summary>
    /// Monitor details sent with an RMM alert: AlertIf for running-state alerts, Resources for
    /// CPU and memory alerts.
    /// </summary>
    [DataContract]
    public class RmmAlertProperties
    {
        [DataMember(Name = "monitor_type")]
        public string MonitorType { get; set; }

        [DataMember(Name = "monitor_id")]
        public int MonitorId { get; set; }

        [DataMember(Name = "resource_names")]
        public IEnumerable<string> ResourceNames { get; set; }

        /// <summary>
        /// "running" or "not_running".
        /// </summary>
        [DataMember(Name = "alert_if")]
        public string AlertIf { get; set; }

        [DataMember(Name = "resources")]
        public RmmAlertPropertiesResources Resources { get; set; }
    }

    [DataContract]
    public class RmmAlertPropertiesResources
    {
        /// <summary>
        /// "cpu" or "memory".
        /// </summary>
        [DataMember(Name = "resource")]
        public string Resource { get; set; }

        [DataMember(Name = "duration_in_minutes")]
        public int DurationInMinutes { get; set; }

        [DataMember(Name = "threshold_percent")]
        public int ThresholdPercent { get; set; }
    }
}
