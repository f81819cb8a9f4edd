/*
 * Extracts URLs from text and formats a link's title and URL for display and pasting.
 */
using System.Text.RegularExpressions;

namespace BetterClip.Model.Clip
{
    public static class LinkClipTextPolicy
    {
        static readonly Regex UrlPattern = new Regex(
            @"http[s]?://(?:[a-zA-Z]|[0-9]|[$-_@.&+]|[!*\\(\\),]|(?:%[0-9a-fA-F][0-9a-fA-F]))+");

        public static string ExtractFirstUrl(string text)
        {
            // Null text is searched as empty; no match yields an empty string, not null.
            return UrlPattern.Match(text ?? string.Empty).Value;
        }

        /// <summary>
        /// Formats a link's title and URL without mutating persisted item fields.
        /// </summary>
        public static string GetSummary(string title, string url)
        {
            return title + "\r\n" + url;
        }

        public static string GetPasteText(string title, string url)
        {
            // Without a title only the URL is pasted; otherwise the title, a CRLF, then the URL.
            return string.IsNullOrEmpty(title) ? url : GetSummary(title, url);
        }
    }
}
