/*
 * Url, timer interval and alert-limiter flag behind ISettings; not a data contract.
 */
namespace Jalmetec.Contracts.Models
{
    public class Settings : ISettings
    {
        public string Url { get; set; }
        public int TimerInterval { get; set; }
        public bool AlertLimiter { get; set; }
    }
}
