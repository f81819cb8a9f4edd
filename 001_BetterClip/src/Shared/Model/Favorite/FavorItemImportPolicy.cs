using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterClip.Shared.Model.Favorite;

public static class FavorItemImportPolicy
{
    /// <summary>
    /// Inserts the imported roots into the parent's child list and saves the imported rows
    /// together with the parent. When the save fails without committing, the parent's child
    /// list is restored to its pre-import state and the failure is rethrown.
    /// </summary>
    public static void Import<TItem>(
        IReadOnlyList<TItem> importedRows,
        IReadOnlyList<TItem> importedRoots,
        TItem? parent,
        int index,
        Func<TItem, string> idOf,
        Func<TItem, IList<string>> childrenOf,
        Action<IEnumerable<TItem>> save,
        Func<Exception, bool> isUncommittedSaveFailure)
        where TItem : class
    {
        // The whole import, including the rollback, runs under the graph gate so that no other
        // mutation can interleave with the snapshot.
        using var _ = FavorItemGraphMutationGate.Enter();
        // With no parent or no roots, only the rows are saved and no child list is touched.
        if (parent == null || importedRoots.Count == 0)
        {
            save(importedRows);
            return;
        }

        var children = childrenOf(parent);
        var before = new FavorChildListSnapshots();
        before.Capture(children);
        var at = FavorItemTreePolicy.ResolveInsertIndex(index, children.Count);
        foreach (var root in importedRoots)
        {
            // Index -1 appends each root. Otherwise the roots are inserted consecutively from the
            // resolved index, keeping their order.
            FavorItemTreePolicy.InsertChild(children, idOf(root), index == -1 ? -1 : at);
            if (index != -1)
                at++;
        }
        var persisted = importedRows.ToList();
        // The parent is saved with the rows so its new child list is persisted together with them.
        persisted.Add(parent);
        try
        {
            save(persisted);
        }
        catch (Exception ex) when (isUncommittedSaveFailure(ex))
        {
            before.Restore();
            throw;
        }
    }
}
