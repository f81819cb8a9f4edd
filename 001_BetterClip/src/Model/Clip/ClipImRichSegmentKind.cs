/*
 * Segment kinds Text, Image, File and Placeholder, explicitly numbered 0 through 3.
 */
namespace BetterClip.Model.Clip
{
    public enum ClipImRichSegmentKind
    {
        Text = 0,
        Image = 1,
        File = 2,
        Placeholder = 3
    }
}
