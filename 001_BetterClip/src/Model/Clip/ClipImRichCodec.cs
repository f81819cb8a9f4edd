/*
 * Encodes and decodes the XML envelope used by IM rich text: a QQRichEditFormat or
 * WeChatRichEditFormat root holding EditElement children. LocateEnvelope finds the first complete
 * envelope by plain text search, ReadDocument parses it, and MapElement turns each element's
 * numeric type into a segment by QQ or WeChat dialect. Build and SerializeSegment go the other way
 * through ElementXml. RewriteImagePaths edits image filepath attributes in place and leaves the
 * text around the envelope untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BetterClip.Model.Clip
{
    /// <summary>
    /// One parsed rich-text piece; a null text or path becomes an empty string, so readers need not
    /// null-check either property.
    /// </summary>
    public sealed class ClipImRichSegment
    {
        public ClipImRichSegment(ClipImRichSegmentKind kind, string text = null, string path = null)
        {
            Kind = kind;
            Text = text ?? string.Empty;
            Path = path ?? string.Empty;
        }

        public ClipImRichSegmentKind Kind { get; }
        public string Text { get; }
        public string Path { get; }
    }

    /// <summary>IM富文本 EditElement 的显式信封编解码；所有XML构造/解析统一走本类型。</summary>
    public static partial class ClipImRichCodec
    {
        /// <summary>
        /// Searched in this order, so when both tags appear the QQ envelope is the one used; the
        /// third value is the root name reported for it.
        /// </summary>
        private static readonly (string open, string close, string root)[] Envelopes =
        {
            ("<QQRichEditFormat>", "</QQRichEditFormat>", "QQRichEditFormat"),
            ("<WeChatRichEditFormat>", "</WeChatRichEditFormat>", "WeChatRichEditFormat")
        };

        public static string ExtractEnvelope(string raw)
        {
            // A zero length means no complete envelope was found and yields an empty string;
            // otherwise the result spans from the open tag through the close tag.
            var (start, length, _, _, _) = LocateEnvelope(raw);
            return length == 0 ? string.Empty : raw.Substring(start, length);
        }

        public static string GetEnvelopeRootName(string raw) => LocateEnvelope(raw).root;

        /// <summary>判断信封是否为微信变体。</summary>
        public static bool UsesWeChatEnvelope(string raw) =>
            GetEnvelopeRootName(raw) == "WeChatRichEditFormat";

        public static string ExtractInnerBody(string raw)
        {
            var (start, length, openLen, closeLen, _) = LocateEnvelope(raw);
            // Drops the open and close tags from the located span; for example, a 40-character QQ
            // envelope with its 18-character open tag and 19-character close tag yields a
            // 3-character body.
            return length == 0
                ? string.Empty
                : raw.Substring(start + openLen, length - openLen - closeLen);
        }

        public static IReadOnlyList<ClipImRichSegment> Parse(
            string raw,
            ClipImRichDialect? dialect = null,
            string emojiPlaceholder = "[emoji]")
        {
            // No envelope, unparsable XML or a missing root all give an empty list; only direct
            // EditElement children of the root are read, and elements that MapElement rejects are
            // skipped.
            var root = ReadDocument(ExtractEnvelope(raw))?.Root;
            if (root == null) return Array.Empty<ClipImRichSegment>();

            var effectiveDialect = dialect ?? DialectForRoot(root);
            var segments = new List<ClipImRichSegment>();
            foreach (var segment in root.Elements("EditElement")
                .Select(element => MapElement(element, effectiveDialect, emojiPlaceholder)))
            {
                if (segment != null) segments.Add(segment);
            }
            return segments;
        }

        /// <summary>把各片段序列化后拼成信封。</summary>
        public static string Build(
            IEnumerable<ClipImRichSegment> segments,
            ClipImRichDialect dialect,
            bool newlineBetween = true)
        {
            // Each segment is serialized on its own, and JoinEnvelope wraps the results for the
            // dialect, with newlineBetween passed through.
            return JoinEnvelope(
                segments.Select(segment => SerializeSegment(segment, dialect)),
                newlineBetween,
                dialect);
        }

        /// <summary>
        /// 按方言把单个片段序列化为 EditElement：图片和文件写 filepath，其它片段写文本。
        /// </summary>
        public static string SerializeSegment(ClipImRichSegment segment, ClipImRichDialect dialect)
        {
            // Type codes mirror MapElement: images are 1 for WeChat and 3 for QQ, and files are 3
            // for WeChat and 4 for QQ. Placeholder segments fall to the default and are written as
            // type 0 text, so parsing them again yields Text segments.
            switch (segment.Kind)
            {
                case ClipImRichSegmentKind.Image:
                    return ElementXml(dialect == ClipImRichDialect.WeChat ? 1 : 3,
                        filepath: segment.Path);
                case ClipImRichSegmentKind.File:
                    return ElementXml(dialect == ClipImRichDialect.WeChat ? 3 : 4, filepath: segment.Path);
                default:
                    return ElementXml(0, segment.Text);
            }
        }

        public static string ElementXml(int typeCode, string data = null, string filepath = null)
        {
            var sb = new StringBuilder();
            // Fragment conformance and the omitted declaration let a lone EditElement be written
            // as a bare snippet, ready to be joined into an envelope.
            var settings = new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                ConformanceLevel = ConformanceLevel.Fragment,
                NewLineHandling = NewLineHandling.Entitize
            };
            using (var writer = XmlWriter.Create(sb, settings))
            {
                writer.WriteStartElement("EditElement");
                writer.WriteAttributeString("type", typeCode.ToString(CultureInfo.InvariantCulture));
                if (!string.IsNullOrEmpty(filepath)) writer.WriteAttributeString("filepath", filepath);
                if (!string.IsNullOrEmpty(data))
                {
                    // CDATA 不得含 "]]>"：在 "]]" 之后切分为多段，解析时各段文本会拼接回原文。
                    var offset = 0;
                    int idx;
                    // For example, data "a]]>b" finds "]]>" at index 1, writes CDATA "a]]", moves
                    // offset to 3, then writes ">b"; the element's text value reads back as
                    // "a]]>b".
                    while ((idx = data.IndexOf("]]>", offset, StringComparison.Ordinal)) >= 0)
                    {
                        writer.WriteCData(data.Substring(offset, idx - offset + 2));
                        offset = idx + 2;
                    }
                    writer.WriteCData(data.Substring(offset));
                }
                writer.WriteFullEndElement();
            }
            return sb.ToString();
        }

        /// <summary>
        /// 重写图片 filepath：只修改已解析的EditElement属性，外围文本、未知元素与属性原位保留；无改动时原样返回。
        /// <paramref name="normalizeEnvelope"/>=true 时，信封根元素名按方言改为 QQRichEditFormat/WeChatRichEditFormat；
        /// false 时保留原根元素名。
        /// </summary>
        public static string RewriteImagePaths(
            string raw,
            Func<string, string> rewrite,
            ClipImRichDialect? dialect = null,
            bool normalizeEnvelope = false)
        {
            if (rewrite == null) throw new ArgumentNullException(nameof(rewrite));
            var (start, length, _, _, _) = LocateEnvelope(raw);
            // Without a complete envelope the input is returned unchanged.
            if (length == 0) return raw;

            // Only the envelope substring is parsed; the prefix and suffix around it are spliced
            // back verbatim at the end, and parse failure also returns the input as is.
            var root = ReadDocument(raw.Substring(start, length))?.Root;
            if (root == null) return raw;

            var effectiveDialect = dialect ?? DialectForRoot(root);
            var changed = false;
            foreach (var element in root.Elements("EditElement"))
            {
                // Elements are classified by the same MapElement rules as Parse, so under QQ both
                // types 1 and 3 count as images, while under WeChat only type 1 does.
                var segment = MapElement(element, effectiveDialect, "[emoji]");
                if (segment == null || segment.Kind != ClipImRichSegmentKind.Image
                    || string.IsNullOrWhiteSpace(segment.Path)) continue;

                var rewritten = rewrite(segment.Path);
                // A blank result, or one equal to the old path ignoring case, leaves the attribute
                // as it is and does not count as a change.
                if (string.IsNullOrWhiteSpace(rewritten)
                    || string.Equals(rewritten, segment.Path, StringComparison.OrdinalIgnoreCase)) continue;

                element.SetAttributeValue("filepath", rewritten);
                changed = true;
            }
            if (!changed) return raw;
            if (normalizeEnvelope)
                root.Name = (effectiveDialect == ClipImRichDialect.WeChat
                    ? "WeChatRichEditFormat"
                    : "QQRichEditFormat");
            // The edited root is serialized again without added indentation, which can change
            // quoting or entity forms inside the envelope; the text before and after the span is
            // copied unchanged.
            return raw.Substring(0, start) + root.ToString(SaveOptions.DisableFormatting) + raw.Substring(start + length);
        }

        // ---- Internals ----

        private static ClipImRichSegment MapElement(XElement element, ClipImRichDialect dialect, string emojiPlaceholder)
        {
            // A missing or non-integer type attribute yields null, and callers then drop the
            // element.
            if (!int.TryParse(element.Attribute("type")?.Value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var typeCode)) return null;

            var filepath = element.Attribute("filepath")?.Value ?? string.Empty;
            switch (typeCode)
            {
                case 0:
                    return new ClipImRichSegment(ClipImRichSegmentKind.Text, element.Value);
                case 2:
                    // 类型 2 只输出占位文本。
                    return new ClipImRichSegment(ClipImRichSegmentKind.Placeholder, emojiPlaceholder);
                default:
                    // WeChat returns inside this block for every code, so the QQ mapping below is
                    // reached only for the QQ dialect.
                    if (dialect == ClipImRichDialect.WeChat)
                    {
                        switch (typeCode)
                        {
                            case 1:
                                return new ClipImRichSegment(ClipImRichSegmentKind.Image, path: filepath);
                            case 3:
                                return new ClipImRichSegment(ClipImRichSegmentKind.File, path: filepath);
                            default:
                                return null;
                        }
                    }

                    switch (typeCode)
                    {
                        case 1:
                        case 3:
                            return new ClipImRichSegment(ClipImRichSegmentKind.Image, path: filepath);
                        case 4:
                            return new ClipImRichSegment(ClipImRichSegmentKind.File, path: filepath);
                        case 6:
                            return new ClipImRichSegment(ClipImRichSegmentKind.Placeholder,
                                element.Attribute("fileid")?.Value ?? emojiPlaceholder);
                        default:
                            return null;
                    }
            }
        }

        private static ClipImRichDialect DialectForRoot(XElement root) =>
            root.Name.LocalName == "WeChatRichEditFormat" ? ClipImRichDialect.WeChat : ClipImRichDialect.QQ;

        /// <summary>禁用 DTD 与外部资源解析的 XML 读取（防 XXE）；格式错误时返回 null。</summary>
        private static XDocument ReadDocument(string envelope)
        {
            if (string.IsNullOrEmpty(envelope)) return null;
            try
            {
                using (var stream = new StringReader(envelope))
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                }))
                {
                    // Whitespace nodes are kept so that text segments and rewritten envelopes keep
                    // their original spacing; only XmlException is caught, so other exceptions
                    // propagate.
                    return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
                }
            }
            catch (XmlException)
            {
                return null;
            }
        }

        /// <summary>按 QQ、微信顺序查找首个完整信封，返回起点、长度、开闭标签长度与根元素名；未找到时长度为 0。</summary>
        private static (int start, int length, int openLength, int closeLength, string root) LocateEnvelope(string raw)
        {
            if (!string.IsNullOrEmpty(raw))
            {
                foreach (var (open, close, root) in Envelopes)
                {
                    // Ordinal search finds the first open tag and then the first close tag after
                    // it, so nested or repeated envelopes are cut at the first close tag.
                    var start = raw.IndexOf(open, StringComparison.Ordinal);
                    if (start < 0) continue;
                    var end = raw.IndexOf(close, start + open.Length, StringComparison.Ordinal);
                    if (end < 0) continue;
                    // For raw "x<QQRichEditFormat>ab</QQRichEditFormat>y", start is 1, end is 21
                    // and length is 21 + 19 - 1 = 39.
                    return (start, end + close.Length - start, open.Length, close.Length, root);
                }
            }
            return (0, 0, 0, 0, string.Empty);
        }
    }
}
