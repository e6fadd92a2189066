using System;
using System.Runtime.Serialization;
using Jalmetec.Contracts.JsonConverters;
using Newtonsoft.Json;

namespace Jalmetec.Contracts.Models
{
    /// <summary>
    /// One event log query. Empty or "%" in EventId, Source or Message, and Undefined severity,
    /// match anything; "%" inside Source or Message is a wildcard. Equality covers all four
    /// fields, so the same trigger read on two runs compares equal.
    /// </summary>
    [DataContract]
    public class EventLogTrigger : IEquatable<EventLogTrigger>
    {
        [DataMember(Name = "event_id")]
        public string EventId { get; set; }

        [DataMember(Name = "severity")]
        [JsonConverter(typeof(EventLogSeverityConverter))]
        public EventLogSeverity Severity { get; set; }

        [DataMember(Name = "source")]
        public string Source { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        public bool Equals(EventLogTrigger other)
        {
            return other != null
                && string.Equals(EventId, other.EventId)
                && Severity == other.Severity
                && string.Equals(Source, other.Source)
                && string.Equals(Message, other.Message);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((EventLogTrigger)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = EventId?.GetHashCode() ?? 0;
                hashCode = (hashCode * 397) ^ (int)Severity;
                hashCode = (hashCode * 397) ^ (Source?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (Message?.GetHashCode() ?? 0);
                return hashCode;
            }
        }
    }
}
