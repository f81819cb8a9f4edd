using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterClip.Shared.Model.Favorite
{
    /// <summary>
    /// Keeps the child-to-single-parent projection separate from concrete CLR item
    /// identity so stale references cannot remain an indexing authority.
    /// </summary>
    public sealed class FavorItemRelationshipCoordinator<TItem> where TItem : class
    {
        private readonly Func<TItem, string> _idOf;
        private readonly Func<TItem, bool> _isRealItem;
        private readonly Func<TItem, IList<string>> _childrenOf;
        private readonly Func<string, TItem> _resolveItem;
        private readonly Action<IEnumerable<TItem>> _refreshChildren;
        private readonly Action<Action> _scheduleRemovedChildrenRefresh;

        /// <summary>Immutable published projection keyed by child ID.</summary>
        private volatile Dictionary<string, string> _parentByChild = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>The exact child IDs currently indexed for each parent ID.</summary>
        private readonly Dictionary<string, HashSet<string>> _indexedChildrenByParent = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>IDs that no longer define parent ownership.</summary>
        private readonly HashSet<string> _removedIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly object _indexGate = new object();

        public FavorItemRelationshipCoordinator(
            Func<TItem, string> idOf,
            Func<TItem, bool> isRealItem,
            Func<TItem, IList<string>> childrenOf,
            Action<TItem, List<string>> setChildren,
            Func<string, TItem> resolveItem,
            Action<IEnumerable<TItem>> refreshChildren,
            Action<Action> scheduleRemovedChildrenRefresh)
        {
            _idOf = idOf ?? throw new ArgumentNullException(nameof(idOf));
            _isRealItem = isRealItem ?? throw new ArgumentNullException(nameof(isRealItem));
            _childrenOf = childrenOf ?? throw new ArgumentNullException(nameof(childrenOf));
            if (setChildren == null) throw new ArgumentNullException(nameof(setChildren));
            _resolveItem = resolveItem ?? throw new ArgumentNullException(nameof(resolveItem));
            _refreshChildren = refreshChildren ?? throw new ArgumentNullException(nameof(refreshChildren));
            _scheduleRemovedChildrenRefresh = scheduleRemovedChildrenRefresh ?? throw new ArgumentNullException(nameof(scheduleRemovedChildrenRefresh));
        }

        /// <summary>Resolves only the owner entitled by this child ID's last accepted index.</summary>
        public TItem GetParent(TItem item)
        {
            if (item == null || !_isRealItem(item)) return null;
            // Only the ID is cached, so a replaced object under the same ID resolves to whatever
            // currently holds that ID.
            return _parentByChild.TryGetValue(_idOf(item), out var parentId) ? _resolveItem(parentId) : null;
        }

        /// <summary>Atomically replaces only this owner's outgoing edge set, then publishes a new projection.</summary>
        public void OnAddedOrUpdated(TItem item)
        {
            // Read the child list before crossing into the lock.
            var ownerId = _idOf(item);
            var childIds = _childrenOf(item);
            // Empty IDs are dropped and duplicates collapse, so reordering or duplicating children
            // alone never causes a rebuild.
            var currentIds = childIds == null
                ? new HashSet<string>(StringComparer.Ordinal)
                : new HashSet<string>(
                    childIds.Where(id => !string.IsNullOrEmpty(id)),
                    StringComparer.Ordinal);

            List<string> refreshIds;
            lock (_indexGate)
            {
                // A removed owner that is added again must rebuild even when its child set
                // matches, because removal excluded its IDs from the index.
                var revivedOwner = _removedIds.Remove(ownerId);
                if ((_indexedChildrenByParent.TryGetValue(ownerId, out var indexedIds) ? indexedIds.SetEquals(currentIds) : currentIds.Count == 0) && !revivedOwner)
                    return;
                if (currentIds.Count == 0) _indexedChildrenByParent.Remove(ownerId);
                else _indexedChildrenByParent[ownerId] = currentIds;
                refreshIds = RebuildIndex();
            }

            // View invalidation callers may already hold their own model lock.
            // Never schedule that notification while holding the relationship gate.
            ScheduleRefresh(refreshIds);
        }

        /// <summary>Removes a deleted owner without reviving older parents of aliases.</summary>
        public void OnRemoved(TItem item)
        {
            var ownerId = _idOf(item);
            List<string> refreshIds;
            lock (_indexGate)
            {
                _removedIds.Add(ownerId);
                _indexedChildrenByParent.Remove(ownerId);
                refreshIds = RebuildIndex();
            }
            // The removed owner itself is not refreshed; it no longer exists to display.
            refreshIds.Remove(ownerId);
            ScheduleRefresh(refreshIds);
        }

        /// <summary>
        /// Rebuilds the projection under the gate without mutating model rows.
        /// Parents and children are visited in ordinal order; an edge that would
        /// close a cycle or give a child a second parent is skipped. Returns the
        /// child IDs whose published parent changed or disappeared.
        /// </summary>
        private List<string> RebuildIndex()
        {
            var next = new Dictionary<string, string>(StringComparer.Ordinal);
            // Ordinal ordering makes the winner among conflicting parents deterministic: the first
            // parent ID in order keeps the child.
            var candidates = _indexedChildrenByParent.OrderBy(pair => pair.Key, StringComparer.Ordinal);
            foreach (var parent in candidates)
            {
                foreach (var child in parent.Value.OrderBy(id => id, StringComparer.Ordinal))
                {
                    if (child == parent.Key || _removedIds.Contains(child) || next.ContainsKey(child)) continue;

                    // Follows already-accepted parents upward from this parent; meeting the child
                    // means this edge would close a cycle.
                    var walk = parent.Key;
                    var foundCycle = false;
                    do
                    {
                        if (walk == child) { foundCycle = true; break; }
                    }
                    while (next.TryGetValue(walk, out walk));

                    if (!foundCycle) next[child] = parent.Key;
                }
            }

            // Only children whose published parent changed or was dropped are reported; newly
            // added edges are not included.
            var refreshIds = _parentByChild
                .Where(pair => !next.TryGetValue(pair.Key, out var parentId) || parentId != pair.Value)
                .Select(pair => pair.Key)
                .ToList();
            // The dictionary is never mutated after publication, so lock-free readers of the
            // volatile field always see a complete projection.
            _parentByChild = next;
            return refreshIds;
        }

        /// <summary>
        /// Resolves the changed IDs in a scheduled callback and refreshes the
        /// items that still exist.
        /// </summary>
        private void ScheduleRefresh(IReadOnlyCollection<string> changedIds)
        {
            if (changedIds.Count == 0) return;
            _scheduleRemovedChildrenRefresh(() =>
            {
                var items = new List<TItem>(changedIds.Count);
                foreach (var childId in changedIds)
                    if (_resolveItem(childId) is { } display) items.Add(display);
                _refreshChildren(items);
            });
        }
    }
}
