/*
 * Data contract holding an optional boot delay in minutes and a ScheduleSettings; a null delay
 * means no value was given.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class ApplicationManagementPolicy
    {
        [DataMember(Name = "boot_delay_minutes")]
        public int? BootDelayInMins { get; set; }

        [DataMember(Name = "schedule")]
        public ScheduleSettings Schedule { get; set; }
    }
}
