/*
 * Builds, repairs and migrates the filter tabs, each pairing a display name with a string type key
 * and an integer item type. Keys and item types convert both ways through ToItemType and
 * ToTypeKey. Aliases collapse to one key, and unknown item types are carried as "mask:" plus the
 * number. ShouldRemove drops star-related tabs. The Legacy host differs from Main by adding
 * rich-text and step tabs and by letting display names override stored keys during Repair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BetterClip.Service.Data
{
    public readonly struct ClipFilterTabValue
    {
        public ClipFilterTabValue(string displayName, string type, int itemType, int starType = 0)
        {
            DisplayName = displayName;
            Type = type;
            ItemType = itemType;
            StarType = starType;
        }

        public string DisplayName { get; }
        public string Type { get; }
        public int ItemType { get; }
        public int StarType { get; }
    }

    public static class ClipFilterTabPolicy
    {
        /// <summary>
        /// Item types are distinct powers of two; any other value, such as 96, round-trips only as
        /// the key "mask:96".
        /// </summary>
        public const int All = 1;
        public const int Text = 2;
        public const int Image = 4;
        public const int File = 8;
        public const int Step = 16;
        public const int PlainText = 32;
        public const int RichText = 64;

        public const string TypeAll = "all";
        public const string TypeText = "text";
        public const string TypePlainText = "plaintext";
        public const string TypeRichText = "richtext";
        public const string TypeImage = "image";
        public const string TypeFile = "file";
        public const string TypeOther = "other";
        public const string TypeStar = "star";
        public const string MaskPrefix = "mask:";

        public static IReadOnlyList<ClipFilterTabValue> CreateDefaultTabs(ClipFilterTabHost host = ClipFilterTabHost.Main)
        {
            // Returns a new list on every call. Main gets the four tabs 默认, 文本, 图片 and 文件. Legacy
            // gets six, with 富文本 after 文本 and 步骤 last.
            var defaults = new List<ClipFilterTabValue>
            {
                new ClipFilterTabValue("默认", TypeAll, All),
                new ClipFilterTabValue("文本", TypeText, Text)
            };
            if (host == ClipFilterTabHost.Legacy)
            {
                defaults.Add(new ClipFilterTabValue("富文本", TypeRichText, RichText));
            }
            defaults.Add(new ClipFilterTabValue("图片", TypeImage, Image));
            defaults.Add(new ClipFilterTabValue("文件", TypeFile, File));
            if (host == ClipFilterTabHost.Legacy)
            {
                defaults.Add(new ClipFilterTabValue("步骤", TypeOther, Step));
            }
            return defaults;
        }

        public static bool ShouldRemove(ClipFilterTabValue tab)
        {
            if (tab.StarType != 0)
                return true;
            string n = tab.DisplayName?.Trim();
            // Any tab with a nonzero StarType is removed. Names are matched after trimming but
            // case-sensitively, and the key "star" is matched ignoring case.
            return n == "星标" || n == "无星标" || n == "置顶" ||
                string.Equals(tab.Type?.Trim(), TypeStar, StringComparison.OrdinalIgnoreCase);
        }

        public static ClipFilterTabValue Repair(
            ClipFilterTabValue tab,
            ClipFilterTabHost host = ClipFilterTabHost.Main)
        {
            string displayName = tab.DisplayName?.Trim() ?? string.Empty;
            string type = tab.Type?.Trim() ?? string.Empty;
            int itemType = tab.ItemType;

            // Resolution order: a recognized type key wins, then a known display name; after that,
            // a zero item type falls back to All, and otherwise the stored item type is kept. For
            // example, type "plain" with item type 8 becomes plaintext and 32.
            if (IsKnownTypeKey(type))
            {
                itemType = ToItemType(type);
                type = NormalizeTypeKey(type);
            }
            else if (TryMapDisplayName(displayName, out var mappedType, out var mappedItemType))
            {
                itemType = mappedItemType;
                type = mappedType;
            }
            else if (itemType == 0)
            {
                itemType = All;
                // An empty key becomes all; a non-empty key that is not recognized is kept,
                // trimmed and lower-cased.
                type = string.IsNullOrWhiteSpace(type) ? TypeAll : NormalizeTypeKey(type);
            }
            else
            {
                // Legacy keeps a non-empty unknown key as stored, while Main rebuilds the key from
                // the item type, so item type 96 gives "mask:96".
                type = host == ClipFilterTabHost.Legacy && !string.IsNullOrWhiteSpace(type)
                    ? type
                    : ToTypeKey(itemType);
            }

            // On Legacy, a known display name overrides everything resolved above, so a Legacy tab
            // named 文本 with key image ends up as text.
            if (host == ClipFilterTabHost.Legacy &&
                TryMapDisplayName(displayName, out var displayType, out var displayItemType))
            {
                itemType = displayItemType;
                type = displayType;
            }

            // On both hosts, a 图片 tab resolved to File becomes Image, and a 文件 tab resolved to
            // Image becomes File. For example, a Main tab (图片, "file", 8) first resolves to file
            // and then to image with item type 4.
            if (displayName == "图片" && itemType == File) { itemType = Image; type = TypeImage; }
            else if (displayName == "文件" && itemType == Image) { itemType = File; type = TypeFile; }

            // StarType is always reset to 0. A blank name is filled from the resolved key, with
            // "分类" for mask or unrecognized keys.
            return new ClipFilterTabValue(
                string.IsNullOrWhiteSpace(displayName) ? DefaultDisplayName(type) : displayName,
                type,
                itemType,
                0);
        }

        public static int? GetRichTextDefaultMigrationInsertionIndex(
            IReadOnlyList<ClipFilterTabValue> tabs,
            bool migrationCompleted,
            ClipFilterTabHost host = ClipFilterTabHost.Main)
        {
            // Only a Legacy host whose migration has not completed gets an index; null means
            // insert nothing.
            if (host != ClipFilterTabHost.Legacy || migrationCompleted)
                return null;
            for (int i = 0; i < tabs.Count; i++)
            {
                // A tab that already shows rich text, by item type or by name, leaves the
                // migration nothing to add.
                if (tabs[i].ItemType == RichText ||
                    string.Equals(tabs[i].DisplayName?.Trim(), "富文本", StringComparison.Ordinal))
                    return null;
            }

            for (int i = 0; i < tabs.Count; i++)
            {
                string displayName = tabs[i].DisplayName?.Trim();
                // Inserts after the first text tab, so for tabs 默认, 文本, 图片 the answer is 2. With
                // no text tab the index is the list's end, which is 0 for an empty list.
                if (string.Equals(displayName, "文本", StringComparison.Ordinal) ||
                    string.Equals(displayName, "所有文本", StringComparison.Ordinal) ||
                    tabs[i].ItemType == Text)
                    return i + 1;
            }
            return tabs.Count;
        }

        public static bool IsKnownTypeKey(string type)
        {
            if (string.IsNullOrWhiteSpace(type)) return false;
            string t = type.Trim().ToLowerInvariant();
            // Any key starting with "mask:" counts as known even if no number follows; ToItemType
            // then falls back to All for it.
            return t == TypeAll || t == "default" ||
                t == TypeText ||
                t == "plain" || t == TypePlainText ||
                t == "rich" || t == TypeRichText || t == "html" ||
                t == TypeImage || t == TypeFile || t == TypeOther || t == "step" ||
                t == TypeStar || t.StartsWith(MaskPrefix, StringComparison.Ordinal);
        }

        public static string ToTypeKey(int itemType)
        {
            switch (itemType)
            {
                case All: return TypeAll;
                case Text: return TypeText;
                case PlainText: return TypePlainText;
                case RichText: return TypeRichText;
                case Image: return TypeImage;
                case File: return TypeFile;
                case Step: return TypeOther;
                case 0: return TypeAll;
                default: return MaskPrefix + itemType.ToString(CultureInfo.InvariantCulture);
            }
        }

        public static int ToItemType(string type)
        {
            if (string.IsNullOrWhiteSpace(type)) return All;
            string t = type.Trim().ToLowerInvariant();
            switch (t)
            {
                case TypeAll:
                case "default": return All;
                case TypeText: return Text;
                case "plain": case TypePlainText: return PlainText;
                case "rich": case "html": case TypeRichText: return RichText;
                case TypeImage: return Image;
                case TypeFile: return File;
                case "step": case TypeOther: return Step;
                // The star key has no item type of its own and maps to All, so converting back
                // gives "all".
                case TypeStar: return All;
            }
            if (t.StartsWith(MaskPrefix, StringComparison.Ordinal) &&
                int.TryParse(t.Substring(MaskPrefix.Length), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int value))
                return value;
            return All;
        }

        /// <summary>
        /// Collapses aliases to their canonical keys; other keys, including star and mask keys,
        /// come back trimmed and lower-cased.
        /// </summary>
        private static string NormalizeTypeKey(string type)
        {
            string t = type.Trim().ToLowerInvariant();
            switch (t)
            {
                case "default": return TypeAll;
                case "plain": return TypePlainText;
                case "rich": case "html": return TypeRichText;
                case "step": return TypeOther;
                default: return t;
            }
        }

        private static bool TryMapDisplayName(string name, out string type, out int itemType)
        {
            // Matches the name exactly, so callers pass it trimmed; on failure both outputs are
            // set to empty and 0.
            switch (name)
            {
                case "默认": type = TypeAll; itemType = All; return true;
                case "文本": case "所有文本": type = TypeText; itemType = Text; return true;
                case "纯文本": type = TypePlainText; itemType = PlainText; return true;
                case "富文本": type = TypeRichText; itemType = RichText; return true;
                case "图片": type = TypeImage; itemType = Image; return true;
                case "文件": type = TypeFile; itemType = File; return true;
                case "步骤": type = TypeOther; itemType = Step; return true;
                default: type = string.Empty; itemType = 0; return false;
            }
        }

        private static string DefaultDisplayName(string type)
        {
            switch (type)
            {
                case TypeAll: return "默认";
                case TypeText: return "文本";
                case TypePlainText: return "纯文本";
                case TypeRichText: return "富文本";
                case TypeImage: return "图片";
                case TypeFile: return "文件";
                case TypeOther: return "步骤";
            }
            return "分类";
        }
    }
}
