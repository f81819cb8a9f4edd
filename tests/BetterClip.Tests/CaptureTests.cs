/*
 * Tests ClipCapturePreparation.Run through a host that logs each call it gets, so the order of
 * steps can be checked. Both action timings run with the same defaults: foreground process
 * "QQ.exe", clipboard text "raw" and action id "act". The expected logs share a head of process
 * lookup, skip check and read, and differ in where the changed action is scheduled. Other cases
 * check the early exits on a skipped process and an empty read, and a run with an empty action id.
 */
using System.Collections.Generic;
using BetterClip.Service.Data;
using Xunit;

namespace BetterClip.Tests
{
    public class CaptureTests
    {
        /// <summary>Records every call the preparation makes, in order.</summary>
        private sealed class RecordingPreparationHost : IClipCapturePreparationHost<string, string>
        {
            public readonly List<string> Calls = new List<string>();
            public string Process = "QQ.exe";
            public bool Skip;
            /// <summary>
            /// The NoItem test sets the content here to null.
            /// </summary>
            public (bool, string) Read = (true, "raw");
            public string ActionId = "act";

            public string GetForegroundProcessName() { Calls.Add("process"); return Process; }
            public bool ShouldSkipCapture(string raw) { Calls.Add("skip?" + raw); return Skip; }
            public (bool, string) ReadClipboardItem() { Calls.Add("read"); return Read; }
            /// <summary>
            /// This call is not logged. The decision comes from the real ClipCaptureFeedbackPolicy,
            /// applied to the current ActionId.
            /// </summary>
            public ClipCaptureFeedbackDecision GetFeedbackDecision() =>
                ClipCaptureFeedbackPolicy.Decide(ActionId, true, ClipCaptureFeedbackMode.Independent);
            /// <summary>
            /// Lowercases the name, so "QQ.exe" becomes "qq.exe". That is the name the ready
            /// callback gets in the expected logs.
            /// </summary>
            public string NormalizeSourceProcessName(string raw) { Calls.Add("normalize"); return raw.ToLowerInvariant(); }
            public void OnSourceProcessReady(string name) => Calls.Add("ready " + name);
            public string PostProcessContent(string content, string name) { Calls.Add("post"); return content + "+post"; }
            public string CreateItem(string content, string name) { Calls.Add("create"); return "item:" + content; }
            public string GetSummary(string content) => "sum(" + content + ")";
            public void ScheduleChangedAction(string actionId, string summary) => Calls.Add("action " + actionId + " " + summary);
        }

        [Fact]
        public void B7_PreparationStepOrderForBothTimings()
        {
            var after = new RecordingPreparationHost();
            var result = ClipCapturePreparation.Run(after, ClipCaptureActionTiming.AfterItemCreated);
            Assert.Equal(ClipCapturePreparationStatus.Captured, result.Status);
            Assert.Equal("item:raw+post", result.Item);
            // Trace: the read gives "raw", post-processing makes "raw+post", and creation gives
            // "item:raw+post". The action is scheduled last, with the summary of the processed
            // content.
            Assert.Equal(new[] { "process", "skip?QQ.exe", "read", "normalize", "ready qq.exe", "post", "create", "action act sum(raw+post)" }, after.Calls);

            var before = new RecordingPreparationHost();
            ClipCapturePreparation.Run(before, ClipCaptureActionTiming.BeforeSourceProcessing);
            // With BeforeSourceProcessing, the action is scheduled right after the read with a
            // summary of the unprocessed "raw", and creation comes last.
            Assert.Equal(new[] { "process", "skip?QQ.exe", "read", "action act sum(raw)", "normalize", "ready qq.exe", "post", "create" }, before.Calls);
        }

        [Fact]
        public void B7_PreparationStopsEarlyAndSchedulesNothingWithoutAction()
        {
            var skipped = new RecordingPreparationHost { Skip = true };
            var result = ClipCapturePreparation.Run(skipped, ClipCaptureActionTiming.AfterItemCreated);
            Assert.Equal(ClipCapturePreparationStatus.SkippedByBlacklist, result.Status);
            Assert.Equal("QQ.exe", result.RawForegroundProcess);
            // Only "process" and "skip?QQ.exe" are logged, so the run stops before the read. The
            // reported process name is the raw one, not the normalized one.
            Assert.Equal(2, skipped.Calls.Count);

            var empty = new RecordingPreparationHost { Read = (true, null) };
            Assert.Equal(ClipCapturePreparationStatus.NoItem, ClipCapturePreparation.Run(empty, ClipCaptureActionTiming.AfterItemCreated).Status);
            Assert.DoesNotContain("create", empty.Calls);

            var noAction = new RecordingPreparationHost { ActionId = "" };
            ClipCapturePreparation.Run(noAction, ClipCaptureActionTiming.AfterItemCreated);
            // With an empty action id, no entry that starts with "action" may appear.
            Assert.DoesNotContain(noAction.Calls, c => c.StartsWith("action"));
        }
    }
}
