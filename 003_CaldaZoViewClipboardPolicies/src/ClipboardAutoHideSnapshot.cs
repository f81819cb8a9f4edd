/*
 * Immutable snapshot of every value ClipboardAutoHidePolicy.ShouldBlockAutoHide reads, captured by
 * the caller at one moment so the decision depends only on these values; it is passed with in, so
 * the struct is not copied.
 */
using System;

namespace CaldaZo.View.Clipboard.Policies;

public readonly struct ClipboardAutoHideSnapshot
{
    public ClipboardAutoHideSnapshot(
        DateTime utcNow,
        bool enableNoFocusMode,
        bool isActive,
        bool isOrbPanelOpen,
        bool hasHostFakeFocus,
        bool orbPanelInteractionEngaged,
        DateTime noFocusShowGraceUntilUtc,
        bool orbPanelBlocksAutoHide)
    {
        UtcNow = utcNow;
        EnableNoFocusMode = enableNoFocusMode;
        IsActive = isActive;
        IsOrbPanelOpen = isOrbPanelOpen;
        HasHostFakeFocus = hasHostFakeFocus;
        OrbPanelInteractionEngaged = orbPanelInteractionEngaged;
        NoFocusShowGraceUntilUtc = noFocusShowGraceUntilUtc;
        OrbPanelBlocksAutoHide = orbPanelBlocksAutoHide;
    }

    public DateTime UtcNow { get; }

    public bool EnableNoFocusMode { get; }

    public bool IsActive { get; }

    public bool IsOrbPanelOpen { get; }

    public bool HasHostFakeFocus { get; }

    public bool OrbPanelInteractionEngaged { get; }

    /// <summary>
    /// Auto-hide stays blocked while UtcNow is strictly earlier than this; default(DateTime) never
    /// blocks.
    /// </summary>
    public DateTime NoFocusShowGraceUntilUtc { get; }

    public bool OrbPanelBlocksAutoHide { get; }
}
