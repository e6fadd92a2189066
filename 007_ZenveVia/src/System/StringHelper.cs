/*
 * String helpers: a whitespace check that accepts null, Contains with a chosen comparison, and
 * integer parsing that yields 0 or null on failure.
 */
using System;

namespace System
{
    public static class StringHelper
    {
        public static bool IsNullOrWhiteSpace(this string str) => string.IsNullOrWhiteSpace(str);

        public static bool Contains(this string str, string strToContain, StringComparison stringComparison)
        {
            // An empty strToContain gives index 0 and so counts as contained.
            return str.IndexOf(strToContain, stringComparison) != -1;
        }

        public static int ToIntOrDefault(this string str)
        {
            // Both "0" and unparsable text give 0; ToInt32 tells them apart by returning null.
            return int.TryParse(str, out var result) ? result : 0;
        }

        public static int? ToInt32(this string str)
        {
            return int.TryParse(str, out var result) ? (int?) result : null;
        }

        public static long? ToInt64(this string str)
        {
            return long.TryParse(str, out var result) ? (long?)result : null;
        }
    }
}
