/*
 * Recognizes rich-text clipboard payloads from two instant-messaging clients in two ways: by their
 * registered format names, and by an XML-like envelope embedded in the data. DecodePayload turns a
 * raw payload (byte array, MemoryStream or string) into text. It tries UTF-8 first and UTF-16
 * second, and prefers whichever decoding contains an envelope. ContainsImRichEnvelope and
 * ExtractEnvelope share one search over EnvelopeVariants. All members are static and keep no
 * state.
 */
using System;
using System.IO;
using System.Text;
namespace CaldaZo.View.Clipboard.Policies
{
    /// <summary>即时通信富文本采集：排除例外（QQ / 微信）。</summary>
    public static class ClipImRichCapturePolicy
    {
        public const string QqFormat = "QQ_Unicode_RichEdit_Format";
        public const string WeChatFormat = "WeChat_RichEdit_Format";
        public const string WindowsHistoryExcludeFormat = "ExcludeClipboardContentFromMonitorProcessing";
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 characters.
        /// </summary>
        public const int MaxEnvelopeChars = 2 * 1024 * 1024;

        private const string QqEnvelopeOpen = "<QQRichEditFormat>";
        private const string QqEnvelopeClose = "</QQRichEditFormat>";
        private const string WeChatEnvelopeOpen = "<WeChatRichEditFormat>";
        private const string WeChatEnvelopeClose = "</WeChatRichEditFormat>";

        /// <summary>
        /// Searched in declaration order, so when a string holds both envelopes the first variant
        /// listed wins, even if the second appears earlier in the text.
        /// </summary>
        private static readonly (string Open, string Close)[] EnvelopeVariants =
        {
            (QqEnvelopeOpen, QqEnvelopeClose),
            (WeChatEnvelopeOpen, WeChatEnvelopeClose)
        };

        /// <summary>
        /// Skips only when the exclusion format is present and no rich format comes with it; for
        /// example (true, true) returns false, so the rich clip is still captured.
        /// </summary>
        public static bool ShouldSkipWindowsHistoryExclusion(bool excludeFormatPresent, bool hasImRichFormat)
            => excludeFormatPresent && !hasImRichFormat;

        public static bool ContainsImRichEnvelope(string raw)
            => !string.IsNullOrEmpty(ExtractEnvelope(raw));

        /// <summary>
        /// Returns the first complete open-to-close span with both tags included, or an empty
        /// string for null, empty or unmatched input.
        /// </summary>
        public static string ExtractEnvelope(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return string.Empty;

            foreach (var (open, close) in EnvelopeVariants)
            {
                var start = raw.IndexOf(open, StringComparison.Ordinal);
                if (start < 0)
                    continue;

                // The close tag is searched only after the end of the open tag, so a close tag
                // before the open tag does not count; with no close tag after it, the next variant
                // is tried.
                var closeIndex = raw.IndexOf(close, start + open.Length, StringComparison.Ordinal);
                if (closeIndex < 0)
                    continue;

                // For raw = "x" + open + "hi" + close, start is 1 and the length covers open, "hi"
                // and close, so only the leading x is dropped.
                return raw.Substring(start, (closeIndex + close.Length) - start);
            }

            return string.Empty;
        }

        public static string DecodePayload(object payload)
        {
            // A MemoryStream is read with ToArray, which returns its whole contents regardless of
            // the stream's current position.
            var bytes = ReadBytes(payload);
            if (bytes == null)
                return payload as string ?? string.Empty;

            var utf8 = DecodeUtf8(bytes);
            if (ContainsImRichEnvelope(utf8))
                return utf8;

            // UTF-16 is tried only when the UTF-8 reading holds no envelope.
            var unicode = DecodeUnicode(bytes);
            if (ContainsImRichEnvelope(unicode))
                return unicode;

            // With no envelope in either decoding, UTF-8 is preferred unless it came out empty,
            // for example for a zero-length array, in which case the UTF-16 result (also empty for
            // fewer than two bytes) is returned.
            return string.IsNullOrEmpty(utf8) ? unicode : utf8;
        }

        private static byte[] ReadBytes(object payload)
        {
            switch (payload)
            {
                case MemoryStream ms:
                    return ms.ToArray();
                case byte[] bytes:
                    return bytes;
                default:
                    return null;
            }
        }

        private static string DecodeUtf8(byte[] bytes)
        {
            try
            {
                // Any exception from decoding becomes an empty string.
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string DecodeUnicode(byte[] bytes)
        {
            // Fewer than two bytes cannot hold one UTF-16 code unit, so this returns empty without
            // decoding.
            if (bytes.Length < 2)
                return string.Empty;

            try
            {
                // Trailing NUL characters are trimmed; NULs inside the text are kept.
                return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
