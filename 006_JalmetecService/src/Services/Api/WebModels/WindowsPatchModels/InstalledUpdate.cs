/*
 * Models installed Windows updates. InstalledUpdatesResponse wraps a list of InstalledUpdate
 * entries, each with an id, title, description, a single KB, a category and an optional install
 * date.
 */
using System;
using Jalmetec.Contracts.JsonConverters;
using Jalmetec.Contracts.Models;
using Newtonsoft.Json;

namespace Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels
{
    public class InstalledUpdatesResponse
    {
        /// <summary>
        /// Starts as an empty list with capacity 0, so a new response has no updates instead of a
        /// null list.
        /// </summary>
        public System.Collections.Generic.List<InstalledUpdate> Updates { get; set; } = new System.Collections.Generic.List<InstalledUpdate>(0);
    }

    public class InstalledUpdate
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("kb")]
        public string KB { get; set; }

        [JsonProperty("category")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public WindowsPatchCategory Category { get; set; }

        /// <summary>
        /// Nullable, so a missing or null installDate stays null instead of becoming
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("installDate")]
        public DateTime? InstallDate { get; set; }
    }
}
