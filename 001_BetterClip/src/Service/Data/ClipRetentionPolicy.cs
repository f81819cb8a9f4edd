/*
 * Picks the non-pinned items to discard. Items are ordered newest first, with ties broken by
 * ascending sub-index, and the first max are kept; with max 3 and five unpinned items, the two
 * oldest are returned, and a max below 1 counts as 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterClip.Service.Data;

public static class ClipRetentionPolicy
{
    public static List<T> SelectOverflow<T>(
        IEnumerable<T> items,
        int maxNonPinnedItems,
        Func<T, bool> isPinned,
        Func<T, DateTime> createdAt,
        Func<T, int> subIndex)
    {
        var max = Math.Max(1, maxNonPinnedItems);
        return items
            .Where(item => !isPinned(item))
            .OrderByDescending(createdAt)
            .ThenBy(subIndex)
            .Skip(max)
            .ToList();
    }
}
