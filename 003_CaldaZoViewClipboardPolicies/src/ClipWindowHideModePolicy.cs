/*
 * Names the four integer hide modes and derives per-mode behavior from them. Each Uses check
 * compares against one constant, so a value outside 0 to 3 matches none of them. ShouldOwnDismiss,
 * ShouldClearFoldedLayoutOnModeApply and ShouldExitOrbHostOnModeApply are negations, so they
 * return true for such values. ClipWindowTogglePolicy decides whether a show or toggle request
 * should show the window.
 */
namespace CaldaZo.View.Clipboard.Policies
{
    /// <summary>窗口隐藏模式（与插件配置整数值一致）。</summary>
    public static class ClipWindowHideModePolicy
    {
        public const int Normal = 0;
        public const int FloatingOrb = 1;
        public const int EdgeHide = 2;
        public const int Fold = 3;

        public static bool UsesFloatingOrb(int hideMode) => hideMode == FloatingOrb;
        public static bool UsesEdgeHide(int hideMode) => hideMode == EdgeHide;
        public static bool UsesFoldHide(int hideMode) => hideMode == Fold;
        public static bool UsesNormalHide(int hideMode) => hideMode == Normal;

        /// <summary>
        /// In orb mode, hiding enters the orb unless the user hid a pinned window: pinned and
        /// user-initiated gives false, and every other combination gives true.
        /// </summary>
        public static bool ShouldEnterOrbOnHide(int hideMode, bool isPinned, bool userInitiated) =>
            UsesFloatingOrb(hideMode) && (!userInitiated || !isPinned);

        public static bool ShouldFoldInsteadOfHide(int hideMode) => UsesFoldHide(hideMode);

        /// <summary>边缘吸附模式下登记贴边隐藏。</summary>
        public static bool ShouldRegisterEdgeHide(int hideMode) => UsesEdgeHide(hideMode);

        /// <summary>非边缘吸附模式时由插件自行处理关闭。</summary>
        public static bool ShouldOwnDismiss(int hideMode) => !UsesEdgeHide(hideMode);

        public static bool ShouldClearFoldedLayoutOnModeApply(int hideMode) => !UsesFoldHide(hideMode);

        public static bool ShouldExitOrbHostOnModeApply(int hideMode) => !UsesFloatingOrb(hideMode);
    }

    /// <summary>为 true 时表示本次切换应展示窗口。</summary>
    public static class ClipWindowTogglePolicy
    {
        public static bool ShouldShow(
            bool toggleRequested,
            bool isVisible,
            bool isOrbHostMode,
            bool isFolded = false)
        {
            // A request that is not a toggle always shows; a toggle shows when the window is
            // hidden, folded or hosted in the orb, and hides it otherwise.
            if (!toggleRequested)
                return true;

            // 折叠态虽然可见，切换时仍应展示。
            return isOrbHostMode || !isVisible || isFolded;
        }
    }
}
