/*
 * Turns window and pointer state into fold decisions for the fold hide mode. Evaluate is the core
 * state machine, mapping a ClipFoldInput to None, Expand or Fold through ordered checks;
 * ShouldExpandForPointer and ShouldFoldForPointer run it with fixed inputs. The other predicates
 * reuse the same blocking conditions for auto-hide, auto-fold and pointer-leave handling:
 * dragging, layout busy, an open host overlay, pointer inside, and a caller-supplied UTC time
 * before the expand-hold deadline. The Clamp helpers keep window heights in range. The exception
 * helpers walk InnerException chains to decide which dispatcher exceptions are suppressed.
 */
using System;
namespace CaldaZo.View.Clipboard.Policies
{
    /// <summary>
    /// 窗口折叠状态机的输出命令。
    /// </summary>
    public enum ClipFoldCommand
    {
        None,
        Expand,
        Fold
    }

    /// <summary>
    /// 折叠/展开判定。
    /// </summary>
    public static class ClipWindowFoldPolicy
    {
        /// <summary>展开后保持的时长（ms）。</summary>
        public const int ExpandHoldMs = 800;

        /// <summary>折叠态允许的最小窗口高度。</summary>
        public const double MinFoldedWindowHeight = 56;

        /// <summary>
        /// 折叠模式下由「标题栏高度」推导出的窗口外壳高度。
        /// </summary>
        public const double FoldWindowOuterChromeHeight = 24;

        /// <summary>折叠态允许的最大窗口高度。</summary>
        public const double MaxFoldedWindowHeight = 120;

        /// <summary>展开态最小窗口高度。</summary>
        public const double MinExpandedWindowHeight = 300;

        /// <summary>
        /// 折叠模式下拖拽、指针在窗口内、布局忙、宿主浮层打开或仍在展开保持期内时阻止自动隐藏。
        /// </summary>
        public static bool ShouldBlockAutoHide(
            int hideMode,
            bool pointerInside,
            bool layoutBusy,
            bool hostOverlayOpen,
            DateTime utcNow,
            DateTime expandHoldUntilUtc,
            bool isDragging = false)
            => ClipWindowHideModePolicy.UsesFoldHide(hideMode)
               && (isDragging || pointerInside || layoutBusy || hostOverlayOpen || utcNow < expandHoldUntilUtc);

        /// <summary>
        /// Auto-fold is skipped for the same reasons that block auto-hide, but a user-initiated
        /// fold is never skipped; unlike ShouldBlockAutoHide this does not look at the hide mode.
        /// </summary>
        public static bool ShouldSkipAutoFold(
            bool userInitiated,
            bool pointerInside,
            bool layoutBusy,
            bool hostOverlayOpen,
            DateTime utcNow,
            DateTime expandHoldUntilUtc,
            bool isDragging = false)
            => !userInitiated
               && (isDragging || pointerInside || layoutBusy || hostOverlayOpen || utcNow < expandHoldUntilUtc);

        /// <summary>
        /// Uses the blocking conditions without pointerInside; any one of them, or a current time
        /// before the hold deadline, makes the leave event be ignored.
        /// </summary>
        public static bool ShouldIgnorePointerLeave(
            bool layoutBusy,
            bool hostOverlayOpen,
            DateTime utcNow,
            DateTime expandHoldUntilUtc,
            bool isDragging = false)
            => isDragging || layoutBusy || hostOverlayOpen || utcNow < expandHoldUntilUtc;

        /// <summary>
        /// 折叠/展开状态机（纯逻辑，便于单测）。
        /// </summary>
        public static ClipFoldCommand Evaluate(in ClipFoldInput input)
        {
            // Outside fold mode the state machine never issues a command.
            if (!input.FoldMode)
                return ClipFoldCommand.None;

            // Dragging suppresses every command, including the outside-click fold below.
            if (input.IsDragging)
                return ClipFoldCommand.None;

            // 外侧点击：已钉住或已折叠时不处理；其余情况立即折叠
            if (input.OutsideClick)
            {
                if (input.IsPinned || input.IsFolded)
                    return ClipFoldCommand.None;
                return ClipFoldCommand.Fold;
            }

            // Layout busy is checked after the outside-click branch, so an outside click still
            // folds during layout work while pointer-driven changes wait.
            if (input.LayoutBusy)
                return ClipFoldCommand.None;

            // 鼠标在窗口内或宿主浮层打开 → 展开；再收到 Leave 时不得立刻折叠
            if (input.HostOverlayOpen || input.PointerInside)
            {
                // Expansion is held back while the pointer is inside and the ignore flag is set,
                // unless a host overlay is open, which overrides the flag.
                if (input.IgnorePointerUntilLeave
                    && input.PointerInside
                    && !input.HostOverlayOpen)
                    return ClipFoldCommand.None;

                // Already expanded with the pointer inside or an overlay open: nothing to do.
                if (!input.IsFolded)
                    return ClipFoldCommand.None;
                return ClipFoldCommand.Expand;
            }

            // A pinned window is never folded for pointer absence, and an already folded window
            // needs no command.
            if (input.IsPinned || input.IsFolded)
                return ClipFoldCommand.None;

            // 指针在窗口外：展开保持期内不折叠
            if (input.UtcNow < input.ExpandHoldUntilUtc)
                return ClipFoldCommand.None;

            // Example: fold mode, not dragging, no outside click, not busy, pointer outside, no
            // overlay, not pinned, expanded and hold deadline passed gives Fold.
            return ClipFoldCommand.Fold;
        }

        /// <summary>延时内保持显示时登记的短 Tick 复评。</summary>
        public static bool ShouldScheduleHoldRecheck(DateTime utcNow, DateTime expandHoldUntilUtc)
            => utcNow < expandHoldUntilUtc;

