/*
 * Checks text-side clip policies: rewriting image paths inside IM rich envelopes, summaries for
 * action and step clips, preparing paste text and links, building a favourite's launcher action,
 * ordering and filtering file-menu entries, and text transforms for find/replace and wrapping.
 * Each fact calls the static policy members with literal inputs and asserts exact outputs, using
 * the temp folder only where real files are needed.
 */
using System;
using System.IO;
using System.Linq;
using BetterClip.Model.Clip;
using BetterClip.Shared.Model.Favorite;
using BetterClip.Shared.Model.FileMenu;
using BetterClip.Shared.Model.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BetterClip.Tests
{
    public class TextTests
    {
        [Fact]
        public void B16_PersistImagesRewritesExistingFilesOnly()
        {
            // One image path exists on disk and the other does not. Persist must rewrite only the
            // existing file through the callback and leave the missing path as it is, while the
            // "pre" prefix outside the envelope survives.
            var existing = Path.GetTempFileName();
            var raw = "pre" + ClipImRichCodec.Build(new[]
            {
                new ClipImRichSegment(ClipImRichSegmentKind.Image, path: existing),
                new ClipImRichSegment(ClipImRichSegmentKind.Image, path: "/missing/x.png"),
            }, ClipImRichDialect.WeChat);
            var persisted = ClipImRichImagePersistencePolicy.Persist(raw, p => "/kept/" + Path.GetFileName(p), ClipImRichDialect.WeChat);
            Assert.Equal(new[] { "/kept/" + Path.GetFileName(existing), "/missing/x.png" }, ClipImRichCodec.Parse(persisted).Select(s => s.Path));
            // A null rewrite callback returns the input unchanged, and text with no envelope
            // passes through RewriteImagePaths as it is. The WeChat dialect is kept after
            // rewriting.
            Assert.Equal(raw, ClipImRichImagePersistencePolicy.Persist(raw, null));
            Assert.Equal("plain", ClipImRichCodec.RewriteImagePaths("plain", p => "x"));
            Assert.True(ClipImRichCodec.UsesWeChatEnvelope(persisted));
            File.Delete(existing);
        }

        [Fact]
        public void B19_SummariesAndPasteText()
        {
            // A null parameter still produces the parameter line, which ends in a newline.
            Assert.Equal("动作：Run" + Environment.NewLine + "参数：" + Environment.NewLine, ActionClipSummaryPolicy.Format("Run", null));
            // A cached summary is returned as-is. When the cache holds JSON, the builder supplies
            // the result instead.
            Assert.Equal("cached", ClipStepSummaryPolicy.Resolve("x", "cached"));
            Assert.Equal("built", ClipStepSummaryPolicy.Resolve("x", "{\"a\":1}", () => "built"));
            // A throwing builder falls back to the generic step label rather than propagating.
            // Long first lines are cut to 80 characters plus "...", and the text after the newline
            // is ignored.
            Assert.Equal("Quicker 步骤", ClipStepSummaryPolicy.Resolve(" [1]", null, () => throw new Exception()));
            Assert.Equal(new string('a', 80) + "...", ClipStepSummaryPolicy.Resolve(new string('a', 100) + "\nb", "[\"x\"]"));
            Assert.True(ClipStepSummaryPolicy.IsUsable("[1, 2]"));

            // Whitespace-only text is rejected only when the second flag is true.
            Assert.False(ClipTextContentPolicy.CanCollect("  ", true));
            Assert.True(ClipTextContentPolicy.CanCollect("  ", false));
            // The newline is appended before the transform runs: "a" plus a newline, upper-cased,
            // plus "|" gives the expected value. Empty text returns false. When the third flag is
            // true, a null transform throws ArgumentNullException.
            Assert.True(ClipTextContentPolicy.TryPreparePasteText("a", true, true, s => s.ToUpperInvariant() + "|", out var prepared));
            Assert.Equal("A" + Environment.NewLine + "|", prepared);
            Assert.False(ClipTextContentPolicy.TryPreparePasteText("", true, false, null, out prepared));
            Assert.Throws<ArgumentNullException>(() => ClipTextContentPolicy.TryPreparePasteText("a", false, true, null, out prepared));

            // The URL ends at whitespace and keeps its query string, and null input yields an
            // empty string. Paste text is the URL alone when the title is empty, otherwise title
            // CRLF URL.
            Assert.Equal("https://a.b/c?d=1", LinkClipTextPolicy.ExtractFirstUrl("see https://a.b/c?d=1 now"));
            Assert.Equal(string.Empty, LinkClipTextPolicy.ExtractFirstUrl(null));
            Assert.Equal("u", LinkClipTextPolicy.GetPasteText("", "u"));
            Assert.Equal("t\r\nu", LinkClipTextPolicy.GetPasteText("t", "u"));
        }

        [Fact]
        public void B20_LauncherActionForFavourite()
        {
            // The action keys are case-sensitive, so "data" is absent while "Data" holds a JSON
            // string. The command and the id are joined by a space into the first step's var:cmd
            // value.
            var action = FavorActionPayloadBuilder.Build("act1", "fa:star", "My fav", "favor show", "42");
            Assert.Equal(("act1", "fa:star", "My fav"), ((string)action["Id"], (string)action["Icon"], (string)action["Title"]));
            Assert.Null(action["data"]);
            var data = JObject.Parse((string)action["Data"]);
            Assert.Equal("favor show 42", (string)data["Steps"][0]["InputParams"]["var:cmd"]["Value"]);
        }

        [Fact]
        public void B22_FileMenuEntries()
        {
            // The .txt file is back-dated to 2020 and the dotfile keeps its fresh write time.
            // Sorting by write time puts the newer file first, while sorting by name puts
            // older.txt first.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bc-menu-" + Guid.NewGuid().ToString("N"))).FullName;
            var older = Path.Combine(dir, "older.txt");
            var newer = Path.Combine(dir, ".gitignore");
            File.WriteAllText(older, "");
            File.WriteAllText(newer, "");
            File.SetLastWriteTime(older, new DateTime(2020, 1, 1));
            Assert.Equal(new[] { newer, older }, FileMenuEntryPolicy.OrderByType(new[] { older, newer }, FileMenuEntryPolicy.SortField.LastWriteTime));
            Assert.Equal(new[] { older, newer }, FileMenuEntryPolicy.OrderByType(new[] { older, newer }, FileMenuEntryPolicy.SortField.Name));
            // An entry that has the filtered attribute fails the filter, and so does a path that
            // does not exist.
            File.SetAttributes(older, FileAttributes.ReadOnly);
            Assert.False(FileMenuEntryPolicy.PassesAttributeFilter(older, FileAttributes.ReadOnly));
            Assert.True(FileMenuEntryPolicy.PassesAttributeFilter(newer, FileAttributes.ReadOnly));
            Assert.False(FileMenuEntryPolicy.PassesAttributeFilter(Path.Combine(dir, "none"), FileAttributes.ReadOnly));
            // With both flags false the extension is dropped, but a dotfile keeps its full name.
            // The third flag keeps the extension.
            Assert.Equal("older", FileMenuEntryPolicy.DisplayFileName(older, false, false));
            Assert.Equal(".gitignore", FileMenuEntryPolicy.DisplayFileName(newer, false, false));
            Assert.Equal("a.b", FileMenuEntryPolicy.DisplayFileName("/x/a.b", false, true));
            // The read-only flag is cleared first so that Directory.Delete can remove the file.
            File.SetAttributes(older, FileAttributes.Normal);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void B23_TextTransforms()
        {
            // Escape sequences are expanded only when the flag is true, and null becomes an empty
            // string.
            Assert.Equal("a\tb", TextActionTransformPolicy.ExpandEscapes("a\\tb", true));
            Assert.Equal("a\\tb", TextActionTransformPolicy.ExpandEscapes("a\\tb", false));
            Assert.Equal(string.Empty, TextActionTransformPolicy.ExpandEscapes(null, true));
            // With the third flag set, the pattern is a regex, so each digit run becomes "-". With
            // the first flag set, the escaped "\n" pattern matches a real newline. An empty
            // pattern leaves the text unchanged. The last argument carries RegexOptions as an int,
            // here IgnoreCase.
            Assert.Equal("x-y-", TextActionTransformPolicy.ReplaceSingle("x1y22", "\\d+", "-", false, false, true, 0));
            Assert.Equal("a b", TextActionTransformPolicy.ReplaceSingle("a\nb", "\\n", " ", true, false, false, 0));
            Assert.Equal("ab", TextActionTransformPolicy.ReplaceSingle("ab", "", "-", false, false, false, 0));
            Assert.Equal("X", TextActionTransformPolicy.ReplaceSingle("x", "X", "X", false, false, true, (int)System.Text.RegularExpressions.RegexOptions.IgnoreCase));
            // With both flags true, each line is trimmed and wrapped, blank lines are dropped and
            // the result is joined with CRLF. With both false, the whole text is wrapped as it is,
            // spaces included.
            Assert.Equal("<a>\r\n<b>", TextActionTransformPolicy.WrapPair(" a\n\nb ", "<", ">", true, true));
            Assert.Equal("< a >", TextActionTransformPolicy.WrapPair(" a ", "<", ">", false, false));
        }
    }
}
