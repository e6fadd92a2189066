using System;
using System.Collections.Generic;
using System.Linq;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services.EventLog;
using Xunit;
using ZenveVia.Common.Tools;

namespace Jalmetec.Tests.Part006.Engine
{
    // Returns the records set for the next run and records the times it was asked from; a
    // FailingLog is listed after Application and can't be read.
    class RecordingEventLogWrapper : IEventLogWrapper
    {
        /// <summary>
        /// Replaced between runs to set what the next run reads.
        /// </summary>
        public List<EventLogRecordDto> Records = new List<EventLogRecordDto>();
        /// <summary>
        /// Holds every "since" asked for, in order, including the one for the failing log.
        /// </summary>
        public readonly List<DateTime> Since = new List<DateTime>();
        public string FailingLog;

        /// <summary>
        /// Application is always listed; the failing log is listed only when it is set.
        /// </summary>
        public Result<IEnumerable<EventLogDto>> GetEventLogs() =>
            Result.Ok<IEnumerable<EventLogDto>>(new[] { "Application", FailingLog }.Where(l => l != null).Select(l => new EventLogDto(l)).ToList());

        public Result<IEnumerable<EventLogRecordDto>> GetEventLogRecords(EventLogDto eventLogDto, DateTime since)
        {
            Since.Add(since);
            return eventLogDto.Log == FailingLog ? Result.Fail<IEnumerable<EventLogRecordDto>>("access denied") : Result.Ok<IEnumerable<EventLogRecordDto>>(Records);
        }
    }

    // A trigger matches an event by id, severity, source and message, where blank or "%" means
    // any and "%" inside a text is a wildcard; new matches of a policy are alerted once, repeats
    // of the run before are not.
    public class EventLogServiceTests
    {
        /// <summary>
        /// The log name and the first value are fixed; only id, level, message, source and time
        /// vary.
        /// </summary>
        static EventLogRecordDto Record(int id, byte level, string message, string source, DateTime time) =>
            new EventLogRecordDto(1, id, level, message, source, time, "Application");

        static EventLogTrigger Trigger(string id, EventLogSeverity severity, string source, string message) =>
            new EventLogTrigger { EventId = id, Severity = severity, Source = source, Message = message };

        /// <summary>
        /// Against id 7, level 2, source "Disk": matching ignores case; level 2 matches Error but
        /// not Warning; an id that is no number filters nothing; "(c:)" is taken literally, so it
        /// does not match "C:".
        /// </summary>
        [Theory]
        [InlineData("7", EventLogSeverity.Error, "disk", "VOLUME%full", true)]
        [InlineData("8", EventLogSeverity.Undefined, "", "", false)]
        [InlineData("%", EventLogSeverity.Undefined, "%", "%", true)]
        [InlineData("seven", EventLogSeverity.Undefined, "", "", true)]
        [InlineData("", EventLogSeverity.Warning, "", "", false)]
        [InlineData("", EventLogSeverity.Undefined, "net%", "", false)]
        [InlineData("", EventLogSeverity.Undefined, "", "(c:)", false)]
        public void Trigger_filters(string id, EventLogSeverity severity, string source, string message, bool matches)
        {
            var record = Record(7, 2, "The volume C: is almost full", "Disk", DateTime.Now);

            Assert.Equal(matches, EventLogService.IsMatch(Trigger(id, severity, source, message), record));
        }

        [Fact]
        public void A_message_filter_never_matches_an_event_without_text()
        {
            // An event without text.
            var record = Record(7, 2, null, "Disk", DateTime.Now);

            // Even a pattern of wildcards around a word does not match a null message.
            Assert.False(EventLogService.IsMatch(Trigger("", 0, "", "%full%"), record));
        }

