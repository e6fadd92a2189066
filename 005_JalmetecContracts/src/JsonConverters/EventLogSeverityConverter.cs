/*
 * Maps EventLogSeverity to and from a JSON string, using "%" for Undefined in both directions.
 */
using System;
using Jalmetec.Contracts.Models;
using Newtonsoft.Json;
using Serilog;

namespace Jalmetec.Contracts.JsonConverters
{
    public class EventLogSeverityConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var eventLogSeverity = (EventLogSeverity)value;
            // Value 0, which covers both Undefined and BU, is written as the "%" marker rather
            // than as a name.
            if (eventLogSeverity == EventLogSeverity.Undefined)
            {
                writer.WriteValue("%");
            }
            else
            {
                writer.WriteValue(eventLogSeverity.ToString());
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var rawValue = (string)reader.Value;

            // Null, empty and "%" all read as Undefined, the same value that WriteJson turns into
            // "%".
            if (string.IsNullOrEmpty(rawValue))
            {
                return EventLogSeverity.Undefined;
            }

            if (rawValue == "%")
            {
                return EventLogSeverity.Undefined;
            }

            // The name parse is case-sensitive. "Error" and its alias "High" both give value 2,
            // while "error" fails, is logged, and falls back to Undefined. Numeric strings such as
            // "3" also parse.
            if (Enum.TryParse<EventLogSeverity>(rawValue, out var res))
            {
                return res;
            }

            Log.Warning("Unknown enum value in EventLogSeverity: {value}", rawValue);

            return EventLogSeverity.Undefined;
        }

        public override bool CanConvert(Type objectType)
        {
            // Returns true only for string. Json.NET consults this for converters in a
            // serializer's converter list, not for converters attached by attribute.
            return objectType == typeof(string);
        }
    }
}
