/*
 * Checks clipboard capture policies: decoding payloads and extracting QQ/WeChat rich envelopes,
 * wrapping raw DIB data as BMP files with fixes to offsets and alpha, detecting image signatures
 * and formats, deciding when an image should win over text, and turning plain text, HTML and
 * lightweight Markdown into strings. Payloads are built by hand as byte arrays or streams so that
 * every header field and offset in the assertions can be traced.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CaldaZo.View.Clipboard.Policies.Tests
{
    public class CaptureTests
    {
        /// <summary>
        /// Minimal QQ envelope holding one text element.
        /// </summary>
        private const string Qq = "<QQRichEditFormat><EditElement type=\"0\"><![CDATA[hi]]></EditElement></QQRichEditFormat>";

        [Fact]
        public void C1_RichCaptureDecodesAndExtractsEnvelope()
        {
            // UTF-16 bytes with leading junk and trailing NULs, read from a stream. Extraction
            // keeps only the span from the open tag to the close tag.
            var payload = new MemoryStream(Encoding.Unicode.GetBytes("junk" + Qq + "\0\0"));
            var text = ClipImRichCapturePolicy.DecodePayload(payload);
            Assert.Equal(Qq, ClipImRichCapturePolicy.ExtractEnvelope(text));
            Assert.True(ClipImRichCapturePolicy.ContainsImRichEnvelope(text));
        }

        [Fact]
        public void C1_EnvelopeRulesAndExclusion()
        {
            // Byte arrays are decoded as UTF-8. Input that is neither bytes nor a stream, such as
            // an int, yields an empty string.
            Assert.Equal(Qq, ClipImRichCapturePolicy.DecodePayload(Encoding.UTF8.GetBytes(Qq)));
            Assert.Equal("plain", ClipImRichCapturePolicy.DecodePayload(Encoding.UTF8.GetBytes("plain")));
            Assert.Equal(string.Empty, ClipImRichCapturePolicy.DecodePayload(42));
            // A close tag before the open one is not matched; the WeChat variant is tried next.
            Assert.Equal(string.Empty, ClipImRichCapturePolicy.ExtractEnvelope("</QQRichEditFormat><QQRichEditFormat>"));
            Assert.Equal("<WeChatRichEditFormat></WeChatRichEditFormat>",
                ClipImRichCapturePolicy.ExtractEnvelope("<QQRichEditFormat>x<WeChatRichEditFormat></WeChatRichEditFormat>"));
            // Exclusion from Windows history is skipped only when the first flag is true and the
            // second is false.
            Assert.True(ClipImRichCapturePolicy.ShouldSkipWindowsHistoryExclusion(true, false));
            Assert.False(ClipImRichCapturePolicy.ShouldSkipWindowsHistoryExclusion(true, true));
        }

        /// <summary>
        /// Builds a 40-byte info header: size 40 at offset 0, width at 4, negative height at 8 for
        /// top-down rows, 32 bits per pixel at 14 and compression at 16. Compression 3 moves the
        /// pixels 12 bytes further on for three masks. Each pixel is BGRA 10, 20, 30 with the given
        /// alpha.
        /// </summary>
        private static byte[] Dib32(int width, int height, byte alpha, int compression = 0)
        {
            var header = compression == 3 ? 52 : 40;
            var dib = new byte[header + width * height * 4];
            BitConverter.GetBytes(40).CopyTo(dib, 0);
            BitConverter.GetBytes(width).CopyTo(dib, 4);
            BitConverter.GetBytes(-height).CopyTo(dib, 8);
            BitConverter.GetBytes((short)32).CopyTo(dib, 14);
            BitConverter.GetBytes(compression).CopyTo(dib, 16);
            for (var i = header; i < dib.Length; i += 4) { dib[i] = 10; dib[i + 1] = 20; dib[i + 2] = 30; dib[i + 3] = alpha; }
            return dib;
        }

        [Fact]
        public void C2_ImageCaptureWrapsDibAndPrefersImage()
        {
            // 2x2 pixels at 4 bytes each add 16 bytes, so the file size is 14 + 40 + 16 = 70 and
            // the pixel offset is 14 + 40 = 54. Alpha that is 0 in every pixel counts as unused
            // and is raised to 255.
            Assert.True(ClipImageCapturePolicy.TryWrapDibAsBmp(Dib32(2, 2, 0), out var bmp));
            Assert.Equal("bmp", ClipImageCapturePolicy.DetectImageFileKind(bmp));
            Assert.Equal(14 + 40 + 16, BitConverter.ToInt32(bmp, 2));
            Assert.Equal(54, BitConverter.ToInt32(bmp, 10));
            Assert.All(Enumerable.Range(0, 4), i => Assert.Equal(255, bmp[54 + i * 4 + 3]));
            // An HTML fragment with an img tag makes the image win even when the text is empty.
            Assert.True(ClipImageCapturePolicy.ShouldPreferImage(true, null, "", "<img src=\"a.png\">"));
        }

        [Fact]
        public void C2_DibHeaderOffsetsPaletteAndAlpha()
        {
            // Fewer than 40 bytes, or a header size field of 400 that runs past the buffer, is
            // refused.
            Assert.False(ClipImageCapturePolicy.TryWrapDibAsBmp(new byte[39], out _));
            var tooBig = Dib32(1, 1, 0);
            BitConverter.GetBytes(400).CopyTo(tooBig, 0);
            Assert.False(ClipImageCapturePolicy.TryWrapDibAsBmp(tooBig, out _));

            // BI_BITFIELDS with a 40-byte header: three masks follow it.
            ClipImageCapturePolicy.TryWrapDibAsBmp(Dib32(1, 1, 0, compression: 3), out var masked);
            Assert.Equal(14 + 52, BitConverter.ToInt32(masked, 10));

            // 8 bpp with no colour count: a full palette of 256 entries, if it fits in the data.
            var pal = new byte[40 + 1024 + 4];
            BitConverter.GetBytes(40).CopyTo(pal, 0);
            BitConverter.GetBytes((short)8).CopyTo(pal, 14);
            ClipImageCapturePolicy.TryWrapDibAsBmp(pal, out var paletted);
            Assert.Equal(14 + 40 + 1024, BitConverter.ToInt32(paletted, 10));
            // An offset past the data falls back to right after the header.
            ClipImageCapturePolicy.TryWrapDibAsBmp(pal.Take(100).ToArray(), out var shortPal);
            Assert.Equal(54, BitConverter.ToInt32(shortPal, 10));

            // Alpha that is already used, or an all-black image, stays untouched.
            ClipImageCapturePolicy.TryWrapDibAsBmp(Dib32(1, 1, 7), out var withAlpha);
            Assert.Equal(7, withAlpha[57]);
            Assert.False(ClipImageCapturePolicy.TryFlattenUnusedBgraAlpha(new byte[8]));
            Assert.False(ClipImageCapturePolicy.TryFlattenUnusedBgraAlpha(new byte[6]));
        }

        [Fact]
        public void C2_SignaturesFormatsAndPaths()
        {
            // Each kind is recognised by its leading magic bytes. WebP needs the four-letter tag
            // at offset 8, so one letter short yields null.
            byte[] B(params int[] b) => b.Select(x => (byte)x).ToArray();
            var png = B(0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A);
            Assert.Equal("png", ClipImageCapturePolicy.DetectImageFileKind(png));
            Assert.Equal("jpeg", ClipImageCapturePolicy.DetectImageFileKind(B(0xFF, 0xD8, 0xFF, 0)));
            Assert.Equal("gif", ClipImageCapturePolicy.DetectImageFileKind(Encoding.ASCII.GetBytes("GIF87a")));
            Assert.Equal("gif", ClipImageCapturePolicy.DetectImageFileKind(Encoding.ASCII.GetBytes("GIF89a")));
            Assert.Equal("webp", ClipImageCapturePolicy.DetectImageFileKind(Encoding.ASCII.GetBytes("RIFF1234WEBP")));
            Assert.Null(ClipImageCapturePolicy.DetectImageFileKind(Encoding.ASCII.GetBytes("RIFF1234WEB")));
            Assert.Null(ClipImageCapturePolicy.DetectImageFileKind(B(1)));
            // A PNG signature is found at offset 64 but not at 65, so the search window ends at
            // offset 64.
            var at64 = new byte[64].Concat(png).ToArray();
            Assert.Equal(64, ClipImageCapturePolicy.PngSignatureOffset(at64));
            Assert.True(ClipImageCapturePolicy.HasPngSignature(at64));
            Assert.Equal(-1, ClipImageCapturePolicy.PngSignatureOffset(new byte[65].Concat(png).ToArray()));

            // Format names are compared without regard to case and can match as a substring, as in
            // "My_DIBV5". A blank name never matches.
            Assert.True(ClipImageCapturePolicy.IsImageClipboardFormat("image/PNG"));
            Assert.True(ClipImageCapturePolicy.IsImageClipboardFormat("My_DIBV5"));
            Assert.False(ClipImageCapturePolicy.IsImageClipboardFormat(" "));
            Assert.True(ClipImageCapturePolicy.HasWeChatScreenshotMarker(new[] { "wechatscreenshotformat" }));
            Assert.False(ClipImageCapturePolicy.HasImageBytes(new[] { "Text" }));
            Assert.True(ClipImageCapturePolicy.IsEphemeralClipboardPath("C:/Users/a/AppData/SogouInput/Clipboard/x.png"));
            Assert.True(ClipImageCapturePolicy.IsImageFilePath("a.JPEG"));
        }

        [Fact]
        public void C2_PreferImageRules()
        {
            // With the first flag false, only a temporary clipboard image path among the files
            // makes the image win. An ordinary file list needs HTML with an img tag.
            var temp = @"C:\Temp\clipboardtmp\shot.png";
            Assert.False(ClipImageCapturePolicy.ShouldPreferImage(false, null, null, null));
            Assert.True(ClipImageCapturePolicy.ShouldPreferImage(false, new[] { temp }, null, null));
            Assert.False(ClipImageCapturePolicy.ShouldPreferImage(true, new[] { @"C:\docs\a.txt" }, null, null));
            Assert.True(ClipImageCapturePolicy.ShouldPreferImage(true, new[] { @"C:\docs\a.txt" }, null, "<img src=x>"));
            // Multi-line text keeps text in front. A single-line URL or path over 40 characters
            // lets the image win. HTML with 40 or more characters of visible text, or with no img
            // tag, keeps text in front.
            Assert.False(ClipImageCapturePolicy.ShouldPreferImage(true, null, "line one\nline two", null));
            Assert.True(ClipImageCapturePolicy.ShouldPreferImage(true, null, "https://example.com/a/very/long/address/that/is/over/forty", null));
            Assert.True(ClipImageCapturePolicy.ShouldPreferImage(true, null, @"C:\some\single\path\that\is\long\enough\to.count", null));
            Assert.False(ClipImageCapturePolicy.ShouldPreferImage(true, null, null, "<p>" + new string('x', 40) + "</p><img>"));
            Assert.False(ClipImageCapturePolicy.ShouldPreferImage(true, null, null, "<b>bold</b>"));
        }

        [Fact]
        public void C3_PlainAndHtmlTextDecoding()
        {
            // A leading BOM is stripped, and decoding stops at the first NUL pair, so the byte
            // after it is ignored. A string passes through unchanged, and a single odd byte yields
            // an empty string.
            var bytes = Encoding.Unicode.GetBytes("\uFEFFhé\0\0").Concat(new byte[] { 0x41 }).ToArray();
            Assert.Equal("hé", ClipboardPlainTextDecoder.DecodeUnicodePayload(bytes));
            Assert.Equal("as is", ClipboardPlainTextDecoder.DecodeUnicodePayload("as is"));
            Assert.Equal(string.Empty, ClipboardPlainTextDecoder.DecodeUnicodePayload(new byte[1]));
            Assert.Equal("ü", ClipboardPlainTextDecoder.DecodeUtf8Payload(new MemoryStream(Encoding.UTF8.GetBytes("ü\0"))));
            Assert.Equal(string.Empty, ClipboardPlainTextDecoder.DecodeUtf8Payload(new object()));
            Assert.Equal("ansi", ClipboardPlainTextDecoder.DecodeAnsiPayload(Encoding.ASCII.GetBytes("ansi\0")));

            // One byte has already been consumed through the buffered wrapper, yet ReadBytes
            // returns all three bytes from the start.
            var stream = new MemoryStream(Encoding.ASCII.GetBytes("abc"));
            var buffered = new BufferedStream(stream);
            buffered.ReadByte();
            Assert.Equal("abc", Encoding.ASCII.GetString(ClipboardPlainTextDecoder.ReadBytes(buffered)));

            // Head and script content are dropped and entities are decoded. Paragraphs, rows, br
            // and text end lines, and each table cell ends with a tab. Comments vanish, and a '>'
            // inside a quoted attribute does not end the tag.
            var html = "<head><title>t</title></head><script>x()</script><p>One &amp; <b>two</b></p>" +
                       "<table><tr><td>a</td><td>b</td></tr></table>line<br>next<!-- c --> <span title=\"a>b\">&lt;i&gt;</span>";
            Assert.Equal(string.Join(Environment.NewLine, "One & two", "a\tb\t", "line", "next <i>"),
                ClipboardHtmlTextDecoder.Decode(html));
            Assert.Equal(string.Empty, ClipboardHtmlTextDecoder.Decode(null));
        }

        [Fact]
        public void C4_MarkdownToHtmlPage()
        {
            // CRLF and LF line endings are handled alike. Inline code and a bare '&' are
            // HTML-escaped, including inside the link's href.
            var md = "# Title\r\n## Sub\n### Small\n- one\n- **two** `x<y`\n\n---\nSee [docs](http://a/b?c&d) & #x";
            var html = LightweightMarkdownHtml.ToHtmlDocument(md);
            Assert.StartsWith("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><style>", html);
            Assert.Contains("<body><h1>Title</h1><h2>Sub</h2><h3>Small</h3><ul><li>one</li>" +
                "<li><strong>two</strong> <code>x&lt;y</code></li></ul><hr/>" +
                "<p>See <a href=\"http://a/b?c&amp;d\">docs</a> &amp; #x</p></body>", html);

            // The Page presentation wraps the body in a page-scroll div and writes the given
            // colours into the style. Whitespace-only input gives an empty body.
            var page = LightweightMarkdownHtml.ToHtmlDocument("- a", "#111", "#222", true, LightweightMarkdownPresentation.Page);
            Assert.Contains("<div class=\"page-scroll\"><ul><li>a</li></ul></div>", page);
            Assert.Contains("color: #111", page);
            Assert.Contains("#79c0ff", page);
            Assert.EndsWith("<body></body></html>", LightweightMarkdownHtml.ToHtmlDocument("  "));
        }
    }
}
