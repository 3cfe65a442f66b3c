namespace Huxley.Sync.Client.Storage
{
    using System.Collections.Generic;

    public static class EnumerableExtensions
    {
        /// <summary>
        ///   Joins the items' text with the separator.
        /// </summary>
        public static string ConvertToString<T>(this IEnumerable<T> items, string separator)
        {
            return string.Join(separator, items);
        }
    }
}
