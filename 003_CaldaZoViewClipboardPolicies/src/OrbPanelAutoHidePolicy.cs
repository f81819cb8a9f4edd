/*
 * Decides whether the panel opened from the orb may collapse automatically.
 * OrbPanelAutoHideSnapshot is an immutable set of values captured by the caller.
 * ShouldBlockAutoHide reads it in order and returns true, meaning block, at the first reason to
 * keep the panel open.
 */
using System;
namespace CaldaZo.View.Clipboard.Policies
{
    /// <summary>
    /// 纯逻辑：球内面板是否允许「指针不在面板 → 收起」。
    /// 与 WPF / Win32 解耦以便单元测试。
    /// </summary>
    public readonly struct OrbPanelAutoHideSnapshot
    {
        /// <summary>
        /// isPointerInOrb and isPointerInBridge default to false, so callers that omit them treat
        /// the pointer as outside the orb and the bridge area.
        /// </summary>
        public OrbPanelAutoHideSnapshot(
            DateTime utcNow,
            bool isPanelOpenFromOrb,
            bool isPanelVisible,
            DateTime hoverDismissGraceUntilUtc,
            bool isPanelMoveInProgress,
            bool hasOpenHostOverlay,
            bool isPointerInPanel,
            bool isPointerInOrb = false,
            bool isPointerInBridge = false)
        {
            UtcNow = utcNow;
            IsPanelOpenFromOrb = isPanelOpenFromOrb;
            IsPanelVisible = isPanelVisible;
            HoverDismissGraceUntilUtc = hoverDismissGraceUntilUtc;
            IsPanelMoveInProgress = isPanelMoveInProgress;
            HasOpenHostOverlay = hasOpenHostOverlay;
            IsPointerInPanel = isPointerInPanel;
            IsPointerInOrb = isPointerInOrb;
            IsPointerInBridge = isPointerInBridge;
        }

        public DateTime UtcNow { get; }
        public bool IsPanelOpenFromOrb { get; }
        public bool IsPanelVisible { get; }
        public DateTime HoverDismissGraceUntilUtc { get; }
        public bool IsPanelMoveInProgress { get; }
        public bool HasOpenHostOverlay { get; }
        public bool IsPointerInPanel { get; }
        public bool IsPointerInOrb { get; }
        public bool IsPointerInBridge { get; }
    }

    public static class OrbPanelAutoHidePolicy
    {
        /// <summary>
        /// 为 true 时不应自动收起球内面板。
        /// </summary>
        public static bool ShouldBlockAutoHide(in OrbPanelAutoHideSnapshot snapshot)
        {
            // A panel not opened from the orb or not visible is also reported as blocked, so this
            // policy never collapses it.
            if (!snapshot.IsPanelOpenFromOrb || !snapshot.IsPanelVisible)
                return true;

            // The comparison is strict: at the exact deadline the hover grace is over.
            if (snapshot.UtcNow < snapshot.HoverDismissGraceUntilUtc)
                return true;

            if (snapshot.IsPanelMoveInProgress)
                return true;

            if (snapshot.HasOpenHostOverlay)
                return true;

            // Auto-hide is allowed only when the pointer is in none of the panel, the orb or the
            // bridge area; for example, with every earlier check passed and the pointer only in
            // the bridge, the result is true (blocked).
            return snapshot.IsPointerInPanel || snapshot.IsPointerInOrb || snapshot.IsPointerInBridge;
        }
    }
}
