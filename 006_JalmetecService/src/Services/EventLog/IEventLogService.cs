/*
 * Matches event-log triggers against a list of EventLogPolicy entries supplied by the caller.
 */
using System.Collections.Generic;
using Jalmetec.Contracts.Models;

namespace Jalmetec.Service.Services.EventLog
{
    public interface IEventLogService
    {
        void MatchEventTriggers(IList<EventLogPolicy> eventLogPolicies);
    }
}
