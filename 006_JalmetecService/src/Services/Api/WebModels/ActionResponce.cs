/*
 * Maps a JSON action with an id and a name, as returned by the action queue.
 */
using Newtonsoft.Json;

namespace Jalmetec.Service.Services.Api.WebModels
{
    public class ActionResponce
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
    }
}
