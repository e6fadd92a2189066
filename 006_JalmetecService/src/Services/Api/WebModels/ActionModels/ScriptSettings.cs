/*
 * Describes a script as JSON fields: id, body, name, type, run-as account, required files and a
 * time limit.
 */
using Jalmetec.Contracts.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Jalmetec.Service.Services.Api.WebModels.ActionModels
{
    public class ScriptSettings
    {
        [JsonProperty("script_id")]
        public int Id { get; set; }

        [JsonProperty("script_body")]
        public string Body { get; set; }

        [JsonProperty("script_name")]
        public string Name { get; set; }

        [JsonProperty("script_type")]
        public string Type { get; set; }

        [JsonProperty("script_run_as")]
        public string RunAs { get; set; }

        /// <summary>
        /// No default list is assigned, so this stays null when the key is absent.
        /// </summary>
        [JsonProperty("required_files")]
        public List<RequiredFile> RequiredFiles { get; set; }

        /// <summary>
        /// Whole minutes. A missing key leaves it at 0.
        /// </summary>
        [JsonProperty("script_max_run_minutes")]
        public int MaxRunMinutes { get; set; }
    }
}
