/*
 * Immutable data-contract model for a network node's SNMP details. Each property is mapped to a
 * lowercase data member name for serialization.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Service.Services.Fing
{
    [DataContract]
    public class FingKitNodeSnmp
    {
        [DataMember(Name = "sysoid")]
        public string Sysoid { get; }
        [DataMember(Name = "name")]
        public string Name { get; }
        [DataMember(Name = "services")]
        public string Services { get; }
        [DataMember(Name = "description")]
        public string Description { get; }
        [DataMember(Name = "contact")]
        public string Contact { get; }
        [DataMember(Name = "location")]
        public string Location { get; }

        /// <summary>
        /// Each argument is stored unchanged, nulls included. The get-only properties can be set
        /// nowhere else.
        /// </summary>
        public FingKitNodeSnmp(string sysoid, string name, string services, string description, string contact, string location)
        {
            Sysoid = sysoid;
            Name = name;
            Services = services;
            Description = description;
            Contact = contact;
            Location = location;
        }
    }
}
