/*
 * Represents one action returned by the API: an id, a name and a loosely typed parameters value.
 * ParametersAs<T> turns the parameters into a typed object by writing them back to JSON text and
 * deserializing that text with Json.NET. A missing value or any failure gives default(T).
 */
using Newtonsoft.Json;
using Serilog;
using System;

namespace Jalmetec.Service.Services.Api.WebModels
{
    public class ActionResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Declared dynamic so Json.NET can hold parameters of any shape, as a JToken for objects
        /// and arrays, until a caller picks a type.
        /// </summary>
        [JsonProperty("parameters")]
        public dynamic Parameters { get; set; }

        public T ParametersAs<T>() where T : new()
        {
            try
            {
                // For a class type T, default(T) is null despite the new() constraint, so callers
                // must handle null.
                if (Parameters == null)
                {
                    Log.Debug($"Got empty parameters for actopn `{Name}` with id `{Id}`");
                    return default(T);
                }

                // On a JToken, ToString yields its JSON text, which is then parsed again as T.
                var po = Parameters.ToString();
                Log.Debug($"Action payload: {po}");

                return JsonConvert.DeserializeObject<T>(po);
            }
            catch (Exception ex)
            {
                // Malformed JSON or a type mismatch is logged here and returned as default(T).
                // Nothing reaches the caller as an exception.
                Log.Error(ex, $"Error parsing parameters of ActionResponse ({Name}, {Id}).");
                return default(T);
            }
        }

        public override string ToString()
        {
            return $"{Id} {Name} Parameters: {Parameters}";
        }
    }
}
