/*
 * Chooses between one combined data object and sequential pasting when several clip items are
 * pasted at once, validating its arguments before deciding.
 */
using System;
using System.Collections.Generic;
#nullable disable

namespace BetterClip.Model.Clip
{
    public static class ClipMultiPastePolicy
    {
        /// <summary>
        /// Only called for two or more items. ClipHost always combines; Legacy needs one combinability
        /// flag per item.
        /// </summary>
        public static ClipMultiPasteMode Decide(
            ClipMultiPasteHost host,
            bool isImTarget,
            int itemCount,
            IReadOnlyList<bool> legacyCombinableItems = null)
        {
            if (itemCount < 2) throw new ArgumentOutOfRangeException(nameof(itemCount));

            // ClipHost returns before the flags are checked, so for that host they may be null or
            // of any length.
            if (host == ClipMultiPasteHost.ClipHost) return ClipMultiPasteMode.CombinedDataObject;
            if (host != ClipMultiPasteHost.Legacy) throw new ArgumentOutOfRangeException(nameof(host));

            if (legacyCombinableItems == null || legacyCombinableItems.Count != itemCount)
            {
                throw new ArgumentException(
                    "A classification is required for every legacy item.",
                    nameof(legacyCombinableItems));
            }

            // IM targets combine only after the flag list has passed validation.
            if (isImTarget) return ClipMultiPasteMode.CombinedDataObject;

            // Example: flags true, false, true give Sequential; all true gives CombinedDataObject.
            foreach (var combinable in legacyCombinableItems)
            {
                if (!combinable) return ClipMultiPasteMode.Sequential;
            }

            return ClipMultiPasteMode.CombinedDataObject;
        }
    }
}
