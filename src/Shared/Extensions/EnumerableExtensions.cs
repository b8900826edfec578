using System.Collections.Generic;

namespace Shared.Extensions
{
    public static class EnumerableExtensions
    {
        public static string ToArrayString<T>(this IEnumerable<T> items)
        {
            // Null gives an empty string, and null elements print as empty text.
            return items == null ? "" : string.Join(", ", items);
        }
    }
}
