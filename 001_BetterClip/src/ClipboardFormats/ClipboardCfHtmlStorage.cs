namespace BetterClip.ClipboardFormats
{
    /// <summary>
    /// Storage-only normalization for legacy HTML rows: keeps a complete stored CF_HTML as-is and reports
    /// its SourceURL (presentation still uses <see cref="ClipboardCfHtml.BuildClipboardHtml"/>).
    /// </summary>
    public static class ClipboardCfHtmlStorage
    {
        /// <summary>
        /// On success fragment is the whole stored CF_HTML, not the extracted part, so the row is
        /// kept as stored. On false it is the input, with null read as empty.
        /// </summary>
        public static bool TryNormalizeStored(string storedHtml, out string fragment, out string sourceUrl)
        {
            fragment = storedHtml ?? string.Empty;
            sourceUrl = null;
            try
            {
                if (!ClipboardCfHtml.LooksLikeCompleteFormat(storedHtml)) return false;
                if (!ClipboardCfHtml.TryExtractFragmentAndSourceUrl(storedHtml, out _, out var parsedSourceUrl))
                    return false;

                fragment = storedHtml;
                sourceUrl = parsedSourceUrl;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
