/*
 * Response kinds whose EnumMember values put CreateAlert on the wire as "alert" and LogActivity as
 * "activity". Undefined keeps its own name.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.ResourceMonitoring
{
    [DataContract]
    public enum ResponseAction
    {
        [EnumMember]
        Undefined,

        [EnumMember(Value = "none")]
        None,

        [EnumMember(Value = "alert")]
        CreateAlert,

        [EnumMember(Value = "activity")]
        LogActivity
    }
}
