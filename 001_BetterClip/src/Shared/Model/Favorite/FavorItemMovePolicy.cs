/*
 * Moves one or more favorites into a target folder's child-ID list at a given position, using
 * caller-supplied delegates to read IDs, child lists and parents. The selection is deduplicated by
 * ID and checked against the parent chain and, when `resolveItem` is given, the descendant graph,
 * so no item lands inside itself. Each affected child list is edited as a private copy first. Only
 * after all checks pass is `acquireSave` called; the copies are then written back into the live
 * lists and the changed owners are persisted. Snapshots restore the live lists if the write-back
 * fails, or if a save failure is classed as uncommitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterClip.Shared.Model.Favorite
{
    public static class FavorItemMovePolicy
    {
        /// <summary>
        /// Wraps the single item in a one-element array, so it follows exactly the same validation,
        /// staging and save path as a batch move.
        /// </summary>
        public static void MoveOne<TItem>(
            TItem item,
            TItem parentItem,
            int index,
            Func<TItem, string> idOf,
            Func<TItem, IList<string>> childrenOf,
            Func<TItem, TItem> parentOf,
            Func<Action<IEnumerable<TItem>>> acquireSave,
            Func<Exception, bool> isUncommittedSaveFailure = null,
            Func<TItem, IEnumerable<TItem>> parentsOf = null,
            Func<string, TItem> resolveItem = null) where TItem : class =>
            MoveMany(new[] { item }, parentItem, index, idOf, childrenOf, parentOf, acquireSave, isUncommittedSaveFailure, parentsOf, resolveItem);

        public static void MoveMany<TItem>(
            IEnumerable<TItem> items,
            TItem parentItem,
            int index,
            Func<TItem, string> idOf,
            Func<TItem, IList<string>> childrenOf,
            Func<TItem, TItem> parentOf,
            Func<Action<IEnumerable<TItem>>> acquireSave,
            Func<Exception, bool> isUncommittedSaveFailure = null,
            Func<TItem, IEnumerable<TItem>> parentsOf = null,
            Func<string, TItem> resolveItem = null) where TItem : class
        {
            // The gate is entered before the argument checks, and `using` disposes it on every
            // return or throw.
            using var gate = FavorItemGraphMutationGate.Enter();
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (parentItem == null) throw new ArgumentNullException(nameof(parentItem));
            // The selection is enumerated once. An empty selection returns without staging
            // anything or calling `acquireSave`.
            var requested = items.ToList();
            if (requested.Count == 0) return;
            var byId = new Dictionary<string, TItem>(StringComparer.Ordinal);
            var distinct = new List<TItem>();
            foreach (var one in requested)
            {
                // Repeats of the same object collapse into one entry, but two different objects
                // with one ID throw. For example, [A, A, B] yields distinct [A, B].
                if (one == null || string.IsNullOrEmpty(idOf(one))) throw new InvalidOperationException("A favorite move requires real items with IDs.");
                if (byId.TryGetValue(idOf(one), out var existing))
                {
                    if (!ReferenceEquals(existing, one)) throw new InvalidOperationException("A favorite move contains conflicting objects for one ID.");
                    continue;
                }
                byId.Add(idOf(one), one);
                distinct.Add(one);
            }
            TItem GetParent(TItem node)
            {
                // With `parentsOf`, parent references are collapsed by ID. Two or more distinct
                // parents throw, because the move would be ambiguous, and none means the item has
                // no parent.
                if (parentsOf == null) return parentOf(node);
                var references = parentsOf(node).GroupBy(idOf, StringComparer.Ordinal).Select(group => group.First()).ToList();
                if (references.Count > 1) throw new InvalidOperationException("此收藏被多个收藏夹引用，无法确定要移动哪一条引用；本次移动未执行，原内容与目录保留。");
                return references.Count != 0 ? references[0] : null;
            }
            // Holds the IDs of the target and all its ancestors. A selected ID found here would
            // mean moving a folder into itself or into one of its own descendants.
            var parentHierarchy = GetParentHierarchyIds(parentItem, idOf, GetParent);
            // The target's own ID maps to `parentItem` rather than to `resolveItem`, and IDs that
            // do not resolve contribute no children.
            if (resolveItem != null) FavorItemTreePolicy.ValidateAcyclic(new[] { idOf(parentItem) }, id => (id == idOf(parentItem) ? parentItem : resolveItem(id)) is TItem resolved ? childrenOf(resolved) : Array.Empty<string>());
            var oldParent = new Dictionary<string, TItem>(StringComparer.Ordinal);
            foreach (var one in distinct)
            {
                var id = idOf(one);
                if (parentHierarchy.Contains(id)) throw new InvalidOperationException("不能将收藏夹移动到自身或其子收藏夹中。");
                var oneParentHierarchy = GetParentHierarchyIds(one, idOf, GetParent);
                // The item's own ID is excluded because its hierarchy includes itself. Any other
                // selected ID among its ancestors means a folder and its contents were both
                // chosen.
                if (oneParentHierarchy.Any(ancestor => ancestor != id && byId.ContainsKey(ancestor))) throw new InvalidOperationException("不能同时移动收藏夹及其内部条目，请分别选择后移动。");
                // The old parent is captured before any list changes, so later removals use the
                // original placement.
                oldParent[id] = GetParent(one);
                if (resolveItem != null)
                {
                    // This is a depth-first walk of the item's descendants; `walkIds` stops
                    // revisits. Finding the target below the item, or another selected item below
                    // it, aborts before anything is changed.
                    var stack = new Stack<TItem>();
                    var walkIds = new HashSet<string>(StringComparer.Ordinal);
                    stack.Push(one);
                    while (stack.Count > 0)
                    {
                        var walk = stack.Pop();
                        if (!walkIds.Add(idOf(walk))) continue;
                        if (idOf(walk) == idOf(parentItem)) throw new InvalidOperationException("目标收藏夹位于所选收藏的内部，本次移动未执行。");
                        if (!ReferenceEquals(walk, one) && byId.ContainsKey(idOf(walk))) throw new InvalidOperationException("不能同时移动收藏夹及其内部条目，请分别选择后移动。");
                        foreach (var childId in childrenOf(walk)) if (resolveItem(childId) is var child && child != null) stack.Push(child);
                    }
                    FavorItemTreePolicy.ValidateAcyclic(new[] { id }, childId => (childId == id ? one : resolveItem(childId)) is TItem resolved ? childrenOf(resolved) : Array.Empty<string>());
                }
            }
            // Each entry pairs an owner, its live child list and the staged copy that receives all
            // edits.
            var lists = new List<(TItem Owner, IList<string> Source, List<string> Children)>();
            // The first call for an owner copies its live list; later calls return that same copy.
            // The call throws if the owner object or its list reference has changed, if two owners
            // share one list object, or if the list is read-only. This ensures each live list is
            // rewritten only once.
            List<string> Stage(TItem owner)
            {
                var source = childrenOf(owner) ?? throw new InvalidOperationException("A favorite folder has no child list.");
                foreach (var entry in lists)
                {
                    if (idOf(entry.Owner) == idOf(owner))
                    {
                        if (!ReferenceEquals(entry.Owner, owner) || !ReferenceEquals(entry.Source, source))
                            throw new InvalidOperationException("A favorite folder changed while preparing the move.");
                        return entry.Children;
                    }
                    if (ReferenceEquals(entry.Source, source))
                        throw new InvalidOperationException("Different favorite folders share one child list; the move was not applied.");
                }
                if (source.IsReadOnly) throw new InvalidOperationException("The favorite child list is read-only.");
                var copy = source.ToList();
                lists.Add((owner, source, copy));
                return copy;
            }
            var target = Stage(parentItem);
            // Prepare every affected list before acquiring the save lane.
            foreach (var item in distinct)
            {
                var old = oldParent[idOf(item)];
                if (old != null) Stage(old);
            }
            // A moved item whose own child list is the same object as another staged owner's list
            // would be rewritten along with that owner, so this is rejected.
            foreach (var item in distinct) if (lists.Any(entry => idOf(entry.Owner) != idOf(item) && ReferenceEquals(childrenOf(item), entry.Source))) throw new InvalidOperationException("The moved favorite shares another folder's child list.");
            // The insert position is resolved against the target copy's length before any
            // removals.
            var insertIndex = FavorItemTreePolicy.ResolveInsertIndex(index, target.Count);
            var changedOwners = new List<TItem>();
            foreach (var item in distinct)
            {
                var id = idOf(item);
                var old = oldParent[id];
                // An unparented item is cleaned out of the target copy itself. When the old parent
                // is the target, `Stage` returns the same copy, so removals there also shift
                // `insertIndex`.
                var source = old == null ? target : Stage(old);
                bool touched = false;
                int removed;
                // Every occurrence of the ID is removed, not just the first.
                while ((removed = source.IndexOf(id)) >= 0)
                {
                    source.RemoveAt(removed);
                    if (ReferenceEquals(source, target)) insertIndex = FavorItemTreePolicy.AdjustInsertIndexAfterRemoval(insertIndex, removed, true);
                    touched = true;
                }
                if (touched && old != null) changedOwners.Add(old);
                if (!ReferenceEquals(source, target))
                {
                    // Stale copies of the ID already in the target are removed too, so the item
                    // ends up listed once.
                    while ((removed = target.IndexOf(id)) >= 0)
                    {
                        target.RemoveAt(removed);
                        insertIndex = FavorItemTreePolicy.AdjustInsertIndexAfterRemoval(insertIndex, removed, true);
                    }
                }
                // With an explicit index, items go into consecutive slots in selection order. For
                // example, index 2 with [X, Y] places X at the resolved slot and Y right after it.
                // With -1, every item is passed -1.
                FavorItemTreePolicy.InsertChild(target, id, index == -1 ? -1 : insertIndex);
                if (index != -1) insertIndex++;
            }
            // Persisted owners are the touched old parents, the moved items and the target.
            changedOwners.AddRange(distinct);
            changedOwners.Add(parentItem);
            // The save is acquired only after every check and staged edit has succeeded. Any
            // earlier throw leaves the live lists untouched.
            var persist = acquireSave();
            var snapshots = new FavorChildListSnapshots();
            foreach (var entry in lists) snapshots.Capture(entry.Source);
            try
            {
                foreach (var entry in lists)
                {
                    // Live lists are overwritten in place, so owners keep referencing the same
                    // list objects.
                    entry.Source.Clear();
                    foreach (var childId in entry.Children) entry.Source.Add(childId);
                }
            }
            catch
            {
                snapshots.Restore();
                throw;
            }
            // Live lists are restored only when `isUncommittedSaveFailure` returns true. Other
            // exceptions, or a null predicate, leave the new contents in memory.
            try { persist(changedOwners); }
            catch (Exception ex) when (isUncommittedSaveFailure?.Invoke(ex) == true)
            {
                snapshots.Restore();
                throw;
            }
        }

        /// <summary>
        /// Walks from the item up through `parentOf`, including the item's own ID. For example,
        /// C→B→A→null yields {C, B, A}. An ID seen twice means a cycle and throws.
        /// </summary>
        public static HashSet<string> GetParentHierarchyIds<TItem>(
            TItem item,
            Func<TItem, string> idOf,
            Func<TItem, TItem> parentOf) where TItem : class
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            for (TItem current = item; current != null; current = parentOf(current))
            {
                if (!ids.Add(idOf(current))) throw new InvalidOperationException("收藏目录中存在循环引用，本次移动未执行。");
            }

            return ids;
        }
    }
}
