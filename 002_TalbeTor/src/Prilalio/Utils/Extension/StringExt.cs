using System;
using System.Collections.Generic;

namespace Prilalio.Utils.Extension
{
    public static class StringExt
    {
        public static string JoinToString(this IEnumerable<string> list, string separator = "\r\n")
        {
            return string.Join(separator, list);
        }

        public static string LowerFirstLetter(this string s)
        {
            return string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        public static bool HasData(this string s)
        {
            return !string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// The authority (host and port) of a URL; null when the URL is null or malformed.
        /// </summary>
        public static string GetAuthority(this string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Authority : null;
        }

        public static string ToShortString(this string s, int maxLength)
        {
            return s == null || s.Length <= maxLength ? s : s.Substring(0, maxLength);
        }

        /// <summary>
        /// Removes one leading prefix, if present.
        /// </summary>
        public static string TrimStart(this string s, string prefix, StringComparison comparison)
        {
            return s.StartsWith(prefix, comparison) ? s.Substring(prefix.Length) : s;
        }
    }
}
