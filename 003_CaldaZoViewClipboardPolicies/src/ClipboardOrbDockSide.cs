/*
 * The two screen edges an orb can dock to; Right is the default value, 0.
 */
namespace CaldaZo.View.Clipboard.Policies
{
    /// <summary>悬浮球停靠的屏幕边。</summary>
    public enum ClipboardOrbDockSide
    {
        Right,
        Left,
    }
}
