/*
 * Adds DistinctBy, which keeps the first element for each key, in the order keys first appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GitHubPagesGenerator
{
    internal static class LinqEx
    {
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(
            this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            return source.GroupBy(keySelector).Select(g => g.First());
        }
    }
}
