/*
 * Converts enum values to and from strings that honour EnumMemberAttribute names. Serialize
 * returns the attribute's Value, or the member name when there is none, and "0" when the value has
 * no named member. Deserialize matches each defined value's serialized form, then tries
 * Enum.TryParse, and finally falls back to default(T).
 */
using System.Reflection;
using System.Runtime.Serialization;

namespace ZenveVia.Common.Tools
{
    public static class EnumSerializationUtil
    {
        public static string Serialize<T>(System.Enum value) where T : struct
        {
            var type = typeof(T);
            var name = System.Enum.GetName(type, value);
            if (string.IsNullOrWhiteSpace(name))
            {
                // Enum.GetName returns null for a value with no named member, such as a
                // combination of flags, and that value is written as "0" rather than its number.
                return 0.ToString();
            }
            var field = type.GetField(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (field == null)
            {
                return name;
            }
            System.Runtime.Serialization.EnumMemberAttribute attribute = field.GetCustomAttribute(typeof(System.Runtime.Serialization.EnumMemberAttribute)) as System.Runtime.Serialization.EnumMemberAttribute;
            if (attribute != null)
            {
                return attribute.Value;
            }
            return name;
        }

        public static T Deserialize<T>(string value) where T : struct
        {
            foreach (var name in System.Enum.GetValues(typeof(T)))
            {
                // The comparison is ordinal and case-sensitive, and the first value in GetValues
                // order wins.
                if (string.Equals(value, (Serialize<T>((System.Enum)name))))
                {
                    return (T)name;
                }
            }
            // Enum.TryParse also accepts numeric strings, so "3" gives the value 3 even when no
            // member defines it.
            if (System.Enum.TryParse(value, out T res))
            {
                return res;
            }
            return default(T);
        }
    }
}
