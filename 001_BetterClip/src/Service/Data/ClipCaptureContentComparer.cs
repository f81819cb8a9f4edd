/*
 * Decides whether a new capture has the same content as an existing clip. Equals chooses a rule
 * from the pair of type ids and compares only the fields that rule uses. The default mode
 * normalizes line endings, whitespace, paths, URLs and image similarity, while other modes compare
 * mostly exact strings. Pairs from different type groups do not match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BetterClip.Model.Clip;

namespace BetterClip.Service.Data {
    public sealed class ClipCaptureComparisonValue {
        public ClipCaptureComparisonValue(int typeId) { TypeId = typeId; }

        public int TypeId { get; }
        public string Text { get; set; }
        public IReadOnlyList<string> FileList { get; set; }
        public string ImageHash { get; set; }
        public string PerceptualHash { get; set; }
        public string HtmlData { get; set; }
        public string HtmlSourceUrl { get; set; }
        public string QQRichText { get; set; }
        public string Url { get; set; }
        public string Title { get; set; }
        public string Command { get; set; }
        public string ActionId { get; set; }
        public string StepData { get; set; }
    }

    public static class ClipCaptureContentComparer {
        /// <summary>
        /// Argument order matters: in non-default modes an existing plain-text clip matches any
        /// text-group capture, but an existing rich clip matches only Html or QQRichText captures.
        /// </summary>
        public static bool Equals(ClipCaptureComparisonValue existing, ClipCaptureComparisonValue captured,
                ClipCaptureComparisonMode mode) {
            if (existing == null) throw new ArgumentNullException(nameof(existing));
            if (captured == null) throw new ArgumentNullException(nameof(captured));

            // Only the enum's zero value selects the normalizing rules.
            var normalized = mode == default(ClipCaptureComparisonMode);

            if (IsText(existing.TypeId) && IsText(captured.TypeId)) {
                if (normalized) {
                    // In the default mode the type ids must be identical and the texts equal after
                    // NormalizeText, so "a\r\n " matches "a".
                    if (existing.TypeId != captured.TypeId ||
                            !string.Equals(NormalizeText(existing.Text), NormalizeText(captured.Text), StringComparison.Ordinal))
                        return false;
                    // Plain text matches on normalized text alone; rich kinds also need a rich
                    // payload on both sides.
                    if (existing.TypeId == ClipItemTypeIds.Text)
                        return true;
                    if (!HasRichPayload(existing) || !HasRichPayload(captured))
                        return false;
                    return string.Equals(existing.HtmlData, captured.HtmlData, StringComparison.Ordinal) &&
                        string.Equals(existing.HtmlSourceUrl, captured.HtmlSourceUrl, StringComparison.Ordinal) &&
                        string.Equals(existing.QQRichText, captured.QQRichText, StringComparison.Ordinal);
                }

                // An existing plain-text clip needs exact text only, so it also matches an Html
                // capture with the same text.
                if (existing.TypeId == ClipItemTypeIds.Text)
                    return string.Equals(existing.Text, captured.Text, StringComparison.Ordinal);
                // In non-default modes an existing rich item matches only Html or QQRichText
                // captures, and QQRichText is not compared.
                if (captured.TypeId != ClipItemTypeIds.Html && captured.TypeId != ClipItemTypeIds.QQRichText)
                    return false;
                if (!string.Equals(existing.Text, captured.Text, StringComparison.Ordinal))
                    return false;
                return string.Equals(existing.HtmlData, captured.HtmlData, StringComparison.Ordinal) &&
                    string.Equals(existing.HtmlSourceUrl, captured.HtmlSourceUrl, StringComparison.Ordinal);
            }

            // An identical ordered list matches in every mode, even across File and Directory.
            // Otherwise only non-legacy modes with equal type ids compare sorted, normalized lists
            // case-insensitively, so ["b","A"] matches ["a","B"].
            if (IsFile(existing.TypeId) && IsFile(captured.TypeId)) {
                var existingFiles = existing.FileList ?? Array.Empty<string>();
                var capturedFiles = captured.FileList ?? Array.Empty<string>();
                if (existingFiles.SequenceEqual(capturedFiles, StringComparer.Ordinal)) return true;
                if (mode == ClipCaptureComparisonMode.LegacyCompatible || existing.TypeId != captured.TypeId) return false;
                var left = NormalizePaths(existingFiles);
                var right = NormalizePaths(capturedFiles);
                return left.SequenceEqual(right, StringComparer.OrdinalIgnoreCase);
            }

            // Equal non-empty hashes match in every mode, ignoring case. Only the default mode
            // falls back to perceptual-hash similarity.
            if (existing.TypeId == ClipItemTypeIds.Image && captured.TypeId == ClipItemTypeIds.Image) {
                if (!string.IsNullOrEmpty(existing.ImageHash) && !string.IsNullOrEmpty(captured.ImageHash) &&
                        string.Equals(existing.ImageHash, captured.ImageHash, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
                return normalized &&
                    ClipPerceptualHashPolicy.Matches(existing.PerceptualHash, captured.PerceptualHash);
            }
            if (existing.TypeId == ClipItemTypeIds.Link && captured.TypeId == ClipItemTypeIds.Link)
                return normalized
                    ? string.Equals(NormalizeUrl(existing.Url), NormalizeUrl(captured.Url), StringComparison.Ordinal) &&
                        string.Equals(NormalizeText(existing.Title), NormalizeText(captured.Title), StringComparison.Ordinal)
                    : string.Equals(existing.Url, captured.Url, StringComparison.Ordinal) &&
                        string.Equals(existing.Title, captured.Title, StringComparison.Ordinal);
            if (existing.TypeId == ClipItemTypeIds.Cmd && captured.TypeId == ClipItemTypeIds.Cmd)
                return string.Equals(normalized ? NormalizeText(existing.Command) : existing.Command,
                    normalized ? NormalizeText(captured.Command) : captured.Command,
                    StringComparison.Ordinal);
            // Step data and action ids are compared exactly in every mode.
            if (existing.TypeId == ClipItemTypeIds.QuickerActionSteps && captured.TypeId == ClipItemTypeIds.QuickerActionSteps)
                return string.Equals(existing.StepData, captured.StepData, StringComparison.Ordinal);
            if (existing.TypeId == ClipItemTypeIds.QuickerAction && captured.TypeId == ClipItemTypeIds.QuickerAction)
                return string.Equals(existing.ActionId, captured.ActionId, StringComparison.Ordinal);
            return false;
        }

        /// <summary>
        /// "\r\n" is replaced before lone "\r" so that a CRLF becomes a single LF: "x\r\ny\r"
        /// becomes "x\ny". Null or empty input returns an empty string.
        /// </summary>
        public static string NormalizeText(string value) {
            return string.IsNullOrEmpty(value) ? string.Empty : value.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        }

        private static bool IsText(int typeId) { return typeId == ClipItemTypeIds.Text || typeId == ClipItemTypeIds.Html || typeId == ClipItemTypeIds.QQRichText; }

        private static bool IsFile(int typeId) { return typeId == ClipItemTypeIds.File || typeId == ClipItemTypeIds.Directory; }

        /// <summary>
        /// A rich payload is non-blank HtmlData, or non-blank QQRichText on a QQRichText clip.
        /// </summary>
        private static bool HasRichPayload(ClipCaptureComparisonValue value) {
            return !string.IsNullOrWhiteSpace(value.HtmlData) ||
                (value.TypeId == ClipItemTypeIds.QQRichText && !string.IsNullOrWhiteSpace(value.QQRichText));
        }

        private static string NormalizeUrl(string value) {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Blank entries are dropped before sorting, so lists that differ only in blank paths
        /// compare equal.
        /// </summary>
        private static string[] NormalizePaths(IReadOnlyList<string> paths) {
            return paths.Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(NormalizePath)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// A path that exists on disk is resolved to its full form. Otherwise, or if the check
        /// throws, forward slashes become backslashes and trailing backslashes are cut: "C:/dir/"
        /// becomes "C:\dir". Each call touches the file system.
        /// </summary>
        private static string NormalizePath(string path) {
            path = path.Trim();
            try {
                if (File.Exists(path) || Directory.Exists(path)) return Path.GetFullPath(path);
            } catch { }
            return path.Replace('/', '\\').TrimEnd('\\');
        }
    }
}
