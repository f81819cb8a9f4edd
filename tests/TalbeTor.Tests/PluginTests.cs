/*
 * Tests the plug-in's public helpers under the hosted setup from the base class: data folders,
 * action lookup and run requests, action extraction from clipboard payloads, variable parsing,
 * step previews, per-action state and cache, browser tab and bookmark scripts, one-time passwords
 * and the simple action item model. Each test builds its own actions, runners or script replies.
 * It then asserts on return values, or on the records and script lists that the host collects.
 * Within a test, the order of calls matters wherever a later assert reads what an earlier call
 * wrote, as with states, caches, recorded runs and sent scripts.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quicker.Common;
using Quicker.Domain;
using Quicker.Domain.Actions.X.StepRunners;
using Quicker.Domain.Actions.X.Storage;
using Quicker.PluginSdk.Host;
using Quicker.Public.Actions;
using Quicker.Utilities._3rd.Chrome;
using TalbeTor.Chrome;
using Xunit;

namespace TalbeTor.Tests
{
    public class PluginTests : HostedTest
    {
        [Fact]
        public void T2_DataFolder()
        {
            // The data root is a Quicker folder under the user's personal folder. Extra segments
            // are joined below it, and QuickerUtil returns the same path as QuickerHost.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Quicker");
            Assert.Equal(root, QuickerHost.GetDataFolder());
            Assert.Equal(Path.Combine(root, "a", "b"), QuickerHost.GetDataFolder("a", "b"));
            Assert.Equal(QuickerHost.GetDataFolder("a", "b"), QuickerUtil.GetDataFolder("a", "b"));
        }

        [Fact]
        public void T8_ActionsThroughQuickerUtil()
        {
            var action = AddAction("a1", "First", "t1");
            action.ContextMenuData = "menu";
            action.Icon = "fa:Light_Star";
            AppState.DataService.GlobalSubPrograms.Add(new SubProgram { Id = "sp" });
            Assert.Equal("First", QuickerUtil.GetActionById("a1").Title);
            // For an unknown id, the template lookup returns an empty string rather than null. The
            // count covers the one global subprogram added above.
            Assert.Equal(("t1", "", 1), (QuickerUtil.GetTemplateId("a1"), QuickerUtil.GetTemplateId("nope"), QuickerUtil.GetGlobalSubprogramsCount()));
            // Only the known id contributes an icon; the unknown id adds nothing to the result.
            Assert.Equal(new[] { "fa:Light_Star" }, QuickerUtil.GetActionIcon("a1", "nope"));
            // Unlike the string lookups, GetActionById returns null for an unknown id.
            Assert.Null(QuickerUtil.GetActionById("nope"));
            Assert.Equal(("menu", ""), (QuickerUtil.GetContextMenuDataById("a1"), QuickerUtil.GetContextMenuDataById("nope")));
            Assert.Equal(new[] { "a1" }, QuickerUtil.GetAllActionItems().Select(x => x.Id));

            // RunAction resolves "First" by title to a1. Each request is appended to
            // AppState.Records in call order. A run request logs debug False with trigger Extern,
            // while DebugAction logs debug True with trigger NA.
            QuickerUtil.RunAction("First", "p", true);
            QuickerUtil.DebugAction("a1", "d", false);
            QuickerUtil.EditAction("a1");
            Assert.Equal(new[]
            {
                "run First -> a1 param=p debug=False wait=True sub=True trigger=Extern",
                "run a1 -> a1 param=d debug=True wait=False sub=True trigger=NA",
                "edit a1 -> a1",
            }, AppState.Records);
            // A name that matches no action throws rather than doing nothing.
            Assert.Throws<InvalidOperationException>(() => QuickerUtil.RunAction("nope", "", true));
        }

        [Fact]
        public void T11_ActionFromClipboardPayload()
        {
            // The data object getters hand their raw payload to this step; WPF's data object
            // itself cannot load here.
            var extract = typeof(ActionDataHelper).GetMethod("ExtractActionFromRaw", BindingFlags.NonPublic | BindingFlags.Static);
            var drag = new ActionItemDragObject { Action = new ActionItem { Id = "d1", Title = "Dragged" } };
            byte[] serialized;
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, drag);
                serialized = stream.ToArray();
            }
            // The stream form is a four-byte length from BitConverter, in platform byte order,
            // followed by the serialized drag object.
            var prefixed = BitConverter.GetBytes(serialized.Length).Concat(serialized).ToArray();

            // The extractor accepts a bare byte array, a length-prefixed stream or the drag object
            // itself, and returns the ActionItem inside. For the drag object it returns that same
            // instance.
            Assert.Equal("d1", ((ActionItem)extract.Invoke(null, new object[] { serialized })).Id);
            Assert.Equal("Dragged", ((ActionItem)extract.Invoke(null, new object[] { new MemoryStream(prefixed) })).Title);
            Assert.Same(drag.Action, extract.Invoke(null, new object[] { drag }));
            // Bytes that do not deserialize give null rather than an exception.
            Assert.Null(extract.Invoke(null, new object[] { new byte[] { 1, 2, 3, 4, 5 } }));

            // Only the host's own types are read from bytes, not a like-named type of another assembly.
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, new ActionItem2 { Id = "x" });
                Assert.Null(extract.Invoke(null, new object[] { stream.ToArray() }));
            }
        }

        /// <summary>
        /// Marked Serializable only so that BinaryFormatter accepts it. It exists to be turned away
        /// by the extractor.
        /// </summary>
        [Serializable]
        public sealed class ActionItem2
        {
            public string Id { get; set; }
        }

        [Fact]
        public void T12_VariablesFromText()
        {
            // Surrounding spaces are trimmed. The optional first word is the type, followed by the
            // key and then flags: -o output, -i input, -s saved state.
            var v = QuickerUtil.GenerateVar(" int count -o -i ");
            Assert.Equal(("count", VarType.Int, true, true, false), (v.Key, v.Type, v.IsOutput, v.IsInput, v.SaveState));
            // With no type word, the variable is a String.
            v = QuickerUtil.GenerateVar("name -s");
            Assert.Equal(("name", VarType.String, true), (v.Key, v.Type, v.SaveState));
            // A key starting with a digit makes GenerateVar throw.
            Assert.Throws<ArgumentException>(() => QuickerUtil.GenerateVar("int 1a"));
            // TryGenerateVar returns null for text it rejects instead of throwing.
            Assert.Null(QuickerUtil.TryGenerateVar("list class"));
            // GenerateVars drops the invalid line and keeps the others in order, with "time"
            // giving DateTime.
            Assert.Equal(new[] { "n:Int", "items:List", "when:DateTime" },
                QuickerUtil.GenerateVars(new[] { "int n", "int 1a", "list items", "time when" }).Select(x => x.Key + ":" + x.Type));

            // A string, a long, a double and an array map to String, Int, Number and List; null
            // maps to Any, and a byte to Unknown. Both sides are compared as strings.
            Assert.Equal(new[] { VarType.String, VarType.Int, VarType.Number, VarType.List, VarType.Any, VarType.Unknown }.Select(x => x.ToString()),
                new object[] { "s", 3L, 2.5, new[] { "a" }, null, (byte)1 }.Select(x => VarHelper.ObjectToVarType(x).ToString()));
            // Keys may use non-Latin letters but not spaces.
            Assert.True(VarHelper.IsVaildVarKey("abc"));
            Assert.True(VarHelper.IsVaildVarKey("名字"));
            Assert.False(VarHelper.IsVaildVarKey("a b"));
        }

        /// <summary>
        /// Returns the "note" input parameter as the summary, which the preview appends to the
        /// runner name.
        /// </summary>
        private sealed class NoteRunner : IStepRunner
        {
            public string Name => "Comment";

            public string Icon => "fa:Light_Comment";

            public string GetSummary(ActionStep step) => step.InputParams["note"].Value;
        }

        /// <summary>
        /// Throws from GetSummary, so the preview falls back to the runner name alone.
        /// </summary>
        private sealed class FailingRunner : IStepRunner
        {
            public string Name => "Broken";

            public string Icon => "";

            public string GetSummary(ActionStep step) => throw new InvalidOperationException();
        }

        [Fact]
        public void T13_StepsAnalysisAndPreview()
        {
            AppState.StepRunnerService.Register("sys:comment", new NoteRunner());
            AppState.StepRunnerService.Register("sys:broken", new FailingRunner());
            var note = new { note = new { Value = "hello" } };
            var json = JsonConvert.SerializeObject(new
            {
                Variables = new[] { new { Key = "a" }, new { Key = "b" }, new { Key = " " } },
                Steps = new object[]
                {
                    new { StepRunnerKey = "sys:comment", InputParams = note, IfSteps = new[] { new { StepRunnerKey = "x" }, new { StepRunnerKey = "y" } } },
                    new { StepRunnerKey = "sys:broken" },
                    new { StepRunnerKey = "sys:unknown", Disabled = true, ElseSteps = new[] { new { StepRunnerKey = "z" } } },
                    new { StepRunnerKey = "sys:comment", InputParams = new { note = new { Value = "Comment" } } },
                    new { StepRunnerKey = "sys:comment", InputParams = note },
                },
            });

            // VariableCount includes the blank key, which the preview's variable line leaves out.
            var analysis = QuickerActionStepsPresentation.Analyze(json);
            Assert.Equal((6, 3, "6 步 · 3 变量"), (analysis.StepCount, analysis.VariableCount, analysis.StatsLabel));
            // Four of the five top-level steps are listed. A summary follows the name after ": ".
            // A failing summary leaves just the name, and an unregistered key shows the key
            // itself. A summary equal to the name, as in the fourth step, is not repeated.
            Assert.Equal(new[] { "Comment: hello", "Broken", "sys:unknown", "Comment" }, analysis.PreviewLines.Select(x => x.DisplayText));
            Assert.Equal(("fa:Light_Comment", ": hello", true), (analysis.PreviewLines[0].Icon, analysis.PreviewLines[0].SummarySuffix, analysis.PreviewLines[2].Disabled));
            // The listed lines are joined by newlines, then a total-count line follows, then the
            // variable keys separated by two spaces.
            Assert.Equal("Comment: hello\nBroken\nsys:unknown\nComment\n… 共 6 步\n变量: a  b", analysis.PreviewText);
            Assert.Equal(analysis.PreviewText, QuickerUtil.GetStepsSummary(json));

            // Blank text parses to null. Text that is not JSON gives an empty preview instead of
            // an exception.
            Assert.Null(QuickerActionStepsPresentation.TryParse(" "));
            Assert.Equal("", QuickerActionStepsPresentation.Analyze("not json").PreviewText);
            var dto = QuickerActionStepsPresentation.TryParse(json);
            // The parsed DTO serializes back with the broken step's key as its first member,
            // followed by more members.
            Assert.Contains("{\"StepRunnerKey\":\"sys:broken\",", QuickerActionStepsPresentation.Serialize(dto));
        }

        [Fact]
        public void T15_RunTimeStateAndCache()
        {
            // States persist for the action beyond this run, so a fresh id keeps values from
            // earlier runs out of this test.
            var id = "t15-" + Guid.NewGuid().ToString("N");
            var root = NewContext(id);
            root.TargetInfo.HWnd = (IntPtr)5;
            root.TargetInfo.Pid = 42;
            var child = NewContext(id, root);
            var wrapper = new ActionExecuteContextWrapper(child);
            // A context with a parent is not the root. Action id and title come from the item that
            // NewContext built.
            Assert.Equal((child.Id, false, id, "Title " + id), (wrapper.Id, wrapper.IsRootContext, wrapper.ActionId, wrapper.ActionTitle));
            Assert.Same(root, wrapper.GetRootContext());
            // The child's own target info stays empty; only the root context holds the handle and
            // process id set above.
            Assert.Equal(((IntPtr)0, 0u), (wrapper.TargetInfo.HWnd, wrapper.TargetInfo.Pid));
            Assert.Equal(((IntPtr)5, 42u), (new ActionExecuteContextWrapper(root).GetTargetHWnd(), new ActionExecuteContextWrapper(root).TargetInfo.Pid));

            // States belong to the action, so a later run sees them, and so does the state file reader.
            wrapper.WriteState("k", "v");
            Assert.Equal("v", new ActionExecuteContextWrapper(NewContext(id)).ReadState("k"));
            Assert.Equal("v", StatesHelper.ReadState<string>(id, "k"));
            wrapper.DeleteState("k");
            // After deletion, ReadState falls back to the given default and the file reader
            // returns null. An id with no states file also gives null.
            Assert.Equal("d", wrapper.ReadState("k", "d"));
            Assert.Null(StatesHelper.ReadState<string>(id, "k"));
            Assert.Null(StatesHelper.ReadStatesFile("none-" + id));

            wrapper.WriteCache("c", 5, 60);
            // An entry written with 0 as its last argument already reads back as missing, so
            // ReadCache returns the default -1.
            wrapper.WriteCache("old", 1, 0);
            Assert.Equal((5, -1), (wrapper.ReadCache("c", 0), wrapper.ReadCache("old", -1)));
            // RemoveCache returns the removed value, and null once the key is gone.
            Assert.Equal(5, wrapper.RemoveCache("c"));
            Assert.Null(wrapper.RemoveCache("c"));
            wrapper.WriteCache("c", 6, 60);
            // ClearCache drops every entry, including the freshly written "c".
            wrapper.ClearCache();
            Assert.Equal(0, wrapper.ReadCache("c", 0));

            child.SetVarValue("a", 2);
            // "$=" evaluates the rest as an expression ({a} * 3 gives 6). "$$" substitutes {a}
            // into text. Any other text comes back unchanged.
            Assert.Equal((6, "a=2", "plain"), (wrapper.EvalExpression("$={a} * 3"), wrapper.EvalExpression("$$a={a}"), wrapper.EvalExpression("plain")));

            // The mark is stored on the root context. Setting it through the child is visible
            // through the root, while a check with a different number (3) fails.
            Assert.False(QuickerUtil.CheckRootState(child, "init", 2));
            QuickerUtil.MarkRootState(child, "init", 2);
            Assert.True(QuickerUtil.CheckRootState(root, "init", 2));
            Assert.False(QuickerUtil.CheckRootState(child, "init", 3));
        }

        [Fact]
        public void T19_BrowserTabsBookmarksAndScripts()
        {
            var tabs = JArray.Parse("[{id:1,title:'One',url:'https://example.com/a',favIconUrl:'data:x',active:true},{id:2,title:'Two',url:'https://b.org/',favIconUrl:'https://b.org/f.ico',active:false}]");
            var tree = JArray.Parse("[{id:'0',children:[{id:'7',title:'Ex',url:'https://example.com/',dateAdded:1000},{id:'8',url:'chrome://settings/'},{id:'9',children:[]}]}]");
            // Replies are chosen by script text. The active-tab query gets only tab 1, the
            // all-tabs query gets both tabs, the tree query gets the bookmark tree, and anything
            // else gets null.
            ChromeControl.ScriptHandler = script =>
                script.Contains("active: true") ? new JArray(tabs.Where(x => (bool)x["active"]))
                : script.Contains("tabs.query({}") ? tabs
                : script.Contains("getTree") ? tree
                : null;

            var tab = Browser.GetCurrentTab();
            Assert.Equal((1, "One", true), (tab.id, tab.title, tab.active));
            // Tab 1's data: favicon is replaced by the helper-service URL built from the page
            // host. Tab 2's https favicon is kept as it is.
            Assert.Equal("https://helperservice.getquicker.cn/favicon/get/example.com", tab.GetQuickerIconUrl());
            var all = Browser.ChromeControl.GetAllTabs().ToList();
            Assert.Equal("https://b.org/f.ico", all[1].GetQuickerIconUrl());

            var folder = Browser.ChromeControl.GetAllBookMarks().Single();
            Assert.True(folder.IsFavorite && folder.HasChild);
            var children = folder.EnumChild().ToList();
            Assert.Equal(new[] { "https://helperservice.getquicker.cn/favicon/get/example.com", "fa:Solid_Cog:#FF1C75E9", "fa:Light_Folder" }, children.Select(x => x.GetIcon()));
            // dateAdded is in milliseconds, so 1000 becomes Unix second 1.
            Assert.Equal((true, false, 1L), (children[1].IsSettingsUrl(), children[2].HasChild, children[0].DateAdded_Time.ToUnixTimeSeconds()));

            // Every script sent so far is kept in ChromeControl.Scripts. The three queries above,
            // this removal and the two non-empty opens make six, since the empty URL sends
            // nothing.
            children[0].Remove();
            PrilalioCode.OpenOrActiveUrl("https://example.com/a b");
            PrilalioCode.OpenOrActiveUrl("");
            PrilalioCode.OpenOrActiveUrl("https://example.com/s?q=a%26b");
            Assert.Equal(6, ChromeControl.Scripts.Count);
            Assert.Equal("chrome.bookmarks.remove('7');", ChromeControl.Scripts[3]);
            var open = ChromeControl.Scripts[4];
            Assert.StartsWith(PrilalioCode.Code, open);
            // The space is percent-encoded, while the existing %26 escape in the later URL is left
            // as it is.
            Assert.Contains("code.OpenUrl(\"https://example.com/a%20b\")", open);
            Assert.Contains("code.OpenUrl(\"https://example.com/s?q=a%26b\")", ChromeControl.Scripts[5]);
            // A script run without waiting returns null.
            Assert.Null(Browser.RunBackgroundScript("1", wait: false));
        }

        [Fact]
        public void T21_OneTimePassword()
        {
            // RFC 6238 with HMAC-SHA1 over the 30-second step, worked out here for the same secret.
            var secret = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";
            string Expected(long step)
            {
                // BitConverter gives little-endian bytes on common platforms, so reversing them
                // yields the big-endian counter that HMAC is computed over.
                var counter = BitConverter.GetBytes(step);
                Array.Reverse(counter);
                var hash = new HMACSHA1(System.Text.Encoding.ASCII.GetBytes("12345678901234567890")).ComputeHash(counter);
                // The low four bits of the last hash byte pick an offset. Four bytes from there,
                // with the top bit cleared, form a 31-bit number that is reduced to six digits.
                var offset = hash[19] & 0xf;
                var code = ((hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3]) % 1000000;
                return code.ToString("D6");
            }
            // The step is read before the call, and the next step is accepted too, in case a
            // 30-second boundary passes during the call.
            var before = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            var totp = QuickerUtil.AuthenticateTOtp(secret);
            Assert.Contains(totp, new[] { Expected(before), Expected(before + 1) });
            // In integer division 59 / 30 is step 1, which pins the helper to a fixed expected
            // code.
            Assert.Equal("287082", Expected(59 / 30));
        }

        [Fact]
        public void T22_SimpleActionItems()
        {
            var item = new ActionItem { Id = "a1", Title = "Run", Icon = "fa:Light_Play", TemplateId = "t", Data = "{}" }.ToSimpleActionItem();
            // The conversion copies id, title, icon and template id, and leaves Description null.
            Assert.Equal(("a1", "Run", "fa:Light_Play", "t", null), (item.Id, item.Title, item.Icon, item.TemplateId, item.Description));
            // Equality compares Id alone, and the comparison is case-sensitive.
            Assert.Equal(new SimpleActionItem { Id = "a1" }, item);
            Assert.NotEqual(new SimpleActionItem { Id = "A1" }, item);
            // ToString uses a non-blank Title, then Description, then Id, and returns an empty
            // string when none is set.
            Assert.Equal(new[] { "Run", "desc", "x", "" },
                new[] { item, new SimpleActionItem { Title = " ", Description = "desc" }, new SimpleActionItem { Id = "x" }, new SimpleActionItem() }.Select(x => x.ToString()));

            // Unknown members survive a round trip; null members are left out.
            var copy = JsonConvert.DeserializeObject<SimpleActionItem>("{\"Id\":\"a1\",\"Extra\":[1,2]}");
            Assert.Equal("{\"Id\":\"a1\",\"Extra\":[1,2]}", JsonConvert.SerializeObject(copy));

            // The item template is read as text from the assembly that defines SimpleActionItem,
            // and it must reference that type.
            var template = Prilalio.Utils.Loader.ReadText(SimpleActionItemTemplateResources.TemplateRelativePath, typeof(SimpleActionItem).Assembly);
            Assert.Contains("{x:Type ceaq:SimpleActionItem}", template);
        }
    }
}
