/*
 * Maps the JSON keys update_id and kbs onto an update identifier and an array of KB strings.
 */
using Newtonsoft.Json;

namespace Jalmetec.Service.Services.Api.WebModels.ActionModels
{
    class PatchParameters
    {
        [JsonProperty("update_id")]
        public string UpdateId { get; set; }

        [JsonProperty("kbs")]
        public string[] KBs { get; set; }
    }
}
