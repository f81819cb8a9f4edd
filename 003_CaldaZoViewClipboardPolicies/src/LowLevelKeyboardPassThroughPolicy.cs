/*
 * Decides whether a low-level keyboard hook lets a key through to the foreground window, with
 * window queries passed in as delegates. Checks run in order. Missing handles pass, and windows
 * owned by the host pass. The host or its children pass only when routing is deferred. Any other
 * window passes unless it is the session's foreground window.
 */
using System;
namespace CaldaZo.View.Clipboard.Policies
{
    /// <summary>
    /// 低级键盘钩子是否将按键放行给前台窗口的判定。
    /// 前台窗口由宿主拥有（owner 为宿主）时放行；前台为宿主或其子窗口时按是否延迟宿主键盘路由决定。
    /// </summary>
    public static class LowLevelKeyboardPassThroughPolicy
    {
        /// <summary>Win32 GW_OWNER</summary>
        public const uint GwOwner = 4;

        public static bool ShouldPassThroughToForeground(
            nint hostHwnd,
            nint foregroundHwnd,
            nint sessionForegroundHwnd,
            Func<nint, nint, bool> isChildWindow,
            Func<nint, uint, nint> getWindow,
            bool deferHostKeyboardRouting)
        {
            if (hostHwnd == IntPtr.Zero || foregroundHwnd == IntPtr.Zero)
                return true;

            if (foregroundHwnd != hostHwnd && getWindow(foregroundHwnd, GwOwner) == hostHwnd)
                return true;

            if (foregroundHwnd == hostHwnd || isChildWindow(hostHwnd, foregroundHwnd))
                return deferHostKeyboardRouting;

            return foregroundHwnd != sessionForegroundHwnd;
        }
    }
}
