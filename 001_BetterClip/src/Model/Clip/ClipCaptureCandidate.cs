/*
 * Pairs a clipboard format name with its clip type value for capture checks; the constructor
 * rejects a null format name.
 */
using System;

namespace BetterClip.Model.Clip
{
    /// <summary>一个待检查的剪贴板格式及其剪贴类型值。</summary>
    public readonly struct ClipCaptureCandidate
    {
        public ClipCaptureCandidate(string format, int typeId)
        {
            Format = format ?? throw new ArgumentNullException(nameof(format));
            TypeId = typeId;
        }

        public string Format { get; }
        public int TypeId { get; }
    }
}
