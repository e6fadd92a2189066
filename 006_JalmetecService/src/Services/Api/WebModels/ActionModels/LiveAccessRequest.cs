/*
 * Carries a live-access end time, read as an int from live_access_ends_at.
 */
using Newtonsoft.Json;

namespace Jalmetec.Service.Services.Api.WebModels.ActionModels
{
    public class LiveAccessRequest
    {
        [JsonProperty("live_access_ends_at")]
        public int EndTime { get; set; }
    }
}
