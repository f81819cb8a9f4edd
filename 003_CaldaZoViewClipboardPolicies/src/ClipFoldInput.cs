/*
 * Immutable set of inputs for a fold decision: mode and state flags, pointer and layout
 * conditions, and two timestamps, all supplied by the caller so the decision needs no clock or
 * window access of its own.
 */
using System;

namespace CaldaZo.View.Clipboard.Policies;

public readonly struct ClipFoldInput
{
    public ClipFoldInput(
        bool foldMode,
        bool isFolded,
        bool isPinned,
        bool pointerInside,
        bool layoutBusy,
        bool hostOverlayOpen,
        bool outsideClick,
        bool ignorePointerUntilLeave,
        DateTime utcNow,
        DateTime expandHoldUntilUtc,
        bool isDragging = false)
    {
        FoldMode = foldMode;
        IsFolded = isFolded;
        IsPinned = isPinned;
        PointerInside = pointerInside;
        LayoutBusy = layoutBusy;
        HostOverlayOpen = hostOverlayOpen;
        OutsideClick = outsideClick;
        IgnorePointerUntilLeave = ignorePointerUntilLeave;
        UtcNow = utcNow;
        ExpandHoldUntilUtc = expandHoldUntilUtc;
        // IsDragging defaults to false, so callers that omit it are treated as not dragging.
        IsDragging = isDragging;
    }

    public bool FoldMode { get; }

    public bool IsFolded { get; }

    public bool IsPinned { get; }

    public bool PointerInside { get; }

    public bool LayoutBusy { get; }

    public bool HostOverlayOpen { get; }

    public bool OutsideClick { get; }

    public bool IgnorePointerUntilLeave { get; }

    public DateTime UtcNow { get; }

    public DateTime ExpandHoldUntilUtc { get; }

    public bool IsDragging { get; }
}
