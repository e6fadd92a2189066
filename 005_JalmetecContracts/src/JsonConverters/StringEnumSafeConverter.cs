/*
 * Wraps Json.NET's StringEnumConverter so that a bad enum value is logged as a warning instead of
 * failing the whole document.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Serilog;

namespace Jalmetec.Contracts.JsonConverters
{
    public class StringEnumSafeConverter : StringEnumConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            try
            {
                base.WriteJson(writer, value, serializer);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Exception while trying to serialize enum");
                writer.WriteNull();
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                return base.ReadJson(reader, objectType, existingValue, serializer);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Exception while trying to deserialize enum");
                // Falls back to the boxed integer 0, the default underlying value of an enum, for
                // input the base converter rejects.
                return 0;
            }
        }
    }
}
