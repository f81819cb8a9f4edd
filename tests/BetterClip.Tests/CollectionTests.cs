/*
 * Exercises the capture pipeline around saving a clipboard item: duplicate lookup in recent and
 * committed history, content comparison rules, feedback choice, on-demand duplicate search,
 * capture ownership shared by two instances, and retention cleanup. Recording hosts stand in for
 * the application and append each callback they receive to Calls as a short string, so the tests
 * can assert the exact order of side effects. Committed rows are JSON documents built by Doc, and
 * Text wraps a string as a text-typed comparison value. The ownership tests give two leases one
 * temporary directory and queue reconcile work, draining it by hand to control when it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BetterClip.Model.Clip;
using BetterClip.Service.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BetterClip.Tests
{
    public class CollectionTests
    {
        /// <summary>
        /// Used both as the captured value in committed lookups and as the content projector for
        /// manual dedupe.
        /// </summary>
        private static ClipCaptureComparisonValue Text(string text) => new ClipCaptureComparisonValue(ClipItemTypeIds.Text) { Text = text };

        /// <summary>
        /// Committed row JSON with Id, CreateTime, SubIndex and an Item of Type 1 carrying the
        /// text; giving a row an id that differs from this Id is how the lookup's validation is
        /// tested.
        /// </summary>
        private static string Doc(string id, DateTime created, string text, int subIndex = 0) =>
            new JObject { ["Id"] = id, ["CreateTime"] = created, ["SubIndex"] = subIndex, ["Item"] = new JObject { ["Type"] = 1, ["Text"] = text } }.ToString();

        /// <summary>A collection host over an in-memory history of committed rows.</summary>
        private sealed class RecordingCollectionHost : IClipCaptureCollectionHost<string>
        {
            /// <summary>
            /// Ordered log of host callbacks; tests compare it whole, so both which calls happen
            /// and their order are checked.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public readonly List<ClipCommittedCaptureRow> Committed = new List<ClipCommittedCaptureRow>();
            /// <summary>
            /// When non-null, the single candidate for local dedupe; null leaves the local search
            /// with nothing to match.
            /// </summary>
            public string LocalDuplicate;
            /// <summary>
            /// Fed to the feedback policy; a non-empty id under
            /// SuppressCopyMessageWhenActionConfigured turns the copy message off.
            /// </summary>
            public string ActionId = "act";
            public bool ShowMessage = true;

            /// <summary>
            /// Local dedupe over at most one candidate, with the row as its own content and plain
            /// string equality.
            /// </summary>
            public string FindMergeTarget(string captured) =>
                ClipCaptureDedupePolicy.FindMergeTarget(new[] { LocalDuplicate }.Where(x => x != null), captured, false, r => r, (a, b) => a == b);

            /// <summary>
            /// Text match among committed rows in Main mode, wrapped with a target of the form
            /// row:&lt;id&gt;, which then appears in the time and message calls.
            /// </summary>
            public ClipCommittedCaptureTarget<string> FindCommittedMergeTarget(string captured)
            {
                var match = ClipCommittedCaptureLookup.FindMergeTarget(Committed, Text(captured), ClipCaptureComparisonMode.Main, false);
                return match == null ? null : new ClipCommittedCaptureTarget<string>(match, "row:" + match.Id);
            }

            public void SetCreateTime(string row, DateTime createTime) => Calls.Add("time " + row);
            public void Save(string row) => Calls.Add("save " + row);
            /// <summary>
            /// Logs both the row id and its row token, so the test sees "tok" carried through from
            /// the committed row.
            /// </summary>
            public void SaveCommittedMergeTarget(ClipCommittedCaptureTarget<string> target) => Calls.Add("merge " + target.Match.Id + " " + target.Match.RowToken);
            public void DiscardMergedCaptureArtifact(string captured, string target) => Calls.Add("discard " + captured);
            public ClipCaptureFeedbackDecision GetFeedbackDecision() =>
                ClipCaptureFeedbackPolicy.Decide(ActionId, ShowMessage, ClipCaptureFeedbackMode.SuppressCopyMessageWhenActionConfigured);
            public void ShowCopyMessage(string row) => Calls.Add("message " + row);
        }

        [Fact]
        public void B8_SaveOrMergeThenFeedback()
        {
            // A null action id keeps the copy message on, so each run below ends with a message
            // call.
            var host = new RecordingCollectionHost { ActionId = null };
            host.Committed.Add(new ClipCommittedCaptureRow("c1", Doc("c1", new DateTime(2026, 1, 1), "hello \r\n"), "tok"));
            // No duplicate anywhere: the captured row itself is returned, and the host sees save
            // followed by message.
            Assert.Equal("new", ClipCaptureCollection.Run(host, "new"));
            Assert.Equal(new[] { "save new", "message new" }, host.Calls);

            host.Calls.Clear();
            // The committed text "hello \r\n" equals "hello" under Main comparison, so the run
            // returns the target and does time, merge, discard, message in that order instead of
            // saving.
            Assert.Equal("row:c1", ClipCaptureCollection.Run(host, "hello"));
            Assert.Equal(new[] { "time row:c1", "merge c1 tok", "discard hello", "message row:c1" }, host.Calls);

            // Default action id "act" with ShowMessage true suppresses the message; with a local
            // duplicate equal to the capture, Run throws InvalidOperationException.
            var suppressed = new RecordingCollectionHost { LocalDuplicate = "x" };
            Assert.Throws<InvalidOperationException>(() => ClipCaptureCollection.Run(suppressed, "x"));
            suppressed.LocalDuplicate = null;
            // With no local duplicate and no committed rows the capture is saved, and only the
            // save is logged because the message is suppressed.
            ClipCaptureCollection.Run(suppressed, "x");
            Assert.Equal(new[] { "save x" }, suppressed.Calls);
        }

        [Fact]
        public void B8_CommittedLookupRanksAndValidates()
        {
            var t = new DateTime(2026, 1, 1);
            // 25 rows a minute apart: r0 is the oldest and holds "old", r1 to r24 hold "same".
            var rows = Enumerable.Range(0, 25).Select(i => new ClipCommittedCaptureRow("r" + i, Doc("r" + i, t.AddMinutes(i), i == 0 ? "old" : "same"))).ToList();
            // Only the newest 20 are opened: the oldest match is out of reach.
            Assert.Null(ClipCommittedCaptureLookup.FindMergeTarget(rows, Text("old"), ClipCaptureComparisonMode.Main, false));
            // Among matches the newest by CreateTime wins (r24); an exclusion predicate that skips
            // r24 makes r23 the result.
            Assert.Equal("r24", ClipCommittedCaptureLookup.FindMergeTarget(rows, Text("same"), ClipCaptureComparisonMode.Main, false).Id);
            Assert.Equal("r23", ClipCommittedCaptureLookup.FindMergeTarget(rows, Text("same"), ClipCaptureComparisonMode.Main, false, id => id == "r24").Id);
            // With true as the last argument no target is returned even though matching rows
            // exist.
            Assert.Null(ClipCommittedCaptureLookup.FindMergeTarget(rows, Text("same"), ClipCaptureComparisonMode.Main, true));
            // A row whose id differs from the Id inside its document is invalid data and fails the
            // whole lookup.
            rows.Add(new ClipCommittedCaptureRow("bad", Doc("other", t, "x")));
            Assert.Throws<InvalidDataException>(() => ClipCommittedCaptureLookup.FindMergeTarget(rows, Text("same"), ClipCaptureComparisonMode.Main, false));
            // A document holding only Id and an empty Item is rejected the same way.
            Assert.Throws<InvalidDataException>(() => ClipCommittedCaptureLookup.FindMergeTarget(
                new[] { new ClipCommittedCaptureRow("a", "{\"Id\":\"a\",\"Item\":{}}") }, Text("x"), ClipCaptureComparisonMode.Main, false));

            // Local dedupe over v0 to v29 in list order: v5 is found but v25 is not, so only a
            // leading part of the list, more than 5 and at most 25 entries, is searched.
            var recent = Enumerable.Range(0, 30).Select(i => "v" + i).ToList();
            Assert.Null(ClipCaptureDedupePolicy.FindMergeTarget(recent, "v25", false, r => r, (a, b) => a == b));
            Assert.Equal("v5", ClipCaptureDedupePolicy.FindMergeTarget(recent, "v5", false, r => r, (a, b) => a == b));
        }

        [Fact]
        public void B8_ContentComparisonRules()
        {
            var main = ClipCaptureComparisonMode.Main;
            var legacy = ClipCaptureComparisonMode.LegacyCompatible;
            // Main treats CRLF and LF as the same and ignores the trailing space; legacy compares
            // the text as-is.
            Assert.True(ClipCaptureContentComparer.Equals(Text("a\r\nb "), Text("a\nb"), main));
            Assert.False(ClipCaptureContentComparer.Equals(Text("a\r\nb "), Text("a\nb"), legacy));
            // In Main an HTML value with HtmlData differs from one without; legacy treats an HTML
            // value and a QQ rich-text value with the same text and HtmlData as equal.
            var html = new ClipCaptureComparisonValue(ClipItemTypeIds.Html) { Text = "t", HtmlData = "<b>t</b>" };
            Assert.False(ClipCaptureContentComparer.Equals(html, new ClipCaptureComparisonValue(ClipItemTypeIds.Html) { Text = "t" }, main));
            Assert.True(ClipCaptureContentComparer.Equals(html, new ClipCaptureComparisonValue(ClipItemTypeIds.QQRichText) { Text = "t", HtmlData = "<b>t</b>", QQRichText = "q" }, legacy));

            ClipCaptureComparisonValue Files(int type, params string[] f) => new ClipCaptureComparisonValue(type) { FileList = f };
            // File lists: Main compares ignoring case and order, legacy does not; legacy also
            // treats type ids 2 and 30 with the same list as equal.
            Assert.True(ClipCaptureContentComparer.Equals(Files(2, @"C:\A", @"c:\b"), Files(2, @"c:\B", @"C:\a"), main));
            Assert.False(ClipCaptureContentComparer.Equals(Files(2, @"C:\A", @"c:\b"), Files(2, @"c:\B", @"C:\a"), legacy));
            Assert.True(ClipCaptureContentComparer.Equals(Files(2, "x"), Files(30, "x"), legacy));

            var hash = "v2:0A:" + new string('1', 64);
            // Image MD5 compares ignoring case in legacy, two empty MD5s are not equal in Main,
            // and an identical perceptual hash makes differing MD5s equal in Main but not in
            // legacy.
            ClipCaptureComparisonValue Image(string md5, string p) => new ClipCaptureComparisonValue(ClipItemTypeIds.Image) { ImageHash = md5, PerceptualHash = p };
            Assert.True(ClipCaptureContentComparer.Equals(Image("AB", null), Image("ab", null), legacy));
            Assert.False(ClipCaptureContentComparer.Equals(Image("", null), Image("", null), main));
            Assert.True(ClipCaptureContentComparer.Equals(Image("1", hash), Image("2", hash), main));
            Assert.False(ClipCaptureContentComparer.Equals(Image("1", hash), Image("2", hash), legacy));
            // Neither the lowercase variant nor a body of '2' characters is accepted by these
            // checks.
            Assert.False(ClipPerceptualHashPolicy.Matches("v2:0a:" + new string('1', 64), "v2:0a:" + new string('1', 64)));
            Assert.False(ClipPerceptualHashPolicy.IsVersion2("v2:0A:" + new string('2', 64)));

            // Commands are trimmed before comparison, action items compare by ActionId, and values
            // of different types differ even with the same payload.
            Assert.True(ClipCaptureContentComparer.Equals(new ClipCaptureComparisonValue(ClipItemTypeIds.Cmd) { Command = " ls " }, new ClipCaptureComparisonValue(ClipItemTypeIds.Cmd) { Command = "ls" }, main));
            Assert.True(ClipCaptureContentComparer.Equals(new ClipCaptureComparisonValue(ClipItemTypeIds.QuickerAction) { ActionId = "a" }, new ClipCaptureComparisonValue(ClipItemTypeIds.QuickerAction) { ActionId = "a" }, legacy));
            Assert.False(ClipCaptureContentComparer.Equals(Text("1"), new ClipCaptureComparisonValue(ClipItemTypeIds.Cmd) { Command = "1" }, main));

            // An empty action id comes back as null and the copy message stays on; a real id
            // suppresses the message only in the suppress mode, not in Independent.
            var feedback = ClipCaptureFeedbackPolicy.Decide("", true, ClipCaptureFeedbackMode.SuppressCopyMessageWhenActionConfigured);
            Assert.Equal((null, true), (feedback.ActionId, feedback.ShowCopyMessage));
            Assert.False(ClipCaptureFeedbackPolicy.Decide("a", true, ClipCaptureFeedbackMode.SuppressCopyMessageWhenActionConfigured).ShowCopyMessage);
            Assert.True(ClipCaptureFeedbackPolicy.Decide("a", true, ClipCaptureFeedbackMode.Independent).ShowCopyMessage);
        }

        [Fact]
        public void B9_FindDuplicatesOnDemand()
        {
            // Indices 0 to 5: "a\r\n" (3) repeats "a" (0) and "b" (5) repeats "b " (2), so only
            // the later copies are reported and the null row is not.
            var rows = new[] { "a", null, "b ", "a\r\n", "c", "b" };
            var duplicates = ClipManualDedupePolicy.FindDuplicateRows(rows.Select((text, i) => Tuple.Create(i, text)).ToList(), r => r.Item2, Text);
            Assert.Equal(new[] { 3, 5 }, duplicates.Select(r => r.Item1));
            // Equality and hash code share the same normalisation, so content that compares equal
            // also hashes equal; a null row never equals a string.
            Assert.True(ClipManualDedupePolicy.ContentEquals("x ", "x", Text));
            Assert.False(ClipManualDedupePolicy.ContentEquals("x", null, Text));
            Assert.Equal(ClipManualDedupePolicy.ContentHashCode("x\r\n", Text), ClipManualDedupePolicy.ContentHashCode("x", Text));
            Assert.Throws<ArgumentNullException>(() => ClipManualDedupePolicy.FindDuplicateRows<string, string>(null, r => r, Text));
        }

        [Fact]
        public void B10_OwnerOfCaptureAcrossTwoInstances()
        {
            // Both leases use the same database path in a unique temp directory, so they contend
            // for one capture ownership.
            var dir = Path.Combine(Path.GetTempPath(), "bc-lease-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var db = Path.Combine(dir, "clip.db");
            var failures = new List<Exception>();
            // Reconcile work is posted here instead of running inline; Drain runs it when the test
            // chooses, which keeps the ordering deterministic.
            var queue = new Queue<Action>();
            void Drain() { while (queue.Count > 0) queue.Dequeue()(); }
            bool? mainAllowed = null, legacyAllowed = null;
            var mainLease = new ClipCaptureOwnershipLease(db, dir);
            var legacyLease = new ClipCaptureOwnershipLease(db, dir);
            // The Main coordinator always wants to monitor; the Legacy one reads the monitor flag,
            // which is switched off later.
            var main = new ClipCaptureOwnerCoordinator(mainLease, ClipCaptureHostRole.Main, () => true, v => mainAllowed = v, queue.Enqueue, failures.Add);
            var monitor = true;
            var legacy = new ClipCaptureOwnerCoordinator(legacyLease, ClipCaptureHostRole.Legacy, () => monitor, v => legacyAllowed = v, queue.Enqueue, failures.Add);

            main.Start();
            legacy.Start();
            // After both start, Main may capture and Legacy has received no decision yet, while
            // Legacy's probe sees Main's intent as held.
            Assert.Equal((true, (bool?)null), (mainAllowed.Value, legacyAllowed));
            Assert.Equal(ClipCaptureMainIntentState.Held, legacyLease.ProbeMainIntent(failures.Add));

            // Stopping Main revokes its permission and drops its intent at once; Legacy takes
            // ownership only after its reconcile request is drained.
            main.Stop();
            Assert.False(mainAllowed);
            Assert.False(mainLease.HasMainIntent);
            legacy.RequestReconcile();
            Drain();
            Assert.True(legacyAllowed);
            Assert.True(legacyLease.HasCaptureOwnership);

            // Turning monitoring off hands ownership back: after the drain Legacy is disallowed
            // and its lease no longer owns capture.
            monitor = false;
            legacy.OnMonitorPreferenceChanged(false);
            Drain();
            Assert.False(legacyAllowed);
            Assert.False(legacyLease.HasCaptureOwnership);
            legacy.Dispose();
            main.Dispose();
            // No callback failure may be reported anywhere in the sequence.
            Assert.Empty(failures);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void B10_LeaseContentionAndFailingCallback()
        {
            var dir = Path.Combine(Path.GetTempPath(), "bc-lease-" + Guid.NewGuid().ToString("N"));
            var failures = new List<Exception>();
            Directory.CreateDirectory(dir);
            using (var first = new ClipCaptureOwnershipLease(Path.Combine(dir, "a.db"), dir))
            using (var second = new ClipCaptureOwnershipLease(Path.Combine(dir, "a.db"), dir))
            {
                // Acquiring twice on the holder succeeds, a second lease on the same path is
                // refused until release, and with no Main intent the probe reports Free.
                Assert.True(first.TryAcquireCapture(failures.Add));
                Assert.True(first.TryAcquireCapture(failures.Add));
                Assert.False(second.TryAcquireCapture(failures.Add));
                first.ReleaseCapture();
                Assert.True(second.TryAcquireCapture(failures.Add));
                Assert.Equal(ClipCaptureMainIntentState.Free, second.ProbeMainIntent(failures.Add));
                // A whitespace-only path is rejected at construction.
                Assert.Throws<ArgumentException>(() => new ClipCaptureOwnershipLease(" "));
            }
            Assert.Empty(failures);

            var lease = new ClipCaptureOwnershipLease(Path.Combine(dir, "b.db"), dir);
            // The permission callback throws when granted; with inline dispatch the exception
            // reaches the failure sink instead of escaping Start, and the lease ends without
            // ownership.
            var coordinator = new ClipCaptureOwnerCoordinator(lease, ClipCaptureHostRole.Main, () => true,
                v => { if (v) throw new InvalidOperationException("hook"); }, a => a(), failures.Add);
            coordinator.Start();
            Assert.Equal("hook", Assert.Single(failures).Message);
            Assert.False(lease.HasCaptureOwnership);
            coordinator.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>Retention host over an in-memory list; records what it is asked to do.</summary>
        private sealed class RecordingRetentionHost : IClipRetentionCleanupHost<(string Id, DateTime Time, int Sub, bool Pinned)>
        {
            /// <summary>
            /// Rows are (Id, Time, Sub, Pinned) tuples; Remove rebuilds the list without the
            /// removed rows.
            /// </summary>
            public List<(string Id, DateTime Time, int Sub, bool Pinned)> Items = new List<(string, DateTime, int, bool)>();
            /// <summary>
            /// Cap on non-pinned rows reported to the coordinator.
            /// </summary>
            public int Max = 2;
            public readonly List<string> Calls = new List<string>();
            public IEnumerable<(string Id, DateTime Time, int Sub, bool Pinned)> GetItems() => Items;
            public int GetMaxNonPinnedItems() => Max;
            public bool IsPinned((string Id, DateTime Time, int Sub, bool Pinned) row) => row.Pinned;
            public DateTime GetCreateTime((string Id, DateTime Time, int Sub, bool Pinned) row) => row.Time;
            public int GetSubIndex((string Id, DateTime Time, int Sub, bool Pinned) row) => row.Sub;
            public void Remove(IReadOnlyList<(string Id, DateTime Time, int Sub, bool Pinned)> rows)
            {
                Calls.Add("remove " + string.Join(",", rows.Select(r => r.Id)));
                Items = Items.Except(rows).ToList();
            }
            public void OnBulkCleanupSkipped(int count) => Calls.Add("skipped " + count);
            public void OnItemsRemoved(int count, int limit) => Calls.Add($"removed {count}/{limit}");
            public bool ShouldCleanUpImages() => true;
            public void CleanUpImages() => Calls.Add("images");
        }

        [Fact]
        public void B11_RetentionCleanup()
        {
            var t = new DateTime(2026, 1, 1);
            var host = new RecordingRetentionHost();
            // Three non-pinned rows and one pinned; "a" shares "old"'s time but has sub index 1.
            // With a cap of 2 one row must go, and it is "a", so the sub index breaks the tie and
            // the pinned "pin", though oldest, stays.
            host.Items.AddRange(new[] { ("old", t, 0, false), ("pin", t.AddDays(-9), 0, true), ("new", t.AddDays(1), 0, false), ("a", t, 1, false) });
            Assert.True(new ClipRetentionCleanupCoordinator<(string, DateTime, int, bool)>().Run(host));
            // One remove batch, then the removed count with its limit, then image cleanup.
            Assert.Equal(new[] { "remove a", "removed 1/2", "images" }, host.Calls);
            Assert.Equal(new[] { "old", "pin", "new" }, host.Items.Select(i => i.Id));

            host.Calls.Clear();
            host.Max = 0;
            // With a cap of 0 and a bulk confirmation threshold of 0, nothing is removed: the skip
            // is reported with count 1 and image cleanup still runs.
            new ClipRetentionCleanupCoordinator<(string, DateTime, int, bool)>().Run(host, true, false, bulkConfirmThreshold: 0);
            Assert.Equal(new[] { "skipped 1", "images" }, host.Calls);
            // Direct policy call: item 1 is pinned, and the result is only item 3, the one with
            // the earliest create time.
            Assert.Equal(new[] { 3 }, ClipRetentionPolicy.SelectOverflow(new[] { 1, 2, 3 }, 0, i => i == 1, i => t.AddDays(-i), i => 0));
        }
    }
}
