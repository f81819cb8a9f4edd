/*
 * String transforms for text actions: optional expansion of backslash escapes, a single literal or
 * regex replacement, and wrapping of the text, or of each of its lines, in a prefix and suffix.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace BetterClip.Shared.Model.Text;

public static class TextActionTransformPolicy
{
    /// <summary>
    /// Null or empty input yields an empty string even when expansion is disabled; when it is
    /// enabled, the two-character sequences backslash-r, backslash-n and backslash-t become CR, LF
    /// and tab.
    /// </summary>
    public static string ExpandEscapes(string? text, bool enabled)
        => string.IsNullOrEmpty(text)
            ? string.Empty
            : !enabled
                ? text!
                : text!.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\t", "\t");

    public static string ReplaceSingle(
        string text,
        string pattern,
        string replacement,
        bool escapePattern,
        bool escapeReplacement,
        bool useRegex,
        int regexOptions)
    {
        // Escapes are expanded before the regex sees the pattern, so a literal backslash-n becomes
        // a real newline rather than the regex escape. An empty plain pattern leaves the text as is.
        var expandedPattern = ExpandEscapes(pattern, escapePattern);
        var expandedReplacement = ExpandEscapes(replacement, escapeReplacement);
        // regexOptions is cast straight to RegexOptions, so callers pass that enum's numeric
        // flags.
        return useRegex
            ? Regex.Replace(text, expandedPattern, expandedReplacement, (RegexOptions)regexOptions)
            : expandedPattern.Length == 0 ? text : text.Replace(expandedPattern, expandedReplacement);
    }

    public static string WrapPair(
        string text,
        string prefix,
        string suffix,
        bool trim,
        bool multiLines)
    {
        if (trim) text = text.Trim();
        if (!multiLines) return prefix + text + suffix;
        // Multi-line mode splits on CRLF, CR or LF, drops empty lines and rejoins with CRLF; "a",
        // a blank line and "b" with "<" and ">" give "<a>" and "<b>" on two lines.
        var lines = text?.Split(
            new[] { "\r\n", "\r", "\n" },
            StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
        return string.Join("\r\n", lines.Select(line => prefix + line + suffix));
    }
}
