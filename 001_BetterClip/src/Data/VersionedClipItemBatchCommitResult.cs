/*
 * Immutable result of a batch commit. It is either a success carrying next tokens keyed by string,
 * or a conflict naming one id. Only the two factories create it, and the constructor wraps the
 * given dictionary in a read-only view without copying it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BetterClip.Data {
    public sealed class VersionedClipItemBatchCommitResult {
        private VersionedClipItemBatchCommitResult(bool succeeded, string conflictId, Dictionary<string, string> nextTokens) {
            Succeeded = succeeded;
            ConflictId = conflictId;
            NextTokens = new ReadOnlyDictionary<string, string>(nextTokens);
        }
        public bool Succeeded { get; }
        public string ConflictId { get; }
        public IReadOnlyDictionary<string, string> NextTokens { get; }
        internal static VersionedClipItemBatchCommitResult Committed(Dictionary<string, string> tokens) {
            return new VersionedClipItemBatchCommitResult(true, null, tokens);
        }
        /// <summary>
        /// A conflict gets an empty token map rather than null, so callers can read NextTokens
        /// without a null check.
        /// </summary>
        internal static VersionedClipItemBatchCommitResult Conflict(string id) {
            return new VersionedClipItemBatchCommitResult(false, id, new Dictionary<string, string>());
        }
    }
}
