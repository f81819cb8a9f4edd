/*
 * Converts clipboard HTML to readable plain text. Script, style and head elements are removed with
 * their contents first. Every remaining tag or comment is then cut out, with br and block tags
 * emitting newlines and closing table cells emitting tabs. Entities are decoded last, line endings
 * become Environment.NewLine, non-breaking spaces become spaces, and the result is trimmed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace CaldaZo.View.Clipboard.Policies;

public static class ClipboardHtmlTextDecoder
{
    /// <summary>
    /// Each pattern has a 100 ms timeout; an overrun throws RegexMatchTimeoutException, which
    /// Decode does not catch.
    /// </summary>
    private static readonly Regex HiddenContent = new(
        "<(script|style|head)\\b[^>]*>[\\s\\S]*?</\\1\\s*>",
        RegexOptions.IgnoreCase,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Quoted attribute values may contain '&gt;', so a tag ends only at an unquoted '&gt;'.
    /// </summary>
    private static readonly Regex Tags = new(
        "<!--[\\s\\S]*?-->|<(?:\"[^\"]*\"|'[^']*'|[^'\">])*>",
        RegexOptions.None,
        TimeSpan.FromMilliseconds(100));

    private static readonly Regex TagName = new(
        "^</?\\s*([a-zA-Z0-9]+)",
        RegexOptions.None,
        TimeSpan.FromMilliseconds(100));

    private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "li", "ul", "ol", "pre", "blockquote", "section", "article", "header",
        "footer", "h1", "h2", "h3", "h4", "h5", "h6", "table", "tr", "hr",
    };

    public static string Decode(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return string.Empty;
        }

        // Input beyond 102400 characters is dropped before any regex work.
        var work = html.Length > 102400 ? html.Substring(0, 102400) : html;
        work = HiddenContent.Replace(work, string.Empty);

        var sb = new System.Text.StringBuilder(work.Length);
        var cursor = 0;
        foreach (Match tag in Tags.Matches(work))
        {
            sb.Append(work, cursor, tag.Index - cursor);
            // Comments yield an empty name and add nothing. Example:
            // "<tr><td>a</td><td>b</td></tr>" builds "a\tb\t\n", trimmed to "a\tb"; a block tag
            // adds a newline only when none ends the text, so "</p><p>" gives one break.
            var name = TagName.Match(tag.Value).Groups[1].Value;
            if (name.Equals("br", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append('\n');
            }
            else if (Blocks.Contains(name) && sb.Length > 0 && sb[sb.Length - 1] != '\n')
            {
                sb.Append('\n');
            }
            else if ((name.Equals("td", StringComparison.OrdinalIgnoreCase) || name.Equals("th", StringComparison.OrdinalIgnoreCase)) &&
                tag.Value.StartsWith("</", StringComparison.Ordinal))
            {
                sb.Append('\t');
            }

            cursor = tag.Index + tag.Length;
        }

        // Text after the last tag is kept as is.
        sb.Append(work, cursor, work.Length - cursor);

        // Entities are decoded after tag removal, so an encoded "&lt;b&gt;" stays as literal text
        // and is not stripped.
        return WebUtility.HtmlDecode(sb.ToString())
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Replace("\n", Environment.NewLine)
            .Replace('\u00A0', ' ')
            .Trim();
    }
}
