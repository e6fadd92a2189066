/*
 * Serialization model for one scheduled Emsisoft scan, converted as a whole by
 * EmsisoftScanScheduleConverter, while its two enum properties also carry StringEnumSafeConverter.
 * Inheriting ValidationModelBase lets callers run Validate, which checks the Range bounds on
 * WeekDay and DayHour; assigning an out-of-range value raises nothing by itself.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Jalmetec.Contracts.JsonConverters;
using Newtonsoft.Json;

namespace Jalmetec.Contracts.Models
{
    /// <summary>
    /// Serialization model for the Emsisoft antivirus scan schedule.
    /// </summary>
    [DataContract]
    [JsonConverter(typeof(EmsisoftScanScheduleConverter))]
    public class EmsisoftScanSchedule : ValidationModelBase
    {
        /// <summary>
        /// Id is a string here, unlike the integer ids of other models.
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "freq")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public ScanFrequency Frequency { get; set; }

        [DataMember(Name = "scan_type")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public ScanType Type { get; set; }

        // [0..6]
        [DataMember(Name = "week_day")]
        [Range(0, 6)]
        public int WeekDay { get; set; }

        // [0..23]
        [DataMember(Name = "day_hour")]
        [Range(0, 23)]
        public int DayHour { get; set; }

        [DataMember(Name = "quarantine")]
        public bool Quarantine { get; set; }

        [DataMember(Name = "silent")]
        public bool Silent { get; set; }

        // Constants

        [DataContract]
        public enum ScanFrequency
        {
            /// <summary>
            /// EnumMember values are the lowercase wire strings, for example Weekly is written as
            /// "weekly".
            /// </summary>
            [EnumMember(Value = "daily")]
            Daily,
            [EnumMember(Value = "weekly")]
            Weekly
        }

        [DataContract]
        public enum ScanType
        {
            /// <summary>
            /// Wire values follow the same lowercase pattern: "full", "quick" and "smart".
            /// </summary>
            [EnumMember(Value = "full")]
            Full,
            [EnumMember(Value = "quick")]
            Quick,
            [EnumMember(Value = "smart")]
            Smart
        }
    }
}
