/*
 * Clip type ids as int constants rather than an enum, grouped in separate ranges: 1 to 3 for Text,
 * File and Image, 10 and 11 for Html and QQRichText, 20 and 21 for Link and Cmd.
 */
namespace BetterClip.Model.Clip
{
    /// <summary>Backend-neutral clip type ids used by filter, paste, and capture decisions.</summary>
    public static class ClipItemTypeIds
    {
        public const int None = 0;
        public const int Text = 1;
        public const int File = 2;
        public const int Image = 3;
        public const int Html = 10;
        public const int QQRichText = 11;
        public const int Link = 20;
        public const int Cmd = 21;
        public const int Directory = 30;
        public const int QuickerActionSteps = 64;
        public const int QuickerAction = 65;
        public const int Favorites = 100;
    }
}
