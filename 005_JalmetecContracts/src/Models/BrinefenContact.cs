/*
 * Name, email and phone serialized under lowercase keys; BrinefenOptions exposes an instance as
 * its Contact property.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class BrinefenContact
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "phone")]
        public string Phone { get; set; }
    }
}
