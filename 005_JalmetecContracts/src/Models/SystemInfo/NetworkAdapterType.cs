/*
 * Adapter kinds that EnumMember serializes as the lowercase names "ethernet" and "wifi".
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.SystemInfo
{
    [DataContract]
    public enum NetworkAdapterType
    {
        [EnumMember(Value = "ethernet")]
        Ethernet,
        [EnumMember(Value = "wifi")]
        Wifi
    }
}
