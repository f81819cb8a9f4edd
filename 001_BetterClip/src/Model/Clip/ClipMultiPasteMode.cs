/*
 * Multi-paste modes: CombinedDataObject is 0 and Sequential is 1, set explicitly.
 */
namespace BetterClip.Model.Clip
{
    public enum ClipMultiPasteMode
    {
        CombinedDataObject = 0,
        Sequential = 1
    }
}
