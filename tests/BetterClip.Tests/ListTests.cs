/*
 * Checks the list-side clip policies with small hand-built inputs: sort order and
 * time/usage/category filters, filter-tab defaults and repair, the size-keyed thumbnail cache, and
 * how capture candidates are ordered, picked and retried. Each fact calls static policy members or
 * one cache instance directly and asserts exact results. No database, clipboard or UI is involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BetterClip.Model.Clip;
using BetterClip.Service.Data;
using Xunit;
using Group = BetterClip.Model.Clip.ClipCaptureFormatPriorityPolicy.Group;

namespace BetterClip.Tests
{
    public class ListTests
    {
        /// <summary>
        /// A fixed clock keeps every time-window assertion independent of when the suite runs.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 5, 10, 12, 0, 0);

        [Fact]
        public void B12_ListFilterSortAndCategories()
        {
            // Index 1 is the only entry whose first flag is true, and it sorts first under both
            // comparisons. Entries 2 and 3 share both timestamps and differ only in the last
            // value.
            var facts = new[]
            {
                new ClipListFacts(false, Now.AddHours(-2), Now, 0),
                new ClipListFacts(true, Now.AddDays(-5), Now.AddDays(-5), 0),
                new ClipListFacts(false, Now.AddHours(-1), Now.AddHours(-1), 1),
                new ClipListFacts(false, Now.AddHours(-1), Now.AddHours(-1), 0),
            };
            // OrderBy is stable, so entry 3 landing before entry 2 shows that the comparer itself
            // breaks the tie, putting the last value 0 ahead of 1.
            var byCreate = facts.OrderBy(f => f, Comparer<ClipListFacts>.Create((a, b) => ClipListRule.Compare(a, b, false))).ToList();
            Assert.Equal(new[] { 1, 3, 2, 0 }, byCreate.Select(f => Array.IndexOf(facts, f)));
            // With the access flag set, entry 0 moves up to second place because its second
            // timestamp is Now. Under the create ordering it came last, since it was created two
            // hours ago.
            var byAccess = facts.OrderBy(f => f, Comparer<ClipListFacts>.Create((a, b) => ClipListRule.Compare(a, b, true))).ToList();
            Assert.Equal(new[] { 1, 0, 3, 2 }, byAccess.Select(f => Array.IndexOf(facts, f)));

            // A usage value of -1 is rejected unless the optional third argument is true.
            Assert.True(ClipListRule.MatchesUsage(0, 2));
            Assert.False(ClipListRule.MatchesUsage(-1, 2));
            Assert.True(ClipListRule.MatchesUsage(-1, 2, true));
            Assert.False(ClipListRule.MatchesUsage(0, 1));
            // Three days ago falls outside a 2-day window and inside a 7-day one. An entry nine
            // years old still matches when the argument is 99.
            Assert.False(ClipListRule.MatchesCreateTime(Now.AddDays(-3), 2, Now));
            Assert.True(ClipListRule.MatchesCreateTime(Now.AddDays(-3), 7, Now));
            // With -1, explicit bounds apply: an end equal to the creation time still matches, and
            // a start one second later excludes it. With -2, any date later on the same calendar
            // day matches.
            Assert.True(ClipListRule.MatchesCreateTime(Now, -1, Now, end: Now));
            Assert.False(ClipListRule.MatchesCreateTime(Now, -1, Now, start: Now.AddSeconds(1)));
            Assert.True(ClipListRule.MatchesCreateTime(Now, -2, Now, date: Now.Date.AddHours(23)));
            Assert.True(ClipListRule.MatchesCreateTime(Now.AddYears(-9), 99, Now));

            // The five flags describe a clip; richPinned sets the first, second and fifth, and
            // other sets none.
            var richPinned = new ClipCategoryFacts(true, true, false, false, true);
            var other = new ClipCategoryFacts(false, false, false, false, false);
            // Category names are matched after trimming and without regard to case, so " RichText
            // " still matches.
            Assert.True(ClipCategoryRule.Matches(" RichText ", richPinned));
            Assert.False(ClipCategoryRule.Matches("plain", richPinned));
            Assert.True(ClipCategoryRule.Matches("star", richPinned));
            // "step" matches the flag-free clip but not richPinned, unless alias recognition is
            // turned off. A mask category matches the flag-free clip, and a null category matches
            // anything.
            Assert.True(ClipCategoryRule.Matches("step", other));
            Assert.False(ClipCategoryRule.Matches("step", richPinned));
            Assert.True(ClipCategoryRule.Matches("step", richPinned, recognizeStepAlias: false));
            Assert.True(ClipCategoryRule.Matches("mask:6", other));
            Assert.True(ClipCategoryRule.Matches(null, other));
        }

        [Fact]
        public void B13_FilterTabs()
        {
            // The default host offers four tabs, and the Legacy host adds "richtext" and "other".
            Assert.Equal(new[] { "all", "text", "image", "file" }, ClipFilterTabPolicy.CreateDefaultTabs().Select(t => t.Type));
            Assert.Equal(new[] { "all", "text", "richtext", "image", "file", "other" },
                ClipFilterTabPolicy.CreateDefaultTabs(ClipFilterTabHost.Legacy).Select(t => t.Type));

            // A tab is dropped when its type is "all" or "STAR" (compared without case), or when
            // its type is blank and its trimmed display name is the pinned label.
            Assert.True(ClipFilterTabPolicy.ShouldRemove(new ClipFilterTabValue("x", "all", 1, 2)));
            Assert.True(ClipFilterTabPolicy.ShouldRemove(new ClipFilterTabValue(" 置顶 ", "", 1)));
            Assert.True(ClipFilterTabPolicy.ShouldRemove(new ClipFilterTabValue("x", "STAR", 1)));

            // A blank type is taken from the display name, and the item type follows that name:
            // the stored 8 becomes 4.
            var swapped = ClipFilterTabPolicy.Repair(new ClipFilterTabValue("图片", "", 8));
            Assert.Equal(("image", 4), (swapped.Type, swapped.ItemType));
            // A blank display name with type " Html " repairs to "richtext" with item type 64. The
            // star type is reset to 0 and a display name is filled in.
            var known = ClipFilterTabPolicy.Repair(new ClipFilterTabValue("", " Html ", 0, 3));
            Assert.Equal(("richtext", 64, 0), (known.Type, known.ItemType, known.StarType));
            Assert.False(string.IsNullOrEmpty(known.DisplayName));
            // An unknown type becomes "mask:" plus its item type on the default host, but is kept
            // as-is on Legacy. ToItemType reads that suffix back and falls back to 1 when it is
            // not a number.
            Assert.Equal("mask:12", ClipFilterTabPolicy.Repair(new ClipFilterTabValue("x", "weird", 12)).Type);
            Assert.Equal("weird", ClipFilterTabPolicy.Repair(new ClipFilterTabValue("x", "weird", 12), ClipFilterTabHost.Legacy).Type);
            Assert.Equal(6, ClipFilterTabPolicy.ToItemType("mask:6"));
            Assert.Equal(1, ClipFilterTabPolicy.ToItemType("mask:x"));

            // The default tabs hold no rich-text tab, so only the Legacy host gets an insertion
            // index: 2, right after "all" and "text". A true flag, or the default host, yields
            // null. With only the image tab present, the index is 1.
            var tabs = ClipFilterTabPolicy.CreateDefaultTabs();
            Assert.Equal(2, ClipFilterTabPolicy.GetRichTextDefaultMigrationInsertionIndex(tabs, false, ClipFilterTabHost.Legacy));
            Assert.Null(ClipFilterTabPolicy.GetRichTextDefaultMigrationInsertionIndex(tabs, false));
            Assert.Null(ClipFilterTabPolicy.GetRichTextDefaultMigrationInsertionIndex(tabs, true, ClipFilterTabHost.Legacy));
            Assert.Equal(1, ClipFilterTabPolicy.GetRichTextDefaultMigrationInsertionIndex(new[] { tabs[2] }, false, ClipFilterTabHost.Legacy));
        }

        [Fact]
        public void B14_ThumbnailCacheEvictsLeastRecentlyUsed()
        {
            // With capacity 2: "a" loads once and the second GetOrLoad is served from cache. "b"
            // is stored, then TryGet touches "a", so storing "c" evicts "b" as the least recently
            // used entry.
            var cache = new ThumbnailMemoryCache<string>(2);
            var loads = 0;
            Assert.Equal("A", cache.GetOrLoad("a", 10, () => { loads++; return "A"; }));
            Assert.Equal("A", cache.GetOrLoad("a", 10, () => { loads++; return "X"; }));
            Assert.Equal(1, loads);
            cache.Remember("b", 10, "B");
            cache.TryGet("a", 10, out _);
            cache.Remember("c", 10, "C");
            Assert.False(cache.TryGet("b", 10, out _));
            Assert.True(cache.TryGet("a", 10, out var a) && a == "A");
            // Keys are case-sensitive, so "A" misses. A loader that returns null leaves nothing
            // cached.
            Assert.False(cache.TryGet("A", 10, out _));
            Assert.Null(cache.GetOrLoad("n", 1, () => null));
            Assert.False(cache.TryGet("n", 1, out _));

            // Remove("a") clears the entry stored under size 20, and Clear empties everything.
            cache.Remember("a", 20, "A20");
            cache.Remove("a");
            Assert.False(cache.TryGet("a", 20, out _));
            cache.Remember("d", 10, "D");
            cache.Clear();
            Assert.False(cache.TryGet("d", 10, out _));
        }

        [Fact]
        public void B15_CandidateOrderSelectionAndRetry()
        {
            // Each group yields two formats named after it. Image and RichText groups map to their
            // own type ids, and every other group maps to Text.
            IEnumerable<string> Formats(Group g) => new[] { g + "1", g + "2" };
            int Type(Group g, string f) => g == Group.Image ? ClipItemTypeIds.Image : g == Group.RichText ? ClipItemTypeIds.QQRichText : ClipItemTypeIds.Text;
            // With flags (true, true, false) the plan runs Image, RichText, Action, Files and
            // produces no QuickerSteps formats. GetCheckOrder with (false, true, true) puts Files
            // second and ends with QuickerSteps.
            var im = ClipCaptureCandidatePlan.Enumerate(true, true, false, Formats, Type).Select(c => c.Format).ToList();
            Assert.Equal(new[] { "Image1", "Image2", "RichText1", "RichText2", "Action1", "Action2", "Files1", "Files2" }, im);
            Assert.Equal(new[] { Group.Image, Group.Files, Group.RichText, Group.Action, Group.QuickerSteps },
                ClipCaptureFormatPriorityPolicy.GetCheckOrder(false, true, true).ToArray());
            // includeImages: false removes every image-typed candidate, whatever the other flags
            // are.
            Assert.DoesNotContain(ClipCaptureCandidatePlan.Enumerate(false, false, true, Formats, Type, includeImages: false), c => c.TypeId == ClipItemTypeIds.Image);

            // The callbacks filter formats, read values, validate values and produce an envelope.
            // Action1's read throws, yet Select still returns, so a throwing read counts as a
            // rejection and is not propagated.
            var candidates = ClipCaptureCandidatePlan.Enumerate(false, false, true, Formats, Type);
            var envelope = ClipImRichCodec.Build(new[] { new ClipImRichSegment(ClipImRichSegmentKind.Text, "x") }, ClipImRichDialect.QQ);
            var picked = ClipCaptureCandidateSelector.Select(candidates, f => f != "RichText2",
                c => c.Format == "Action1" ? throw new InvalidOperationException() : c.Format,
                v => v != "Action2", v => v == "RichText1" ? "<QQRichEditFormat/>" : envelope);
            Assert.Equal("QuickerSteps1", picked);
            // When no format passes the filter, Select returns null.
            Assert.Null(ClipCaptureCandidateSelector.Select(candidates, f => false, c => c.Format, v => true, v => null));

            // Attempt 1 returns captured false, and attempt 2 is captured but still a "preview",
            // which the predicate retries. Attempt 3 returns "full", giving three attempts and two
            // waits between them.
            var attempts = 0;
            var waits = 0;
            var result = ClipCaptureRetryPolicy.Run(3, () => (++attempts > 1, attempts == 3 ? "full" : "preview"), c => c == "preview", () => waits++);
            Assert.Equal((true, "full", 3, 2), (result.captured, result.clip, attempts, waits));
            attempts = 0;
            // With a single attempt, the last result is returned even though the predicate asks
            // for a retry. A count of 0 throws ArgumentOutOfRangeException.
            Assert.Equal("preview", ClipCaptureRetryPolicy.Run(1, () => (true, "preview"), c => true).clip);
            Assert.Throws<ArgumentOutOfRangeException>(() => ClipCaptureRetryPolicy.Run<string>(0, () => (true, "x"), c => false));
        }
    }
}
