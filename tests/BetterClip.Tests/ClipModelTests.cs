/*
 * Checks the clipboard model's IM rich-text codec and the two paste-routing policies through their
 * public static entry points. Each IM dialect is built into an envelope and parsed back, so the
 * root name, the newline choice and the segment list must all survive the round trip. The image
 * and multi-paste policies are table-driven: a host kind, some flags and a size or count map to
 * one route or mode, and out-of-range enum values or counts must throw.
 */
using System;
using System.Linq;
using BetterClip.Model.Clip;
using Xunit;

namespace BetterClip.Tests
{
    public class ClipModelTests
    {
        [Theory]
        [InlineData(ClipImRichDialect.QQ, "QQRichEditFormat", true)]
        [InlineData(ClipImRichDialect.WeChat, "WeChatRichEditFormat", false)]
        public void B16_BuildThenParseGivesSegmentsBack(ClipImRichDialect dialect, string root, bool newline)
        {
            // Text with XML-special characters plus one image path and one file path; the final
            // assertion compares kind, text and path tuples in order, so any reordering or altered
            // character fails.
            var segments = new[]
            {
                new ClipImRichSegment(ClipImRichSegmentKind.Text, "hello <&>"),
                new ClipImRichSegment(ClipImRichSegmentKind.Image, path: @"C:\img\a.png"),
                new ClipImRichSegment(ClipImRichSegmentKind.File, path: @"C:\docs\b.txt"),
            };
            var raw = ClipImRichCodec.Build(segments, dialect, newline);

            Assert.Equal(root, ClipImRichCodec.GetEnvelopeRootName(raw));
            // The newline flag shows up only as CRLF in the raw string: true must produce at least
            // one CRLF and false none.
            Assert.Equal(newline, raw.Contains("\r\n"));
            var back = ClipImRichCodec.Parse(raw);
            Assert.Equal(segments.Select(s => (s.Kind, s.Text, s.Path)), back.Select(s => (s.Kind, s.Text, s.Path)));
        }

        [Fact]
        public void B16_BuildWithoutSegmentsHasNoElement()
        {
            // With no segments the envelope is a bare empty root element, and parsing it gives an
            // empty sequence rather than a throw.
            var raw = ClipImRichCodec.Build(Array.Empty<ClipImRichSegment>(), ClipImRichDialect.QQ);
            Assert.Equal("<QQRichEditFormat></QQRichEditFormat>", raw);
            Assert.Empty(ClipImRichCodec.Parse(raw));
        }

        /// <summary>
        /// Rows read as host, file flag, qq flag, byte size, expected route: a tiny image on
        /// ClipHost gets both bitmap and file drop, Legacy with both flags gets file drop, 5 MiB
        /// with qq set gets the QQ route, and 2 MiB without it gets file drop.
        /// </summary>
        [Theory]
        [InlineData(ClipImagePasteHost.ClipHost, false, false, 10L, ClipImagePasteRoute.BitmapAndFileDrop)]
        [InlineData(ClipImagePasteHost.Legacy, false, false, 10L, ClipImagePasteRoute.Bitmap)]
        [InlineData(ClipImagePasteHost.Legacy, true, true, 10L, ClipImagePasteRoute.FileDrop)]
        [InlineData(ClipImagePasteHost.ClipHost, false, true, 5L * 1024 * 1024, ClipImagePasteRoute.QqImage)]
        [InlineData(ClipImagePasteHost.ClipHost, false, false, 2L * 1024 * 1024, ClipImagePasteRoute.FileDrop)]
        public void B17_ImagePasteRoute(ClipImagePasteHost host, bool file, bool qq, long size, ClipImagePasteRoute expected)
        {
            Assert.Equal(expected, ClipImagePastePolicy.Decide(host, file, qq, size));
        }

        [Fact]
        public void B17_MultiPasteModeAndArgumentErrors()
        {
            // Two items on ClipHost combine into one data object; on Legacy, false with a mixed
            // flag array pastes one item at a time, while true combines them.
            Assert.Equal(ClipMultiPasteMode.CombinedDataObject, ClipMultiPastePolicy.Decide(ClipMultiPasteHost.ClipHost, false, 2));
            Assert.Equal(ClipMultiPasteMode.Sequential, ClipMultiPastePolicy.Decide(ClipMultiPasteHost.Legacy, false, 2, new[] { true, false }));
            Assert.Equal(ClipMultiPasteMode.CombinedDataObject, ClipMultiPastePolicy.Decide(ClipMultiPasteHost.Legacy, true, 2, new[] { false, false }));
            // Argument checks: an undefined host value (7) or a count of 1 is out of range, and a
            // flag array whose length differs from the count is an ArgumentException.
            Assert.Throws<ArgumentOutOfRangeException>(() => ClipImagePastePolicy.Decide((ClipImagePasteHost)7, false, false, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => ClipMultiPastePolicy.Decide(ClipMultiPasteHost.ClipHost, false, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => ClipMultiPastePolicy.Decide((ClipMultiPasteHost)7, false, 2));
            Assert.Throws<ArgumentException>(() => ClipMultiPastePolicy.Decide(ClipMultiPasteHost.Legacy, false, 2, new[] { true }));
        }
    }
}
