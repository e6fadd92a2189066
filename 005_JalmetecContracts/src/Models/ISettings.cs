/*
 * Settings holding a URL, an integer timer interval and an alert-limiter flag.
 */
namespace Jalmetec.Contracts.Models
{
    public interface ISettings
    {
        string Url { get; set; }
        int TimerInterval { get; set; }
        bool AlertLimiter { get; set; }
    }
}
