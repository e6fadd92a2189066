/*
 * Converts TimeSpan values to and from 24-hour "H:mm" strings, with "24:00" standing for exactly
 * one day. Writing drops seconds and any whole days, and reading builds a TimeSpan from hours and
 * minutes. Errors in either direction are logged and become a JSON null or a null result rather
 * than being thrown.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Serilog;

namespace Jalmetec.Contracts.JsonConverters
{
    public class MilitaryTimeConverter : JsonConverter
    {
        /// <summary>
        /// Matches one or two hour digits and exactly two minute digits: "7:05" and "07:05" match,
        /// while "7:5" and "07:05:00" do not.
        /// </summary>
        static private Regex TimeRegex = new Regex("^(\\d{1,2}):(\\d{2})$", RegexOptions.Compiled);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            try
            {
                if (value == null)
                {
                    writer.WriteNull();
                    return;
                }

                if (!(value is TimeSpan span))
                {
                    throw new JsonSerializationException("Object is neither null nor TimeSpan");
                }

                // Under one day, hours and minutes are zero-padded and seconds dropped, so 9 h 30
                // min 45 s is written as "09:30".
                if (span.TotalDays < 1)
                {
                    writer.WriteValue($"{span.Hours:D2}:{span.Minutes:D2}");
                    return;
                }

                // Over one day, the days part is dropped, so 1 day 2 h 15 min is written as
                // "02:15".
                if (span.TotalDays > 1)
                {
                    writer.WriteValue($"{span.Hours:D2}:{span.Minutes:D2}");
                    return;
                }

                // This branch is reached only at exactly one day, which is written as "24:00"
                // rather than "00:00".
                if (span.TotalDays < 2 && span.Days == 1 && span.Hours == 0 && span.Minutes == 0)
                {
                    writer.WriteValue("24:00");
                    return;
                }

                throw new JsonSerializationException("Object is neither null nor TimeSpan");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception while serializing military time");
                writer.WriteNull();
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    // Null is accepted only for TimeSpan?. For a plain TimeSpan, the exception is
                    // caught below, so null is still returned but an error is logged.
                    if (Nullable.GetUnderlyingType(objectType) != typeof(TimeSpan))
                    {
                        throw new JsonSerializationException("Cannot set null to not nullable TimeSpan");
                    }

                    return null;
                }

                if (reader.TokenType == JsonToken.String)
                {
                    var str = reader.Value.ToString();
                    if (str.IsNullOrWhiteSpace())
                    {
                        return null;
                    }

                    var match = TimeRegex.Match(str);
                    if (!match.Success)
                    {
                        Log.Warning("Cannot parse military time '{str}'", str);
                        return null;
                    }

                    var hours = match.Groups[1].Value.ToInt32() ?? throw new FormatException();
                    var minutes = match.Groups[2].Value.ToInt32() ?? throw new FormatException();
                    // "24:00" reads as one day, matching what WriteJson emits. "24:30" or "25:00"
                    // throws, and the catch returns null.
                    if (hours > 24 || (hours == 24 && minutes != 0))
                    {
                        throw new JsonSerializationException($"Cannot parse military time, hours is greater than 24 '{str}'");
                    }

                    // The TimeSpan constructor carries minutes above 59 into hours, so "10:75"
                    // becomes 11:15.
                    return new TimeSpan(hours, minutes, 0);
                }

                throw new JsonSerializationException($"Can't parse {reader.TokenType}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception while deserializing military time");
                return null;
            }
        }

        public override bool CanConvert(Type objectType)
        {
            return true;
        }
    }
}
