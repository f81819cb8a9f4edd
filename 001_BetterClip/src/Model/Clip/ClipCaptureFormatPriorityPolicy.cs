/*
 * Gives the fixed order in which clipboard format groups are checked, choosing one of three arrays
 * by the kind of foreground application and optionally leaving out the Quicker steps group.
 */
using System.Collections.Generic;

namespace BetterClip.Model.Clip
{
    /// <summary>剪贴板候选格式的确定优先级；不依赖 WPF，便于在非 Windows 回归测试。</summary>
    public static class ClipCaptureFormatPriorityPolicy
    {
        public enum Group
        {
            RichText,
            Action,
            QuickerSteps,
            Files,
            Image
        }

        private static readonly Group[] DefaultOrder =
        {
            Group.RichText, Group.Action, Group.QuickerSteps, Group.Files, Group.Image
        };

        /// <summary>
        /// The IM and browser orders both check Image first; the browser order then prefers Files
        /// over RichText.
        /// </summary>
        private static readonly Group[] ImOrder =
        {
            Group.Image, Group.RichText, Group.Action, Group.QuickerSteps, Group.Files
        };

        private static readonly Group[] BrowserOrder =
        {
            Group.Image, Group.Files, Group.RichText, Group.Action, Group.QuickerSteps
        };

        /// <summary>返回检查顺序；禁用步骤搜集时跳过该组。</summary>
        public static IEnumerable<Group> GetCheckOrder(
            bool isImForeground,
            bool isBrowserForeground,
            bool collectQuickerSteps)
        {
            // IM wins over browser when both flags are true; for example, IM in the foreground
            // with step collection off yields Image, RichText, Action, Files.
            var order = isImForeground ? ImOrder : isBrowserForeground ? BrowserOrder : DefaultOrder;
            foreach (var group in order)
            {
                if (!collectQuickerSteps && group == Group.QuickerSteps) continue;
                yield return group;
            }
        }
    }
}
