/*
 * Supplies the window's self-dismiss rules, built on the hide-mode checks in
 * ClipWindowHideModePolicy. Outside-pointer hiding applies only in modes where the window
 * dismisses itself and does not fold. The press must also land outside the host and its overlay
 * while no panel move is running.
 */
namespace CaldaZo.View.Clipboard.Policies
{
    /// <summary>窗口自行关闭相关的判定。</summary>
    public static class ClipWindowDismissPolicy
    {
        public const int PollIntervalMs = 50;

        public static bool AllowsSynchronousOwnDismissFromHideSync => false;

        /// <summary>
        /// Acts as a reentrancy guard: a new evaluation may start only when none is running.
        /// </summary>
        public static bool CanEnterDismissEvaluation(bool alreadyEvaluating)
            => !alreadyEvaluating;

        /// <summary>
        /// 边缘吸附模式下，窗口可见且未阻止自动隐藏时重新评估贴边隐藏。
        /// </summary>
        public static bool ShouldReevaluateEdgeHideDuringHideSync(
            int hideMode,
            bool visible,
            bool blockAutoHide)
            => visible
               && ClipWindowHideModePolicy.ShouldRegisterEdgeHide(hideMode)
               && !blockAutoHide;

        public static bool ShouldHideOnOutsidePointerDown(
            int hideMode,
            bool inHost,
            bool overHostOverlay,
            bool panelMoveInProgress)
            => ClipWindowHideModePolicy.ShouldOwnDismiss(hideMode)
               && !ClipWindowHideModePolicy.UsesFoldHide(hideMode)
               && !inHost
               && !overHostOverlay
               && !panelMoveInProgress;
    }
}
