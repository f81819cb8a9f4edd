/*
 * Null-tolerant helpers for sequences and dictionaries.
 */
using System.Collections.Generic;
using System.Linq;

namespace Prilalio.Utils.Extension
{
    public static class CollectionExt
    {
        public static bool HasContent<T>(this IEnumerable<T> items)
        {
            // A null sequence counts as empty, and Any reads at most one element of a lazy
            // sequence.
            return items != null && items.Any();
        }

        public static TV GetValueOrDefault<TK, TV>(this IDictionary<TK, TV> d, TK key, TV defaultValue)
        {
            return d.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }
}
