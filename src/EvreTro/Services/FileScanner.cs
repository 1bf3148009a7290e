using System.IO;

namespace EvreTro.Services;

/// <summary>
/// File scanning: supported extensions, case-insensitive, alphabetically sorted.
/// </summary>
public static class FileScanner
{
    public static readonly IReadOnlyList<string> SupportedExtensions = new[]
    {
        ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".m4v", ".webm", ".mpg", ".mpeg"
    };

    /// <summary>
    /// Case-insensitive so "clip.MP4" and "clip.mp4" both match the lowercase list.
    /// </summary>
    private static readonly HashSet<string> SupportedSet = new(SupportedExtensions, StringComparer.OrdinalIgnoreCase);

    public static bool IsSupported(string path)
    {
        var ext = Path.GetExtension(path);
        // GetExtension returns an empty string for a name without an extension, which is rejected
        // here before the lookup.
        return !string.IsNullOrEmpty(ext) && SupportedSet.Contains(ext);
    }

    /// <summary>
    /// Recursively collects supported video files from a folder tree.
    /// </summary>
    public static Task<List<string>> ScanFolderAsync(string folder, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var result = CollectSupportedFilesFromDirectory(folder, ct);
            // Ordinal ignore-case sorting gives the same order on every machine, whatever the
            // current culture.
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }, ct);

    /// <summary>
    /// Enumerates supported videos next to <paramref name="filePath"/> (a single opened file brings the rest of its folder).
    /// Does not include nested folders.
    /// </summary>
    public static List<string> GetSupportedFilesInSameFolder(string filePath, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(filePath))
            return new List<string>();

        var folder = Path.GetDirectoryName(filePath);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return new List<string>();

        var result = new List<string>();
        try
        {
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                ct.ThrowIfCancellationRequested();
                if (IsSupported(path))
                    result.Add(path);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Any enumeration failure, such as denied access or a folder removed mid-scan, returns
            // an empty list rather than a partial one.
            return new List<string>();
        }

        ct.ThrowIfCancellationRequested();
        result.Sort(StringComparer.OrdinalIgnoreCase);
        ct.ThrowIfCancellationRequested();
        return result;
    }

    public static Task<List<string>> ExpandDroppedItemsAsync(IEnumerable<string> paths, CancellationToken ct = default)
    {
        // Copied on the caller's thread so a lazy or caller-owned sequence is never enumerated on
        // the worker thread.
        var snapshot = paths.ToList();
        return Task.Run(() =>
        {
            var result = new List<string>();
            foreach (var path in snapshot)
            {
                ct.ThrowIfCancellationRequested();
                if (File.Exists(path))
                {
                    if (IsSupported(path))
                        result.Add(path);
                }
                else if (Directory.Exists(path))
                {
                    // Results keep drop order and are neither sorted nor de-duplicated, so a file
                    // dropped together with its folder appears twice.
                    result.AddRange(CollectSupportedFilesFromDirectory(path, ct));
                }
            }
            return result;
        }, ct);
    }

    /// <summary>Walks the tree one directory at a time so an unreadable or vanished directory
    /// is skipped instead of failing the whole scan; cancellable between directories and files.</summary>
    private static List<string> CollectSupportedFilesFromDirectory(string folder, CancellationToken ct)
    {
        var result = new List<string>();
        // An explicit stack instead of recursion, so a very deep tree cannot overflow the call
        // stack. The order is depth-first and unsorted.
        var pending = new Stack<string>();
        pending.Push(folder);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = pending.Pop();
            try
            {
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    ct.ThrowIfCancellationRequested();
                    if (IsSupported(file))
                        result.Add(file);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Skip an unreadable directory rather than failing the whole scan.
            }
            try
            {
                foreach (var sub in new DirectoryInfo(dir).EnumerateDirectories())
                {
                    ct.ThrowIfCancellationRequested();
                    if (!IsLinkDirectory(sub))
                        pending.Push(sub.FullName);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Skip an unreadable directory.
            }
        }
        return result;
    }

    /// <summary>Junctions and symbolic links are skipped during folder recursion: a
    /// self-referencing link (for example %LOCALAPPDATA%\Application Data) otherwise yields
    /// an endless directory tree.</summary>
    private static bool IsLinkDirectory(DirectoryInfo d)
    {
        try
        {
            // A reparse point without a link target is not treated as a link and is still
            // descended into.
            return d.Attributes.HasFlag(FileAttributes.ReparsePoint) && d.LinkTarget != null;
        }
        catch
        {
            // Unresolvable reparse points are treated as links too.
            return true;
        }
    }
}
