/*
 * One low-disk threshold: optional drive, ThresholdKind and decimal value;
 * GetLowHddSpaceThresholds builds one with a null Drive.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class LowHddSpaceThreshold
    {
        [DataMember(Name = "drive")]
        public string Drive { get; set; }

        [DataMember(Name = "kind")]
        public ThresholdKind Kind { get; set; }

        [DataMember(Name = "value")]
        public decimal Value { get; set; }
    }
}
