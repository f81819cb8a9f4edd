/*
 * Four image paste routes, FileDrop, QqImage, Bitmap and BitmapAndFileDrop, numbered 0 to 3.
 */
namespace BetterClip.Model.Clip
{
    public enum ClipImagePasteRoute
    {
        FileDrop = 0,
        QqImage = 1,
        Bitmap = 2,
        BitmapAndFileDrop = 3
    }
}
