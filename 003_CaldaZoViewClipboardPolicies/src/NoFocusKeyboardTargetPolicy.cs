/*
 * Chooses what to do with the no-focus keyboard target when the foreground window changes. Zero
 * handles, an unchanged target or a host-owned foreground keep the target. Otherwise it is rebound
 * during the show grace and released once the grace is over.
 */
using System;
namespace CaldaZo.View.Clipboard.Policies
{
    /// <summary>
    /// 无焦点模式下键盘目标窗口的处理方式。
    /// </summary>
    public enum NoFocusKeyboardTargetAction
    {
        Keep,
        Rebind,
        Release,
    }

    public static class NoFocusKeyboardTargetPolicy
    {
        public static NoFocusKeyboardTargetAction Evaluate(
            nint foregroundHwnd,
            nint targetHwnd,
            bool foregroundIsHostOwned,
            bool inShowGrace)
        {
            if (foregroundHwnd == IntPtr.Zero || targetHwnd == IntPtr.Zero || foregroundHwnd == targetHwnd || foregroundIsHostOwned)
                return NoFocusKeyboardTargetAction.Keep;
            return inShowGrace ? NoFocusKeyboardTargetAction.Rebind : NoFocusKeyboardTargetAction.Release;
        }

        /// <summary>
        /// 外部右键是否释放焦点：窗口已固定且指针在宿主及宿主浮层之外时释放。
        /// </summary>
        public static bool ShouldReleaseOnOutsideRightClick(bool isPinned, bool inHost, bool overHostOverlay)
            => isPinned && !inHost && !overHostOverlay;
    }
}
