/*
 * Decides whether auto-hide is held off, checking in order: a grace period after showing, then an
 * open orb panel, then focus. The orb-panel rule is identical in both modes; only the final test
 * differs, window activation without no-focus mode, host fake focus with it.
 */
namespace CaldaZo.View.Clipboard.Policies;

public static class ClipboardAutoHidePolicy
{
    public static bool ShouldBlockAutoHide(in ClipboardAutoHideSnapshot snapshot)
    {
        if (snapshot.UtcNow < snapshot.NoFocusShowGraceUntilUtc)
        {
            return true;
        }

        if (!snapshot.EnableNoFocusMode)
        {
            if (snapshot.IsOrbPanelOpen)
            {
                if (snapshot.OrbPanelBlocksAutoHide)
                {
                    return true;
                }

                return snapshot.OrbPanelInteractionEngaged && snapshot.HasHostFakeFocus;
            }

            return snapshot.IsActive;
        }

        if (snapshot.IsOrbPanelOpen)
        {
            if (snapshot.OrbPanelBlocksAutoHide)
            {
                return true;
            }

            return snapshot.OrbPanelInteractionEngaged && snapshot.HasHostFakeFocus;
        }

        return snapshot.HasHostFakeFocus;
    }
}
