using System.Collections.Generic;

namespace Shared.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Joins the items as "a, b"; null gives "". Callers add the brackets they want.
        /// </summary>
        public static string ToArrayString<T>(this IEnumerable<T> items)
        {
            return items == null ? "" : string.Join(", ", items);
        }
    }
}
