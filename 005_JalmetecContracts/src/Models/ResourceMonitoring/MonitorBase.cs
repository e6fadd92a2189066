using System.Runtime.Serialization;
using Jalmetec.Contracts.JsonConverters;
using Newtonsoft.Json;

namespace Jalmetec.Contracts.Models.ResourceMonitoring
{
    /// <summary>
    /// Settings shared by process and service monitors: when to alert on running state, the
    /// CPU and memory thresholds, and the response.
    /// </summary>
    [DataContract]
    public abstract class MonitorBase
    {
        /// <summary>
        /// Reads as 0 when the key is absent from the payload.
        /// </summary>
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "alert_if")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public ProcessServiceState AlertIf { get; set; }

        [DataMember(Name = "alert_after_minutes")]
        public int AlertAfterMinutes { get; set; }

        [DataMember(Name = "monitor_cpu_usage")]
        public bool MonitorCpuUsage { get; set; }

        [DataMember(Name = "monitor_memory_usage")]
        public bool MonitorMemoryUsage { get; set; }

        /// <summary>
        /// Each percent is paired with a minutes value for the same resource.
        /// </summary>
        [DataMember(Name = "resource_thresholds")]
        public Thresholds ResourceThresholds { get; set; }

        [DataMember(Name = "response")]
        public ResponseSettings Response { get; set; }

        /// <summary>
        /// Nested contracts follow the same rule: only DataMember members go over the wire.
        /// </summary>
        [DataContract]
        public class Thresholds
        {
            [DataMember(Name = "cpu_percent")]
            public int CpuPercent { get; set; }

            [DataMember(Name = "cpu_minutes")]
            public int CpuMinutes { get; set; }

            [DataMember(Name = "memory_percent")]
            public int MemoryPercent { get; set; }

            [DataMember(Name = "memory_minutes")]
            public int MemoryMinutes { get; set; }
        }

        /// <summary>
        /// The action, whether to resolve the alert, and the start-up wait are kept together under
        /// "response".
        /// </summary>
        [DataContract]
        public class ResponseSettings
        {
            [DataMember(Name = "response_action")]
            [JsonConverter(typeof(StringEnumSafeConverter))]
            public ResponseAction ResponseAction { get; set; }

            [DataMember(Name = "resolve_alert")]
            public bool ResolveAlert { get; set; }

            /// <summary>
            /// Minutes after system start-up before checks begin; null means no wait.
            /// </summary>
            [DataMember(Name = "wait_minutes")]
            public int? WaitMinutes { get; set; }
        }
    }
}
