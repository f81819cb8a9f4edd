/*
 * Unlinks favorites from their single parent's child list and hands the affected parents and the
 * removed items to `saveAndRemove`, returning its result. Null and non-real inputs are dropped,
 * and duplicates are reduced to one per ID. Every parent is captured and, when `parentsOf` is
 * supplied, cross-checked before any list is edited. Parent lists are changed in place, and are
 * snapshotted only when an uncommitted-failure predicate is given, so they can be restored if the
 * save fails that way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterClip.Shared.Model.Favorite
{
    public static class FavorItemRemovalPolicy
    {
        /// <summary>
        /// Removes one single-parent item with its direct link.
        /// </summary>
        public static bool RemoveOne<TItem>(
            TItem item,
            Func<TItem, bool> isRealItem,
            Func<TItem, string> idOf,
            Func<TItem, TItem> parentOf,
            Func<TItem, IList<string>> childrenOf,
            Func<IReadOnlyList<TItem>, IReadOnlyList<TItem>, bool> saveAndRemove,
            Func<Exception, bool> isUncommittedSaveFailure = null,
            Func<TItem, IEnumerable<TItem>> parentsOf = null) where TItem : class
        {
            // Here a null or non-real item returns false, whereas `RemoveMany` returns true when
            // nothing is left to remove.
            if (item == null || !isRealItem(item)) return false;
            return RemoveMany(new[] { item }, isRealItem, idOf, parentOf, childrenOf, saveAndRemove, isUncommittedSaveFailure, parentsOf);
        }

        public static bool RemoveMany<TItem>(
            IEnumerable<TItem> items,
            Func<TItem, bool> isRealItem,
            Func<TItem, string> idOf,
            Func<TItem, TItem> parentOf,
            Func<TItem, IList<string>> childrenOf,
            Func<IReadOnlyList<TItem>, IReadOnlyList<TItem>, bool> saveAndRemove,
            Func<Exception, bool> isUncommittedSaveFailure = null,
            Func<TItem, IEnumerable<TItem>> parentsOf = null) where TItem : class
        {
            using var gate = FavorItemGraphMutationGate.Enter();
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (isRealItem == null) throw new ArgumentNullException(nameof(isRealItem));
            if (idOf == null) throw new ArgumentNullException(nameof(idOf));
            if (parentOf == null) throw new ArgumentNullException(nameof(parentOf));
            if (childrenOf == null) throw new ArgumentNullException(nameof(childrenOf));
            if (saveAndRemove == null) throw new ArgumentNullException(nameof(saveAndRemove));
            // Nulls and non-real items are dropped silently rather than rejected.
            var deletable = items.Where(item => item != null && isRealItem(item)).ToList();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var removable = new List<TItem>(deletable.Count);
            // Scanning backwards keeps the last occurrence of each ID, and the later `Reverse`
            // restores the input order. For example, [A1, B, A2] becomes [B, A2].
            for (var i = deletable.Count - 1; i >= 0; i--)
            {
                var item = deletable[i];
                if (seen.Add(idOf(item))) removable.Add(item);
            }
            removable.Reverse();
            // If nothing is removable, this returns true without calling `saveAndRemove`.
            if (removable.Count == 0) return true;

            // Capture every parent before the first removal.
            var originalParents = new Dictionary<string, TItem>(StringComparer.Ordinal);
            foreach (var item in removable)
            {
                var parent = parentOf(item);
                if (parentsOf != null)
                {
                    var references = parentsOf(item).ToList();
                    // Deletion proceeds only if the item has either exactly one parent reference
                    // that matches `parentOf` and lists its ID exactly once, or no reference and a
                    // null `parentOf`. Otherwise it throws before any list changes.
                    if (references.Count > 1 || references.Count == 0 && parent != null ||
                        references.Count == 1 && (!ReferenceEquals(references[0], parent) || childrenOf(references[0]).Count(id => id == idOf(item)) != 1))
                        throw new InvalidOperationException("此收藏存在多处或不一致的目录引用，无法安全删除；本次删除未执行，原内容与目录保留。");
                }
                originalParents.Add(idOf(item), parent);
            }

            var affectedIds = new HashSet<string>(StringComparer.Ordinal);
            var affectedOwners = new List<TItem>();
            var snapshots = isUncommittedSaveFailure == null ? null : new FavorChildListSnapshots();
            foreach (var item in removable)
            {
                var parent = originalParents[idOf(item)];
                // A parent that is itself being removed is not edited, because its whole list goes
                // with it. `seen` holds every removable ID.
                if (parent == null || seen.Contains(idOf(parent))) continue;
                var mutableChildren = childrenOf(parent);
                snapshots?.Capture(mutableChildren);
                // `Remove` drops only the first matching ID; the check above ensured exactly one
                // exists when `parentsOf` is given.
                mutableChildren.Remove(idOf(item));
                if (affectedIds.Add(idOf(parent))) affectedOwners.Add(parent);
            }
            // Each parent appears once in `affectedOwners`, in the order it was first touched.
            try { return saveAndRemove(affectedOwners, removable); }
            catch (Exception ex) when (isUncommittedSaveFailure?.Invoke(ex) == true)
            {
                snapshots?.Restore();
                throw;
            }
        }
    }
}
