// Stands in for UrlCombineLib, written from this project's callers.
using System;

namespace UrlCombineLib
{
    public static class UrlCombine
    {
        /// <summary>
        /// Joins the base URL and the relative part with exactly one '/':
        /// "http://h/a/" + "/b" gives "http://h/a/b".
        /// </summary>
        public static Uri Combine(this Uri baseUrl, string relative)
        {
            return new Uri(baseUrl.ToString().TrimEnd('/') + "/" + (relative ?? "").TrimStart('/'));
        }
    }
}
