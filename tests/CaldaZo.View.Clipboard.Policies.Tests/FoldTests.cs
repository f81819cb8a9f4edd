/*
 * Unit tests for ClipWindowFoldPolicy. They cover when a fold-mode clipboard window folds, expands
 * or stays as it is, which flags and hold deadlines block auto-hide and auto-fold, how folded and
 * expanded heights are clamped, and which dispatcher exceptions are suppressed. Every case calls
 * the static policy methods directly. The only state the cases share is one fixed UTC instant used
 * as the current time.
 */
using System;
using Xunit;

namespace CaldaZo.View.Clipboard.Policies.Tests
{
    public class FoldTests
    {
        /// <summary>
        /// A fixed instant keeps hold-deadline comparisons the same on every run.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Builds a ClipFoldInput with fold mode on and every other flag off, so a case names only
        /// what it changes. A null hold becomes DateTime.MinValue, which is before Now and so sets
        /// no hold; the bare Eval() result, Fold, shows this.
        /// </summary>
        private static ClipFoldCommand Eval(bool foldMode = true, bool folded = false, bool pinned = false,
            bool inside = false, bool busy = false, bool overlay = false, bool outside = false,
            bool ignore = false, DateTime? hold = null, bool dragging = false)
            => ClipWindowFoldPolicy.Evaluate(new ClipFoldInput(foldMode, folded, pinned, inside, busy, overlay,
                outside, ignore, Now, hold ?? DateTime.MinValue, dragging));

        [Fact]
        public void C6_EvaluateFoldsAndExpands()
        {
            // Folded with the pointer inside expands. With nothing set, an open fold-mode window
            // folds.
            Assert.Equal(ClipFoldCommand.Expand, Eval(folded: true, inside: true));
            Assert.Equal(ClipFoldCommand.Fold, Eval());
            // Outside plus busy still folds, while busy alone gives None in the ordered test, so
            // the outside condition wins over busy.
            Assert.Equal(ClipFoldCommand.Fold, Eval(outside: true, busy: true));
            // Expanding for the pointer needs both Fold mode and the pointer inside; Normal mode
            // never expands here.
            Assert.True(ClipWindowFoldPolicy.ShouldExpandForPointer(ClipWindowHideModePolicy.Fold, pointerInside: true));
            Assert.False(ClipWindowFoldPolicy.ShouldExpandForPointer(ClipWindowHideModePolicy.Fold, pointerInside: false));
            Assert.False(ClipWindowFoldPolicy.ShouldExpandForPointer(ClipWindowHideModePolicy.Normal, pointerInside: true));
            Assert.True(ClipWindowFoldPolicy.ShouldFoldForPointer(ClipWindowHideModePolicy.Fold, false, false));
            // In Fold mode, setting the second argument to true stops the pointer-driven fold.
            Assert.False(ClipWindowFoldPolicy.ShouldFoldForPointer(ClipWindowHideModePolicy.Fold, true, false));
        }

        [Fact]
        public void C6_EvaluateBranchesInOrder()
        {
            // Each case adds one condition that turns the result into None. Dragging and pinning
            // win even when the pointer is outside, and an already folded window is not folded
            // again.
            Assert.Equal(ClipFoldCommand.None, Eval(foldMode: false));
            Assert.Equal(ClipFoldCommand.None, Eval(dragging: true, outside: true));
            Assert.Equal(ClipFoldCommand.None, Eval(outside: true, pinned: true));
            Assert.Equal(ClipFoldCommand.None, Eval(outside: true, folded: true));
            Assert.Equal(ClipFoldCommand.None, Eval(busy: true));
            // The ignore flag suppresses the expand that folded plus inside would give, but the
            // overlay flag in the next case overrides it.
            Assert.Equal(ClipFoldCommand.None, Eval(folded: true, inside: true, ignore: true));
            Assert.Equal(ClipFoldCommand.Expand, Eval(folded: true, inside: true, ignore: true, overlay: true));
            // An unfolded window with the pointer inside needs no command.
            Assert.Equal(ClipFoldCommand.None, Eval(inside: true));
            Assert.Equal(ClipFoldCommand.None, Eval(pinned: true));
            // A hold deadline exactly ExpandHoldMs after Now is still in the future, so the
            // default Fold is withheld.
            Assert.Equal(ClipFoldCommand.None, Eval(hold: Now.AddMilliseconds(ClipWindowFoldPolicy.ExpandHoldMs)));
        }

