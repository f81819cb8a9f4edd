/*
 * Stores one captured clip row through a host. If the host confirms a match in committed history,
 * that row gets a fresh create time, is saved in place of the capture, and the capture's leftover
 * artifact is discarded; otherwise the capture itself is saved. A copy message follows if the
 * feedback decision asks for it, and the stored row is returned.
 */
using System;

namespace BetterClip.Service.Data {
    public static class ClipCaptureCollection {
        public static TRow Run<TRow>(IClipCaptureCollectionHost<TRow> host, TRow captured)
                where TRow : class {
            if (host == null) throw new ArgumentNullException(nameof(host));
            if (captured == null) throw new ArgumentNullException(nameof(captured));

            var duplicate = host.FindMergeTarget(captured);
            var committed = host.FindCommittedMergeTarget(captured);
            // A local match with no committed counterpart throws instead of saving a second copy.
            if (duplicate != null && committed == null)
                throw new InvalidOperationException("A local duplicate was not confirmed in the committed clip history.");

            var duplicateTarget = committed == null ? default(TRow) : committed.Row;
            var row = duplicateTarget ?? captured;
            if (duplicateTarget != null) host.SetCreateTime(duplicateTarget, DateTime.Now);

            if (committed == null) host.Save(row);
            else host.SaveCommittedMergeTarget(committed);
            if (duplicateTarget != null) host.DiscardMergedCaptureArtifact(captured, duplicateTarget);

            var feedback = host.GetFeedbackDecision();
            if (feedback.ShowCopyMessage) host.ShowCopyMessage(row);
            return row;
        }
    }
}
