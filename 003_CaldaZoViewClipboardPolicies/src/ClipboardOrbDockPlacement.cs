/*
 * Geometry for an orb and its docked panel, in device-independent units. ComputeDockedLayout picks
 * a side for a given orb and places the panel beside it, vertically centred and clamped into the
 * work area. ComputeOrbWindowPositionFromPanel works backwards from a known panel to an orb
 * window. It scores both sides by whether the forward placement would reproduce that panel.
 * ComputeBridgeRect covers the space between orb and panel; none of these types keeps mutable
 * state.
 */
using System;

namespace CaldaZo.View.Clipboard.Policies;

public readonly struct DipRect
{
    public DipRect(double left, double top, double width, double height)
    {
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    public double Left { get; }

    public double Top { get; }

    public double Width { get; }

    public double Height { get; }

    public double Right => Left + Width;

    public double Bottom => Top + Height;

    /// <summary>
    /// Edges are inclusive, so a point exactly on Right or Bottom counts as inside.
    /// </summary>
    public bool Contains(double x, double y) =>
        x >= Left && x <= Right && y >= Top && y <= Bottom;
}

public readonly struct ClipboardOrbDockLayout
{
    public ClipboardOrbDockLayout(ClipboardOrbDockSide side, DipRect panelRect)
    {
        Side = side;
        PanelRect = panelRect;
    }

    public ClipboardOrbDockSide Side { get; }

    public DipRect PanelRect { get; }
}

public readonly struct ClipboardOrbPanelAnchorLayout
{
    public ClipboardOrbPanelAnchorLayout(ClipboardOrbDockSide dockSide, double orbWindowLeft, double orbWindowTop)
    {
        DockSide = dockSide;
        OrbWindowLeft = orbWindowLeft;
        OrbWindowTop = orbWindowTop;
    }

    public ClipboardOrbDockSide DockSide { get; }

    public double OrbWindowLeft { get; }

    public double OrbWindowTop { get; }
}

public static class ClipboardOrbDockPlacement
{
    public const double DefaultGap = 4.0;
    public const double OrbVisualSize = 48.0;

    public static DipRect ComputePanelPosition(
        DipRect orbVisual,
        double panelWidth,
        double panelHeight,
        DipRect workArea,
        ClipboardOrbDockSide side,
        double gap = DefaultGap)
    {
        var ideal = ComputeIdealPanelPosition(orbVisual, panelWidth, panelHeight, side, gap);
        var left = ideal.Left;
        var top = ideal.Top;

        // Clamping can move the panel so that it overlaps the orb; ComputeBridgeRect copes with
        // that by swapping edges.
        ClampToWorkArea(ref left, ref top, panelWidth, panelHeight, workArea);
        return new DipRect(left, top, panelWidth, panelHeight);
    }

    public static DipRect ComputeIdealPanelPosition(
        DipRect orbVisual,
        double panelWidth,
        double panelHeight,
        ClipboardOrbDockSide side,
        double gap = DefaultGap)
    {
        // Example: an orb at Left 100, Top 500, size 48, a 300 x 400 panel and gap 4 give top 500
        // + (48 - 400) / 2 = 324; Right gives left 152, Left gives 100 - 4 - 300 = -204.
        var top = orbVisual.Top + ((orbVisual.Height - panelHeight) / 2.0);
        var left = side == ClipboardOrbDockSide.Right ? orbVisual.Right + gap : orbVisual.Left - gap - panelWidth;
        return new DipRect(left, top, panelWidth, panelHeight);
    }

    public static ClipboardOrbPanelAnchorLayout ComputeOrbWindowPositionFromPanel(
        DipRect panelRect,
        DipRect workArea,
        double orbWindowSize = 64.0,
        double orbVisualSize = OrbVisualSize,
        double gap = DefaultGap)
    {
        // An empty panel has no edge to anchor to, so the orb goes to a fixed spot near the
        // bottom-right corner.
        if (panelRect.Width <= 0 || panelRect.Height <= 0)
        {
            return GetFallbackOrbWindowPosition(workArea, orbWindowSize);
        }

        var rightCandidate = BuildOrbWindowAtPanelEdge(panelRect, ClipboardOrbDockSide.Right, orbWindowSize, orbVisualSize, gap);
        var leftCandidate = BuildOrbWindowAtPanelEdge(panelRect, ClipboardOrbDockSide.Left, orbWindowSize, orbVisualSize, gap);

        var rightScore = ScoreOrbAnchorCandidate(rightCandidate, panelRect, workArea, gap, orbWindowSize);
        var leftScore = ScoreOrbAnchorCandidate(leftCandidate, panelRect, workArea, gap, orbWindowSize);
        // Ties go right here, on top of the 0.001 bonus added in the score.
        var best = rightScore >= leftScore ? rightCandidate : leftCandidate;

        var left = best.OrbWindowLeft;
        var top = best.OrbWindowTop;
        ClampOrbWindow(ref left, ref top, orbWindowSize, workArea);
        return new ClipboardOrbPanelAnchorLayout(best.Side, left, top);
    }

    /// <summary>
    /// Prefers right, then left, if the unclamped panel fits fully; otherwise it takes the side whose
    /// unclamped panel shows more area, right winning ties, and returns that side clamped.
    /// </summary>
    public static ClipboardOrbDockLayout ComputeDockedLayout(
        DipRect orbVisual,
        double panelWidth,
        double panelHeight,
        DipRect workArea,
        double gap = DefaultGap)
    {
        var idealRight = ComputeIdealPanelPosition(orbVisual, panelWidth, panelHeight, ClipboardOrbDockSide.Right, gap);
        if (IsFullyVisible(idealRight, workArea))
        {
            return new ClipboardOrbDockLayout(
                ClipboardOrbDockSide.Right,
                ComputePanelPosition(orbVisual, panelWidth, panelHeight, workArea, ClipboardOrbDockSide.Right, gap));
        }

        var idealLeft = ComputeIdealPanelPosition(orbVisual, panelWidth, panelHeight, ClipboardOrbDockSide.Left, gap);
        if (IsFullyVisible(idealLeft, workArea))
        {
            return new ClipboardOrbDockLayout(
                ClipboardOrbDockSide.Left,
                ComputePanelPosition(orbVisual, panelWidth, panelHeight, workArea, ClipboardOrbDockSide.Left, gap));
        }

        // Both clamped positions are built, but the side is chosen by the visible area of the
        // unclamped ideal rectangles.
        var right = ComputePanelPosition(orbVisual, panelWidth, panelHeight, workArea, ClipboardOrbDockSide.Right, gap);
        var left = ComputePanelPosition(orbVisual, panelWidth, panelHeight, workArea, ClipboardOrbDockSide.Left, gap);

        var rightVisible = VisibleArea(idealRight, workArea);
        var leftVisible = VisibleArea(idealLeft, workArea);
        if (rightVisible >= leftVisible)
        {
            return new ClipboardOrbDockLayout(ClipboardOrbDockSide.Right, right);
        }

        return new ClipboardOrbDockLayout(ClipboardOrbDockSide.Left, left);
    }

    /// <summary>
    /// Spans the horizontal gap between orb and panel and the vertical union of both. Example on
    /// the right: orb Right 148 and panel Left 152 with gap 4 give x 148, width 4. If clamping put
    /// the panel Left at 140, the edges swap to x 140, width max(4, 8) = 8.
    /// </summary>
    public static DipRect ComputeBridgeRect(DipRect orbVisual, DipRect panelRect, ClipboardOrbDockSide side, double gap)
    {
        if (side == ClipboardOrbDockSide.Right)
        {
            var orbEdge = orbVisual.Right;
            var panelEdge = panelRect.Left;
            if (panelEdge < orbEdge)
            {
                (orbEdge, panelEdge) = (panelEdge, orbEdge);
            }

            var bridgeTop = Math.Min(orbVisual.Top, panelRect.Top);
            var bridgeBottom = Math.Max(orbVisual.Bottom, panelRect.Bottom);
            return new DipRect(orbEdge, bridgeTop, Math.Max(gap, panelEdge - orbEdge), bridgeBottom - bridgeTop);
        }

        // Mirror case: the panel's right edge is the near edge, swapped when the panel reaches
        // past the orb's left edge.
        var panelEdgeLeft = panelRect.Right;
        var orbEdgeLeft = orbVisual.Left;
        if (orbEdgeLeft < panelEdgeLeft)
        {
            (panelEdgeLeft, orbEdgeLeft) = (orbEdgeLeft, panelEdgeLeft);
        }

        var bridgeTopLeft = Math.Min(orbVisual.Top, panelRect.Top);
        var bridgeBottomLeft = Math.Max(orbVisual.Bottom, panelRect.Bottom);
        return new DipRect(panelEdgeLeft, bridgeTopLeft, Math.Max(gap, orbEdgeLeft - panelEdgeLeft), bridgeBottomLeft - bridgeTopLeft);
    }

    private static bool IsFullyVisible(DipRect rect, DipRect workArea) =>
        rect.Left >= workArea.Left &&
        rect.Top >= workArea.Top &&
        rect.Right <= workArea.Right &&
        rect.Bottom <= workArea.Bottom;

    /// <summary>
    /// Inverts ComputeIdealPanelPosition: for Right the orb visual sits gap units left of the
    /// panel, for Left gap units right of it, and both are vertically centred on the panel.
    /// </summary>
    private static (ClipboardOrbDockSide Side, double OrbWindowLeft, double OrbWindowTop, DipRect OrbVisual) BuildOrbWindowAtPanelEdge(
        DipRect panel,
        ClipboardOrbDockSide side,
        double orbWindowSize,
        double orbVisualSize,
        double gap)
    {
        var orbTop = panel.Top + ((panel.Height - orbVisualSize) / 2.0);
        var orbVisualLeft = side == ClipboardOrbDockSide.Right
            ? panel.Left - gap - orbVisualSize
            : panel.Right + gap;

        // On both sides the window extends inset units left of the visual and is centred on the
        // panel, so the visual sits at the window's right edge; with sizes 64 and 48 the window
        // starts 16 left of and 8 above the visual.
        var inset = orbWindowSize - orbVisualSize;
        var left = orbVisualLeft - inset;
        var top = panel.Top + ((panel.Height - orbWindowSize) / 2.0);
        var orbVisual = new DipRect(orbVisualLeft, orbTop, orbVisualSize, orbVisualSize);

        return (side, left, top, orbVisual);
    }

    private static double ScoreOrbAnchorCandidate(
        (ClipboardOrbDockSide Side, double OrbWindowLeft, double OrbWindowTop, DipRect OrbVisual) candidate,
        DipRect panelRect,
        DipRect workArea,
        double gap,
        double orbWindowSize)
    {
        // Re-runs the forward placement from this candidate; a combined offset below 0.5 means
        // this side would reproduce the given panel.
        var predicted = ComputePanelPosition(candidate.OrbVisual, panelRect.Width, panelRect.Height, workArea, candidate.Side, gap);
        var distance = Math.Abs(predicted.Left - panelRect.Left) + Math.Abs(predicted.Top - panelRect.Top);
        var sideMatches = distance < 0.5;

        var windowRect = new DipRect(candidate.OrbWindowLeft, candidate.OrbWindowTop, orbWindowSize, orbWindowSize);
        var windowVisible = VisibleArea(windowRect, workArea);
        var fullyVisible = IsFullyVisible(windowRect, workArea);

        // Large constants keep the tiers apart: with the default size, visible window area is at
        // most 64 * 64 = 4096. So a matching, fully visible candidate beats a matching, clipped
        // one, which beats any mismatch.
        double score;
        if (sideMatches && fullyVisible)
        {
            score = 200000.0 + windowVisible;
        }
        else if (sideMatches)
        {
            score = 100000.0 + windowVisible;
        }
        else
        {
            // A mismatch scores visible area minus 100 per unit of distance; for example, 4096
            // visible and 10 off score -904.
            score = windowVisible - (distance * 100.0);
        }

        if (candidate.Side == ClipboardOrbDockSide.Right)
        {
            score += 0.001;
        }

        return score;
    }

    private static ClipboardOrbPanelAnchorLayout GetFallbackOrbWindowPosition(DipRect workArea, double orbWindowSize)
    {
        // Example: a work area spanning 0 to 1920 by 0 to 1040 with size 64 puts the window at
        // left 1832, top 896.
        var left = workArea.Right - orbWindowSize - 24.0;
        var top = workArea.Bottom - orbWindowSize - 80.0;
        ClampOrbWindow(ref left, ref top, orbWindowSize, workArea);
        return new ClipboardOrbPanelAnchorLayout(ClipboardOrbDockSide.Right, left, top);
    }

    private static void ClampOrbWindow(ref double left, ref double top, double orbWindowSize, DipRect workArea)
    {
        ClampToWorkArea(ref left, ref top, orbWindowSize, orbWindowSize, workArea);
    }

    private static double VisibleArea(DipRect rect, DipRect workArea)
    {
        var l = Math.Max(rect.Left, workArea.Left);
        var t = Math.Max(rect.Top, workArea.Top);
        var r = Math.Min(rect.Right, workArea.Right);
        var b = Math.Min(rect.Bottom, workArea.Bottom);
        // Touching or disjoint rectangles count as zero area.
        if (l >= r || t >= b)
        {
            return 0;
        }

        return (r - l) * (b - t);
    }

    private static void ClampToWorkArea(ref double left, ref double top, double width, double height, DipRect area)
    {
        var maxLeft = area.Right - width;
        var maxTop = area.Bottom - height;
        // Max is applied last, so a rectangle larger than the area is pinned to its left or top
        // edge. Example: area 0 to 1920, width 300, left 1700 clamps to 1620.
        left = Math.Max(area.Left, Math.Min(left, maxLeft));
        top = Math.Max(area.Top, Math.Min(top, maxTop));
    }
}
