/*
 * Decides which copied text is collected and shapes text before it is pasted.
 */
using System;

namespace BetterClip.Model.Clip
{
    public static class ClipTextContentPolicy
    {
        public static bool CanCollect(string text, bool ignoreWhiteSpace)
        {
            // Null or empty text is never collected; whitespace-only text is collected only when
            // ignoreWhiteSpace is false.
            return !string.IsNullOrEmpty(text) && (!ignoreWhiteSpace || !string.IsNullOrWhiteSpace(text));
        }

        /// <summary>
        /// Applies the trailing-newline and paste-normalization order, leaving the
        /// normalization itself to the caller-supplied delegate.
        /// </summary>
        public static bool TryPreparePasteText(
            string text,
            bool pasteWithNewLine,
            bool standardPaste,
            Func<string, string> standardize,
            out string preparedText)
        {
            // Empty input returns false with an empty result, and standardize is never called.
            if (string.IsNullOrEmpty(text))
            {
                preparedText = string.Empty;
                return false;
            }

            preparedText = text;
            // The newline is added before standardization, so standardize sees it and may alter
            // it.
            if (pasteWithNewLine && !preparedText.EndsWith(Environment.NewLine))
                preparedText += Environment.NewLine;
            if (standardPaste)
            {
                // A null delegate is an error only when standardPaste is set.
                if (standardize == null) throw new ArgumentNullException(nameof(standardize));
                preparedText = standardize(preparedText);
            }
            return true;
        }
    }
}
