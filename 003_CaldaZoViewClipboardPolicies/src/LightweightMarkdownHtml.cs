/*
 * Converts a small Markdown subset to a complete HTML document with embedded CSS. ToHtmlDocument
 * splits the text into lines and classifies each one as a heading of level 1 to 3, a horizontal
 * rule, a list item or a paragraph. It tracks an open list through the local CloseList, and
 * FormatInline handles links, inline code and bold within a line. WrapDocument adds the doctype,
 * head and style built by BuildDocumentCss, and in Page presentation wraps the body in a scrolling
 * container. Line text is HTML-encoded before any tags are inserted.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
namespace CaldaZo.View.Clipboard.Policies
{
    public enum LightweightMarkdownPresentation
    {
        Compact,
        Page,
    }

    /// <summary>
    /// 轻量 Markdown 转 HTML 文档。
    /// </summary>
    public static class LightweightMarkdownHtml
    {
        public static string ToHtmlDocument(string markdown)
        {
            // Uses the Compact presentation with default colors and the light theme.
            return ToHtmlDocument(markdown, null, null, false, LightweightMarkdownPresentation.Compact);
        }

        public static string ToHtmlDocument(
            string markdown,
            string foreground,
            string background,
            bool isDark,
            LightweightMarkdownPresentation presentation = LightweightMarkdownPresentation.Compact)
        {
            // Null, empty or whitespace-only input still yields a full document with an empty
            // body.
            if (string.IsNullOrWhiteSpace(markdown))
                return WrapDocument(string.Empty, foreground, background, isDark, presentation);

            var body = new StringBuilder();
            // CRLF and lone CR are normalized to LF before splitting, so all three endings give
            // the same lines; for example a\r\nb\rc yields a, b and c.
            var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var inList = false;

            // Closes a list only if one is open; every non-list line calls it first, so list items
            // never enclose other blocks.
            void CloseList()
            {
                if (!inList)
                    return;
                body.Append("</ul>");
                inList = false;
            }

            foreach (var rawLine in lines)
            {
                // Only trailing whitespace is trimmed; leading spaces remain, so an indented "  -
                // item" or " # x" is not recognized as a list item or heading and becomes a
                // paragraph.
                var line = rawLine.TrimEnd();

                // Each heading marker requires a trailing space, so "#title" becomes a paragraph;
                // the marker is cut off by its length before inline formatting.
                if (line.StartsWith("### ", StringComparison.Ordinal))
                {
                    CloseList();
                    body.Append("<h3>").Append(FormatInline(line.Substring(4))).Append("</h3>");
                    continue;
                }

                if (line.StartsWith("## ", StringComparison.Ordinal))
                {
                    CloseList();
                    body.Append("<h2>").Append(FormatInline(line.Substring(3))).Append("</h2>");
                    continue;
                }

                if (line.StartsWith("# ", StringComparison.Ordinal))
                {
                    CloseList();
                    body.Append("<h1>").Append(FormatInline(line.Substring(2))).Append("</h1>");
                    continue;
                }

                // Three or more dashes followed only by whitespace make a rule; "--" does not
                // match, and "- - -" starts with "- " and becomes a list item.
                if (HorizontalRuleRegex.IsMatch(line))
                {
                    CloseList();
                    body.Append("<hr/>");
                    continue;
                }

                if (line.StartsWith("- ", StringComparison.Ordinal))
                {
                    // Consecutive "- " lines share one list, and the first of them opens it.
                    if (!inList)
                    {
                        body.Append("<ul>");
                        inList = true;
                    }

                    body.Append("<li>").Append(FormatInline(line.Substring(2))).Append("</li>");
                    continue;
                }

                // Any other line ends the list; a blank line adds nothing but still closes it, so
                // a blank line between items splits them into two lists.
                CloseList();
                if (!string.IsNullOrWhiteSpace(line))
                    body.Append("<p>").Append(FormatInline(line)).Append("</p>");
            }

            // A list still open at the end of the input is closed here.
            CloseList();
            return WrapDocument(body.ToString(), foreground, background, isDark, presentation);
        }

        private static string WrapDocument(
            string bodyHtml,
            string foreground,
            string background,
            bool isDark,
            LightweightMarkdownPresentation presentation)
        {
            var css = BuildDocumentCss(foreground, background, isDark, presentation);
            // Page presentation wraps the body in the page-scroll container that the Page CSS
            // sizes and scrolls.
            var content = presentation == LightweightMarkdownPresentation.Page
                ? "<div class=\"page-scroll\">" + bodyHtml + "</div>"
                : bodyHtml;
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><style>"
                   + css
                   + "</style></head><body>"
                   + content
                   + "</body></html>";
        }

        private static string BuildDocumentCss(
            string foreground,
            string background,
            bool isDark,
            LightweightMarkdownPresentation presentation)
        {
            // A blank foreground falls back to a per-presentation default and a blank background
            // to white; isDark changes only the code background, link and rule colors.
            var fg = string.IsNullOrWhiteSpace(foreground)
                ? (presentation == LightweightMarkdownPresentation.Page ? "#1f2328" : "#2b2b2b")
                : foreground;
            var bg = string.IsNullOrWhiteSpace(background)
                ? "#ffffff"
                : background;
            var codeBg = isDark ? "rgba(110,118,129,0.35)" : "#f0f0f0";
            var linkColor = isDark ? "#79c0ff" : "#1a73e8";

            if (presentation == LightweightMarkdownPresentation.Page)
            {
                // In Page mode html and body do not scroll; the container fills them and scrolls
                // vertically.
                return
                    "html, body { margin: 0; padding: 0; width: 100%; height: 100%; overflow: hidden; }" +
                    ".page-scroll { box-sizing: border-box; width: 100%; height: 100%; overflow-x: hidden; overflow-y: auto; " +
                    "font-family: Segoe UI, Microsoft YaHei UI, sans-serif; font-size: 15px; line-height: 1.65; " +
                    "color: " + fg + "; padding: 10px 12px 12px; background: " + bg + "; }" +
                    " .page-scroll h1 { font-size: 1.35em; margin: 0 0 0.55em; font-weight: 600; color: " + fg + "; }" +
                    " .page-scroll h2 { font-size: 1.15em; margin: 1.05em 0 0.45em; font-weight: 600; color: " + fg + "; }" +
                    " .page-scroll h3 { font-size: 1.05em; margin: 0.85em 0 0.35em; font-weight: 600; color: " + fg + "; }" +
                    " .page-scroll p { margin: 0 0 0.55em; }" +
                    " .page-scroll ul { margin: 0.2em 0 0.75em 1.35em; padding: 0; }" +
                    " .page-scroll li { margin: 0.35em 0; }" +
                    " .page-scroll li::marker { color: " + fg + "; }" +
                    " .page-scroll code { font-family: Consolas, monospace; font-size: 0.9em; background: " + codeBg + "; padding: 0.12em 0.35em; border-radius: 3px; }" +
                    " .page-scroll a { color: " + linkColor + "; text-decoration: none; }" +
                    " .page-scroll a:hover { text-decoration: underline; }" +
                    " .page-scroll hr { border: 0; border-top: 1px solid " + (isDark ? "rgba(255,255,255,0.12)" : "rgba(0,0,0,0.12)") + "; margin: 1.1em 0; }";
            }

            // Compact mode lets the body grow to its content height with overflow visible.
            return
                "html, body { margin: 0; padding: 0; height: auto; overflow: visible; }" +
                "body { " +
                "font-family: Segoe UI, Microsoft YaHei UI, sans-serif; " +
                "font-size: 12px; " +
                "line-height: 1.45; " +
                "color: " + fg + "; " +
                "padding: 6px 8px; " +
                "background: " + bg + "; " +
                "overflow-x: hidden; " +
                "}" +
                " h1 { font-size: 1.25em; margin: 0.55em 0 0.3em; font-weight: 600; color: " + fg + "; }" +
                " h2 { font-size: 1.12em; margin: 0.65em 0 0.28em; font-weight: 600; color: " + fg + "; }" +
                " h3 { font-size: 1.05em; margin: 0.55em 0 0.22em; font-weight: 600; color: " + fg + "; }" +
                " p { margin: 0 0 0.45em; }" +
                " ul { margin: 0 0 0.45em 1.15em; padding: 0; }" +
                " li { margin: 0.12em 0; }" +
                " code { font-family: Consolas, monospace; font-size: 0.92em; background: " + codeBg + "; padding: 0.1em 0.3em; border-radius: 3px; }" +
                " a { color: " + linkColor + "; text-decoration: none; }" +
                " a:hover { text-decoration: underline; }" +
                " hr { border: 0; border-top: 1px solid " + (isDark ? "rgba(255,255,255,0.12)" : "rgba(0,0,0,0.12)") + "; margin: 0.75em 0; }";
        }

        /// <summary>
        /// Splits the line around link matches: the text between links and each link label go
        /// through FormatInlineText, while the URL is only HTML-encoded, so code or bold markers
        /// inside a URL stay literal.
        /// </summary>
        private static string FormatInline(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            var builder = new StringBuilder();
            var last = 0;
            // Example: "see [docs](x.md) now" gives the encoded "see ", an anchor with href x.md
            // and label docs, and then " now".
            foreach (Match match in LinkRegex.Matches(text))
            {
                if (match.Index > last)
                    builder.Append(FormatInlineText(text.Substring(last, match.Index - last)));

                var label = FormatInlineText(match.Groups[1].Value);
                var url = System.Net.WebUtility.HtmlEncode(match.Groups[2].Value);
                builder.Append("<a href=\"").Append(url).Append("\">").Append(label).Append("</a>");
                last = match.Index + match.Length;
            }

            if (last < text.Length)
                builder.Append(FormatInlineText(text.Substring(last)));

            return builder.ToString();
        }

        private static string FormatInlineText(string text)
        {
            // Encoding runs first and the regexes then work on encoded text; HtmlEncode leaves
            // backticks and asterisks unchanged, so the code and bold patterns still match.
            var encoded = System.Net.WebUtility.HtmlEncode(text);
            // Inline code is replaced before bold, so a bold marker pair inside backticks still
            // becomes bold inside the code element.
            encoded = InlineCodeRegex.Replace(encoded, "<code>$1</code>");
            encoded = BoldRegex.Replace(encoded, "<strong>$1</strong>");
            return encoded;
        }

        private static readonly Regex InlineCodeRegex =
            new Regex("`([^`]+)`", RegexOptions.Compiled);
        private static readonly Regex BoldRegex =
            new Regex("\\*\\*([^*]+)\\*\\*", RegexOptions.Compiled);
        /// <summary>
        /// The label is one or more characters other than a closing bracket, and the URL is one or
        /// more characters that are neither a closing parenthesis nor whitespace, so a URL
        /// containing a space does not match.
        /// </summary>
        private static readonly Regex LinkRegex =
            new Regex("\\[([^\\]]+)\\]\\(([^)\\s]+)\\)", RegexOptions.Compiled);
        /// <summary>
        /// Anchored to the whole right-trimmed line.
        /// </summary>
        private static readonly Regex HorizontalRuleRegex =
            new Regex("^-{3,}\\s*$", RegexOptions.Compiled);
    }
}
