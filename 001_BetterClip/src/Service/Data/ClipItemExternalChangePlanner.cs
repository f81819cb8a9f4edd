/*
 * Compares the clip_item rows found in the database with a baseline of row tokens. From that it
 * plans which rows to upsert and which ids to delete, and it leaves locally pending ids untouched.
 * Malformed input on either side aborts the plan rather than producing a partial one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BetterClip.Data;

namespace BetterClip.Service.Data
{
    public static class ClipItemExternalChangePlanner
    {
        public static ClipItemExternalChangePlan Plan(
            IReadOnlyDictionary<string, string> observedTokens,
            IEnumerable<VersionedClipItemRow> databaseRows,
            ISet<string> locallyPendingIds)
        {
            if (observedTokens == null) throw new ArgumentNullException(nameof(observedTokens));
            if (databaseRows == null) throw new ArgumentNullException(nameof(databaseRows));
            if (locallyPendingIds == null) throw new ArgumentNullException(nameof(locallyPendingIds));

            var latest = new Dictionary<string, VersionedClipItemRow>(StringComparer.Ordinal);
            foreach (var row in databaseRows)
            {
                // Each row needs a non-blank Id and a token of exactly 32 hex digits, and a
                // repeated Id makes the whole snapshot invalid.
                if (row == null || string.IsNullOrWhiteSpace(row.Id) || !IsValidToken(row.RowToken))
                    throw new System.IO.InvalidDataException("The external clip_item snapshot contains an invalid row.");
                if (latest.ContainsKey(row.Id))
                    throw new System.IO.InvalidDataException("The external clip_item snapshot repeats row " + row.Id + ".");
                latest.Add(row.Id, row);
            }
            foreach (var token in observedTokens)
            {
                if (string.IsNullOrWhiteSpace(token.Key) || !IsValidToken(token.Value))
                    throw new System.IO.InvalidDataException("The local clip_item token baseline is invalid.");
            }

            // A row is upserted when its id is new or its token differs by ordinal comparison, so
            // a token that changes only in letter case still counts as changed. For example,
            // observed {a: T1, b: T2} against rows {a: T1, c: T3} gives upserts [c] and deletes
            // [b].
            var upserts = latest.Values
                .Where(row => !locallyPendingIds.Contains(row.Id) &&
                    (!observedTokens.TryGetValue(row.Id, out var known) ||
                    !string.Equals(known, row.RowToken, StringComparison.Ordinal)))
                .OrderBy(row => row.Id, StringComparer.Ordinal)
                .ToArray();
            // Ids absent from the snapshot are deleted unless a local change is pending for them.
            // Both lists are sorted by ordinal id, so the same input always yields the same plan.
            var deletes = observedTokens.Keys
                .Where(id => !locallyPendingIds.Contains(id) &&
                    !latest.ContainsKey(id))
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray();
            return new ClipItemExternalChangePlan(upserts, deletes);
        }

        private static bool IsValidToken(string token)
        {
            // Uri.IsHexDigit accepts both upper- and lower-case hex digits.
            return token != null && token.Length == 32 && token.All(Uri.IsHexDigit);
        }
    }

    public sealed class ClipItemExternalChangePlan
    {
        internal ClipItemExternalChangePlan(
            IReadOnlyList<VersionedClipItemRow> upserts,
            IReadOnlyList<string> deletes)
        {
            Upserts = upserts;
            Deletes = deletes;
        }

        public IReadOnlyList<VersionedClipItemRow> Upserts { get; }
        public IReadOnlyList<string> Deletes { get; }
    }

    public readonly struct ClipListFacts
    {
        public ClipListFacts(bool isTop, DateTime createTime, DateTime accessTime, int subIndex)
        {
            IsTop = isTop;
            CreateTime = createTime;
            AccessTime = accessTime;
            SubIndex = subIndex;
        }

        public bool IsTop { get; }
        public DateTime CreateTime { get; }
        public DateTime AccessTime { get; }
        public int SubIndex { get; }
    }
}
