using System;
using CaldaZo.View.Clipboard.Policies;
using Xunit;

namespace CaldaZo.View.Clipboard.Policies.Tests
{
    public class FoldTests
    {
        private static readonly DateTime Now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        private static ClipFoldCommand Eval(bool foldMode = true, bool folded = false, bool pinned = false,
            bool inside = false, bool busy = false, bool overlay = false, bool outside = false,
            bool ignore = false, DateTime? hold = null, bool dragging = false)
            => ClipWindowFoldPolicy.Evaluate(new ClipFoldInput(foldMode, folded, pinned, inside, busy, overlay,
                outside, ignore, Now, hold ?? DateTime.MinValue, dragging));

        [Fact]
        public void C6_EvaluateFoldsAndExpands()
        {
            Assert.Equal(ClipFoldCommand.Expand, Eval(folded: true, inside: true));
            Assert.Equal(ClipFoldCommand.Fold, Eval());
            Assert.Equal(ClipFoldCommand.Fold, Eval(outside: true, busy: true));
        }
    }
}
