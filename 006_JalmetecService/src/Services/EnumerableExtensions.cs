using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalmetec.Service.Services
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Membership uses the comparer the caller passes in; for example,
        /// StringComparer.OrdinalIgnoreCase matches "ABC" to "abc".
        /// </summary>
        public static bool In(this string item, IEnumerable<string> collection, StringComparer comparer)
        {
            return collection.Contains(item, comparer);
        }

        /// <summary>
        /// The items that are of type TOut, cast to it; the others are skipped.
        /// </summary>
        public static IEnumerable<TOut> CastFilter<TIn, TOut>(this IEnumerable<TIn> items)
        {
            // Null elements are skipped as well, because OfType drops them.
            return items.OfType<TOut>();
        }
    }
}
