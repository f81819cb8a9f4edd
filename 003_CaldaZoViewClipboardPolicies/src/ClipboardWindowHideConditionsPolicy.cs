namespace CaldaZo.View.Clipboard.Policies;

public static class ClipboardWindowHideConditionsPolicy
{
    /// <summary>
    /// Returns true only when hiding when unfocused is on and the window is neither pinned nor an
    /// owner window.
    /// </summary>
    public static bool CanAutoHide(bool hideWhenUnfocused, bool isPinned, bool isOwnerWindow)
    {
        return hideWhenUnfocused && !isPinned && !isOwnerWindow;
    }
}
