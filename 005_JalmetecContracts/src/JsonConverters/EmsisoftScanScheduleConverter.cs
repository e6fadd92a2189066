/*
 * Converts an EmsisoftScanSchedule to and from a flat JSON object with snake_case keys. Enums are
 * written as lowercase names and numbers as strings, with flags as "0" or "1". Reading accepts
 * names in any case, so a written schedule reads back to the same values. Both directions catch
 * and log every exception: a failed read yields null, and a failed write stops with nothing more
 * written.
 */
using System;
using Jalmetec.Contracts.Models;
using Newtonsoft.Json;
using Serilog;

namespace Jalmetec.Contracts.JsonConverters
{
    public class EmsisoftScanScheduleConverter : JsonConverter
    {
        /// <summary>
        /// Returns true for any type, so which members this converter handles depends only on where
        /// it is attached.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                // The reader must be positioned on the object's opening brace. Any other token,
                // including a JSON null, is rejected here and the catch then returns null.
                if (reader.TokenType != JsonToken.StartObject)
                {
                    throw new JsonSerializationException($"Can't parse {reader.TokenType}");
                }

                var res = new EmsisoftScanSchedule();

                while (reader.Read())
                {
                    // The token after each value is either the next property name or the closing
                    // brace. Any non-name ends the loop, leaving the reader on that closing brace.
                    if (reader.TokenType != JsonToken.PropertyName)
                    {
                        break;
                    }

                    var propName = reader.Value;
                    if (!reader.Read())
                    {
                        throw new JsonSerializationException($"Can't read a value for {propName}");
                    }

                    switch (propName as string)
                    {
                        // Unknown keys are skipped with their values, nested ones included.
                        case "id":
                            // reader.Value.ToString() accepts both string and numeric tokens, so
                            // "7" and 7 read alike. A JSON null makes Value null, and the
                            // resulting exception turns the whole schedule into null.
                            res.Id = reader.Value.ToString();
                            break;
                        case "freq":
                            // The parse ignores case, so a name matches its member in any case. An
                            // unknown name throws, and the result is null.
                            res.Frequency = (EmsisoftScanSchedule.ScanFrequency)Enum.Parse(
                                typeof(EmsisoftScanSchedule.ScanFrequency), 
                                reader.Value.ToString(),
                                true);
                            break;
                        case "scan_type":
                            res.Type = (EmsisoftScanSchedule.ScanType)Enum.Parse(
                                typeof(EmsisoftScanSchedule.ScanType),
                                reader.Value.ToString(),
                                true);
                            break;
                        case "week_day":
                            res.WeekDay = int.Parse(reader.Value.ToString());
                            break;
                        case "day_hour":
                            res.DayHour = int.Parse(reader.Value.ToString());
                            break;
                        case "quarantine":
                            // The value is parsed as an integer and then converted: "0" gives
                            // false, and any other integer such as "1" or "2" gives true. The
                            // string "true" fails int.Parse.
                            res.Quarantine = Convert.ToBoolean(int.Parse(reader.Value.ToString()));
                            break;
                        case "silent":
                            res.Silent = Convert.ToBoolean(int.Parse(reader.Value.ToString()));
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }

                return res;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while deserializing {emsisoftSchedule}.", nameof(EmsisoftScanSchedule));
                return null;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            try
            {
                if (value == null)
                {
                    writer.WriteNull();
                    return;
                }

                if (value is EmsisoftScanSchedule eSchedule)
                {
                    writer.WriteStartObject();

                    writer.WritePropertyName("id");
                    writer.WriteValue(eSchedule.Id);

                    writer.WritePropertyName("freq");
                    // The lowercased name matches the case-insensitive parse on the read side.
                    writer.WriteValue(eSchedule.Frequency.ToString().ToLower());

                    writer.WritePropertyName("scan_type");
                    writer.WriteValue(eSchedule.Type.ToString().ToLower());

                    writer.WritePropertyName("week_day");
                    // Written as a string, so day 3 becomes "3", which int.Parse accepts when
                    // reading.
                    writer.WriteValue(eSchedule.WeekDay.ToString());

                    writer.WritePropertyName("day_hour");
                    writer.WriteValue(eSchedule.DayHour.ToString());

                    writer.WritePropertyName("quarantine");
                    // true is written as "1" and false as "0", the form the read side converts
                    // back.
                    writer.WriteValue(Convert.ToInt32(eSchedule.Quarantine).ToString());

                    writer.WritePropertyName("silent");
                    writer.WriteValue(Convert.ToInt32(eSchedule.Silent).ToString());

                    writer.WriteEndObject();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while serializing {emsisoftSchedule}.", nameof(EmsisoftScanSchedule));
            }
        }
    }
}
