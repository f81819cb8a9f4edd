/*
 * Decides whether the list should select the newest card: true only when there is no sticky anchor
 * and no selected item's creation time.
 */
using System;
namespace CaldaZo.View.Clipboard.Policies
{
    /// <summary>快速面板列表是否应选中「最新」卡片的判定。</summary>
    public static class ClipListSelectionPolicy
    {
        public static bool ShouldSelectNewestItem(
            DateTime? selectedCreateTime,
            DateTime newestCreateTime,
            bool hasStickyAnchor)
        {
            if (hasStickyAnchor)
                return false;

            if (selectedCreateTime.HasValue)
                return false;

            return true;
        }
    }
}
