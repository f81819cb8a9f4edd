/*
 * Chooses how an image is put on the clipboard for pasting, checking in order whether the target
 * takes files, whether it is QQ, the size limit and then the host kind.
 */
using System;

namespace BetterClip.Model.Clip
{
    public static class ClipImagePastePolicy
    {
        /// <summary>达到此大小的图片不提供位图格式，只提供文件。</summary>
        public const long BitmapSizeLimitBytes = 2L * 1024 * 1024;

        public static bool CanOfferBitmap(long fileSizeBytes) => fileSizeBytes < BitmapSizeLimitBytes;

        public static ClipImagePasteRoute Decide(
            ClipImagePasteHost host,
            bool isFileTarget,
            bool isQqTarget,
            long fileSizeBytes)
        {
            if (host != ClipImagePasteHost.ClipHost && host != ClipImagePasteHost.Legacy)
                throw new ArgumentOutOfRangeException(nameof(host));

            if (isFileTarget) return ClipImagePasteRoute.FileDrop;
            if (isQqTarget) return ClipImagePasteRoute.QqImage;
            // BitmapSizeLimitBytes is 2 × 1024 × 1024 = 2,097,152, so a file of exactly that size
            // gets FileDrop only; below the limit, ClipHost offers bitmap plus file drop and
            // Legacy offers the bitmap alone.
            if (!CanOfferBitmap(fileSizeBytes)) return ClipImagePasteRoute.FileDrop;

            return host == ClipImagePasteHost.ClipHost
                ? ClipImagePasteRoute.BitmapAndFileDrop
                : ClipImagePasteRoute.Bitmap;
        }
    }
}
