/*
 * Number-key paste targets a visible slot only while search text is empty; search gets focus on
 * show only when neither mode is on.
 */
namespace CaldaZo.View.Clipboard.Policies;

public static class ClipDigitPastePolicy
{
    public static bool ShouldPasteVisibleSlot(bool usingNumberKeyToPaste, string searchText)
    {
        return usingNumberKeyToPaste && string.IsNullOrEmpty(searchText);
    }

    public static bool ShouldFocusSearchOnShow(bool enableNoFocusMode, bool usingNumberKeyToPaste)
    {
        return !enableNoFocusMode && !usingNumberKeyToPaste;
    }
}
