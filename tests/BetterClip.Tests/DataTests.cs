/*
 * Covers data-layer helpers: planning a reload after the item store changed elsewhere, building
 * and parsing CF_HTML clipboard text, saving JSON config files without losing fields the model
 * does not know, a one-shot settings migration, the clip item JSON document and its codec, reading
 * wire type ids, and extracting IM rich-text envelopes from raw clipboard payloads. Each test
 * calls the static helpers directly on in-memory strings or on files in a unique temp directory
 * that it deletes at the end. Token makes 32-character version tokens and Row wraps one in a
 * versioned row with an empty JSON body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BetterClip.ClipboardFormats;
using BetterClip.Data;
using BetterClip.Model.Clip;
using BetterClip.Service;
using BetterClip.Service.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BetterClip.Tests
{
    public class DataTests
    {
        /// <summary>
        /// A well-formed version token is 32 characters; the planner rejects the short one below as
        /// invalid data.
        /// </summary>
        private static string Token(char c) => new string(c, 32);

        private static VersionedClipItemRow Row(string id, string token) =>
            new VersionedClipItemRow(id, "{}", DateTime.MinValue, DateTime.MinValue, null, token);

        [Fact]
        public void B3_PlanReloadAfterOutsideChange()
        {
            // Last seen state: a and b, gone (absent from the store now) and pend (marked
            // pending).
            var observed = new Dictionary<string, string> { ["a"] = Token('a'), ["b"] = Token('b'), ["gone"] = Token('c'), ["pend"] = Token('d') };
            // Store rows: b with a new token, a unchanged, new unseen, and pend2 pending. Only b
            // and new are upserted, since unchanged and pending ids are left alone; gone is
            // deleted while pend, absent but pending, is not.
            var plan = ClipItemExternalChangePlanner.Plan(observed,
                new[] { Row("b", Token('e')), Row("a", Token('a')), Row("new", Token('f')), Row("pend2", Token('1')) },
                new HashSet<string> { "pend", "pend2" });
            Assert.Equal(new[] { "b", "new" }, plan.Upserts.Select(r => r.Id));
            Assert.Equal(new[] { "gone" }, plan.Deletes);

            // A short token, a repeated row id, or a bad token in the observed map each throw
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => ClipItemExternalChangePlanner.Plan(observed, new[] { Row("x", "short") }, new HashSet<string>()));
            Assert.Throws<InvalidDataException>(() => ClipItemExternalChangePlanner.Plan(observed, new[] { Row("x", Token('1')), Row("x", Token('2')) }, new HashSet<string>()));
            Assert.Throws<InvalidDataException>(() => ClipItemExternalChangePlanner.Plan(new Dictionary<string, string> { ["x"] = "bad" }, new VersionedClipItemRow[0], new HashSet<string>()));
        }

        [Fact]
        public void B4_CfHtmlBuildReadAndMerge()
        {
            // The source URL is trimmed on the way in. The header offsets count UTF-8 bytes, so
            // the two-byte é must still line up with StartFragment and EndFragment, and EndHTML
            // equals the total byte length.
            var built = ClipboardCfHtml.BuildClipboardHtml("<b>é</b>", " https://src/ ");
            Assert.True(ClipboardCfHtml.TryExtractFragmentAndSourceUrl(built, out var fragment, out var url));
            Assert.Equal(("<b>é</b>", "https://src/"), (fragment, url));
            var bytes = Encoding.UTF8.GetBytes(built);
            // Reads a numeric header field such as StartFragment from the built text.
            int Field(string name) => int.Parse(built.Split('\n').First(l => l.StartsWith(name + ":")).Substring(name.Length + 1));
            Assert.Equal("<b>é</b>", Encoding.UTF8.GetString(bytes, Field("StartFragment"), Field("EndFragment") - Field("StartFragment")));
            Assert.Equal(bytes.Length, Field("EndHTML"));

            // Merging an edited fragment keeps the source URL; passing the whole original document
            // back returns the very same string instance.
            var merged = ClipboardCfHtml.MergeEditedHtml(built, "<i>new</i>");
            ClipboardCfHtml.TryExtractFragmentAndSourceUrl(merged, out var mergedFragment, out var mergedUrl);
            Assert.Equal(("<i>new</i>", "https://src/"), (mergedFragment, mergedUrl));
            Assert.Same(built, ClipboardCfHtml.MergeEditedHtml(built, built));

            // A full CF_HTML string is stored unchanged with its URL; null fails and leaves the
            // output as an empty string.
            Assert.True(ClipboardCfHtmlStorage.TryNormalizeStored(built, out var stored, out var storedUrl));
            Assert.Equal((built, "https://src/"), (stored, storedUrl));
            Assert.False(ClipboardCfHtmlStorage.TryNormalizeStored(null, out stored, out _));
            Assert.Equal(string.Empty, stored);
        }

        [Fact]
        public void B4_CfHtmlHeaderOffsetsPayloadsAndSourceUrl()
        {
            // Header offsets without marker comments, with a two-byte character before the fragment.
            var doc = "<html><body>é<p>x</p></body></html>";
            // Offsets are padded to ten digits, so the header is the same length for any value and
            // can be measured with zeros first.
            var header = "Version:0.9\r\nStartFragment:{0:D10}\r\nEndFragment:{1:D10}\r\n";
            var prefix = string.Format(header, 0, 0).Length;
            // Start = header length + UTF-8 bytes of "<html><body>é", where é counts as two; the
            // fragment "<p>x</p>" is 8 bytes, so end = start + 8.
            var start = prefix + Encoding.UTF8.GetByteCount("<html><body>é");
            var raw = string.Format(header, start, start + 8) + doc;
            Assert.True(ClipboardCfHtml.TryExtractFragmentAndSourceUrl(raw, out var fragment, out _));
            Assert.Equal("<p>x</p>", fragment);
            // A start one byte short points into the two-byte é and makes extraction fail.
            Assert.False(ClipboardCfHtml.TryExtractFragmentAndSourceUrl(string.Format(header, start - 1, start + 8) + doc, out fragment, out _));

            // Decoding stops at the first zero byte, and a payload of an unsupported type decodes
            // to an empty string.
            Assert.Equal("ab", ClipboardCfHtml.DecodeClipboardPayload(new MemoryStream(new byte[] { 97, 98, 0, 99 })));
            Assert.Equal(string.Empty, ClipboardCfHtml.DecodeClipboardPayload(3));
            // A SourceURL line inside the markup after the header is not taken as the source URL;
            // building from a full document without markers inserts a StartFragment comment.
            Assert.False(ClipboardCfHtml.TryParseSourceUrl("Version:0.9\r\n<p>SourceURL:x</p>", out _));
            Assert.Contains("<!--StartFragment-->", ClipboardCfHtml.BuildClipboardHtml("<html><body>y</body></html>"));
        }

        public class Config { public string Name { get; set; } public int Size { get; set; } public Nested Inner { get; set; } }
        public class Nested { public bool On { get; set; } }

        [Fact]
        public void B5_ConfigKeepsUnknownFields()
        {
            // The existing file has a lowercase name key, an unknown array and an unknown nested
            // field.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bc-cfg-" + Guid.NewGuid().ToString("N"))).FullName;
            var path = Path.Combine(dir, "c.json");
            File.WriteAllText(path, "{\"name\":\"old\",\"Extra\":[1],\"Inner\":{\"Keep\":2}}");
            var settings = new JsonSerializerSettings();
            // Saving keeps the file's key casing (name stays lowercase, no Name is added), merges
            // into the nested object so Keep survives, and leaves Extra in place.
            ConfigJsonFile.SavePreservingUnknownFields(path, new Config { Name = "n", Size = 3, Inner = new Nested { On = true } }, settings);
            var saved = JObject.Parse(File.ReadAllText(path));
            Assert.Equal("n", (string)saved["name"]);
            Assert.Null(saved["Name"]);
            Assert.Equal(2, (int)saved["Inner"]["Keep"]);
            Assert.True((bool)saved["Inner"]["On"]);
            Assert.Equal(1, (int)saved["Extra"][0]);

            var config = new Config { Name = "n", Size = 3, Inner = new Nested() };
            // The state records config as its baseline, and the file is then changed on disk
            // behind it.
            var state = new ConfigJsonState(path, config, settings);
            File.WriteAllText(path, "{\"name\":\"other\",\"Size\":3,\"Inner\":{\"On\":false}}");
            // An unchanged model saves nothing and reports false; after Size changes only that
            // property is written, so the outside edit to name survives.
            Assert.False(state.Save(config));
            config.Size = 4;
            Assert.True(state.Save(config));
            saved = JObject.Parse(File.ReadAllText(path));
            Assert.Equal(("other", 4), ((string)saved["name"], (int)saved["Size"]));
            // An update callback returning false reports no change.
            Assert.False(ConfigJsonFile.Update(path, root => false));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void B6_MoveSaveReOpenHistoryIntoUserConfig()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bc-mig-" + Guid.NewGuid().ToString("N"))).FullName;
            // With no files it returns false; a true flag is copied into UserConfig next to its
            // existing keys; a false flag in the source returns false.
            Assert.False(ExplorerConfigMigration.CopySaveReOpenHistory(dir));
            File.WriteAllText(Path.Combine(dir, "ExplorerConfig.json"), "{\"SaveReOpenHistory\":true}");
            File.WriteAllText(Path.Combine(dir, "UserConfig.json"), "{\"Other\":1}");
            Assert.True(ExplorerConfigMigration.CopySaveReOpenHistory(dir));
            var user = JObject.Parse(File.ReadAllText(Path.Combine(dir, "UserConfig.json")));
            Assert.Equal((true, 1), ((bool)user["SaveReOpenHistory"], (int)user["Other"]));
            File.WriteAllText(Path.Combine(dir, "ExplorerConfig.json"), "{\"SaveReOpenHistory\":false}");
            Assert.False(ExplorerConfigMigration.CopySaveReOpenHistory(dir));
            Directory.Delete(dir, true);
        }

        public class ClipRow { public string Id { get; set; } public DateTime CreateTime { get; set; } public JObject Item { get; set; } public string Extra { get; set; } }

        [Fact]
        public void B18_ClipItemJsonKeepsUnknownFieldsAndEditsFacets()
        {
            // Type is the string "3" here, yet the snapshot is still recognised as an image and
            // exposes ImageMD5 as ImageHash.
            var json = "{\"Id\":\"1\",\"Unknown\":5,\"Item\":{\"Type\":\"3\",\"ObjType\":3,\"ImageMD5\":\"abc\",\"Other\":[1]}}";
            var document = ClipItemDocument.Read(new JsonTextReader(new StringReader(json)));
            Assert.True(document.ValueSnapshot.IsImage);
            Assert.Equal("abc", document.ValueSnapshot.ImageHash);
            // After the edit, writing keeps the top-level unknown field and Item's unknown fields,
            // leaves out Type and ImageMD5, and puts ImageHash after the kept keys.
            document.ValueSnapshot.ImageHash = "def";
            var writer = new StringWriter();
            document.Write(new JsonTextWriter(writer));
            var written = JObject.Parse(writer.ToString());
            Assert.Equal(5, (int)written["Unknown"]);
            Assert.Equal("{\"ObjType\":3,\"Other\":[1],\"ImageHash\":\"def\"}", written["Item"].ToString(Formatting.None));

            var row = new ClipRow { Id = "x", CreateTime = new DateTime(2026, 1, 2), Item = JObject.Parse("{\"Type\":1,\"Text\":\"hi\"}") };
            // Round trip through the codec; blank input or a row with only Id throws
            // JsonSerializationException.
            var back = ClipItemDocumentCodec.Deserialize<ClipRow>(ClipItemDocumentCodec.Serialize(row));
            Assert.Equal(("x", "hi"), (back.Id, (string)back.Item["Text"]));
            Assert.Throws<JsonSerializationException>(() => ClipItemDocumentCodec.Deserialize<ClipRow>(" "));
            Assert.Throws<JsonSerializationException>(() => ClipItemDocumentCodec.Deserialize<ClipRow>("{\"Id\":\"x\"}"));

            // Changing StepData drops the stale StepSummary; an action snapshot writes ActionItem
            // only once ActionId is set, nested as ActionItem.Id.
            var steps = ClipItemValueSnapshot.FromJson(JObject.Parse("{\"Type\":64,\"StepData\":\"a\",\"StepSummary\":\"s\"}"));
            steps.StepData = "b";
            Assert.Null(steps.ToJson()["StepSummary"]);
            var action = ClipItemValueSnapshot.FromJson(JObject.Parse("{\"Type\":65}"));
            Assert.Null(action.ToJson()["ActionItem"]);
            action.ActionId = "id";
            Assert.Equal("id", (string)action.ToJson()["ActionItem"]["Id"]);
        }

        [Fact]
        public void B18_WireTypeAndImRichPayload()
        {
            // ReadType picks up the top-level objType key (a string value here) and ignores the
            // nested Type; an array gives QQ. ParseType maps undefined 99 to Sunday, "2" to
            // Tuesday, and reads names without regard to case.
            Assert.Equal(ClipImRichDialect.WeChat, ClipItemWireTypeReader.ReadType<ClipImRichDialect>("{\"Nested\":{\"Type\":0},\"objType\":\"1\"}"));
            Assert.Equal(ClipImRichDialect.QQ, ClipItemWireTypeReader.ReadType<ClipImRichDialect>("[1]"));
            Assert.Equal(ClipImRichDialect.WeChat, ClipItemWireTypeReader.ReadType<ClipImRichDialect>(JObject.Parse("{\"Type\":1}")));
            Assert.Equal((DayOfWeek.Sunday, DayOfWeek.Tuesday, DayOfWeek.Friday),
                (ClipItemWireTypeReader.ParseType<DayOfWeek>("99"), ClipItemWireTypeReader.ParseType<DayOfWeek>("2"), ClipItemWireTypeReader.ParseType<DayOfWeek>("friday")));

            var envelope = ClipImRichCodec.Build(new[] { new ClipImRichSegment(ClipImRichSegmentKind.Text, "t") }, ClipImRichDialect.QQ);
            // The envelope is found in UTF-16 bytes despite a leading character and a trailing
            // NUL, and is also read from a UTF-8 stream; an unsupported payload type gives an
            // empty string.
            Assert.Equal(envelope, ClipImRichPayloadPolicy.ReadEnvelope(Encoding.Unicode.GetBytes("x" + envelope + "\0")));
            Assert.Equal(envelope, ClipImRichPayloadPolicy.ReadEnvelope(new MemoryStream(Encoding.UTF8.GetBytes(envelope))));
            // An envelope is not usable when it has no element or its root is unknown.
            Assert.True(ClipImRichPayloadPolicy.IsUsableEnvelope(envelope));
            Assert.False(ClipImRichPayloadPolicy.IsUsableEnvelope("<QQRichEditFormat></QQRichEditFormat>"));
            Assert.False(ClipImRichPayloadPolicy.IsUsableEnvelope("<Other><EditElement/></Other>"));
            Assert.Equal(string.Empty, ClipImRichPayloadPolicy.ReadEnvelope(42));
        }
    }
}
