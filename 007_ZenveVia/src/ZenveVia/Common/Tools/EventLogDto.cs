/*
 * Carries an event log's name from GetEventLogs to later record queries.
 */
namespace ZenveVia.Common.Tools
{
    public class EventLogDto
    {
        public string Log { get; private set; }

        public EventLogDto(string log)
        {
            Log = log;
        }
    }
}
