/*
 * Looks for a row that the incoming payload duplicates among at most the first 20 rows of a
 * sequence the caller orders by time, and returns the first match or null. When duplicate copies
 * are allowed, it returns null without reading the sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterClip.Service.Data {
    public static class ClipCaptureDedupePolicy {
        public const int RecentDuplicateScanCount = 20;

        public static TRow FindMergeTarget<TRow, TPayload>(IEnumerable<TRow> recentItemsByTime, TPayload incoming,
                bool allowDuplicateCopy, Func<TRow, TPayload> payloadOf, Func<TPayload, TPayload, bool> equals,
                Func<TRow, bool> shouldSkip = null)
                where TRow : class
                where TPayload : class {
            if (allowDuplicateCopy) return null;
            foreach (var item in recentItemsByTime.Take(RecentDuplicateScanCount)) {
                // Skipped rows still use up the 20-row window, because Take is applied before the
                // skip check.
                if (shouldSkip != null && shouldSkip(item)) continue;
                if (equals(payloadOf(item), incoming)) return item;
            }
            return null;
        }
    }
}
