namespace CaldaZo.View.Clipboard.Policies;

public static class ClipboardWindowHideConditionsPolicy
{
    /// <summary>
    /// Returns true only when all three flags are false.
    /// </summary>
    public static bool CanAutoHide(bool hideWhenUnfocused, bool isPinned, bool isOwnerWindow)
    {
        return !hideWhenUnfocused && !isPinned && !isOwnerWindow;
    }
}
