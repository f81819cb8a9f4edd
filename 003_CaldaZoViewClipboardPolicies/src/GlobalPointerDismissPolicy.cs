/*
 * Classifies a global pointer press into a focus action. The input is a
 * GlobalPointerDismissSnapshot, a read-only struct the caller fills. Evaluate checks in a fixed
 * order and the first match decides. The order is: the no-focus show grace period, then presses
 * over a host overlay, then presses inside the host window tree, then presses anywhere else. The
 * struct holds only the values passed to its constructor.
 */
using System;
namespace CaldaZo.View.Clipboard.Policies
{
    public enum GlobalPointerDismissAction
    {
        IgnoreDuringGrace,
        EngageOrbPanelInteractionFocus,
        EngagePanelInteractionFocus,
        KeepFakeFocus,
        EngagePanelMoveFocus,
        ClearFakeFocusForAutoHide,
    }

    /// <summary>全局指针按下时的状态快照。</summary>
    public readonly struct GlobalPointerDismissSnapshot
    {
        public GlobalPointerDismissSnapshot(
            DateTime utcNow,
            DateTime noFocusShowGraceUntilUtc,
            bool isOverHostOverlay,
            bool isOrbPanelOpen,
            bool isInHostTree,
            bool isPanelMoveInProgress)
        {
            UtcNow = utcNow;
            NoFocusShowGraceUntilUtc = noFocusShowGraceUntilUtc;
            IsOverHostOverlay = isOverHostOverlay;
            IsOrbPanelOpen = isOrbPanelOpen;
            IsInHostTree = isInHostTree;
            IsPanelMoveInProgress = isPanelMoveInProgress;
        }

        public DateTime UtcNow { get; }
        public DateTime NoFocusShowGraceUntilUtc { get; }
        public bool IsOverHostOverlay { get; }
        public bool IsOrbPanelOpen { get; }
        public bool IsInHostTree { get; }
        public bool IsPanelMoveInProgress { get; }
    }

    /// <summary>全局指针按下时的焦点处理判定。</summary>
    public static class GlobalPointerDismissPolicy
    {
        public static GlobalPointerDismissAction Evaluate(in GlobalPointerDismissSnapshot snapshot)
        {
            // During grace every other flag is ignored; the comparison is strict, so a press
            // exactly at the deadline is no longer in grace.
            if (snapshot.UtcNow < snapshot.NoFocusShowGraceUntilUtc)
                return GlobalPointerDismissAction.IgnoreDuringGrace;

            if (snapshot.IsOverHostOverlay)
            {
                // Overlay presses engage interaction focus, choosing the orb variant when the orb
                // panel is open.
                return snapshot.IsOrbPanelOpen
                    ? GlobalPointerDismissAction.EngageOrbPanelInteractionFocus
                    : GlobalPointerDismissAction.EngagePanelInteractionFocus;
            }

            if (snapshot.IsInHostTree)
            {
                // Inside the host tree, a panel move engages move focus; otherwise the existing
                // fake focus is kept.
                return snapshot.IsPanelMoveInProgress
                    ? GlobalPointerDismissAction.EngagePanelMoveFocus
                    : GlobalPointerDismissAction.KeepFakeFocus;
            }

            // Outside the host, an active panel move also returns IgnoreDuringGrace, so the press
            // is handled like one in grace; otherwise fake focus is cleared so auto-hide can
            // proceed.
            return snapshot.IsPanelMoveInProgress
                ? GlobalPointerDismissAction.IgnoreDuringGrace
                : GlobalPointerDismissAction.ClearFakeFocusForAutoHide;
        }
    }
}
