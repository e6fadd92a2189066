/*
 * Lists the machine's event logs and reads records newer than a given time from one of them. Each
 * call is wrapped in Try, so exceptions become failed Results, and runs inside a LogScope.
 * GetEventLogs returns the log names as EventLogDto objects. GetEventLogRecords builds an XPath
 * filter on TimeCreated and copies each record into an EventLogRecordDto. Both fill lists before
 * returning, so no log handle or record is used after the call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using CSharpFunctionalExtensions;
using ZenveVia.Common.Tools.Logging;
using Serilog;
using static CSharpFunctionalExtensions.Result;

namespace ZenveVia.Common.Tools
{
    public class EventLogWrapper : IEventLogWrapper
    {
        public Result<IEnumerable<EventLogDto>> GetEventLogs()
        {
            using (LogScope.Push(nameof(EventLogWrapper) + "." + nameof(GetEventLogRecords)))
            {
                return Try(() =>
                {
                    var systemEventLogs = EventLog.GetEventLogs();
                    // The list is built here, so each EventLog is disposed before returning.
                    var systemEventLogDtos = systemEventLogs.Select(eventLog =>
                    {
                        using (eventLog)
                        {
                            return new EventLogDto(eventLog.Log);
                        }
                    }).ToList();
                    return systemEventLogDtos.AsEnumerable();
                }, ResultExt.LogWarning(nameof(GetEventLogs)));
            }
        }

        public Result<IEnumerable<EventLogRecordDto>> GetEventLogRecords(EventLogDto eventLogDto, DateTime since)
        {
            using (LogScope.Push(nameof(EventLogWrapper) + "." + nameof(GetEventLogRecords)))
            {
                return Try(() =>
                {
                    // SystemTime in the query is UTC; ToUniversalTime treats a since value of
                    // Unspecified kind as local.
                    var sinceDate = since.ToUniversalTime();
                    // The round-trip "O" format gives XPath an exact timestamp, and the strict >
                    // comparison excludes a record created exactly at since.
                    var query = $"*[System/TimeCreated[@SystemTime>'{sinceDate:O}']]";
                    var eventLogQuery = new EventLogQuery(eventLogDto.Log, PathType.LogName, query);
                    var eventLogDtos = new List<EventLogRecordDto>();
                    using (var eventLogReader = new EventLogReader(eventLogQuery))
                    {
                        EventRecord eventRecord;
                        var faultyEventsCount = 0;
                        // ReadEvent returns null once no matching records remain.
                        while ((eventRecord = eventLogReader.ReadEvent()) != null)
                        {
                            // Each record is disposed as soon as its fields have been copied.
                            using (eventRecord)
                            {
                                try
                                {
                                    // Reading these properties, FormatDescription in particular,
                                    // can throw; a failed record is left out and reading continues
                                    // with the next one.
                                    eventLogDtos.Add(new EventLogRecordDto(
                                        eventRecord.RecordId,
                                        eventRecord.Id,
                                        eventRecord.Level,
                                        eventRecord.FormatDescription(),
                                        eventRecord.ProviderName,
                                        eventRecord.TimeCreated,
                                        eventRecord.LogName
                                    ));
                                }
                                catch (EventLogInvalidDataException)
                                {
                                    // Invalid-data failures are only counted and reported once
                                    // after the loop, while other failures are logged one by one.
                                    faultyEventsCount++;
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex, "Exception while reading event log event");
                                }
                            }
                        }
                        if (faultyEventsCount > 0)
                        {
                            Log.Warning("Some events of {logName} faulted: {faultyEventsCount} total", 
                                eventLogDto.Log, faultyEventsCount);
                        }
                    }
                    // The list is complete and the reader disposed, so the enumerable holds no
                    // open handle.
                    return eventLogDtos.AsEnumerable();
                }, ResultExt.LogWarning(nameof(GetEventLogs)));
            }
        }
    }
}
