/*
 * Serializes a single version string and exposes it through IJalmetecVersion.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class JalmetecVersion : IJalmetecVersion
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }
    }
}
