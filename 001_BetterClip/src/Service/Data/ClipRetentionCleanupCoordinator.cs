/*
 * Runs one retention pass against a host. It selects the non-pinned rows beyond the host's limit
 * and removes them, unless a large removal still needs acknowledgement. It then cleans images when
 * the host asks for it.
 */
using System;
using System.Threading;

namespace BetterClip.Service.Data;

public sealed class ClipRetentionCleanupCoordinator<TRow>
{
    private int _running;

    public bool Run(
        IClipRetentionCleanupHost<TRow> host,
        bool requireExitBulkAcknowledgement = false,
        bool bulkAcknowledged = false,
        int bulkConfirmThreshold = 10)
    {
        if (host == null) throw new ArgumentNullException(nameof(host));
        // Returns false at once while another run holds the flag, rather than waiting for it; the
        // finally block clears the flag even when the host throws.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return false;
        try
        {
            var max = Math.Max(1, host.GetMaxNonPinnedItems());
            var overflow = ClipRetentionPolicy.SelectOverflow(
                host.GetItems(),
                max,
                host.IsPinned,
                host.GetCreateTime,
                host.GetSubIndex);

            // With the default threshold of 10, 11 overflowing rows are skipped and reported,
            // while 10 are removed; image cleanup runs in either case.
            if (requireExitBulkAcknowledgement && !bulkAcknowledged &&
                overflow.Count > bulkConfirmThreshold)
            {
                host.OnBulkCleanupSkipped(overflow.Count);
            }
            else if (overflow.Count > 0)
            {
                host.Remove(overflow);
                host.OnItemsRemoved(overflow.Count, max);
            }

            if (host.ShouldCleanUpImages())
                host.CleanUpImages();
            return true;
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }
}
