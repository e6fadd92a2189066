/*
 * Reboot policies whose EnumMember values give snake_case names such as "prompt_schedule" to
 * serializers that read them. Never is zero, the default.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    public enum WindowsPatchRebootType
    {
        [EnumMember(Value = "never")]
        Never,
        [EnumMember(Value = "prompt")]
        Prompt,
        [EnumMember(Value = "always")]
        Always,
        [EnumMember(Value = "prompt_schedule")]
        PromptSchedule
    }
}
