using System;
using System.Runtime.Serialization;
using Jalmetec.Contracts.JsonConverters;
using Newtonsoft.Json;

namespace Jalmetec.Contracts.Models
{
    /// <summary>
    /// What to do after updates are installed. RebootAt is the "HH:mm" time of day used when the
    /// user denies a PromptSchedule reboot.
    /// </summary>
    [DataContract]
    public class WindowsPatchRebootSettings
    {
        [DataMember(Name = "type")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public WindowsPatchRebootType Type { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "reboot_at")]
        [JsonConverter(typeof(MilitaryTimeConverter))]
        public TimeSpan? RebootAt { get; set; }
    }
}
