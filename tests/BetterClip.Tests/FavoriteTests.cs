/*
 * Tests the favourites tree policies against a small in-memory tree of Fav nodes kept by id, where
 * each folder's Children list holds child ids. The policies are generic and take delegates for id,
 * children, parent lookup, saving and resolution, which the Tree helper supplies from its
 * dictionary. The tests move, remove, import and delete nodes, then check the child lists, what
 * was saved, and that a failing save throws and restores the lists as they were. A last test
 * covers index arithmetic, cycle detection, the relationship coordinator's parent cache and nested
 * entry into the mutation gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BetterClip.Shared.Model.Favorite;
using Xunit;

namespace BetterClip.Tests
{
    public class FavoriteTests
    {
        private sealed class Fav
        {
            public string Id;
            public bool IsFolder;
            public List<string> Children = new List<string>();
        }

        /// <summary>A small favourites tree: home(f1(a, b), c), kept by id.</summary>
        private sealed class Tree
        {
            public readonly Dictionary<string, Fav> Items = new Dictionary<string, Fav>();
            public readonly List<string> Saved = new List<string>();

            public Tree()
            {
                Add("home", true, "f1", "c");
                Add("f1", true, "a", "b");
                Add("a", false);
                Add("b", false);
                Add("c", false);
            }

            public void Add(string id, bool folder, params string[] children) =>
                Items[id] = new Fav { Id = id, IsFolder = folder, Children = children.ToList() };

            public Fav Get(string id) => id != null && Items.TryGetValue(id, out var f) ? f : null;
            /// <summary>
            /// ParentOf returns the first folder listing the id; ParentsOf returns every such
            /// folder, so policies can see an item linked from two folders.
            /// </summary>
            public Fav ParentOf(Fav item) => Items.Values.FirstOrDefault(p => p.Children.Contains(item.Id));
            public IEnumerable<Fav> ParentsOf(Fav item) => Items.Values.Where(p => p.Children.Contains(item.Id));
        }

        [Fact]
        public void B21_FavouritesMoveRemoveAndDeleteSubtree()
        {
            var tree = new Tree();
            // Moving a from f1 to home at index 1 removes it from f1, places it between f1 and c,
            // and saves a.
            FavorItemMovePolicy.MoveOne(tree.Get("a"), tree.Get("home"), 1, f => f.Id, f => f.Children, tree.ParentOf,
                () => saved => tree.Saved.AddRange(saved.Select(s => s.Id)), parentsOf: tree.ParentsOf, resolveItem: tree.Get);
            Assert.Equal(new[] { "f1", "a", "c" }, tree.Get("home").Children);
            Assert.Equal(new[] { "b" }, tree.Get("f1").Children);
            Assert.Contains("a", tree.Saved);

            // Moving a folder into itself throws.
            Assert.Throws<InvalidOperationException>(() => FavorItemMovePolicy.MoveOne(tree.Get("f1"), tree.Get("f1"), 0, f => f.Id, f => f.Children, tree.ParentOf,
                () => saved => { }, parentsOf: tree.ParentsOf, resolveItem: tree.Get));

            IReadOnlyList<Fav> removed = null;
            // Removal returns true, hands the save callback only the removed row, and drops c from
            // home's child list.
            Assert.True(FavorItemRemovalPolicy.RemoveOne(tree.Get("c"), f => true, f => f.Id, tree.ParentOf, f => f.Children,
                (owners, rows) => { removed = rows; return true; }, parentsOf: tree.ParentsOf));
            Assert.Equal("c", Assert.Single(removed).Id);
            Assert.Equal(new[] { "f1", "a" }, tree.Get("home").Children);

            // Post-order puts children before their folder: f1 now holds only b, so the order is b
            // then f1; asking for the home folder yields nothing.
            var order = FavorItemSubtreeDeletionPolicy.CollectPostOrder("f1", tree.Get, () => tree.Get("home"), f => true, f => f.Id, f => f.Children);
            Assert.Equal(new[] { "b", "f1" }, order.Select(f => f.Id));
            Assert.Empty(FavorItemSubtreeDeletionPolicy.CollectPostOrder("home", tree.Get, () => tree.Get("home"), f => true, f => f.Id, f => f.Children));

            var created = new List<Fav>();
            // A folder with children is reused as home, passing over the non-folder and the empty
            // folder; with no candidates one is created under the default title and handed to the
            // callback once.
            var home = FavorHomePolicy.GetOrCreate(new[] { tree.Get("a"), new Fav { Id = "empty", IsFolder = true }, tree.Get("home") },
                f => f.IsFolder, f => f.Children.Count > 0, title => new Fav { Id = title }, created.Add);
            Assert.Equal("home", home.Id);
            Assert.Equal(FavorHomePolicy.DefaultHomeTitle, FavorHomePolicy.GetOrCreate(new Fav[0], f => true, f => true, t => new Fav { Id = t }, created.Add).Id);
            Assert.Single(created);
        }

        [Fact]
        public void B21_RollbackOnUncommittedSave()
        {
            var tree = new Tree();
            var failure = new InvalidOperationException("disk");
            var imported = new[] { new Fav { Id = "n1" } };
            // The save throws a failure the predicate recognises, so the import rethrows and f1's
            // children are restored; an index of 99 past the end appends.
            Assert.Throws<InvalidOperationException>(() => FavorItemImportPolicy.Import(imported, imported, tree.Get("f1"), 0,
                f => f.Id, f => f.Children, rows => throw failure, ex => ex == failure));
            Assert.Equal(new[] { "a", "b" }, tree.Get("f1").Children);
            FavorItemImportPolicy.Import(imported, imported, tree.Get("f1"), 99, f => f.Id, f => f.Children, rows => tree.Saved.AddRange(rows.Select(r => r.Id)), ex => false);
            Assert.Equal(new[] { "a", "b", "n1" }, tree.Get("f1").Children);

            // A failing remove leaves f1 as it was; once a is linked from both f1 and home,
            // removal throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => FavorItemRemovalPolicy.RemoveOne(tree.Get("a"), f => true, f => f.Id, tree.ParentOf, f => f.Children,
                (owners, rows) => throw failure, ex => ex == failure));
            Assert.Equal(new[] { "a", "b", "n1" }, tree.Get("f1").Children);
            tree.Get("home").Children.Add("a");
            Assert.Throws<InvalidOperationException>(() => FavorItemRemovalPolicy.RemoveOne(tree.Get("a"), f => true, f => f.Id, tree.ParentOf, f => f.Children,
                (owners, rows) => true, parentsOf: tree.ParentsOf));

            // A captured child list is put back in place after being cleared.
            var snapshots = new FavorChildListSnapshots();
            var list = tree.Get("f1").Children;
            snapshots.Capture(list);
            list.Clear();
            snapshots.Restore();
            Assert.Equal(new[] { "a", "b", "n1" }, list);
        }

        [Fact]
        public void B21_TreeIndexesAndRelationships()
        {
            // -1 means append, so with 2 children it gives 2; with the flag set an index of 3
            // drops by one to 2, and without it stays 3.
            Assert.Equal(2, FavorItemTreePolicy.ResolveInsertIndex(-1, 2));
            Assert.Equal(0, FavorItemTreePolicy.ResolveInsertIndex(0, 2));
            Assert.Equal(2, FavorItemTreePolicy.AdjustInsertIndexAfterRemoval(3, 1, true));
            Assert.Equal(3, FavorItemTreePolicy.AdjustInsertIndexAfterRemoval(3, 1, false));
            var children = new List<string> { "x" };
            FavorItemTreePolicy.InsertChild(children, "y", 0);
            Assert.Equal(new[] { "y", "x" }, children);
            // p's child is q and q's child is p, a cycle, so validation throws.
            Assert.Throws<InvalidOperationException>(() => FavorItemTreePolicy.ValidateAcyclic(new[] { "p" }, id => id == "p" ? new[] { "q" } : new[] { "p" }));

            var tree = new Tree();
            var refreshed = new List<string>();
            // The coordinator caches parent links from each reported folder and runs refreshes
            // through the given dispatcher, here inline.
            var coordinator = new FavorItemRelationshipCoordinator<Fav>(f => f.Id, f => true, f => f.Children, (f, c) => f.Children = c,
                tree.Get, items => refreshed.AddRange(items.Select(i => i.Id)), run => run());
            foreach (var item in tree.Items.Values) coordinator.OnAddedOrUpdated(item);
            Assert.Equal("f1", coordinator.GetParent(tree.Get("a")).Id);
            // After a moves to home and both folders are reported again, the cached parent
            // follows; removing home clears the parent of c.
            tree.Get("f1").Children.Remove("a");
            tree.Get("home").Children.Add("a");
            coordinator.OnAddedOrUpdated(tree.Get("f1"));
            coordinator.OnAddedOrUpdated(tree.Get("home"));
            Assert.Equal("home", coordinator.GetParent(tree.Get("a")).Id);
            coordinator.OnRemoved(tree.Get("home"));
            Assert.Null(coordinator.GetParent(tree.Get("c")));

            // Nested entry on one thread neither blocks nor throws.
            using (FavorItemGraphMutationGate.Enter())
            using (FavorItemGraphMutationGate.Enter())
            {
            }
        }
    }
}
