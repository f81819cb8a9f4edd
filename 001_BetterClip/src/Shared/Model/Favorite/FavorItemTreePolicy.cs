/*
 * Keeps the favorite folder tree consistent while items are moved, indexed, flattened, expanded
 * and copied. Insert positions are clamped and adjusted for removals, and a shared child-to-parent
 * map is filled using a deterministic tie-break. Flatten and ExpandBreadthFirst check
 * caller-supplied child lists with ValidateAcyclic, which throws InvalidOperationException on a
 * cycle. RegenerateIds copies a whole item set under fresh IDs while keeping the links between
 * items.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace BetterClip.Shared.Model.Favorite
{
    /// <summary>
    /// 收藏目录树不变量：父索引、插入位置、循环保护和 ID 重映射。
    /// </summary>
    public static class FavorItemTreePolicy
    {
        /// <summary>为 -1（末尾）或越界下标解析合法的子节点插入位置。</summary>
        public static int ResolveInsertIndex(int requestedIndex, int childCount)
        {
            // For example, with 3 children: -1 gives 3, 10 gives 3, -5 gives 0 and 1 stays 1.
            if (requestedIndex != -1)
                return Math.Max(0, Math.Min(requestedIndex, childCount));
            return childCount;
        }

        /// <summary>
        /// 移除后再插入时调整下标：如果本次是同父节点的重排，且移除位置 &lt; 插入位置，
        /// 后续元素会整体左移一位。若不补偿，元素会落在目标位置之后一位。
        ///
        /// 调用方可再用 <see cref="ResolveInsertIndex"/> 把下标夹到合法范围。
        /// </summary>
        public static int AdjustInsertIndexAfterRemoval(int insertIndex, int removedIndex, bool sameParent)
        {
            // For example, moving a child from index 1 to index 4 under the same parent gives 3;
            // moving from index 4 to 1, or to a different parent, keeps the index as it is.
            if (!sameParent || removedIndex >= insertIndex) return insertIndex;
            return insertIndex - 1;
        }

        /// <summary>在 requestedIndex 处插入子节点 id。</summary>
        public static void InsertChild(IList<string> children, string itemId, int requestedIndex)
            => children.Insert(ResolveInsertIndex(requestedIndex, children.Count), itemId);

        /// <summary>
        /// 标准化“同一父节点”下的子列表（去重）并更新父索引。
        ///
        /// 如果某个子节点已经被另一个父节点建索引，保留序数比较更小的父 ID，
        /// 使运行时索引不依赖目录遍历和 <see cref="ConcurrentDictionary{TKey,TValue}"/> 枚举顺序。
        /// </summary>
        public static List<string> NormalizeAndIndexChildren(ConcurrentDictionary<string, string> parentByChild, string parentId, IEnumerable<string> children)
        {
            // Distinct keeps the first occurrence of each id, in order; the returned list still
            // holds empty ids and the parent's own id, which are excluded only from indexing.
            var childIds = children.Distinct().ToList();
            foreach (var child in childIds)
            {
                if (string.IsNullOrEmpty(child) || child == parentId) continue;
                // When another parent already holds the child, the ordinally smaller id wins:
                // parents "b" then "a" leave "a", and "a" then "b" also leave "a".
                parentByChild.AddOrUpdate(child, parentId, (_, existing) => String.CompareOrdinal(parentId, existing) < 0 ? parentId : existing);
            }
            return childIds;
        }

        /// <summary>删除给定直接子节点的父索引。</summary>
        public static void RemoveIndexedChildren(ConcurrentDictionary<string, string> parentByChild, IEnumerable<string> children)
        {
            foreach (var child in children)
                if (!string.IsNullOrEmpty(child)) parentByChild.TryRemove(child, out _);
        }

        /// <summary>
        /// 返回根节点 ID 列表，以及包含根节点和（可选）全部子孙节点的字典。遍历时先完整读取每层子节点，
        /// 并记录每个节点的直接子列表，最后据此验证无环。
        /// </summary>
        public static (List<string> ids, Dictionary<string, TItem> items) Flatten<TItem>(IEnumerable<TItem> roots, bool includeChildren, Func<TItem, string> idOf, Func<TItem, bool> hasChildren, Func<TItem, IEnumerable<TItem>> getChildren)
        {
            var ids = new List<string>();
            var items = new Dictionary<string, TItem>();
            var pending = new Queue<TItem>();
            var expanded = new HashSet<string>(StringComparer.Ordinal);
            var edges = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (var root in roots)
            {
                var id = idOf(root);
                ids.Add(id);
                items[id] = root;
                // ids keeps only the roots in input order, while items also gains every descendant
                // when includeChildren is set.
                if (includeChildren) pending.Enqueue(root);
            }

            while (pending.Count > 0)
            {
                var item = pending.Dequeue();
                var id = idOf(item);
                // The expanded set stops a node reached twice, whether shared or on a cycle, from
                // being expanded again, so this loop ends before the cycle check runs.
                if (!expanded.Add(id) || !hasChildren(item)) continue;

                var children = getChildren(item).ToArray();
                edges[id] = children.Select(idOf).ToArray();
                foreach (var child in children)
                {
                    items[idOf(child)] = child;
                    pending.Enqueue(child);
                }
            }

            // Validation runs after the traversal, so a cycle makes Flatten throw and the
            // collected results are discarded; without includeChildren no edges are recorded and
            // only the roots are checked.
            ValidateAcyclic(ids, id => edges.TryGetValue(id, out var childIds) ? childIds : Array.Empty<string>());
            return (ids, items);
        }

        /// <summary>按根列表顺序返回存在于 <paramref name="items"/> 中的根节点；不改变 <paramref name="rootIds"/>。</summary>
        public static List<TItem> GetRoots<TItem>(IEnumerable<string> rootIds, IReadOnlyDictionary<string, TItem> items)
        {
            return rootIds.Where(items.ContainsKey).Select(id => items[id]).ToList();
        }

        /// <summary>
        /// 验证目录无环后，从根节点按广度优先展开。每个节点只返回一次，未知 ID 被跳过。
        /// </summary>
        public static List<TItem> ExpandBreadthFirst<TItem>(IEnumerable<string> rootIds, IReadOnlyDictionary<string, TItem> items, Func<TItem, IEnumerable<string>> childIdsOf)
        {
            var roots = rootIds.ToList();
            // Ids missing from the dictionary give null children and count as leaves, so dangling
            // child ids pass validation and are skipped during expansion.
            ValidateAcyclic(roots, id => items.TryGetValue(id, out var item) ? childIdsOf(item) : null);

            var result = new List<TItem>();
            var queue = new Queue<string>();
            var visited = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in roots)
            {
                if (items.ContainsKey(id)) queue.Enqueue(id);
            }

            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                // The visited set returns a node reached through several parents only once, at its
                // first position in breadth-first order.
                if (!visited.Add(id) || !items.TryGetValue(id, out var item)) continue;

                result.Add(item);
                var childIds = childIdsOf(item);
                if (childIds != null)
                {
                    foreach (var childId in childIds) queue.Enqueue(childId);
                }
            }

            return result;
        }

        /// <summary>以迭代深度优先遍历子引用，拒绝 A→B→A 或自指环；没有子列表的引用直接视为叶子。</summary>
        public static void ValidateAcyclic(IEnumerable<string> roots, Func<string, IEnumerable<string>> childrenOf)
        {
            // State 1 marks a node on the current depth-first path and state 2 a finished subtree;
            // states carry over between roots, so a subtree shared by several roots is walked
            // once.
            var states = new Dictionary<string, byte>(StringComparer.Ordinal);
            var stack = new Stack<(string id, bool completing)>();
            foreach (var root in roots)
            {
                stack.Push((root, false));
                while (stack.Count > 0)
                {
                    var (id, completing) = stack.Pop();
                    if (completing)
                    {
                        states[id] = 2;
                        continue;
                    }
                    // Reaching a node still in state 1 closes a cycle. For A→B→A, A is marked 1,
                    // then B is pushed and marked 1, then A is popped again while still in state
                    // 1, and the method throws; a node in state 2 is skipped.
                    if (states.TryGetValue(id, out var state))
                    {
                        if (state == 1) throw new InvalidOperationException("收藏目录中存在循环引用，无法移动或导入/导出该目录；原数据未修改。");
                        continue;
                    }
                    states[id] = 1;
                    stack.Push((id, true));
                    // 子节点逆序压栈，使其按原顺序出栈。
                    var children = childrenOf(id)?.ToArray();
                    if (children != null)
                        for (var i = children.Length - 1; i >= 0; i--)
                            if (!string.IsNullOrEmpty(children[i])) stack.Push((children[i], false));
                }
            }
        }

        /// <summary>
        /// 复制全部节点并将旧 ID 一次性映射到新 ID。未知的子引用和根引用会被丢弃。
        /// </summary>
        public static (List<string> rootIds, Dictionary<string, TItem> items) RegenerateIds<TItem>(
            IEnumerable<string> rootIds,
            IReadOnlyDictionary<string, TItem> items,
            Func<TItem, IEnumerable<string>> childIdsOf,
            Func<string> newId,
            Func<TItem, string, List<string>, TItem> copyWithIds)
        {
            var idMapping = new Dictionary<string, string>();
            // Every old id gets its new id before any copy is made, so child references map
            // correctly whatever the enumeration order; newId must return distinct values, or
            // newItems.Add throws.
            foreach (var oldId in items.Keys) idMapping.Add(oldId, newId());

            var newItems = new Dictionary<string, TItem>();
            foreach (var pair in items)
            {
                var newItemId = idMapping[pair.Key];
                var childIds = MapKnownIds(childIdsOf(pair.Value), idMapping);
                // copyWithIds receives the original item, its new id and its mapped child list;
                // child ids not found among the items are left out.
                newItems.Add(newItemId, copyWithIds(pair.Value, newItemId, childIds));
            }
            return (MapKnownIds(rootIds, idMapping), newItems);
        }

        private static List<string> MapKnownIds(IEnumerable<string> originalIds, IReadOnlyDictionary<string, string> idMapping)
        {
            var result = new List<string>();
            if (originalIds == null) return result;
            foreach (var originalId in originalIds)
            {
                if (idMapping.TryGetValue(originalId, out var mappedId)) result.Add(mappedId);
            }
            return result;
        }
    }
}
