/*
 * Repeats a capture up to attempts times and stops early on the first captured, non-null clip that
 * is not a preview image. waitBeforeRetry is called between attempts but never after the last one,
 * whose result is returned as is.
 */
using System;

namespace BetterClip.Model.Clip
{
    /// <summary>剪贴板捕获的有界重试：捕获到预览图时等待后重试；副作用由调用方注入，便于在非 Windows 测试。</summary>
    public static class ClipCaptureRetryPolicy
    {
        public static (bool captured, TItem clip) Run<TItem>(
            int attempts,
            Func<(bool captured, TItem clip)> captureOnce,
            Func<TItem, bool> isPreviewImage,
            Action waitBeforeRetry = null) where TItem : class
        {
            if (attempts < 1) throw new ArgumentOutOfRangeException(nameof(attempts));
            if (captureOnce == null) throw new ArgumentNullException(nameof(captureOnce));
            if (isPreviewImage == null) throw new ArgumentNullException(nameof(isPreviewImage));

            (bool captured, TItem clip) result = default;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                result = captureOnce();
                if (result.captured && result.clip != null)
                {
                    // 捕获结果为预览图时重试；最后一次尝试的结果直接返回。
                    if (attempt + 1 >= attempts || !isPreviewImage(result.clip)) break;
                }

                // Failed captures also wait and retry. With attempts = 3, a preview on the first
                // try and a real image on the second returns after one wait, while three previews
                // return the third one after two waits.
                if (attempt + 1 < attempts && waitBeforeRetry != null) waitBeforeRetry();
            }
            return result;
        }
    }
}
