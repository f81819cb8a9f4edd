/*
 * Unit tests for the clipboard window's show, hide and dismiss policies. They cover hide modes and
 * toggling, auto-hide blocking for the main window and the orb panel, the classification of global
 * pointer-downs, host deactivation and hit tests, keyboard routing for the no-focus window,
 * low-level keyboard pass-through, the geometry of the orb-docked panel, and list numbering and
 * digit paste. Each case builds plain inputs or snapshots and calls static policy methods. Window
 * relations are supplied as small lambdas, so the tests need no real windows.
 */
using System;
using Xunit;

namespace CaldaZo.View.Clipboard.Policies.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Now is the evaluation time. Later, one second ahead, serves as a grace deadline that has
        /// not yet passed.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime Later = Now.AddSeconds(1);

        [Fact]
        public void C5_HideModesAndToggle()
        {
            // Entering the orb on hide needs FloatingOrb mode with the second flag set and the
            // third clear.
            Assert.True(ClipWindowHideModePolicy.ShouldEnterOrbOnHide(ClipWindowHideModePolicy.FloatingOrb, true, false));
            Assert.False(ClipWindowHideModePolicy.ShouldEnterOrbOnHide(ClipWindowHideModePolicy.FloatingOrb, true, true));
            Assert.False(ClipWindowHideModePolicy.ShouldEnterOrbOnHide(ClipWindowHideModePolicy.Normal, false, false));
            Assert.True(ClipWindowHideModePolicy.ShouldFoldInsteadOfHide(ClipWindowHideModePolicy.Fold));
            Assert.False(ClipWindowHideModePolicy.ShouldOwnDismiss(ClipWindowHideModePolicy.EdgeHide));
            // Applying a mode resets leftovers from other modes: Normal clears the folded layout
            // and EdgeHide leaves the orb host.
            Assert.True(ClipWindowHideModePolicy.ShouldClearFoldedLayoutOnModeApply(ClipWindowHideModePolicy.Normal));
            Assert.True(ClipWindowHideModePolicy.ShouldExitOrbHostOnModeApply(ClipWindowHideModePolicy.EdgeHide));

            // With the first argument false the toggle shows the window. With it true the toggle
            // hides, unless the window is folded or the third argument is set, in which case it
            // shows.
            Assert.True(ClipWindowTogglePolicy.ShouldShow(false, true, false));
            Assert.False(ClipWindowTogglePolicy.ShouldShow(true, true, false));
            Assert.True(ClipWindowTogglePolicy.ShouldShow(true, true, false, isFolded: true));
            Assert.True(ClipWindowTogglePolicy.ShouldShow(true, true, true));
            // Auto-hide is allowed only for the first combination; clearing the first flag or
            // setting the third forbids it.
            Assert.True(ClipboardWindowHideConditionsPolicy.CanAutoHide(true, false, false));
            Assert.False(ClipboardWindowHideConditionsPolicy.CanAutoHide(false, false, false));
            Assert.False(ClipboardWindowHideConditionsPolicy.CanAutoHide(true, false, true));
        }

        /// <summary>
        /// Snapshot helper at Now. A null grace becomes DateTime.MinValue, an already expired grace
        /// period.
        /// </summary>
        private static bool Block(bool noFocus, bool active = false, bool orbOpen = false, bool fake = false,
            bool engaged = false, DateTime? grace = null, bool orbBlocks = false)
            => ClipboardAutoHidePolicy.ShouldBlockAutoHide(new ClipboardAutoHideSnapshot(
                Now, noFocus, active, orbOpen, fake, engaged, grace ?? DateTime.MinValue, orbBlocks));

        [Fact]
        public void C7_AutoHideAndDismiss()
        {
            // A grace deadline still in the future blocks auto-hide.
            Assert.True(Block(true, grace: Later));
            Assert.True(Block(false, active: true));
            // The rules differ by focus style. A normal window is held by real activation but not
            // by fake focus, while a no-focus window is held by fake focus but not by activation.
            Assert.False(Block(false, fake: true));
            Assert.True(Block(true, fake: true));
            Assert.False(Block(true, active: true));
            // An open orb blocks only when the orb-blocks flag says so.
            Assert.True(Block(false, orbOpen: true, orbBlocks: true));
            // With the orb open, fake focus alone does not hold a no-focus window; it needs the
            // engaged flag as well.
            Assert.False(Block(true, orbOpen: true, fake: true));
            Assert.True(Block(true, orbOpen: true, fake: true, engaged: true));

            // Own dismissal is never run synchronously from hide sync, and dismiss evaluation
            // cannot be entered while its argument is true.
            Assert.False(ClipWindowDismissPolicy.AllowsSynchronousOwnDismissFromHideSync);
            Assert.False(ClipWindowDismissPolicy.CanEnterDismissEvaluation(true));
            // EdgeHide is re-evaluated during hide sync unless the third argument is set.
            Assert.True(ClipWindowDismissPolicy.ShouldReevaluateEdgeHideDuringHideSync(ClipWindowHideModePolicy.EdgeHide, true, false));
            Assert.False(ClipWindowDismissPolicy.ShouldReevaluateEdgeHideDuringHideSync(ClipWindowHideModePolicy.EdgeHide, true, true));
            // Only Normal mode hides on an outside pointer-down. Fold and EdgeHide leave it to
            // their own policies, and a true first flag prevents the hide.
            Assert.True(ClipWindowDismissPolicy.ShouldHideOnOutsidePointerDown(ClipWindowHideModePolicy.Normal, false, false, false));
            Assert.False(ClipWindowDismissPolicy.ShouldHideOnOutsidePointerDown(ClipWindowHideModePolicy.Fold, false, false, false));
            Assert.False(ClipWindowDismissPolicy.ShouldHideOnOutsidePointerDown(ClipWindowHideModePolicy.EdgeHide, false, false, false));
            Assert.False(ClipWindowDismissPolicy.ShouldHideOnOutsidePointerDown(ClipWindowHideModePolicy.Normal, true, false, false));
        }

        /// <summary>
        /// Rows read as a decision order. Grace ignores the pointer-down; an overlay engages the
        /// orb panel or the plain panel, depending on whether the orb is open; a press in the host
        /// either starts a move or keeps fake focus; anything else clears fake focus so auto-hide
        /// can run. A move outside the host is ignored.
        /// </summary>
        [Theory]
        [InlineData(true, false, false, false, false, GlobalPointerDismissAction.IgnoreDuringGrace)]
        [InlineData(false, true, true, false, false, GlobalPointerDismissAction.EngageOrbPanelInteractionFocus)]
        [InlineData(false, true, false, true, false, GlobalPointerDismissAction.EngagePanelInteractionFocus)]
        [InlineData(false, false, false, true, true, GlobalPointerDismissAction.EngagePanelMoveFocus)]
        [InlineData(false, false, false, true, false, GlobalPointerDismissAction.KeepFakeFocus)]
        [InlineData(false, false, false, false, true, GlobalPointerDismissAction.IgnoreDuringGrace)]
        [InlineData(false, false, false, false, false, GlobalPointerDismissAction.ClearFakeFocusForAutoHide)]
        public void C7_GlobalPointerDismiss(bool inGrace, bool overlay, bool orbOpen, bool inHost, bool moving, GlobalPointerDismissAction expected)
        {
            // Outside grace the deadline equals Now, so a deadline at the current instant counts
            // as expired.
            var snapshot = new GlobalPointerDismissSnapshot(Now, inGrace ? Later : Now, overlay, orbOpen, inHost, moving);
            Assert.Equal(expected, GlobalPointerDismissPolicy.Evaluate(snapshot));
        }

        [Fact]
        public void C7_DeactivationAndHostHits()
        {
            // Clearing fake focus on deactivate needs the first flag. The last flag prevents it
            // unless the second flag is also set, and a deadline still ahead (Later) prevents it
            // too.
            Assert.True(HostDeactivatedPolicy.ShouldClearFakeFocusOnDeactivate(true, false, false, false, Now, Now, false));
            Assert.True(HostDeactivatedPolicy.ShouldClearFakeFocusOnDeactivate(true, true, false, false, Now, Now, true));
            Assert.False(HostDeactivatedPolicy.ShouldClearFakeFocusOnDeactivate(true, false, false, false, Now, Now, true));
            Assert.False(HostDeactivatedPolicy.ShouldClearFakeFocusOnDeactivate(true, true, false, false, Now, Later, false));
            Assert.False(HostDeactivatedPolicy.ShouldClearFakeFocusOnDeactivate(false, true, false, false, Now, Now, false));

            // Fake window tree: window 2 is a child of 1, windows 1 and 3 share root 9, and every
            // other window has root 0.
            Func<nint, nint, bool> child = (parent, c) => parent == 1 && c == 2;
            Func<nint, nint> root = h => h == 3 || h == 1 ? 9 : 0;
            // A zero host is never hit, even when the final delegate returns true.
            Assert.False(HostPointerHitPolicy.IsHostHit(0, 1, child, root, () => true));
            // With no hit window (0) the result here is true, where the final delegate returns
            // true.
            Assert.True(HostPointerHitPolicy.IsHostHit(1, 0, child, root, () => true));
            // A direct child of the host, or a window with the same root (3 and 1 both have root
            // 9), counts as a hit without the delegate.
            Assert.True(HostPointerHitPolicy.IsHostHit(1, 2, child, root, () => false));
            Assert.True(HostPointerHitPolicy.IsHostHit(1, 3, child, root, () => false));
            // Window 4 has root 0, which differs from the host's 9, so it misses even though the
            // delegate returns true; a known hit window is judged by the tree alone.
            Assert.False(HostPointerHitPolicy.IsHostHit(1, 4, child, root, () => true));
        }

        [Fact]
        public void C8_NoFocusKeyboardRouting()
        {
            // A handle equal to the target, a zero handle or a true third argument keeps the
            // binding. Otherwise the fourth argument chooses between Rebind and Release.
            Assert.Equal(NoFocusKeyboardTargetAction.Keep, NoFocusKeyboardTargetPolicy.Evaluate((IntPtr)5, 5, false, false));
            Assert.Equal(NoFocusKeyboardTargetAction.Keep, NoFocusKeyboardTargetPolicy.Evaluate(IntPtr.Zero, 5, false, false));
            Assert.Equal(NoFocusKeyboardTargetAction.Keep, NoFocusKeyboardTargetPolicy.Evaluate((IntPtr)6, 5, true, false));
            Assert.Equal(NoFocusKeyboardTargetAction.Rebind, NoFocusKeyboardTargetPolicy.Evaluate((IntPtr)6, 5, false, true));
            Assert.Equal(NoFocusKeyboardTargetAction.Release, NoFocusKeyboardTargetPolicy.Evaluate((IntPtr)6, 5, false, false));
            // Releasing on an outside right-click needs the second argument false.
            Assert.True(NoFocusKeyboardTargetPolicy.ShouldReleaseOnOutsideRightClick(true, false, false));
            Assert.False(NoFocusKeyboardTargetPolicy.ShouldReleaseOnOutsideRightClick(true, true, false));
        }

        [Fact]
        public void C8_PassThroughForHostOwnedAndChildWindows()
        {
            // Host 10 with child 11. getWindow reports host 10 as the owner of window 12 and
            // returns zero for every other window and query.
            const int host = 10;
            Func<nint, nint, bool> isChild = (parent, c) => parent == host && c == 11;
            Func<IntPtr, uint, IntPtr> getWindow = (h, cmd) =>
                cmd == LowLevelKeyboardPassThroughPolicy.GwOwner && h == (IntPtr)12 ? (IntPtr)host : IntPtr.Zero;
            bool Pass(int fg, int session = 99, bool defer = false) =>
                LowLevelKeyboardPassThroughPolicy.ShouldPassThroughToForeground(host, (IntPtr)fg, session, isChild, getWindow, defer);

            // A zero host always passes through, even when the foreground equals the session
            // value.
            Assert.True(LowLevelKeyboardPassThroughPolicy.ShouldPassThroughToForeground(0, (IntPtr)5, 5, isChild, getWindow, false));
            // A window owned by the host passes through, but the host itself does not.
            Assert.True(Pass(12));
            Assert.False(Pass(host));
            // The host's child passes through when the defer flag is set.
            Assert.True(Pass(11, defer: true));
            // An unrelated foreground window passes through unless it equals the session value,
            // which is 99 by default.
            Assert.False(Pass(20, session: 20));
            Assert.True(Pass(20));
        }

        [Fact]
        public void C9_OrbAndPanelPlacement()
        {
            // Worked example: 152 is the orb's right edge 148 plus a 4-unit gap. Top 224 centres
            // the 600-high panel on the orb centre 524, since 524 - 300 = 224.
            var work = new DipRect(0, 0, 1920, 1040);
            var orb = new DipRect(100, 500, 48, 48);
            var right = ClipboardOrbDockPlacement.ComputeDockedLayout(orb, 400, 600, work);
            Assert.Equal(ClipboardOrbDockSide.Right, right.Side);
            Assert.Equal((152.0, 224.0), (right.PanelRect.Left, right.PanelRect.Top));

            // On the left side the panel ends the same gap before the orb: 1800 - 4 - 400 = 1396.
            var left = ClipboardOrbDockPlacement.ComputeDockedLayout(new DipRect(1800, 500, 48, 48), 400, 600, work);
            Assert.Equal(ClipboardOrbDockSide.Left, left.Side);
            Assert.Equal((1396.0, 224.0), (left.PanelRect.Left, left.PanelRect.Top));

            // Mapping back from the panel gives the right dock side and an orb window top of 492,
            // which is 32 above the panel's vertical centre 524.
            var anchor = ClipboardOrbDockPlacement.ComputeOrbWindowPositionFromPanel(right.PanelRect, work);
            Assert.Equal(ClipboardOrbDockSide.Right, anchor.DockSide);
            Assert.Equal((84.0, 492.0), (anchor.OrbWindowLeft, anchor.OrbWindowTop));

            // The bridge fills the gap from the orb's right edge 148 to the panel's left edge 152
            // over the panel's full height, so a pointer crossing at (150, 524) stays inside.
            var bridge = ClipboardOrbDockPlacement.ComputeBridgeRect(orb, right.PanelRect, ClipboardOrbDockSide.Right, 4);
            Assert.Equal((148.0, 224.0, 4.0, 600.0), (bridge.Left, bridge.Top, bridge.Width, bridge.Height));
            Assert.True(bridge.Contains(150, 524));
        }

        [Fact]
        public void C9_ScreenEdgesAndOrbPanelAutoHide()
        {
            var work = new DipRect(0, 0, 800, 600);
            // Fits neither side: the side whose unclamped panel shows more, then clamped.
            var wide = ClipboardOrbDockPlacement.ComputeDockedLayout(new DipRect(700, 0, 48, 48), 780, 700, work);
            Assert.Equal((ClipboardOrbDockSide.Left, 0.0, 0.0), (wide.Side, wide.PanelRect.Left, wide.PanelRect.Top));
            // The right side (1052 to 1652) overflows the work area, which ends at 1300; the left
            // side fits at 1000 - 4 - 600 = 396. The centred top, 424 - 400 = 24, is clamped up to
            // the work-area top, 50.
            var tall = ClipboardOrbDockPlacement.ComputeDockedLayout(new DipRect(1000, 400, 48, 48), 600, 800, new DipRect(100, 50, 1200, 700));
            Assert.Equal((ClipboardOrbDockSide.Left, 396.0, 50.0), (tall.Side, tall.PanelRect.Left, tall.PanelRect.Top));
            // The left side gives -100 - 4 - 200 = -304, clamped to 0. The centred top, 604 - 50 =
            // 554, is clamped to 600 - 100 = 500 so the panel stays within the bottom edge.
            var clamped = ClipboardOrbDockPlacement.ComputePanelPosition(new DipRect(-100, 580, 48, 48), 200, 100, work, ClipboardOrbDockSide.Left);
            Assert.Equal((0.0, 500.0), (clamped.Left, clamped.Top));
            // A zero-width panel still yields a right-docked orb position inside the work area.
            var fallback = ClipboardOrbDockPlacement.ComputeOrbWindowPositionFromPanel(new DipRect(0, 0, 0, 10), work);
            Assert.Equal((ClipboardOrbDockSide.Right, 712.0, 456.0), (fallback.DockSide, fallback.OrbWindowLeft, fallback.OrbWindowTop));
            // On the left side the bridge runs from the panel's right edge 496 (296 + 200) to the
            // orb at 500. It covers the orb's full 48-unit height, since the 20-unit panel lies
            // within it.
            var leftBridge = ClipboardOrbDockPlacement.ComputeBridgeRect(new DipRect(500, 0, 48, 48), new DipRect(296, 10, 200, 20), ClipboardOrbDockSide.Left, 4);
            Assert.Equal((496.0, 0.0, 4.0, 48.0), (leftBridge.Left, leftBridge.Top, leftBridge.Width, leftBridge.Height));

            // Defaults describe a visible panel opened from the orb with nothing holding it, which
            // is the one case that may auto-hide.
            bool Block(bool fromOrb = true, bool visible = true, DateTime? grace = null, bool moving = false,
                bool overlay = false, bool inPanel = false, bool inBridge = false)
                => OrbPanelAutoHidePolicy.ShouldBlockAutoHide(new OrbPanelAutoHideSnapshot(
                    Now, fromOrb, visible, grace ?? DateTime.MinValue, moving, overlay, inPanel, isPointerInBridge: inBridge));
            // Each single condition blocks: a panel not opened from the orb, a hidden panel, a
            // pending grace, a move, an overlay or the pointer over the bridge.
            Assert.True(Block(fromOrb: false));
            Assert.True(Block(visible: false));
            Assert.True(Block(grace: Later));
            Assert.True(Block(moving: true));
            Assert.True(Block(overlay: true));
            Assert.True(Block(inBridge: true));
            Assert.False(Block());
        }

        [Fact]
        public void C10_RowNumberNewestSelectionAndDigitPaste()
        {
            // Indexes are one-based by default: 0 shows as 1, or as 0 with zeroBased. A negative
            // index returns the second argument unchanged.
            Assert.Equal(1, ClipListDisplayIndexPolicy.ResolveDisplayIndex(0));
            Assert.Equal(0, ClipListDisplayIndexPolicy.ResolveDisplayIndex(0, zeroBased: true));
            Assert.Equal(7, ClipListDisplayIndexPolicy.ResolveDisplayIndex(-1, 7));
            Assert.Equal(0, ClipListDisplayIndexPolicy.ResolveDisplayIndex(-1, 0));
            // The newest item is selected only when the first value is null and the flag is false.
            Assert.True(ClipListSelectionPolicy.ShouldSelectNewestItem(null, Now, false));
            Assert.False(ClipListSelectionPolicy.ShouldSelectNewestItem(Now, Now, false));
            Assert.False(ClipListSelectionPolicy.ShouldSelectNewestItem(null, Now, true));
            // Digit keys paste a visible slot only while the search text is empty, so digits typed
            // into a search are not taken as paste commands.
            Assert.True(ClipDigitPastePolicy.ShouldPasteVisibleSlot(true, ""));
            Assert.False(ClipDigitPastePolicy.ShouldPasteVisibleSlot(true, "1"));
            // Search gets focus on show only when both flags are false.
            Assert.True(ClipDigitPastePolicy.ShouldFocusSearchOnShow(false, false));
            Assert.False(ClipDigitPastePolicy.ShouldFocusSearchOnShow(false, true));
        }
    }
}
