/*
 * Compile-time defaults for backend settings, such as MaxItemSize 100, the duplicate-copy and
 * copy-message switches, and the split-lines cap of 500.
 */
namespace BetterClip.Service.Data
{
    /// <summary>Backend scalar defaults.</summary>
    public static class ClipConfigDefaults
    {
        public const string BlackList = "";
        public const int MaxItemSize = 100;
        public const bool CollectQuickerSteps = true;
        public const bool AllowDuplicateCopy = false;
        public const bool ShowCopyMessage = false;
        public const int SplitLinesMaxCount = 500;
    }
}
