/*
 * Named group of event log triggers whose identity is its name alone.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class EventLogPolicy : IEquatable<EventLogPolicy>
    {
        public EventLogPolicy(string name, IEnumerable<EventLogTrigger> queries)
        {
            // Null arguments become an empty name and an empty list, so Name and Queries are
            // non-null after construction and GetHashCode can call Name.GetHashCode.
            Name = name ?? "";
            Queries = queries ?? new List<EventLogTrigger>();
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "queries")]
        public IEnumerable<EventLogTrigger> Queries { get; private set; }

        public bool Equals(EventLogPolicy other)
        {
            // Queries are ignored: two policies with the same name but different triggers are
            // equal, and a set keeps only one of them.
            return other != null && string.Equals(Name, other.Name);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((EventLogPolicy)obj);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }
}
