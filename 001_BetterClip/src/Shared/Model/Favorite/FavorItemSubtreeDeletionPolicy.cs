/*
 * Returns the selected favorite and its reachable real descendants in post-order, so children come
 * before their parent, with siblings kept in their stored order. The home item is never returned
 * or traversed. The result is empty for a blank ID, a selection that does not resolve to a real
 * item, or a selection of home itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterClip.Shared.Model.Favorite
{
    public static class FavorItemSubtreeDeletionPolicy
    {
        /// <summary>
        /// Gathers real descendants in deterministic post-order and excludes the
        /// protected home target.
        /// </summary>
        public static IReadOnlyList<TItem> CollectPostOrder<TItem>(
            string selectedId,
            Func<string, TItem> getItem,
            Func<TItem> getHome,
            Func<TItem, bool> isRealItem,
            Func<TItem, string> idOf,
            Func<TItem, IEnumerable<string>> childIdsOf) where TItem : class
        {
            if (getItem == null) throw new ArgumentNullException(nameof(getItem));
            if (getHome == null) throw new ArgumentNullException(nameof(getHome));
            if (isRealItem == null) throw new ArgumentNullException(nameof(isRealItem));
            if (idOf == null) throw new ArgumentNullException(nameof(idOf));
            if (childIdsOf == null) throw new ArgumentNullException(nameof(childIdsOf));
            // A blank selection returns before any item lookup.
            if (string.IsNullOrWhiteSpace(selectedId)) return Array.Empty<TItem>();
            var selected = getItem(selectedId);
            if (selected == null || !isRealItem(selected)) return Array.Empty<TItem>();
            // Home must be available even when the selection is valid; otherwise this throws.
            var home = getHome() ?? throw new InvalidOperationException("Favorite home is unavailable.");
            var homeId = idOf(home);
            if (string.Equals(idOf(selected), homeId, StringComparison.Ordinal))
                return Array.Empty<TItem>();
            var result = new List<TItem>();
            var visited = new HashSet<string>(StringComparer.Ordinal);
            // The flag is false when the item still needs its children expanded, and true when it
            // is ready to be added to the result.
            var stack = new Stack<(TItem Item, bool Visited)>();
            stack.Push((selected, false));
            while (stack.Count > 0)
            {
                var (item, emit) = stack.Pop();
                if (emit)
                {
                    result.Add(item);
                    continue;
                }
                // Items are expanded once per ID, so shared children or cycles are neither
                // repeated nor looped.
                if (!visited.Add(idOf(item))) continue;
                // The emit marker is pushed under the children, so it pops after them. For
                // example, S with children [a, b] yields [a, b, S].
                stack.Push((item, true));
                var childIds = childIdsOf(item)?.ToArray();
                if (childIds != null)
                {
                    // Push in reverse so traversal visits children in their
                    // stored order while building a post-order result.
                    for (var i = childIds.Length - 1; i >= 0; i--)
                    {
                        // Blank IDs, home and already-visited IDs are skipped before calling
                        // `getItem`.
                        if (string.IsNullOrWhiteSpace(childIds[i]) || string.Equals(childIds[i], homeId, StringComparison.Ordinal) || visited.Contains(childIds[i])) continue;
                        var child = getItem(childIds[i]);
                        // Only resolved real, non-home child IDs may be
                        // traversed; dangling references are skipped.
                        if (child != null && isRealItem(child) && !string.Equals(idOf(child), homeId, StringComparison.Ordinal)) stack.Push((child, false));
                    }
                }
            }
            return result;
        }
    }
}
