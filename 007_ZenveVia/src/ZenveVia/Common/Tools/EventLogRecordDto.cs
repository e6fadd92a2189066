/*
 * Keeps one event record's fields after the EventRecord is disposed.
 */
using System;

namespace ZenveVia.Common.Tools
{
    public class EventLogRecordDto
    {
        public long? RecordId { get; private set; }
        public int Id { get; private set; }
        public byte? Level { get; private set; }
        public string Description { get; private set; }
        public string ProviderName { get; private set; }
        public DateTime? TimeCreated { get; private set; }
        public string LogName { get; private set; }

        public EventLogRecordDto(long? recordId, int id, byte? level, string description, string providerName, DateTime? timeCreated, string logName)
        {
            RecordId = recordId;
            Id = id;
            Level = level;
            // Text fields replace null with an empty string, while RecordId, Level and TimeCreated
            // stay nullable.
            Description = description ?? "";
            ProviderName = providerName ?? "";
            TimeCreated = timeCreated;
            LogName = logName ?? "";
        }
    }
}
