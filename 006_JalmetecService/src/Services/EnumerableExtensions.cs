using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalmetec.Service.Services
{
    public static class EnumerableExtensions
    {
        public static bool In(this string item, IEnumerable<string> collection, StringComparer comparer)
        {
            return collection.Contains(item, comparer);
        }
    }
}
