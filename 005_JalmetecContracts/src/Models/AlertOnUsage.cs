/*
 * Data contract pairing a period in seconds, serialized as "time", with a percent; BrinefenOptions
 * uses it for CPU and memory.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class AlertOnUsage
    {
        [DataMember(Name = "time")]
        public int PeriodInSec { get; set; }

        [DataMember(Name = "percent")]
        public int Percent { get; set; }
    }
}
