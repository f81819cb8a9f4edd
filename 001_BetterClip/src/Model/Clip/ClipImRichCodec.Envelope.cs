/*
 * Wraps serialized EditElement XML in the root envelope that matches the clipboard dialect.
 */
using System.Collections.Generic;

namespace BetterClip.Model.Clip
{
    public static partial class ClipImRichCodec
    {
        /// <summary>把已序列化的 EditElement 放进方言对应的信封根元素。</summary>
        private static string JoinEnvelope(IEnumerable<string> elementXml, bool newlineBetween, ClipImRichDialect dialect)
        {
            // Entry 1 of Envelopes serves WeChat and entry 0 every other dialect.
            var (open, close, _) = Envelopes[dialect == ClipImRichDialect.WeChat ? 1 : 0];
            // CRLF goes only between elements, never after the last one.
            return open + string.Join(newlineBetween ? "\r\n" : string.Empty, elementXml) + close;
        }
    }
}