        [Fact]
        public void New_matches_alert_once_and_repeats_stay_quiet()
        {
            var registry = new MemoryRegistry();
            var api = new RecordingServerApi();
            var wrapper = new RecordingEventLogWrapper();
            var service = new EventLogService(registry, api, wrapper);
            // The trigger needs id 7, source "disk" and "failed" somewhere in the message.
            var policies = new List<EventLogPolicy> { new EventLogPolicy("Disk policy", new[] { Trigger("7", 0, "disk", "%failed%") }) };
            // Ten minutes back falls inside the first run's quarter-hour lookback.
            var t1 = DateTime.Now.AddMinutes(-10);

            // Only the first record matches: id 8 fails the id, and "succeeded" fails the message.
            wrapper.Records = new List<EventLogRecordDto>
            {
                Record(7, 2, "Disk write failed", "Disk", t1),
                Record(8, 2, "Disk write failed", "Disk", t1.AddMinutes(1)),
                Record(7, 2, "Disk write succeeded", "Disk", t1.AddMinutes(2)),
            };
            service.MatchEventTriggers(policies);

            var alert = Assert.Single(api.Alerts);
            Assert.Equal("Disk policy", alert.Trigger);
            // The description gives the count of new matches, then a blank line, then the
            // messages.
            Assert.Equal("1 new event matches triggered\r\n\r\nDisk write failed", alert.Description);
            // The checkpoint is the newest event read, matching or not.
            Assert.Equal(t1.AddMinutes(2), DateTime.Parse(registry.Read("last_event_log_check")));

            // The same kind of event again is a repeat; events are read from the checkpoint on.
            wrapper.Records = new List<EventLogRecordDto> { Record(7, 2, "Disk read failed", "Disk", t1.AddMinutes(5)) };
            service.MatchEventTriggers(policies);
            Assert.Single(api.Alerts);
            // The second run reads from the stored checkpoint, which is the newest event of the
            // first run.
            Assert.Equal(t1.AddMinutes(2), wrapper.Since.Last());

            // A run without matches ends the repeat, so the next match alerts again.
            wrapper.Records = new List<EventLogRecordDto>();
            // An empty run clears the last run's matches, so the next match is new.
            service.MatchEventTriggers(policies);
            wrapper.Records = new List<EventLogRecordDto> { Record(7, 2, "Disk read failed", "Disk", t1.AddMinutes(8)) };
            service.MatchEventTriggers(policies);
            Assert.Equal(2, api.Alerts.Count);
        }

        [Fact]
        public void A_log_that_cannot_be_read_keeps_the_checkpoint()
        {
            var registry = new MemoryRegistry();
            var wrapper = new RecordingEventLogWrapper { FailingLog = "System" };
            var service = new EventLogService(registry, new RecordingServerApi(), wrapper);
            var t1 = DateTime.Now.AddMinutes(-10);
            // The checkpoint is stored in round-trip "O" form, which DateTime.Parse reads back
            // exactly.
            registry.Write("last_event_log_check", t1.ToString("O"));
            wrapper.Records = new List<EventLogRecordDto> { Record(7, 2, "Disk write failed", "Disk", t1.AddMinutes(5)) };

            // The Application record at t1+5 is read, but the System log fails, so the checkpoint
            // must not move past it.
            service.MatchEventTriggers(new List<EventLogPolicy> { new EventLogPolicy("Any", new[] { Trigger("1", 0, "", "") }) });

            // The System records after t1 are read again next run.
            Assert.Equal(t1, DateTime.Parse(registry.Read("last_event_log_check")));
        }

        [Fact]
        public void The_first_run_reads_the_last_quarter_hour()
        {
            var wrapper = new RecordingEventLogWrapper();
            var service = new EventLogService(new MemoryRegistry(), new RecordingServerApi(), wrapper);

            service.MatchEventTriggers(new List<EventLogPolicy> { new EventLogPolicy("Any", new[] { Trigger("1", 0, "", "") }) });

            var since = Assert.Single(wrapper.Since);
            // The range allows for the time that passes between the call and this check.
            Assert.InRange((DateTime.Now - since).TotalMinutes, 14.9, 15.5);
        }

        [Fact]
        public void Policies_without_triggers_read_nothing()
        {
            var wrapper = new RecordingEventLogWrapper();
            var service = new EventLogService(new MemoryRegistry(), new RecordingServerApi(), wrapper);

            // A null trigger list gives nothing to match, so no log is read.
            service.MatchEventTriggers(new List<EventLogPolicy> { new EventLogPolicy("Empty", null) });

            Assert.Empty(wrapper.Since);
        }
    }
}
