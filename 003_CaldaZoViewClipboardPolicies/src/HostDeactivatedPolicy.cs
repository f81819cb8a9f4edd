/*
 * Decides whether host deactivation should clear fake focus. Example: no-focus mode on, no panel
 * or overlay, grace expired, session inactive and window active gives false; making the window
 * inactive gives true.
 */
using System;
namespace CaldaZo.View.Clipboard.Policies
{
    public static class HostDeactivatedPolicy
    {
        /// <summary>
        /// 宿主 <c>Deactivated</c> 时是否清除假焦点。
        /// 球内面板打开、宿主浮层打开或仍在无焦点展示宽限期内时保留假焦点。
        /// </summary>
        public static bool ShouldClearFakeFocusOnDeactivate(
            bool enableNoFocusMode,
            bool hostNoFocusSessionActive,
            bool isOrbPanelOpen,
            bool hasOpenHostOverlay,
            DateTime utcNow,
            DateTime noFocusShowGraceUntilUtc,
            bool isWindowActive)
        {
            if (!enableNoFocusMode || isOrbPanelOpen || hasOpenHostOverlay || utcNow < noFocusShowGraceUntilUtc)
                return false;
            return hostNoFocusSessionActive || !isWindowActive;
        }
    }
}
