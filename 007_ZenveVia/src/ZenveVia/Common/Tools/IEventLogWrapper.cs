using System;
using System.Collections.Generic;
using CSharpFunctionalExtensions;

namespace ZenveVia.Common.Tools
{
    public interface IEventLogWrapper
    {
        Result<IEnumerable<EventLogDto>> GetEventLogs();

        Result<IEnumerable<EventLogRecordDto>> GetEventLogRecords(EventLogDto eventLogDto, DateTime since);
    }
}
