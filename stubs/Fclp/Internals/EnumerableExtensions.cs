// Stands in for FluentCommandLineParser (Fclp), written from this project's callers.
using System;
using System.Collections.Generic;

namespace Fclp.Internals.Extensions
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}
