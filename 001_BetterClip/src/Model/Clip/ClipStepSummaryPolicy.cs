/*
 * Picks a display summary for step data. It prefers a usable cached summary, then a usable built
 * one, then a short fallback derived from the raw data, and rejects text that looks like raw JSON.
 */
using System;
#nullable disable

namespace BetterClip.Model.Clip
{
    public static class ClipStepSummaryPolicy
    {
        public static bool IsUsable(string summary)
        {
            if (string.IsNullOrWhiteSpace(summary)) return false;
            var normalized = summary.Trim();
            if (normalized == "{" || normalized == "}" || normalized == "[" || normalized == "]")
                return false;
            // Example: [1,2] is usable, while [{}] and anything starting with { are not.
            return !normalized.StartsWith("{", StringComparison.Ordinal) &&
                !(normalized.StartsWith("[", StringComparison.Ordinal) &&
                    (normalized.IndexOf('{') >= 0 || normalized.IndexOf('"') >= 0));
        }

        public static string Resolve(string stepData, string cachedSummary, Func<string> buildSummary = null)
        {
            if (IsUsable(cachedSummary)) return cachedSummary;
            if (buildSummary != null)
            {
                try
                {
                    var summary = buildSummary();
                    if (IsUsable(summary)) return summary;
                }
                catch (Exception)
                {
                    // Never throw; the conservative raw-payload rejection below
                    // remains the fallback.
                }
            }

            // The blank check guarantees that TrimStart leaves a first character to index.
            if (string.IsNullOrWhiteSpace(stepData)) return string.Empty;
            if ("[]{}".IndexOf(stepData.TrimStart()[0]) >= 0) return "Quicker 步骤";

            var firstLine = stepData.Split('\n')[0].Trim();
            // Only the first line is kept, trimmed. A longer line is cut to 80 characters plus an
            // ellipsis, 83 in all.
            return firstLine.Length > 80 ? firstLine.Substring(0, 80) + "..." : firstLine;
        }
    }
}
