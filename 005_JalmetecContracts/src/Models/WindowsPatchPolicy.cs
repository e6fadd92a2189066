using System.Runtime.Serialization;
using Jalmetec.Contracts.JsonConverters;
using Newtonsoft.Json;

namespace Jalmetec.Contracts.Models
{
    /// <summary>
    /// One Windows update schedule. Id names the policy's registry value; a null Categories
    /// means all categories.
    /// </summary>
    [DataContract]
    public class WindowsPatchPolicy
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "schedule")]
        public ScheduleSettings Schedule { get; set; }

        [DataMember(Name = "boot_delay_minutes")]
        public int? BootDelayInMins { get; set; }

        [DataMember(Name = "categories")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public WindowsPatchCategory? Categories { get; set; }

        [DataMember(Name = "reboot_settings")]
        public WindowsPatchRebootSettings RebootSettings { get; set; }
    }
}
