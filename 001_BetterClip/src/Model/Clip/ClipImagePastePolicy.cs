using System;

namespace BetterClip.Model.Clip
{
    /// <summary>图片粘贴的宿主类型。</summary>
    public enum ClipImagePasteHost
    {
        /// <summary>编辑器类输入框宿主。</summary>
        Editor,
        /// <summary>旧式剪贴板接收端宿主。</summary>
        Legacy
    }

    public enum ClipImagePasteRoute
    {
        /// <summary>仅位图输出，Legacy 宿主的缺省。</summary>
        Bitmap,
        /// <summary>文件复制，用于文件目标或超出位图上限的大图。</summary>
        FileDrop,
        /// <summary>QQ 目标：图片消息。</summary>
        QqImage,
        /// <summary>编辑器宿主缺省：位图 + 磁盘文件。</summary>
        BitmapAndFileDrop
    }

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
            // Casting an integer to the enum can produce an undefined host value, so it is
            // rejected.
            if (host != ClipImagePasteHost.Editor && host != ClipImagePasteHost.Legacy)
                throw new ArgumentOutOfRangeException(nameof(host));

            // Precedence is file target, then QQ target, then size. A large image for a QQ target
            // still gets QqImage.
            if (isFileTarget) return ClipImagePasteRoute.FileDrop;
            if (isQqTarget) return ClipImagePasteRoute.QqImage;
            if (!CanOfferBitmap(fileSizeBytes)) return ClipImagePasteRoute.FileDrop;

            return host == ClipImagePasteHost.Editor
                ? ClipImagePasteRoute.BitmapAndFileDrop
                : ClipImagePasteRoute.Bitmap;
        }
    }
}
