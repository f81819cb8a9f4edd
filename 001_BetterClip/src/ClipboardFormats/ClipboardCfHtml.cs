/*
 * Builds and parses Windows CF_HTML clipboard text, where a Version header gives StartHTML,
 * EndHTML, StartFragment and EndFragment as UTF-8 byte offsets from the start of the payload.
 * DecodeClipboardPayload turns raw clipboard data into a string cut at the first NUL.
 * TryExtractFragmentAndSourceUrl then finds the fragment by comment markers first and header
 * offsets second, and reads the SourceURL line from the header. MergeEditedHtml and
 * BuildClipboardHtml both end in BuildClipboardHtmlCore, which keeps document text as given, adds
 * fragment markers where none exist, and recomputes only the header numbers. The marker search and
 * header-offset parsing are shared by the read and write paths.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BetterClip.ClipboardFormats
{
    /// <summary>
    /// Windows CF_HTML helpers for safe build and SourceURL extraction.
    /// Fragment bodies stay verbatim; only byte-offset headers are recomputed.
    /// </summary>
    public static class ClipboardCfHtml
    {
        /// <summary>
        /// Caps how many leading chars TryParseSourceUrl searches, so a large payload is not
        /// scanned in full for one header line.
        /// </summary>
        const int SourceUrlScanMaxChars = 4096;

        const string StartFragmentMarker = "<!--StartFragment-->";

        const string EndFragmentMarker = "<!--EndFragment-->";

        /// <summary>
        /// Writes no BOM, and throwOnInvalidBytes is true, so counting, encoding or decoding with
        /// this instance throws on unpaired surrogates or on byte slices that cut a multi-byte
        /// sequence.
        /// </summary>
        static readonly Encoding Utf8Encoding = new UTF8Encoding(false, true);

        /// <summary>
        /// Bounds each header regex match; a timeout raises RegexMatchTimeoutException, which
        /// TryParseIntField catches and reports as not found.
        /// </summary>
        static readonly TimeSpan RegexSafetyTimeout = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Multiline lets ^ and $ match at each line, so the field is found on any header line; \s*
        /// absorbs the \r of a CRLF line end.
        /// </summary>
        static readonly Regex StartFragmentRx =
            new Regex(
                @"^StartFragment:(\d+)\s*$",
                RegexOptions.CultureInvariant |
                    RegexOptions.Multiline,
                RegexSafetyTimeout);

        static readonly Regex EndFragmentRx =
            new Regex(
                @"^EndFragment:(\d+)\s*$",
                RegexOptions.CultureInvariant |
                    RegexOptions.Multiline,
                RegexSafetyTimeout);

        // ── SetText decode (CF_HTML payload may be embedded NUL-padded) ──────

        public static string DecodeClipboardPayload(object payload)
        {
            try
            {
                // A string payload is already decoded; anything from the first NUL on is padding
                // and is dropped, e.g. "abc\0\0" gives "abc".
                if (payload is string s)
                {
                    var nul = s.IndexOf('\0');
                    return nul < 0 ? s : s.Substring(0, nul);
                }

                byte[] raw;
                if (payload is byte[] bytes)
                {
                    raw = bytes;
                }
                else if (payload is System.IO.MemoryStream ms)
                {
                    // ToArray copies the whole buffer regardless of the stream's current Position.
                    raw = ms.ToArray();
                }
                else if (payload is System.IO.Stream stream)
                {
                    // A seekable stream is rewound so the copy starts at byte 0; a non-seekable
                    // one is read from its current position.
                    if (stream.CanSeek) stream.Position = 0;
                    using (var buf = new System.IO.MemoryStream())
                    {
                        stream.CopyTo(buf);
                        raw = buf.ToArray();
                    }
                }
                else
                {
                    // Null and unsupported payload types, like any exception in this method, yield
                    // an empty string rather than an error.
                    return string.Empty;
                }

                var nulIdx = Array.IndexOf(raw, (byte)0);
                var count = nulIdx < 0 ? raw.Length : nulIdx;
                // Encoding.UTF8 is the lenient encoder, so invalid bytes become U+FFFD instead of
                // throwing; bytes after the first zero are ignored.
                return Encoding.UTF8.GetString(raw, 0, count);
            }
            catch
            {
                return string.Empty;
            }
        }

        public static bool LooksLikeCompleteFormat(string s)
        {
            // Complete means that after a leading BOM and whitespace the text opens with the
            // Version: line, compared ignoring case; bare HTML fragments fail this test.
            if (string.IsNullOrEmpty(s)) return false;
            return s.TrimStart('\uFEFF', ' ', '\t', '\r', '\n')
                .StartsWith("Version:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads <c>SourceURL:</c> scanning at most 4096 UTF-16 chars of the header prefix.
        /// </summary>
        public static bool TryParseSourceUrl(string raw, out string sourceUrl)
        {
            sourceUrl = null;
            if (string.IsNullOrEmpty(raw)) return false;

            // Only the header is searched: at most the first 4096 chars, cut again at the first
            // '<', so a "SourceURL:" inside the HTML body is not picked up.
            var scanLen = Math.Min(SourceUrlScanMaxChars, raw.Length);
            var header = scanLen < raw.Length ? raw.Substring(0, scanLen) : raw;
            var body = header.IndexOf('<');
            if (body >= 0) header = header.Substring(0, body);

            var idx = header.IndexOf("SourceURL:", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return false;

            // A start equal to the header length means the key sits at the very end with no value
            // after it.
            var start = idx + "SourceURL:".Length;
            if (start >= header.Length) return false;
            var rest = header.Substring(start);
            var end = rest.IndexOfAny(new[] { '\r', '\n' });
            // The value runs to the end of that header line and is trimmed; an empty result
            // reports false.
            var value = (end >= 0 ? rest.Substring(0, end) : rest).Trim();
            if (string.IsNullOrEmpty(value)) return false;

            sourceUrl = value;
            return true;
        }

        /// <returns>False when raw is not complete/parseable; caller keeps raw as fragment.</returns>
        public static bool TryExtractFragmentAndSourceUrl(string raw, out string fragment, out string sourceUrl)
        {
            // fragment starts as raw, so every false return leaves the caller holding the
            // unmodified input.
            fragment = raw;
            sourceUrl = null;
            try
            {
                if (!LooksLikeCompleteFormat(raw)) return false;
                // SourceURL is read before any fragment is found, so it can be set even when the
                // method returns false.
                TryParseSourceUrl(raw, out sourceUrl);

                // Markers are tried first because they are char positions in the string and do not
                // depend on the header numbers being right.
                if (TryExtractFragmentByMarkers(raw, out fragment)) return true;
                if (!TryParseHeaderOffsets(raw, out var startFragment, out var endFragment))
                {
                    // Markers were already not found above, so this call returns false and resets
                    // fragment to raw.
                    return TryExtractFragmentByMarkers(raw, out fragment);
                }

                // Header offsets count UTF-8 bytes from the start of the whole payload, so the
                // string is re-encoded before slicing; e.g. StartFragment 139 and EndFragment 147
                // take bytes 139 through 146.
                var utf8 = Utf8Encoding.GetBytes(raw);
                // An empty range, with start equal to end, is rejected, as is an end past the
                // encoded length.
                if (startFragment < 0 || endFragment > utf8.Length || startFragment >= endFragment)
                {
                    return TryExtractFragmentByMarkers(raw, out fragment);
                }

                try
                {
                    // The strict encoding throws if an offset falls inside a multi-byte character,
                    // which sends control to the marker fallback.
                    fragment = Utf8Encoding.GetString(utf8, startFragment, endFragment - startFragment);
                }
                catch
                {
                    return TryExtractFragmentByMarkers(raw, out fragment);
                }

                // The byte range may include the comment markers themselves; only a marker at the
                // very start or end is removed.
                fragment = StripFragmentMarkers(fragment);
                return true;
            }
            catch
            {
                // Any unexpected exception, such as encoding a string with an unpaired surrogate,
                // restores both outputs to their initial values.
                fragment = raw;
                sourceUrl = null;
                return false;
            }
        }

        /// <summary>
        /// Replaces the fragment of a complete CF_HTML while reusing the original document prefix, or builds
        /// a new document for an incomplete/fragment-only original.
        /// </summary>
        public static string MergeEditedHtml(string originalHtml, string incomingHtml, string sourceUrl = null)
        {
            // Null incoming is an error, but empty incoming is returned as is, without a header.
            if (incomingHtml == null) throw new ArgumentNullException(nameof(incomingHtml));
            if (incomingHtml.Length == 0) return incomingHtml;

            if (originalHtml == null) originalHtml = string.Empty;
            TryParseSourceUrl(originalHtml, out var originalSourceUrl);

            // Unchanged text with no SourceURL override returns the original, so an untouched item
            // keeps its exact header and bytes.
            if (sourceUrl == null && incomingHtml == originalHtml)
                return originalHtml;

            // Incoming text that is already CF_HTML only has its header rebuilt; an explicit
            // sourceUrl wins over the one inside incoming.
            if (LooksLikeCompleteFormat(incomingHtml))
            {
                TryParseSourceUrl(incomingHtml, out var incomingSourceUrl);
                return BuildClipboardHtmlCore(incomingHtml, sourceUrl ?? incomingSourceUrl);
            }

            if (LooksLikeCompleteFormat(originalHtml))
            {
                // When incoming equals the fragment extracted from the original and no override is
                // given, nothing changed and the original is kept.
                if (TryExtractFragmentAndSourceUrl(originalHtml, out var originalFragment, out _) &&
                    originalFragment == incomingHtml && sourceUrl == null)
                {
                    return originalHtml;
                }

                // The first '<' marks where the original's HTML document begins after the text
                // header.
                var prefixStart = originalHtml.IndexOf('<');
                // A fragment edit is spliced into the original document: the prefix up to the
                // fragment, the new text, then the original suffix from fragEnd on, so the
                // surrounding html and body markup is kept.
                if (!LooksLikeDocument(incomingHtml) &&
                    TryFragmentRange(originalHtml, out var fragStart, out var fragEnd) &&
                    prefixStart >= 0 && fragStart >= prefixStart)
                {
                    var merged = originalHtml.Substring(prefixStart, fragStart - prefixStart) + incomingHtml +
                        originalHtml.Substring(fragEnd);
                    // If the range came from header offsets rather than markers, the prefix has no
                    // StartFragment marker, so markers go around the new text, EndFragment first
                    // so the earlier index stays valid; a 40-char prefix and 8-char incoming put
                    // EndFragment at 48 and StartFragment at 40.
                    if (merged.IndexOf(StartFragmentMarker, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        merged = merged.Insert(fragStart - prefixStart + incomingHtml.Length, EndFragmentMarker)
                            .Insert(fragStart - prefixStart, StartFragmentMarker);
                    }

                    // Trailing NULs carried over from the original suffix are dropped before the
                    // header is recomputed.
                    return BuildClipboardHtmlCore(merged.TrimEnd('\0'), sourceUrl ?? originalSourceUrl);
                }
            }

            // Remaining cases, such as a full-document incoming or an original that is not
            // CF_HTML, build a fresh payload from incoming, keeping the original SourceURL unless
            // overridden.
            return BuildClipboardHtmlCore(incomingHtml, sourceUrl ?? originalSourceUrl);
        }

        /// <summary>
        /// Wraps with Version 0.9 + recomputed header offsets in UTF-8 bytes; an existing CF_HTML header
        /// is rebuilt around its document part.
        /// </summary>
        public static string BuildClipboardHtml(string htmlFragment, string sourceUrl = null)
        {
            if (htmlFragment == null) throw new ArgumentNullException(nameof(htmlFragment));
            // Any failure in the core, including the header length check, falls back to a
            // concatenated document whose offsets are counted with the lenient Encoding.UTF8.
            try
            {
                return BuildClipboardHtmlCore(htmlFragment, sourceUrl);
            }
            catch
            {
                // Offsets traced from the literals: the five header lines take 13+22+20+26+24 =
                // 105 bytes, then 14 for the html/body line and 20 for the StartFragment marker
                // give 139; EndHTML adds the 18-char EndFragment marker, CRLF and 14 chars of
                // closing tags, 34 bytes. No SourceURL line is written here.
                var endFragment = 139 + Encoding.UTF8.GetByteCount(htmlFragment);
                return "Version:0.9\r\n" +
                       "StartHTML:0000000105\r\n" +
                       $"EndHTML:{endFragment + 34:D10}\r\n" +
                       "StartFragment:0000000139\r\n" +
                       $"EndFragment:{endFragment:D10}\r\n" +
                       "<html><body>\r\n" +
                       StartFragmentMarker + htmlFragment + EndFragmentMarker + "\r\n" +
                       "</body></html>";
            }
        }

        static string BuildClipboardHtmlCore(string htmlFragment, string sourceUrl)
        {
            // SourceURL is trimmed and written as the last header line; a null or blank value
            // omits the line.
            var sourceUrlLine = string.IsNullOrWhiteSpace(sourceUrl)
                ? ""
                : "SourceURL:" + sourceUrl.Trim() + "\r\n";

            // Each number is a 10-digit placeholder so the header's byte length is fixed before
            // offsets are known; the real values use the same D10 width and so keep that length.
            var headerTemplate =
                "Version:0.9\r\n" +
                "StartHTML:0000000000\r\n" +
                "EndHTML:0000000000\r\n" +
                "StartFragment:0000000000\r\n" +
                "EndFragment:0000000000\r\n" +
                sourceUrlLine;

            var headerByteLen = Utf8Encoding.GetByteCount(headerTemplate);
            var isComplete = LooksLikeCompleteFormat(htmlFragment);
            // For CF_HTML input the old header, everything before the first '<', is discarded and
            // only the document part is kept.
            var document = isComplete ? DocumentPart(htmlFragment) : htmlFragment;
            // When the old document lacks markers but the old header's offsets give a range, that
            // range is shifted from whole-payload positions to document positions by subtracting
            // the prefix length, and markers are inserted there, EndFragment first.
            if (isComplete && !TryFragmentRange(document, out _, out _) &&
                TryFragmentRange(htmlFragment, out var originalStart, out var originalEnd))
            {
                var prefixStart = htmlFragment.IndexOf('<');
                var localStart = originalStart - prefixStart;
                var localEnd = originalEnd - prefixStart;
                if (prefixStart >= 0 && localStart >= 0 && localEnd >= localStart && localEnd <= document.Length)
                {
                    document = document
                        .Insert(localEnd, EndFragmentMarker)
                        .Insert(localStart, StartFragmentMarker);
                }
            }

            // A bare fragment is wrapped in minimal html and body tags with markers around it, the
            // same layout as the fallback.
            if (!isComplete && !LooksLikeDocument(document))
            {
                document = "<html><body>\r\n" +
                           StartFragmentMarker + document + EndFragmentMarker + "\r\n" +
                           "</body></html>";
            }
            else if (!TryFragmentRange(document, out _, out _))
            {
                // A document without markers gets them just inside the body: after the '>' closing
                // the first <body and before the last </body; with no such pair the whole document
                // is wrapped.
                var bodyStart = document.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
                var bodyStartEnd = bodyStart < 0 ? -1 : document.IndexOf('>', bodyStart);
                var bodyEnd = document.LastIndexOf("</body", StringComparison.OrdinalIgnoreCase);
                document = bodyStartEnd >= 0 && bodyEnd > bodyStartEnd
                    ? document
                        .Insert(bodyEnd, EndFragmentMarker)
                        .Insert(bodyStartEnd + 1, StartFragmentMarker)
                    : StartFragmentMarker + document + EndFragmentMarker;
            }

            // Each branch above leaves a marker pair, so this gives char positions just after
            // StartFragment and just before EndFragment.
            TryFragmentRange(document, out var fragmentStart, out var fragmentEnd);

            // The document follows the header directly, so StartHTML is the header byte length;
            // e.g. fragment "<b>x</b>" without SourceURL gives a 105-byte header and 76-byte
            // document: EndHTML 181, StartFragment 105+34 = 139, EndFragment 105+42 = 147.
            var startHtml = headerByteLen;
            var endHtml = startHtml + Utf8Encoding.GetByteCount(document);
            var startFragment = startHtml + Utf8Encoding.GetByteCount(document.Substring(0, fragmentStart));
            var endFragment = startHtml + Utf8Encoding.GetByteCount(document.Substring(0, fragmentEnd));

            var header =
                "Version:0.9\r\n" +
                "StartHTML:" + startHtml.ToString("D10", CultureInfo.InvariantCulture) + "\r\n" +
                "EndHTML:" + endHtml.ToString("D10", CultureInfo.InvariantCulture) + "\r\n" +
                "StartFragment:" + startFragment.ToString("D10", CultureInfo.InvariantCulture) + "\r\n" +
                "EndFragment:" + endFragment.ToString("D10", CultureInfo.InvariantCulture) + "\r\n" +
                sourceUrlLine;

            // Enforces that the final header is exactly as long as the template, so offsets
            // computed from that length hold.
            if (Utf8Encoding.GetByteCount(header) != startHtml)
                throw new InvalidOperationException("CF_HTML header byte length mismatch.");

            return header + document;
        }

        /// <summary>
        /// A document is text that, after BOM and whitespace, opens with &lt;html or &lt;!doctype,
        /// ignoring case; anything else is treated as a fragment.
        /// </summary>
        static bool LooksLikeDocument(string html)
        {
            return html.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("<html", StringComparison.OrdinalIgnoreCase)
                || html.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("<!doctype", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts at the first '&lt;' to drop the text header; text with no '&lt;' is returned
        /// whole, NULs included.
        /// </summary>
        static string DocumentPart(string raw)
        {
            var bodyStart = raw.IndexOf('<');
            return bodyStart < 0 ? raw : raw.Substring(bodyStart).TrimEnd('\0');
        }

        /// <summary>Returns char indices: start is after StartFragment marker; end is before EndFragment marker.</summary>
        static bool TryFragmentRange(string raw, out int start, out int end)
        {
            // Markers match ignoring case, and the end marker is only searched after the start
            // marker, so an EndFragment before StartFragment is not paired.
            start = raw.IndexOf(StartFragmentMarker, StringComparison.OrdinalIgnoreCase);
            end = start < 0 ? -1 : raw.IndexOf(EndFragmentMarker, start + StartFragmentMarker.Length, StringComparison.OrdinalIgnoreCase);
            if (start >= 0 && end >= 0)
            {
                start += StartFragmentMarker.Length;
                return true;
            }

            // Without a marker pair, only CF_HTML text carrying both header offsets can give a
            // range.
            if (!LooksLikeCompleteFormat(raw) ||
                !TryParseHeaderOffsets(raw, out var startFragment, out var endFragment))
            {
                return false;
            }

            try
            {
                var utf8 = Utf8Encoding.GetBytes(raw);
                if (startFragment < 0 || endFragment < startFragment || endFragment > utf8.Length)
                    return false;
                // Byte offsets become char indices by counting decoded chars; one two-byte
                // character before the fragment turns byte offset 10 into char index 9. An offset
                // inside a multi-byte character makes the strict decoder throw, reported as false.
                start = Utf8Encoding.GetCharCount(utf8, 0, startFragment);
                end = start + Utf8Encoding.GetCharCount(utf8, startFragment, endFragment - startFragment);
                return true;
            }
            catch
            {
                return false;
            }
        }

        static bool TryParseHeaderOffsets(string raw, out int startFragment, out int endFragment)
        {
            startFragment = 0;
            endFragment = 0;
            // Only the first 16384 chars are searched, and both fields must be present; a number
            // too large for int fails TryParse and yields false.
            var headerSlice = raw.Length > 16384 ? raw.Substring(0, 16384) : raw;
            if (!TryParseIntField(StartFragmentRx, headerSlice, out startFragment)) return false;
            if (!TryParseIntField(EndFragmentRx, headerSlice, out endFragment)) return false;
            return true;
        }

        static bool TryParseIntField(Regex rx, string raw, out int value)
        {
            value = 0;
            try
            {
                var m = rx.Match(raw);
                if (!m.Success) return false;
                // Group 1 holds only digits, so a parsed value is never negative.
                return int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            }
            catch
            {
                return false;
            }
        }

        static bool TryExtractFragmentByMarkers(string raw, out string fragment)
        {
            // Returns the text strictly between the first StartFragment and the next EndFragment,
            // markers excluded; on failure fragment is raw.
            var startIndex = raw.IndexOf(StartFragmentMarker, StringComparison.OrdinalIgnoreCase);
            var endIndex = startIndex < 0 ? -1 : raw.IndexOf(EndFragmentMarker, startIndex + StartFragmentMarker.Length, StringComparison.OrdinalIgnoreCase);
            if (startIndex < 0 || endIndex < 0)
            {
                fragment = raw;
                return false;
            }

            startIndex += StartFragmentMarker.Length;
            fragment = raw.Substring(startIndex, endIndex - startIndex);
            return true;
        }

        static string StripFragmentMarkers(string inner)
        {
            var result = inner;
            // At most one marker is removed from each end; markers elsewhere in the text stay.
            if (result.StartsWith(StartFragmentMarker, StringComparison.OrdinalIgnoreCase))
                result = result.Substring(StartFragmentMarker.Length);
            if (result.EndsWith(EndFragmentMarker, StringComparison.OrdinalIgnoreCase))
                result = result.Substring(0, result.Length - EndFragmentMarker.Length);
            return result;
        }
    }
}
