/*
 * Stateless helpers that order file menu paths by a file timestamp, drop paths that carry excluded
 * attributes, and choose the label shown for a path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BetterClip.Shared.Model.FileMenu;

/// <summary>
/// Helpers for ordering, filtering and naming file menu entries.
/// </summary>
public static class FileMenuEntryPolicy
{
    public enum SortField
    {
        Default,
        Name,
        CreationTime,
        LastAccessTime,
        LastWriteTime
    }

    /// <summary>
    /// Timestamp fields sort newest first and read each path's times from disk; any other field
    /// returns the paths in the given order.
    /// </summary>
    public static IEnumerable<string> OrderByType(IEnumerable<string> paths, SortField field)
        => field switch
        {
            SortField.CreationTime =>
                paths.OrderByDescending(path => new FileInfo(path).CreationTime),
            SortField.LastAccessTime =>
                paths.OrderByDescending(path => new FileInfo(path).LastAccessTime),
            SortField.LastWriteTime =>
                paths.OrderByDescending(path => new FileInfo(path).LastWriteTime),
            _ => paths
        };

    public static bool PassesAttributeFilter(string path, FileAttributes excludedAttributes)
    {
        // Any error while reading attributes, such as a missing file, excludes the path. Example:
        // excluding Hidden rejects a file marked Hidden and Archive.
        try { return (File.GetAttributes(path) & excludedAttributes) == 0; }
        catch { return false; }
    }

    public static string DisplayFileName(string path, bool showExtension, bool isDirectory)
    {
        if (showExtension || isDirectory) return Path.GetFileName(path);
        var name = Path.GetFileNameWithoutExtension(path);
        // A name that is only an extension, such as ".profile", strips to empty, so the full name
        // is shown instead.
        return string.IsNullOrEmpty(name) ? Path.GetFileName(path) : name;
    }
}
