/*
 * Decides whether a clip item belongs to a category key, using five flags taken from the item plus
 * a derived IsOther.
 */
namespace BetterClip.Service.Data
{
    public readonly struct ClipCategoryFacts
    {
        public ClipCategoryFacts(
            bool isText,
            bool isRichText,
            bool isImage,
            bool isFile,
            bool isTop)
        {
            IsText = isText;
            IsRichText = isRichText;
            IsImage = isImage;
            IsFile = isFile;
            IsTop = isTop;
        }

        public bool IsText { get; }
        public bool IsRichText { get; }
        public bool IsImage { get; }
        public bool IsFile { get; }
        public bool IsTop { get; }
        /// <summary>
        /// An item whose only flag is IsRichText or IsTop still counts as other, because only text,
        /// image and file are excluded.
        /// </summary>
        public bool IsOther { get { return !IsText && !IsImage && !IsFile; } }
    }

    public static class ClipCategoryRule
    {
        public static bool Matches(string typeKey, ClipCategoryFacts item, bool recognizeStepAlias = true)
        {
            // Null or blank keys act as "all"; keys are trimmed and compared in lower case, so "
            // Image " matches image.
            switch (string.IsNullOrWhiteSpace(typeKey) ? "all" : typeKey.Trim().ToLowerInvariant())
            {
                case "all":
                case "default":
                    return true;
                case "text":
                    return item.IsText;
                case "plain":
                case "plaintext":
                    return item.IsText && !item.IsRichText;
                case "rich":
                case "html":
                case "richtext":
                    return item.IsRichText;
                case "image":
                    return item.IsImage;
                case "file":
                    return item.IsFile;
                case "other":
                    return item.IsOther;
                case "step":
                    // With recognizeStepAlias false, "step" matches every item; otherwise it
                    // behaves like "other".
                    return !recognizeStepAlias || item.IsOther;
                case "star":
                    return item.IsTop;
                // An unknown key matches everything rather than nothing.
                default:
                    return true;
            }
        }
    }
}
