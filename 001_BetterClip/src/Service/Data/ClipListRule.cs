/*
 * Filter and sort rules for clip list rows: MatchesUsage and MatchesCreateTime test a row against
 * numeric filter codes, and Compare orders rows, optionally ranking each by the later of its
 * creation and access times.
 */
using System;

namespace BetterClip.Service.Data;

public static class ClipListRule
{
    /// <summary>
    /// Code 1 keeps used rows, code 2 keeps unused rows and any other code keeps all rows; a
    /// negative count counts as unused only when nonPositiveIsUnused is set.
    /// </summary>
    public static bool MatchesUsage(int usageCount, int usageFilter, bool nonPositiveIsUnused = false)
        => usageFilter switch
        {
            1 => usageCount > 0,
            2 => nonPositiveIsUnused ? usageCount <= 0 : usageCount == 0,
            _ => true,
        };

    /// <summary>
    /// Day codes are rolling windows from now, not calendar days: at noon, code 1 keeps rows from
    /// the previous noon on. Code -1 is an inclusive range where a missing bound is open, and -2
    /// compares calendar dates only.
    /// </summary>
    public static bool MatchesCreateTime(
        DateTime createTime,
        int createTimeFilter,
        DateTime now,
        DateTime? start = null,
        DateTime? end = null,
        DateTime? date = null)
        => createTimeFilter switch
        {
            1 => createTime >= now.AddDays(-1),
            2 => createTime >= now.AddDays(-2),
            7 => createTime >= now.AddDays(-7),
            30 => createTime >= now.AddDays(-30),
            -1 => (!start.HasValue || createTime >= start.Value)
                && (!end.HasValue || createTime <= end.Value),
            -2 => !date.HasValue || createTime.Date == date.Value.Date,
            _ => true,
        };

    public static DateTime GetCreateOrAccessSortTime(DateTime createTime, DateTime accessTime)
        => accessTime > createTime ? accessTime : createTime;

    public static int Compare(ClipListFacts left, ClipListFacts right, bool sortByAccessTime)
    {
        // The arguments are swapped so pinned rows come first and later times sort first; rows
        // with equal times fall back to ascending SubIndex.
        var top = right.IsTop.CompareTo(left.IsTop);
        if (top != 0)
            return top;

        var leftTime = sortByAccessTime
            ? GetCreateOrAccessSortTime(left.CreateTime, left.AccessTime)
            : left.CreateTime;
        var rightTime = sortByAccessTime
            ? GetCreateOrAccessSortTime(right.CreateTime, right.AccessTime)
            : right.CreateTime;
        var time = rightTime.CompareTo(leftTime);
        return time == 0 ? left.SubIndex.CompareTo(right.SubIndex) : time;
    }
}
