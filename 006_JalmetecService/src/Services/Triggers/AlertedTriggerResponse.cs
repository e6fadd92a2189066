/*
 * Carries an optional integer id read from the JSON property "id".
 */
using Newtonsoft.Json;

namespace Jalmetec.Service.Services.Triggers
{
    public class AlertedTriggerResponse
    {
        [JsonProperty("id")]
        public int? Id { get; set; }
    }
}
