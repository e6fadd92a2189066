/*
 * Running states whose wire names are "running" and "not_running". Undefined, marked without a
 * Value, keeps its member name.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.ResourceMonitoring
{
    [DataContract]
    public enum ProcessServiceState
    {
        [EnumMember]
        Undefined,

        [EnumMember(Value = "running")]
        Running,

        [EnumMember(Value = "not_running")]
        NotRunning
    }
}
