/*
 * Describes one installable Windows update using camel-case JSON keys. Category and RebootBehavior
 * are read and written through StringEnumSafeConverter instead of as plain numbers. The KB and URL
 * arrays start empty, so a JSON object that lacks those keys leaves empty arrays rather than
 * nulls.
 */
using Jalmetec.Contracts.JsonConverters;
using Jalmetec.Contracts.Models;
using Newtonsoft.Json;

namespace Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels
{
    public class AvailableUpdate
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("category")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public WindowsPatchCategory Category { get; set; }

        /// <summary>
        /// Kept as the plain severity string, with no conversion to an enum.
        /// </summary>
        [JsonProperty("msrcSeverity")]
        public string MsrcSeverity { get; set; }

        [JsonProperty("isMandatory")]
        public bool IsMandatory { get; set; }

        [JsonProperty("isHidden")]
        public bool IsHidden { get; set; }

        [JsonProperty("rebootBehavior")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public RebootBehavior RebootBehavior { get; set; }

        /// <summary>
        /// An explicit JSON null still replaces this empty default with null.
        /// </summary>
        [JsonProperty("kbs")]
        public string[] KBs { get; set; } = new string[0];

        [JsonProperty("urls")]
        public string[] Urls { get; set; } = new string[0];
    }
}
