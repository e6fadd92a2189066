/*
 * Converts a WindowSettings to and from an object with "start" and "end" times, handing each time
 * to MilitaryTimeConverter so both use its "H:mm" format. A missing end becomes one hour after
 * start, and a missing or unreadable start makes the whole window null. All exceptions are logged
 * and end in null instead of propagating.
 */
using System;
using static Jalmetec.Contracts.Models.ScheduleSettings;
using Newtonsoft.Json;
using Serilog;

namespace Jalmetec.Contracts.JsonConverters
{
    public class WindowSettingsConverter : JsonConverter
    {
        /// <summary>
        /// Used when "end" is absent or unreadable, for example "25:00". A start of "22:00" then
        /// gets an end of 23:00.
        /// </summary>
        private readonly TimeSpan defaultInterval = TimeSpan.FromHours(1);
        /// <summary>
        /// MilitaryTimeConverter holds only a static regex, so this one instance serves every read
        /// and write.
        /// </summary>
        private readonly MilitaryTimeConverter militaryTimeConverter = new MilitaryTimeConverter();

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            try
            {
                if (value == null)
                {
                    writer.WriteNull();
                    return;
                }

                if (value is WindowSettings settings)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("start");
                    // Start 08:00 and End 17:30 produce {"start":"08:00","end":"17:30"}.
                    militaryTimeConverter.WriteJson(writer, settings.Start, serializer);
                    writer.WritePropertyName("end");
                    militaryTimeConverter.WriteJson(writer, settings.End, serializer);
                    writer.WriteEndObject();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception while serializing WindowSettings");
                writer.WriteNull();
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                if (reader.TokenType != JsonToken.StartObject)
                {
                    throw new JsonSerializationException($"Can't parse {reader.TokenType}");
                }

                TimeSpan? start = null;
                TimeSpan? end = null;

                while (reader.Read())
                {
                    // Any token other than a property name, normally the closing brace, ends the
                    // loop.
                    if (reader.TokenType != JsonToken.PropertyName)
                    {
                        break;
                    }

                    var propName = reader.Value;
                    if (!reader.Read())
                    {
                        throw new JsonSerializationException($"Can't read a value for {propName}");
                    }

                    // Every value is parsed as a time before its key is checked; the value of an
                    // unknown key is then skipped.
                    var value = militaryTimeConverter.ReadJson(reader, typeof(TimeSpan?), null, serializer);
                    // A repeated key overwrites the earlier value, so the last one wins.
                    switch (propName as string)
                    {
                        case "start":
                            start = (TimeSpan?) value;
                            break;
                        case "end":
                            end = (TimeSpan?) value;
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }

                // A start that failed to parse is also null, so "start":"7:5" ends here and the
                // catch returns null.
                if (!start.HasValue)
                {
                    throw new JsonSerializationException("The 'start' property hasn't been found");
                }

                if (!end.HasValue)
                {
                    // This uses nullable addition, so start 23:30 gives 1 day 0:30, which
                    // MilitaryTimeConverter later writes as "00:30".
                    end = start + defaultInterval;
                }

                return new WindowSettings
                {
                    Start = start.Value,
                    End = end.Value
                };
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception while deserializing WindowSettings");
                return null;
            }
        }

        public override bool CanConvert(Type objectType)
        {
            return true;
        }
    }
}
