/*
 * Recurrence settings for ApplicationManagementPolicy: a Freq enum read through
 * StringEnumSafeConverter, by-day, by-month-day and interval kept as raw strings, and a start and
 * end window.
 */
using System;
using System.Runtime.Serialization;
using Jalmetec.Contracts.JsonConverters;
using Newtonsoft.Json;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class ScheduleSettings
    {
        [DataMember(Name = "freq")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public Freq Freq { get; set; }

        [DataMember(Name = "byday")]
        public string ByDay { get; set; }

        [DataMember(Name = "bymonthday")]
        public string ByMonthDay { get; set; }

        [DataMember(Name = "interval")]
        public string Interval { get; set; }

        [DataMember(Name = "window")]
        public WindowSettings Window { get; set; }

        /// <summary>
        /// WindowSettings has its own WindowSettingsConverter, so that converter, not the default
        /// serializer, decides how start and end become TimeSpan values.
        /// </summary>
        [DataContract]
        [JsonConverter(typeof(WindowSettingsConverter))]
        public class WindowSettings
        {
            [DataMember(Name = "start")]
            public TimeSpan Start { get; set; }

            [DataMember(Name = "end")]
            public TimeSpan End { get; set; }
        }
    }
}
