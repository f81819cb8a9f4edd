/*
 * Walks capture candidates in order and returns the first whose format is present, whose extracted
 * value is non-null and collectable, and, for the QQ rich-text type, whose rich text passes
 * ClipImRichPayloadPolicy.IsUsableEnvelope. A null result means no candidate qualified.
 */
using System;
using System.Collections.Generic;

namespace BetterClip.Model.Clip
{
    /// <summary>从候选中按优先级提取首个可采集结果，并排除只有 QQ 元数据的富文本空值。</summary>
    public static class ClipCaptureCandidateSelector
    {
        private const int ImRichTextTypeId = ClipItemTypeIds.QQRichText;

        /// <summary>按候选顺序返回第一个非空、可采集的值；提取或预处理异常视为该格式暂时失败。</summary>
        public static TItem Select<TItem>(
            IEnumerable<ClipCaptureCandidate> candidates,
            Func<string, bool> hasFormat,
            Func<ClipCaptureCandidate, TItem> extractAndPreprocess,
            Func<TItem, bool> canCollect,
            Func<TItem, string> getQqRichText) where TItem : class
        {
            if (candidates == null) throw new ArgumentNullException(nameof(candidates));
            if (hasFormat == null) throw new ArgumentNullException(nameof(hasFormat));
            if (extractAndPreprocess == null) throw new ArgumentNullException(nameof(extractAndPreprocess));
            if (canCollect == null) throw new ArgumentNullException(nameof(canCollect));
            if (getQqRichText == null) throw new ArgumentNullException(nameof(getQqRichText));

            // Only exceptions from the callbacks inside the try are swallowed, and they move on to
            // the next candidate; an exception raised while enumerating the candidates themselves
            // propagates to the caller.
            foreach (var candidate in candidates)
            {
                try
                {
                    if (!hasFormat(candidate.Format)) continue;
                    var value = extractAndPreprocess(candidate);
                    if (value == null || !canCollect(value)) continue;
                    // The envelope check applies only to the QQ rich-text type id; other types
                    // need just a non-null, collectable value.
                    if (candidate.TypeId == ImRichTextTypeId
                        && !ClipImRichPayloadPolicy.IsUsableEnvelope(getQqRichText(value))) continue;
                    return value;
                }
                catch
                {
                }
            }
            return null;
        }
    }
}
