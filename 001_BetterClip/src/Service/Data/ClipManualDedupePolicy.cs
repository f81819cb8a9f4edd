/*
 * Finds rows whose clip content duplicates an earlier row's content. Equality projects each
 * content to a comparison value and compares the values in Main mode. FindDuplicateRows feeds rows
 * into a HashSet whose comparer pairs a conservative hash with that equality, so the first row of
 * each equal group is kept and later matches are reported. ContentEquals and ContentHashCode give
 * callers the same equality and hash for single contents.
 */
using System;
using System.Collections.Generic;
using BetterClip.Model.Clip;

namespace BetterClip.Service.Data;

public static class ClipManualDedupePolicy
{
    /// <summary>
    /// Returns, in their original order, the rows whose projected content equals the
    /// content of an earlier row. Rows without content are skipped.
    /// </summary>
    public static IReadOnlyList<TRow> FindDuplicateRows<TRow, TContent>(
        IEnumerable<TRow> rows,
        Func<TRow, TContent> contentOf,
        Func<TContent, ClipCaptureComparisonValue> project)
        where TRow : class
        where TContent : class
    {
        if (rows == null) throw new ArgumentNullException(nameof(rows));
        if (contentOf == null) throw new ArgumentNullException(nameof(contentOf));
        if (project == null) throw new ArgumentNullException(nameof(project));

        // The set holds Entry objects so each content is projected only once, and a failed Add
        // means an earlier row already holds equal content. Example: contents A, B and A2, where A
        // equals A2, return only the third row.
        var seen = new HashSet<Entry<TContent>>(EntryComparer<TContent>.Instance);
        var duplicates = new List<TRow>();
        foreach (var row in rows)
        {
            var content = contentOf(row);
            if (content is null)
                continue;

            var entry = new Entry<TContent>(content, project(content));
            if (!seen.Add(entry))
                duplicates.Add(row);
        }

        return duplicates;
    }

    public static bool ContentEquals<TContent>(
        TContent? first,
        TContent? second,
        Func<TContent, ClipCaptureComparisonValue> project)
        where TContent : class
    {
        // Two nulls are equal here, while a null against a non-null is not.
        if (ReferenceEquals(first, second)) return true;
        return first is not null && second is not null &&
            ClipCaptureContentComparer.Equals(project(first), project(second), ClipCaptureComparisonMode.Main);
    }

    public static int ContentHashCode<TContent>(
        TContent content,
        Func<TContent, ClipCaptureComparisonValue> project)
        where TContent : class
    {
        if (content is null)
            throw new ArgumentNullException(nameof(content));
        if (project is null)
            throw new ArgumentNullException(nameof(project));

        return GetConservativeHashCode(project(content));
    }

    /// <summary>
    /// This hash must agree with Main-mode equality, so it only uses what that equality normalizes.
    /// File, directory and image types hash to a constant, and unknown types hash to 0. Those rows all share a
    /// bucket, and the comparer alone decides whether they are equal.
    /// </summary>
    private static int GetConservativeHashCode(ClipCaptureComparisonValue value)
    {
        var hash = value.TypeId;
        return value.TypeId switch
        {
            ClipItemTypeIds.File or ClipItemTypeIds.Directory => 2,
            ClipItemTypeIds.Image => 3,
            ClipItemTypeIds.Text or ClipItemTypeIds.Html or ClipItemTypeIds.QQRichText =>
                Combine(hash, ClipCaptureContentComparer.NormalizeText(value.Text)),
            ClipItemTypeIds.Link =>
                Combine(
                    Combine(hash, string.IsNullOrWhiteSpace(value.Url) ? string.Empty : value.Url!.Trim()),
                    ClipCaptureContentComparer.NormalizeText(value.Title)),
            ClipItemTypeIds.Cmd =>
                Combine(hash, ClipCaptureContentComparer.NormalizeText(value.Command)),
            ClipItemTypeIds.QuickerActionSteps =>
                Combine(hash, value.StepData),
            ClipItemTypeIds.QuickerAction =>
                Combine(hash, value.ActionId),
            _ => 0,
        };
    }

    /// <summary>
    /// Multiplication binds tighter than XOR, so this is (hash * 397) ^ ordinal hash, with null
    /// contributing 0; a null link title therefore leaves the URL step's hash times 397.
    /// </summary>
    private static int Combine(int hash, string? value)
        => hash * 397 ^ (value is null ? 0 : StringComparer.Ordinal.GetHashCode(value));

    /// <summary>
    /// Pairs a row's content with its projection, which FindDuplicateRows computes once and the set
    /// reuses in every hash and equality call.
    /// </summary>
    private sealed class Entry<TContent>(TContent content, ClipCaptureComparisonValue comparison)
        where TContent : class
    {
        public TContent Content { get; } = content;
        public ClipCaptureComparisonValue Comparison { get; } = comparison;
    }

    private sealed class EntryComparer<TContent> : IEqualityComparer<Entry<TContent>>
        where TContent : class
    {
        public static EntryComparer<TContent> Instance { get; } = new();

        public bool Equals(Entry<TContent>? first, Entry<TContent>? second)
        {
            if (ReferenceEquals(first, second)) return true;
            if (first is null || second is null) return false;
            // The same content instance counts as a duplicate without running the comparer.
            return ReferenceEquals(first.Content, second.Content) ||
                ClipCaptureContentComparer.Equals(first.Comparison, second.Comparison, ClipCaptureComparisonMode.Main);
        }

        public int GetHashCode(Entry<TContent> entry)
            => GetConservativeHashCode(entry.Comparison);
    }
}