        /// <summary>
        /// Listening requires the window to be visible and a no-focus session to be active.
        /// </summary>
        public static bool ShouldListenForOutsideClick(
            int hideMode,
            bool visible,
            bool noFocusSessionActive,
            bool isPinned = false)
            => visible && noFocusSessionActive;

        /// <summary>
        /// The fold-mode counterpart of ShouldHideOnOutsidePointerDown: the press must fall outside
        /// the host and its overlay, and no panel move may be in progress.
        /// </summary>
        public static bool ShouldFoldOnOutsidePointerDown(
            int hideMode,
            bool inHost,
            bool overHostOverlay,
            bool panelMoveInProgress)
            => ClipWindowHideModePolicy.UsesFoldHide(hideMode)
               && !inHost
               && !overHostOverlay
               && !panelMoveInProgress;

        public static bool ShouldExpandForPointer(int hideMode, bool pointerInside)
        {
            // Builds a folded, unpinned, idle snapshot whose hold is already expired (MinValue),
            // so the result is true only in fold mode with the pointer inside.
            var state = new ClipFoldInput(
                foldMode: ClipWindowHideModePolicy.UsesFoldHide(hideMode),
                outsideClick: false,
                isPinned: false,
                pointerInside: pointerInside,
                hostOverlayOpen: false,
                isFolded: true,
                layoutBusy: false,
                ignorePointerUntilLeave: false,
                utcNow: DateTime.UtcNow,
                expandHoldUntilUtc: DateTime.MinValue,
                isDragging: false);
            return Evaluate(in state) == ClipFoldCommand.Expand;
        }

        public static bool ShouldFoldForPointer(int hideMode, bool isPinned, bool pointerInside)
        {
            // Builds an expanded idle snapshot with an expired hold, so Fold results only in fold
            // mode when the window is not pinned and the pointer is outside.
            var state = new ClipFoldInput(
                foldMode: ClipWindowHideModePolicy.UsesFoldHide(hideMode),
                outsideClick: false,
                isPinned: isPinned,
                pointerInside: pointerInside,
                hostOverlayOpen: false,
                isFolded: false,
                layoutBusy: false,
                ignorePointerUntilLeave: false,
                utcNow: DateTime.UtcNow,
                expandHoldUntilUtc: DateTime.MinValue,
                isDragging: false);
            return Evaluate(in state) == ClipFoldCommand.Fold;
        }

        /// <summary>折叠模式下显式彻底隐藏应走完整隐藏路径。</summary>
        public static bool ShouldFullyHideInsteadOfFold(bool userInitiated)
            => userInitiated;

        /// <summary>限制折叠窗口高度到有效范围（最小 56、最大 120）。</summary>
        public static double ClampFoldedWindowHeight(double height)
        {
            // NaN, infinities and anything below 56 become 56; for example 200 becomes 120 and 80
            // stays 80.
            if (double.IsNaN(height) || double.IsInfinity(height) || height < MinFoldedWindowHeight)
                return MinFoldedWindowHeight;
            return height > MaxFoldedWindowHeight ? MaxFoldedWindowHeight : height;
        }

        public static double FoldedWindowHeightFromHeader(double headerHeight)
        {
            // A header that is NaN, infinite or shorter than the 24-unit chrome is replaced by 32,
            // giving 32 + 24 = 56; a 40-unit header gives 64, and 100 gives 124, which is clamped
            // to 120.
            if (double.IsNaN(headerHeight) || double.IsInfinity(headerHeight) || headerHeight < FoldWindowOuterChromeHeight)
                headerHeight = 32.0;
            return ClampFoldedWindowHeight(headerHeight + FoldWindowOuterChromeHeight);
        }

        /// <summary>展开态高度下限。</summary>
        public static double ClampExpandedWindowHeight(double height)
        {
            // Only a lower bound: NaN, infinities and values under 300 become 300, while larger
            // heights pass unchanged.
            if (double.IsNaN(height) || double.IsInfinity(height) || height < MinExpandedWindowHeight)
                return MinExpandedWindowHeight;
            return height;
        }

        public static bool IsNonNegativeViewportException(Exception error)
        {
            // Walks the exception and every inner exception; a match needs an ArgumentException,
            // or a subclass of it, whose message contains one of the non-negative wording markers.
            for (var current = error; current != null; current = current.InnerException)
            {
                if (current is ArgumentException && IsNonNegativeHeightMessage(current.Message))
                    return true;
            }

            return false;
        }

        public static bool ShouldSuppressPluginDispatcherCrash(Exception error)
        {
            if (error == null)
                return false;

            // Viewport height errors are suppressed whatever their origin.
            if (IsNonNegativeViewportException(error))
                return true;

            for (var current = error; current != null; current = current.InnerException)
            {
                // Exception.ToString includes the message and stack trace, so a marker appearing
                // in any stack frame along the chain is enough to suppress.
                if (IsPluginOriginMarker(current.ToString()))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Ordinal, case-sensitive substring checks against a fixed marker list.
        /// </summary>
        private static bool IsPluginOriginMarker(string text)
            => text.IndexOf("CaldaZo", StringComparison.Ordinal) >= 0
               || text.IndexOf("BetterClip", StringComparison.Ordinal) >= 0
               || text.IndexOf("ClipboardFloatOrb", StringComparison.Ordinal) >= 0
               || text.IndexOf("FontAwesome5", StringComparison.Ordinal) >= 0;

        /// <summary>
        /// Matches localized or English wording; the English phrases ignore case, while the
        /// localized marker is compared ordinally.
        /// </summary>
        private static bool IsNonNegativeHeightMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
                return false;

            return message.IndexOf("非负", StringComparison.Ordinal) >= 0
                || message.IndexOf("non-negative", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("must be greater than or equal to zero", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
