/*
 * Two multi-paste host values, ClipHost and Legacy, fixed at 0 and 1.
 */
namespace BetterClip.Model.Clip
{
    public enum ClipMultiPasteHost
    {
        ClipHost = 0,
        Legacy = 1
    }
}
