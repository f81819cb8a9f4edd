/*
 * Tests window handles through caller-supplied delegates. A zero host never matches, and a zero
 * hit falls back to the bounds check. Otherwise the hit matches when it is the host, a child of
 * it, or shares its root, where a zero root stands for the window itself.
 */
using System;
namespace CaldaZo.View.Clipboard.Policies
{
    /// <summary>
    /// 判定指针命中的窗口是否属于剪贴板宿主窗口树。
    /// </summary>
    public static class HostPointerHitPolicy
    {
        public static bool IsHostHit(nint host, nint hit, Func<nint, nint, bool> isChild, Func<nint, nint> getRoot, Func<bool> isWithinHostBounds)
        {
            if (host == IntPtr.Zero)
                return false;
            if (hit == IntPtr.Zero)
                return isWithinHostBounds();
            if (hit == host || isChild(host, hit))
                return true;
            var hostRoot = getRoot(host);
            var hitRoot = getRoot(hit);
            return (hostRoot == IntPtr.Zero ? host : hostRoot) == (hitRoot == IntPtr.Zero ? hit : hitRoot);
        }
    }
}
