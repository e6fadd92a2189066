/*
 * Newtonsoft.Json converter that reads bool targets from loose text or numeric tokens and takes no
 * part in writing.
 */
using System;
using Newtonsoft.Json;

namespace ZenveVia.Common.Tools
{
    public class BooleanJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(bool);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Lowercasing and trimming lets " Yes ", "TRUE" and 1 all read as true.
            var valueString = reader.Value.ToString().ToLower().Trim();

            switch (valueString)
            {
                case "true":
                case "yes":
                case "y":
                case "1":
                    return true;
                case "false":
                case "no":
                case "n":
                case "0":
                    return false;
            }

            // Other tokens go to a fresh serializer that has neither this converter nor the
            // caller's settings.
            return new JsonSerializer().Deserialize(reader, objectType);
        }

        /// <summary>
        /// With CanWrite false the serializer writes bools itself, so WriteJson is not called.
        /// </summary>
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
        }
    }
}
