/*
 * Maps a row to its displayed number. A non-negative collection index wins and is shown 1-based
 * unless zeroBased is set; otherwise a positive attached index is used unchanged, else 0. For
 * example, (4) gives 5 and (-1, 3) gives 3.
 */
namespace CaldaZo.View.Clipboard.Policies
{
    /// <summary>
    /// 快速面板列表行号的计算。
    /// </summary>
    public static class ClipListDisplayIndexPolicy
    {
        /// <param name="collectionIndex">CollectionView 下标（从 0 起），优先使用</param>
        /// <param name="attachedItemIndex">附加属性 ItemIndex，无附加时为 -1</param>
        public static int ResolveDisplayIndex(int collectionIndex, int attachedItemIndex = -1, bool zeroBased = false)
        {
            if (collectionIndex >= 0)
                return zeroBased ? collectionIndex : collectionIndex + 1;

            if (attachedItemIndex > 0)
                return attachedItemIndex;

            return 0;
        }
    }
}
