/*
 * Expands the group check order from ClipCaptureFormatPriorityPolicy into concrete capture
 * candidates. For each group in turn, each format returned by getFormats becomes a candidate typed
 * by resolveType, keeping that order. Image-typed candidates are dropped when includeImages is
 * false.
 */
using System;
using System.Collections.Generic;

namespace BetterClip.Model.Clip
{
    /// <summary>按优先级分组顺序枚举候选格式及其类型值；可选排除图片类型。</summary>
    public static class ClipCaptureCandidatePlan
    {
        private const int ImageTypeId = ClipItemTypeIds.Image;

        public static IEnumerable<ClipCaptureCandidate> Enumerate(
            bool isImForeground,
            bool isBrowserForeground,
            bool collectQuickerSteps,
            Func<ClipCaptureFormatPriorityPolicy.Group, IEnumerable<string>> getFormats,
            Func<ClipCaptureFormatPriorityPolicy.Group, string, int> resolveType,
            bool includeImages = true)
        {
            // Because this is an iterator, these checks and every callback run only when the
            // result is first enumerated, not when Enumerate is called; a null format from
            // getFormats throws at that point from the candidate constructor.
            if (getFormats == null) throw new ArgumentNullException(nameof(getFormats));
            if (resolveType == null) throw new ArgumentNullException(nameof(resolveType));

            foreach (var group in ClipCaptureFormatPriorityPolicy.GetCheckOrder(
                isImForeground, isBrowserForeground, collectQuickerSteps))
            {
                foreach (var format in getFormats(group))
                {
                    var candidate = new ClipCaptureCandidate(format, resolveType(group, format));
                    if (includeImages || candidate.TypeId != ImageTypeId) yield return candidate;
                }
            }
        }
    }
}
