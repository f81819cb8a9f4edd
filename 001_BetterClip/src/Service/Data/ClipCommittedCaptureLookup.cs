/*
 * Looks for an already committed clip row whose stored content equals a newly captured value, to
 * serve as a merge target. First, every row's JSON is read shallowly for Id, CreateTime and
 * SubIndex. This ranks the rows newest first and keeps only the leading RecentDuplicateScanCount
 * of them. Only those candidates are then fully parsed into a ClipItemDocument and compared with
 * ClipCaptureContentComparer. A row with malformed JSON, or whose header differs between the two
 * reads, aborts the search with InvalidDataException. The first equal candidate is returned with
 * the row's Id, its exact Data text and its RowToken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BetterClip.Model.Clip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BetterClip.Service.Data
{
    public sealed class ClipCommittedCaptureRow
    {
        /// <summary>
        /// Id and Data are required; RowToken may be null and is only passed through to the match.
        /// </summary>
        public ClipCommittedCaptureRow(string id, string data, string rowToken = null)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Data = data ?? throw new ArgumentNullException(nameof(data));
            RowToken = rowToken;
        }

        public string Id { get; }
        public string Data { get; }
        public string RowToken { get; }
    }

    public sealed class ClipCommittedCaptureMatch
    {
        internal ClipCommittedCaptureMatch(string id, string expectedData, string rowToken)
        {
            Id = id;
            ExpectedData = expectedData;
            RowToken = rowToken;
        }

        public string Id { get; }
        public string ExpectedData { get; }
        public string RowToken { get; }
    }

    public sealed class ClipCommittedCaptureTarget<TRow>
    {
        public ClipCommittedCaptureTarget(
            ClipCommittedCaptureMatch match,
            TRow row)
        {
            Match = match ?? throw new ArgumentNullException(nameof(match));
            if (row == null) throw new ArgumentNullException(nameof(row));
            Row = row;
        }

        public ClipCommittedCaptureMatch Match { get; }
        public TRow Row { get; }
    }

    public static class ClipCommittedCaptureLookup
    {
        /// <summary>
        /// Ranks the committed rows newest first, then opens documents only
        /// from the twenty best ranked rows instead of materializing every
        /// content snapshot.
        /// </summary>
        public static ClipCommittedCaptureMatch FindMergeTarget(
            IEnumerable<ClipCommittedCaptureRow> committedRows,
            ClipCaptureComparisonValue captured,
            ClipCaptureComparisonMode mode,
            bool allowDuplicateCopy,
            Func<string, bool> shouldSkip = null)
        {
            if (committedRows == null) throw new ArgumentNullException(nameof(committedRows));
            if (captured == null) throw new ArgumentNullException(nameof(captured));
            // When duplicate copies are allowed, no merge target is wanted, so the rows are not
            // read or validated at all.
            if (allowDuplicateCopy) return null;

            // Keeps at most RecentDuplicateScanCount rows sorted by rank. A binary search finds
            // where each row goes, rows that would land at that position or later are dropped, and
            // the list is trimmed back to that count after each insert.
            var limit = ClipCaptureDedupePolicy.RecentDuplicateScanCount;
            var ranks = new List<(ClipCommittedCaptureRow Row, DateTime CreateTime, int SubIndex)>(limit);
            foreach (var row in committedRows)
            {
                // Every row's header is read and validated here, including rows that are then
                // dropped, so one malformed row anywhere aborts the search.
                var rank = ReadHeader(row);
                int insertAt = 0;
                int end = ranks.Count;
                // Finds the first position whose entry ranks after the new one, so ties land after
                // existing entries. Suppose the limit is 3 and the kept times are 10:00, 9:00 and
                // 8:00. A row at 8:30 gets position 2 and pushes 8:00 out, while a row at 7:00
                // gets position 3 and is skipped.
                while (insertAt < end)
                {
                    int probe = insertAt + (end - insertAt) / 2;
                    if (CompareRank(rank, ranks[probe]) < 0) end = probe;
                    else insertAt = probe + 1;
                }
                if (insertAt >= limit) continue;
                ranks.Insert(insertAt, rank);
                if (ranks.Count > limit) ranks.RemoveAt(limit);
            }

            foreach (var candidate in ranks)
            {
                // A skipped candidate still used one of the limited slots, and the next-ranked row
                // beyond the limit is not brought in to replace it.
                if (shouldSkip != null && shouldSkip(candidate.Row.Id)) continue;
                var document = ReadDocument(candidate.Row);
                // The full read must agree with the header read, with a missing SubIndex counted
                // as 0 on both sides, so the ranking used is the one the documents hold.
                if (document.CreateTime != candidate.CreateTime ||
                    document.SubIndex.GetValueOrDefault() != candidate.SubIndex)
                {
                    throw new InvalidDataException(
                        "Committed clip item " + candidate.Row.Id + " changed while ranking captures.");
                }
                if (!ClipCaptureContentComparer.Equals(
                    ToComparisonValue(document.ValueSnapshot), captured, mode))
                    continue;
                // Candidates are tried in rank order, so the newest equal row wins.
                return new ClipCommittedCaptureMatch(
                    candidate.Row.Id,
                    candidate.Row.Data,
                    candidate.Row.RowToken);
            }
            return null;
        }

        private static int CompareRank(
            (ClipCommittedCaptureRow Row, DateTime CreateTime, int SubIndex) left,
            (ClipCommittedCaptureRow Row, DateTime CreateTime, int SubIndex) right)
        {
            // Newest first, then by SubIndex, then by ID.
            int time = right.CreateTime.CompareTo(left.CreateTime);
            if (time != 0) return time;
            // For two rows with the same time and SubIndex 0 and 1, the SubIndex 0 row ranks
            // first; Id only breaks ties where both match.
            int subIndex = left.SubIndex.CompareTo(right.SubIndex);
            return subIndex != 0 ? subIndex
                : StringComparer.Ordinal.Compare(left.Row.Id, right.Row.Id);
        }

        private static (ClipCommittedCaptureRow Row, DateTime CreateTime, int SubIndex) ReadHeader(
            ClipCommittedCaptureRow row)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Id))
                throw new InvalidDataException("A committed clip item must have a nonempty ID.");

            using (var text = new StringReader(row.Data))
            using (var reader = new JsonTextReader(text))
            {
                // Reads the JSON as a token stream and skips the Item object without building it,
                // which keeps ranking cheap per row.
                if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                    throw new InvalidDataException("Committed clip item " + row.Id + " requires a JSON object.");
                string storedId = null;
                DateTime? createTime = null;
                int? subIndex = null;
                bool hasItem = false;
                // Loops over top-level properties. If the text ends before the closing brace, the
                // loop exits on a token other than EndObject and the check below throws.
                while (reader.Read() && reader.TokenType != JsonToken.EndObject)
                {
                    if (reader.TokenType != JsonToken.PropertyName)
                        throw new InvalidDataException("Committed clip item " + row.Id + " has an invalid JSON property.");
                    string property = (string)reader.Value;
                    if (!reader.Read())
                        throw new InvalidDataException("Committed clip item " + row.Id + " has an incomplete JSON value.");
                    switch (property)
                    {
                        case "Id":
                            storedId = JToken.ReadFrom(reader).Value<string>();
                            break;
                        case "CreateTime":
                            createTime = JToken.ReadFrom(reader).Value<DateTime?>();
                            break;
                        case "SubIndex":
                            subIndex = JToken.ReadFrom(reader).Value<int?>();
                            break;
                        case "Item":
                            if (reader.TokenType != JsonToken.StartObject)
                                throw new InvalidDataException("Committed clip item " + row.Id + " has no Item object.");
                            hasItem = true;
                            // Skip moves the reader to the end of the Item object. For other
                            // properties, Skip jumps past nested values and leaves primitive
                            // values in place, so the next Read reaches the following property.
                            reader.Skip();
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
                // A header must have an Item object, an Id equal to the row Id by ordinal
                // comparison, and a CreateTime. Only SubIndex may be missing, and it then ranks as
                // 0.
                if (reader.TokenType != JsonToken.EndObject ||
                    !hasItem ||
                    !string.Equals(storedId, row.Id, StringComparison.Ordinal) ||
                    !createTime.HasValue)
                {
                    throw new InvalidDataException("Committed clip item " + row.Id + " has an invalid ID or CreateTime.");
                }
                // Any token after the closing brace, such as a second object, makes the row
                // invalid.
                if (reader.Read())
                    throw new InvalidDataException("Committed clip item " + row.Id + " has trailing JSON content.");
                return (row, createTime.Value, subIndex ?? 0);
            }
        }

        private static ClipItemDocument ReadDocument(ClipCommittedCaptureRow row)
        {
            using (var text = new StringReader(row.Data))
            using (var reader = new JsonTextReader(text))
            {
                if (!reader.Read())
                    throw new InvalidDataException("Committed clip item " + row.Id + " has empty JSON.");
                // Unlike the header pass, this parses the whole document, including its value
                // snapshot.
                var document = ClipItemDocument.Read(reader);
                if (!string.Equals(document.Id, row.Id, StringComparison.Ordinal))
                    throw new InvalidDataException("Committed clip item " + row.Id + " changed ID while ranking captures.");
                return document;
            }
        }

        private static ClipCaptureComparisonValue ToComparisonValue(
            ClipItemValueSnapshot snapshot)
        {
            // Copies the snapshot into the comparer's shape, carrying LinkUrl and LinkTitle as Url
            // and Title.
            return new ClipCaptureComparisonValue(snapshot.TypeId)
            {
                Text = snapshot.Text,
                FileList = snapshot.FileList,
                ImageHash = snapshot.ImageHash,
                PerceptualHash = snapshot.PerceptualHash,
                HtmlData = snapshot.HtmlData,
                HtmlSourceUrl = snapshot.HtmlSourceUrl,
                QQRichText = snapshot.QQRichText,
                Url = snapshot.LinkUrl,
                Title = snapshot.LinkTitle,
                Command = snapshot.Command,
                ActionId = snapshot.ActionId,
                StepData = snapshot.StepData
            };
        }
    }
}
