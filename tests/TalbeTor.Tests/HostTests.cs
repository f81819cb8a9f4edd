/*
 * Tests of the host facade that plug-in code calls. They cover version bounds, hosting detection,
 * snapshots of the current action context, variables, subprograms, cloud text, notifications,
 * action lookup and runs, voting, and standalone expressions. Each test installs actions or
 * contexts through the HostedTest base and sets the current context with Context.Set. It then
 * checks both the facade and the older utility and wrapper entry points, which reach the same
 * stores. Effects on the host are read back from AppState.Records and AppHelper.Shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quicker.Common;
using Quicker.Domain;
using Quicker.Domain.Actions.X.Storage;
using Quicker.PluginSdk.Expressions;
using Quicker.PluginSdk.Host;
using Quicker.Public.Interfaces;
using Quicker.Utilities;
using Xunit;

namespace TalbeTor.Tests
{
    public class HostTests : HostedTest
    {
        [Fact]
        public void T1_VersionBoundsAreInclusive()
        {
            // Touching a host type loads the stand-in host assembly (version 1.5.0.0).
            _ = typeof(IActionContext).Assembly;
            // Both bounds are inclusive: 1.5 to 1.5 accepts version 1.5.0.0. A maximum of 1.4.9 or
            // a minimum of 1.6 throws.
            Assert.Equal(new Version(1, 5, 0, 0), QuickerHost.Version);
            QuickerHost.EnsureVersion("1.5", "1.5");
            QuickerHost.EnsureVersion("1.0");
            Assert.Throws<InvalidOperationException>(() => QuickerHost.EnsureVersion("1.0", "1.4.9"));
            Assert.Throws<InvalidOperationException>(() => QuickerHost.EnsureVersion("1.6"));
        }

        [Fact]
        public async Task T1_HostedOnlyWhenMarked()
        {
            // While marked as hosted, EnsureHosted succeeds and IsInQuicker is true;
            // ResetToDefaults removes the mark.
            AddAction("a1");
            QuickerHost.EnsureHosted();
            Assert.True(QuickerUtil.IsInQuicker);
            QuickerHost.ResetToDefaults();
            // The test runner's entry assembly is not the host: host calls are refused or fall back.
            Assert.False(QuickerHost.IsHosted);
            Assert.Throws<InvalidOperationException>(() => QuickerHost.EnsureHosted());
            // Once unhosted, lookups fall back: a registered action is not found, the item list
            // holds three entries with null ids, and cloud reads throw.
            Assert.Null(QuickerUtil.GetActionById("a1"));
            Assert.Equal(3, QuickerUtil.GetAllActionItems().Count(x => x.Id == null));
            await Assert.ThrowsAsync<InvalidOperationException>(() => CloudStateHelper.ReadTextAsync("k"));
        }

        [Fact]
        public void T3_SnapshotOfCurrentContext()
        {
            // An AutoRun trigger maps to channel Other and counts as automatic. The snapshot takes
            // the target window handle 7, and the instance id is the context's Id as a string.
            var root = NewContext("a1");
            root.ActionTrigger = TriggerType.AutoRun;
            root.TargetInfo.HWnd = (IntPtr)7;
            QuickerHost.Context.Set(root);
            var snapshot = QuickerHost.Context.CurrentSnapshot;
            Assert.Same(root, QuickerHost.Context.Require());
            Assert.Equal(("a1", "Title a1", root.Id.ToString(), 7L), (snapshot.ActionId, snapshot.ActionTitle, snapshot.InstanceId, snapshot.TargetWindowHandle));
            Assert.Equal(QuickerTriggerChannel.Other, snapshot.TriggerChannel);
            Assert.True(snapshot.IsAutomaticRun);
            Assert.True(snapshot.IsRootContext);

            // A context created with a parent is not a root context.
            QuickerHost.Context.Set(NewContext("a2", root));
            Assert.False(QuickerHost.Context.CurrentSnapshot.IsRootContext);
        }

        [Theory]
        [InlineData(TriggerType.Panel, QuickerTriggerChannel.Mouse)]
        [InlineData(TriggerType.Hotkey, QuickerTriggerChannel.Keyboard)]
        [InlineData(TriggerType.Extern, QuickerTriggerChannel.Other)]
        public void T3_TriggerMapsToChannel(TriggerType trigger, QuickerTriggerChannel channel)
        {
            // Manual triggers map to a channel and are never automatic.
            var context = NewContext();
            context.ActionTrigger = trigger;
            context.ActiveWindowHwnd = (IntPtr)9;
            QuickerHost.Context.Set(context);
            Assert.Equal(channel, QuickerHost.Context.CurrentSnapshot.TriggerChannel);
            Assert.False(QuickerHost.Context.CurrentSnapshot.IsAutomaticRun);
            // With no target window the active window stands in.
            Assert.Equal(9L, QuickerHost.Context.CurrentSnapshot.TargetWindowHandle);
        }

        [Fact]
        public void T4_VariablesOfCurrentContext()
        {
            // With no current context, variables are unavailable: TryGet reports false while Get
            // throws.
            Assert.False(QuickerHost.Vars.IsAvailable);
            Assert.False(QuickerHost.Vars.TryGet("x", out _));
            Assert.Throws<InvalidOperationException>(() => QuickerHost.Vars.Get("x"));

            var context = NewContext();
            QuickerHost.Context.Set(context);
            // Vars.Set writes into the current context, so the value is visible through the
            // context's own getter.
            QuickerHost.Vars.Set("x", 5);
            Assert.Equal(5, context.GetVarValue("x"));
            Assert.True(QuickerHost.Vars.TryGet("x", out var x) && (int)x == 5);

            var dict = new Dictionary<string, object> { ["a"] = 1, ["b"] = "two" };
            // "get" copies dictionary entries into context variables; "b:{c}" stores dictionary
            // key b in variable c.
            QuickerUtil.MultiGetSetVaiable(context, dict, "get", new List<string> { "a", "b:{c}" });
            Assert.Equal((1, "two"), ((int)context.GetVarValue("a"), (string)context.GetVarValue("c")));
            context.SetVarValue("a", 10);
            // "set" with an empty list copies context values back for every dictionary key, so a
            // becomes 10.
            QuickerUtil.MultiGetSetVaiable(context, dict, "set", new List<string>());
            Assert.Equal(10, dict["a"]);
            // No variable "b": the entry keeps its value rather than becoming null.
            Assert.Equal("two", dict["b"]);
        }

        [Fact]
        public async Task T5_RunSubprogram()
        {
            // x is both input and output, y is output only with a default, and z is neither. The
            // result therefore holds only x and y.
            AppState.DataService.GlobalSubPrograms.Add(new SubProgram
            {
                Id = "968051ff-e484-4088-0396-08d96ff337a7",
                Name = "calc",
                Variables = { new ActionVariable { Key = "x", IsInput = true, IsOutput = true }, new ActionVariable { Key = "y", IsOutput = true, DefaultValue = "dy" }, new ActionVariable { Key = "z" } },
            });
            // The subprogram runner reports unavailable until a context is set.
            Assert.False(QuickerHost.Subprograms.IsAvailable);
            var context = NewContext();
            QuickerHost.Context.Set(context);

            var result = await QuickerHost.Subprograms.RunAsync("calc", new { x = 5 });
            Assert.Equal(new Dictionary<string, object> { ["x"] = 5, ["y"] = "dy" }, result);
            var wrapper = new ActionExecuteContextWrapper(context);
            // The wrapper resolves both an id-based reference string and a plain name to the same
            // subprogram.
            Assert.Equal("dy", wrapper.RunSp("@@968051ff-e484-4088-0396-08d96ff337a7@0@other", new { x = 1 })["y"]);
            Assert.Equal(2, (await wrapper.RunSpAsync("calc", new { x = 2 }))["x"]);

            // An unknown name throws KeyNotFoundException, while a blank name is rejected as an
            // argument error before any lookup.
            await Assert.ThrowsAsync<KeyNotFoundException>(() => QuickerHost.Subprograms.RunAsync("missing"));
            await Assert.ThrowsAsync<ArgumentException>(() => QuickerHost.Subprograms.RunAsync(" "));
        }

        [Fact]
        public async Task T6_CloudText()
        {
            var cloud = QuickerHost.Cloud;
            Assert.True(cloud.IsAvailable);
            // A missing key reads as null through TryReadTextAsync but as an empty string through
            // ReadTextAsync.
            Assert.Null(await cloud.TryReadTextAsync("k"));
            Assert.Equal("", await cloud.ReadTextAsync("k"));
            await cloud.SaveTextAsync("k", "v1");
            Assert.Equal("v1", await cloud.ReadTextAsync("k"));
            await cloud.DeleteTextAsync("k");
            Assert.Null(await cloud.TryReadTextAsync("k"));

            // The plug-in's own wrapper reaches the same host store.
            await CloudStateHelper.SaveTextAsync("w", "v2");
            Assert.Equal("v2", await cloud.ReadTextAsync("w"));
            var wrapper = new ActionExecuteContextWrapper(NewContext());
            // The wrapper reads the same store and returns the supplied default for a missing key.
            Assert.Equal("v2", await wrapper.ReadCloudState("w"));
            Assert.Equal("none", await wrapper.ReadCloudState("missing", "none"));
        }

        [Fact]
        public void T7_Notifications()
        {
            Assert.True(QuickerHost.Notify.IsAvailable);
            QuickerHost.Notify.Success("s");
            QuickerHost.Notify.Show(NotifyLevel.Warning, "w");
            // An undefined level value is shown as Information, as the expected list confirms.
            QuickerHost.Notify.Show((NotifyLevel)42, "i");
            QuickerHost.Notify.Error("e");
            // The older utility helpers add to the same shown list, after the facade's entries and
            // in call order.
            QuickerUtil.ShowInformation("qi");
            QuickerUtil.ShowError("qe");
            Assert.Equal(new[] { "Success:s", "Warning:w", "Information:i", "Error:e", "Information:qi", "Error:qe" },
                AppHelper.Shown.Select(x => x.Level + ":" + x.Message));
        }

        [Fact]
        public async Task T8_FindListRunEditActions()
        {
            AddAction("a1", "First", "00000000-0000-0000-0000-000000000009");
            AddAction("a2", "Second");
            var actions = QuickerHost.Actions;
            Assert.True(actions.IsAvailable);
            // Find looks up by id and exposes the registered share or source id; an unknown id
            // gives null.
            Assert.Equal("First", actions.Find("a1").Title);
            Assert.Equal("00000000-0000-0000-0000-000000000009", actions.Find("a1").ShareOrSourceId);
            Assert.Null(actions.Find("nope"));
            Assert.Equal(new[] { "a1", "a2" }, actions.List().Select(x => x.Id));

            // Running by title resolves to a2 and is recorded with sub=True. Running by shared id
            // resolves to a1 with an empty parameter and sub=False. Both runs record the Extern
            // trigger.
            await actions.RunAsync("Second", "in", wait: true);
            QuickerHost.RunAction("00000000-0000-0000-0000-000000000009", wait: true, record: false);
            QuickerHost.EditAction("a2");
            Assert.Equal(new[]
            {
                "run Second -> a2 param=in debug=False wait=True sub=True trigger=Extern",
                "run 00000000-0000-0000-0000-000000000009 -> a1 param= debug=False wait=True sub=False trigger=Extern",
                "edit a2 -> a2",
            }, AppState.Records);

            // The host's error text for an unknown action is raised to the caller.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => actions.RunAsync("nope", wait: true));
            Assert.Contains("nope", error.Message);
        }

        [Fact]
        public async Task T9_VoteForSharedAction()
        {
            // Voting by action id sends the action's template id, while isSharedOrTemplateId sends
            // the given id unchanged.
            AddAction("a1", templateId: "00000000-0000-0000-0000-000000000005");
            Assert.True(QuickerHost.Sharing.IsAvailable);
            await QuickerHost.Sharing.VoteAsync("a1");
            await QuickerHost.Sharing.VoteAsync("00000000-0000-0000-0000-000000000006", isSharedOrTemplateId: true);
            // Blank ids and an action with no shared id vote for nothing.
            await QuickerHost.Sharing.VoteAsync(" ");
            AddAction("local");
            await QuickerHost.Sharing.VoteAsync("local");
            Assert.Equal(new[] { "vote 00000000-0000-0000-0000-000000000005", "vote 00000000-0000-0000-0000-000000000006" }, AppState.Records);
        }

        [Fact]
        public void T14_Expressions()
        {
            var vars = new Dictionary<string, object> { ["a"] = 2, ["name"] = "Ann" };
            // "$=" evaluates an expression over the variables, "$$" interpolates them into text,
            // and plain text comes back unchanged.
            Assert.Equal(3, StandaloneExpression.Execute("$={a} + 1", vars));
            Assert.Equal("Hi Ann", StandaloneExpression.Execute("$$Hi {name}", vars));
            Assert.Equal("plain", QuickerUtils.RunExpression("plain", vars));
            // A malformed expression returns null rather than throwing, and leaves the error in
            // LastError.
            Assert.Null(StandaloneExpression.Execute("$={a} +", vars));
            Assert.NotNull(StandaloneExpression.LastError);
        }
    }
}
