/*
 * Scans the machine's event logs for records newer than the last check, matches them against
 * policy triggers, and sends at most one alert per policy per run. GetMatches reads every log from
 * the check time stored through the registry service. For each policy it records a match for the
 * first trigger a record satisfies, and it tracks the newest TimeCreated seen. SendMatches drops
 * matches similar to the previous run's matches for the same policy, alerts through the server
 * API, then replaces the remembered matches and stores the new check time. The remembered matches
 * are kept only in memory on this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services.Api;
using Newtonsoft.Json;
using ZenveVia.Common.Tools;
using Serilog;

namespace Jalmetec.Service.Services.EventLog
{
    /// <summary>
    /// Keeps only the record fields used for similarity and for the alert text, plus the trigger
    /// that matched.
    /// </summary>
    public class EventLogMatch
    {
        public byte? Level { get; private set; }
        public string LogName { get; private set; }
        public int EventId { get; private set; }
        public string Message { get; private set; }
        public EventLogTrigger EventLogTrigger { get; private set; }

        public EventLogMatch(EventLogRecordDto eventLogRecordDto, EventLogTrigger eventLogTrigger)
        {
            Level = eventLogRecordDto.Level;
            LogName = eventLogRecordDto.LogName;
            EventId = eventLogRecordDto.Id;
            Message = eventLogRecordDto.Description;
            EventLogTrigger = eventLogTrigger;
        }
    }

    public class EventLogService : IEventLogService
    {
        private readonly IRegistryService _registryService;
        private readonly IServerApi _api;
        private readonly IEventLogWrapper _eventLogWrapper;
        /// <summary>
        /// Keyed by EventLogPolicy's own equality. It is replaced wholesale each run, so a match is
        /// suppressed only when a similar one occurred in the immediately previous run.
        /// </summary>
        private IDictionary<EventLogPolicy, ICollection<EventLogMatch>> _previousMatches = new Dictionary<EventLogPolicy, ICollection<EventLogMatch>>();

        public EventLogService(IRegistryService registryService, IServerApi api, IEventLogWrapper eventLogWrapper)
        {
            _registryService = registryService;
            _api = api;
            _eventLogWrapper = eventLogWrapper;
        }

        public void MatchEventTriggers(IList<EventLogPolicy> eventLogPolicies)
        {
            try
            {
                Log.Debug("Matching event logs by event log triggers");

                // Also returns when the list is empty. In either case the stored check time is not
                // advanced.
                if (!eventLogPolicies.Any(p => p.Queries.Any()))
                {
                    Log.Information("No event log triggers provided, skipping");
                    return;
                }

                // The returned time is the newest TimeCreated seen, or the last check time if no
                // record was read or a log could not be read.
                var (matchesByPolicy, lastAnalyzedEventLog) = GetMatches(eventLogPolicies);

                SendMatches(matchesByPolicy, lastAnalyzedEventLog);
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception occured while analyzing event log");
            }
        }
        
        private (IDictionary<EventLogPolicy, ICollection<EventLogMatch>> matches, DateTime lastAnalyzedEventLog) GetMatches(IList<EventLogPolicy> eventLogPolicies)
        {
            var lastEventLogCheck = GetLastEventLogCheck();
            var matches = new Dictionary<EventLogPolicy, ICollection<EventLogMatch>>();
            var analyzedEventsCount = 0;

            // Starting from the last check means the stored time never moves backwards.
            var maxTimeCreated = lastEventLogCheck;
            var readFailed = false;

            // If the list of logs cannot be obtained, nothing is read and readFailed stays false.
            // The last check time is then returned unchanged.
            _eventLogWrapper.GetEventLogs().OnSuccess(eventLogs =>
            {
                foreach (var eventLog in eventLogs)
                {
                    _eventLogWrapper.GetEventLogRecords(eventLog, lastEventLogCheck).OnSuccess(eventRecordDtos =>
                    {
                        foreach (var eventRecord in eventRecordDtos)
                        {
                            // Every policy is tested, so one record can produce matches for
                            // several policies.
                            foreach (var eventLogPolicy in eventLogPolicies)
                            {
                                foreach (var eventLogTrigger in eventLogPolicy.Queries)
                                {
                                    if (IsMatch(eventLogTrigger, eventRecord))
                                    {
                                        if (!matches.TryGetValue(eventLogPolicy, out ICollection<EventLogMatch> matchesForPolicy))
                                        {
                                            matches.Add(eventLogPolicy, matchesForPolicy = new List<EventLogMatch>());
                                        }

                                        matchesForPolicy.Add(new EventLogMatch(eventRecord, eventLogTrigger));
                                        // Stops at the first matching trigger in this policy, so
                                        // one record gives at most one match per policy.
                                        break;
                                    }
                                }
                            }

                            // Counts every record read, whether it matched or not.
                            analyzedEventsCount++;

                            // TimeCreated is nullable. A lifted comparison with null is false, so
                            // records without a time never move maxTimeCreated.
                            if (maxTimeCreated < eventRecord.TimeCreated)
                            {
                                maxTimeCreated = (DateTime)eventRecord.TimeCreated;
                            }
                        }
                    }).OnFailure(() => readFailed = true);
                }
            });

            Log.Information(
                "{matchesCount} event log matches found for {policiesCount} policies with {triggersCount} event log triggers, {analyzedEventsCount} events analyzed.",
                matches.Count,
                eventLogPolicies.Count,
                eventLogPolicies.Sum(p => p.Queries.Count()),
                analyzedEventsCount
            );

            // If any one log failed to read, the whole run reports the old check time. Records
            // from the logs that did succeed are then read again next run.
            return (matches, readFailed ? lastEventLogCheck : maxTimeCreated);
        }
        
        private void SendMatches(IDictionary<EventLogPolicy, ICollection<EventLogMatch>> matchesByPolicy, DateTime lastAnalyzedEventLog)
        {
            // For example, if the previous run held a match with trigger T, event id 7, level 2
            // and log System, a current match with those same four values is repeatable and only
            // logged. A match with event id 8 is new and is sent.
            foreach (var policyMatches in matchesByPolicy)
            {
                var eventLogPolicy = policyMatches.Key;
                var currentMatchesForPolicy = policyMatches.Value;

                // Get the non-repeatable events
                var nonRepeatableMatchesForPolicy = _previousMatches.ContainsKey(eventLogPolicy) ?
                    currentMatchesForPolicy.Where(match => !_previousMatches[eventLogPolicy].Contains(match, new EventMatchesSimilarityComparer())).ToList() :
                    currentMatchesForPolicy;

                // Get the repeatable (in the last run) events
                var repeatableMatches = currentMatchesForPolicy.Except(nonRepeatableMatchesForPolicy, new EventMatchesSimilarityComparer()).ToList();

                // Log repeatable events
                if (repeatableMatches.Any())
                {
                    Log.Debug("{repeatableMatchesCount} event matches repeated", repeatableMatches.Count);
                    repeatableMatches.ForEach(match => Log.Debug("Repeatable event found: {eventMatch}", JsonConvert.SerializeObject(match, Formatting.Indented)));
                }

                // Check if there are any non-repeatable events.
                if (nonRepeatableMatchesForPolicy.Any())
                {
                    // Blank descriptions are left out of the joined text. The count in the message
                    // below still includes them.
                    var logMessage = string.Join(
                        "\r\n", nonRepeatableMatchesForPolicy.Select(match => match.Message).Where(desc => !string.IsNullOrWhiteSpace(desc)));

                    Log.Debug("Found {nonRepeatableMatchesCount} non repeatable event matches", nonRepeatableMatchesForPolicy.Count);
                    nonRepeatableMatchesForPolicy.ToList().ForEach(match => Log.Debug("Non repeatable event found: {eventMatch}", JsonConvert.SerializeObject(match, Formatting.Indented)));

                    Log.Information("Sending {nonRepeatableMatchesCount} non repeatable event matches for event log policy: {eventLogPolicyName}", nonRepeatableMatchesForPolicy.Count, eventLogPolicy.Name);
                    // With two new matches, the text is "2 new event matches triggered", a blank
                    // line, then the joined descriptions.
                    string message = $"{nonRepeatableMatchesForPolicy.Count} new event matches triggered\r\n\r\n{logMessage}";
                    // Wait blocks until the alert is sent. If it throws, the exception reaches the
                    // catch in MatchEventTriggers before _previousMatches and the check time are
                    // updated, so the same records are read again next run.
                    _api.SendRmmAlert(eventLogPolicy.Name, message, null).Wait();
                }
                else
                {
                    Log.Information("No non repeatable event matches for event log policy: {eventLogPolicyName}", eventLogPolicy.Name);
                }
            }

            // Policies with no matches this run drop out. Their next matches all count as new.
            _previousMatches = matchesByPolicy;
            WriteLastEventLogCheck(lastAnalyzedEventLog);
        }

        private DateTime GetLastEventLogCheck()
        {
            // On a missing or unparseable value, the window falls back to the last 15 minutes.
            if (DateTime.TryParse(_registryService.Read("last_event_log_check"), out var lastEventLogCheckDate))
            {
                Log.Information("Got last event log check date from registry {lastEventLogCheckDate}", lastEventLogCheckDate);
            }
            else
            {
                Log.Warning("Can't get last event log check date from registry (it's either first run or something is wrong) falling back to last 15 minutes");
                lastEventLogCheckDate = DateTime.Now.AddMinutes(-15);
            }

            return lastEventLogCheckDate;
        }

        private void WriteLastEventLogCheck(DateTime lastEventLog)
        {
            // The round-trip "O" format keeps sub-second precision, so the next read starts from
            // exactly this time.
            _registryService.Write("last_event_log_check", lastEventLog.ToString("O"));
        }

        /// <summary>
        /// Performs non case sensitive comparissons of event log properties with a trigger. 
        /// </summary>
        public static bool IsMatch(EventLogTrigger trigger, EventLogRecordDto eventRecord)
        {
            // Match event id.
            if (!NoFilter(trigger.EventId) && int.TryParse(trigger.EventId, out var triggerEventId) && eventRecord.Id != triggerEventId)
            {
                return false;
            }

            // Match severity with level.
            if (trigger.Severity != default(EventLogSeverity) && eventRecord.Level != (int)trigger.Severity)
            {
                return false;
            }

            // Match source (filter by provider name).
            if (!NoFilter(trigger.Source) && !Regex.IsMatch(eventRecord.ProviderName, ToRegex(trigger.Source), RegexOptions.IgnoreCase))
            {
                return false;
            }

            // Match message with description.
            if (!NoFilter(trigger.Message))
            {
                var description = eventRecord.Description;
                // A record without a description fails any message filter.
                if (string.IsNullOrWhiteSpace(description))
                {
                    return false;
                }

                if (!Regex.IsMatch(description, ToRegex(trigger.Message), RegexOptions.IgnoreCase))
                {
                    return false;
                }
            }

            // All matches successful => return true.
            return true;
        }

        /// <summary>
        /// Escapes special characters and replace template % with wildcard matcher.
        /// </summary>
        private static string ToRegex(string template)
        {
            // For example, "Error%disk" becomes "Error.*?disk". Because the pattern is unanchored,
            // it matches any description containing "Error" followed later by "disk".
            return Regex.Escape(template)
                .Replace("%", ".*?");
        }

        /// <summary>
        /// Template is empty or percentage, which is equal to there being no filter at all.
        /// </summary>
        private static bool NoFilter(string template)
        {
            // Whitespace-only values also count as no filter.
            return string.IsNullOrWhiteSpace(template) || template == "%";
        }

        /// <summary>
        /// Message and time are not compared, so repeated occurrences of the same event with
        /// different text still count as similar.
        /// </summary>
        private class EventMatchesSimilarityComparer : IEqualityComparer<EventLogMatch>
        {
            public bool Equals(EventLogMatch x, EventLogMatch y)
            {
                // Returns false when either side is null, including when both are.
                return
                    x != null &&
                    y != null &&
                    x.EventLogTrigger.Equals(y.EventLogTrigger) &&
                    EventRecordsSimilar(x, y);
            }

            private bool EventRecordsSimilar(EventLogMatch xEventRecord, EventLogMatch yEventRecord)
            {
                return
                    xEventRecord.EventId == yEventRecord.EventId &&
                    xEventRecord.Level == yEventRecord.Level &&
                    xEventRecord.LogName == yEventRecord.LogName;
                // Time created and RecordId not used since it's different the next log file parse
            }

            /// <summary>
            /// Hashes exactly the four fields Equals compares, so similar matches hash alike, as
            /// Except and Contains require.
            /// </summary>
            public int GetHashCode(EventLogMatch obj)
            {
                unchecked
                {
                    int hashCode = obj.EventLogTrigger.GetHashCode();
                    hashCode = (hashCode * 397) ^ obj.EventId.GetHashCode();
                    hashCode = (hashCode * 397) ^ obj.Level.GetHashCode();
                    hashCode = (hashCode * 397) ^ obj.LogName.GetHashCode();
                    return hashCode;
                }
            }
        }
    }
}