        [Fact]
        public void C6_HoldsAndHeights()
        {
            // A deadline one second ahead acts as an active hold.
            var hold = Now.AddSeconds(1);
            // In Fold mode a pending hold alone blocks auto-hide. In EdgeHide mode the same hold
            // and all flags set do not block it.
            Assert.True(ClipWindowFoldPolicy.ShouldBlockAutoHide(ClipWindowHideModePolicy.Fold, false, false, false, Now, hold));
            Assert.False(ClipWindowFoldPolicy.ShouldBlockAutoHide(ClipWindowHideModePolicy.EdgeHide, true, true, true, Now, hold));
            Assert.False(ClipWindowFoldPolicy.ShouldSkipAutoFold(true, true, true, true, Now, hold, true));
            // Dragging alone is enough to skip auto-fold, even with no hold.
            Assert.True(ClipWindowFoldPolicy.ShouldSkipAutoFold(false, false, false, false, Now, DateTime.MinValue, isDragging: true));
            Assert.False(ClipWindowFoldPolicy.ShouldIgnorePointerLeave(false, false, Now, DateTime.MinValue));
            // A future hold asks for a recheck, so the fold is re-evaluated once the deadline
            // passes.
            Assert.True(ClipWindowFoldPolicy.ShouldScheduleHoldRecheck(Now, hold));
            Assert.True(ClipWindowFoldPolicy.ShouldFoldOnOutsidePointerDown(ClipWindowHideModePolicy.Fold, false, false, false));
            // Setting the last argument to true cancels the fold on an outside pointer-down in
            // Fold mode.
            Assert.False(ClipWindowFoldPolicy.ShouldFoldOnOutsidePointerDown(ClipWindowHideModePolicy.Fold, false, false, true));

            // NaN falls back to 56 and 200 is capped at 120, giving the folded-height bounds seen
            // here.
            Assert.Equal(56, ClipWindowFoldPolicy.ClampFoldedWindowHeight(double.NaN));
            Assert.Equal(120, ClipWindowFoldPolicy.ClampFoldedWindowHeight(200));
            // A 40-unit header gives 64. A 10-unit header gives 56, the same value NaN falls back
            // to.
            Assert.Equal(64, ClipWindowFoldPolicy.FoldedWindowHeightFromHeader(40));
            Assert.Equal(56, ClipWindowFoldPolicy.FoldedWindowHeightFromHeader(10));
            // Infinity falls back to 300, while a finite 900 passes through unchanged.
            Assert.Equal(300, ClipWindowFoldPolicy.ClampExpandedWindowHeight(double.PositiveInfinity));
            Assert.Equal(900, ClipWindowFoldPolicy.ClampExpandedWindowHeight(900));
        }

        [Fact]
        public void C11_SuppressOwnDispatcherCrashes()
        {
            // The inner exception is inspected: an outer InvalidOperationException that wraps a
            // non-negative height ArgumentException is suppressed.
            Assert.True(ClipWindowFoldPolicy.ShouldSuppressPluginDispatcherCrash(
                new InvalidOperationException("outer", new ArgumentException("Height must be non-negative."))));
            // The exception type matters: an out-of-range exception counts even without the
            // English phrase, while an InvalidOperationException whose text says non-negative does
            // not.
            Assert.True(ClipWindowFoldPolicy.IsNonNegativeViewportException(new ArgumentOutOfRangeException("h", "值必须非负")));
            Assert.False(ClipWindowFoldPolicy.IsNonNegativeViewportException(new InvalidOperationException("non-negative")));
            // Any message that names the plug-in's own view type is suppressed. Unrelated messages
            // are not, and null returns false without throwing.
            Assert.True(ClipWindowFoldPolicy.ShouldSuppressPluginDispatcherCrash(new Exception("at BetterClip.View.Load")));
            Assert.False(ClipWindowFoldPolicy.ShouldSuppressPluginDispatcherCrash(new Exception("other")));
            Assert.False(ClipWindowFoldPolicy.ShouldSuppressPluginDispatcherCrash(null));
        }
    }
}
