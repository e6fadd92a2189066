/*
 * Compares strings with the given StringComparison, ordinal by default, except that a string
 * counts as equal to any prefix of itself. Nulls sort before all other strings.
 */
using System;
using System.Collections.Generic;

namespace ZenveVia.Common.Tools
{
    public class StartsWithComparer : IComparer<string>
    {
        private readonly StringComparison comparisonType;

        public StartsWithComparer(StringComparison comparisonType = StringComparison.Ordinal)
        {
            this.comparisonType = comparisonType;
        }

        public int Compare(string a, string b)
        {
            if (a == null && b == null)
            {
                return 0;
            }

            if (a == null)
            {
                return -1;
            }

            if (b == null)
            {
                return 1;
            }

            // This makes the order one-sided: ("abcdef", "abc") gives 0, while ("abc", "abcdef")
            // gives a negative value.
            if (a.StartsWith(b, comparisonType))
            {
                return 0;
            }

            return string.Compare(a, b, comparisonType);
        }
    }
}
