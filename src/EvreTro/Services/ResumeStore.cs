using System.Text.Json;
using EvreTro.Models;

namespace EvreTro.Services;

/// <summary>
/// Where each file was left, with its A-B pair: resume.json in the sync folder when one is set,
/// else under LocalAppData\EvreTro.
/// </summary>
public sealed class ResumeStore
{
    private const int MaxEntries = 500;

    private readonly string _path;

    public ResumeStore(string? syncFolder)
    {
        var folder = string.IsNullOrWhiteSpace(syncFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvreTro")
            : syncFolder;
        _path = Path.Combine(folder, "resume.json");
    }

    /// <summary>File name and size, so the same file matches on another PC that shares the sync folder.</summary>
    private static string KeyOf(string filePath)
    {
        var info = new FileInfo(filePath);
        return info.Name.ToLowerInvariant() + "|" + (info.Exists ? info.Length : 0);
    }

    public ResumeEntry? Find(string filePath)
    {
        var key = KeyOf(filePath);
        return Load().FirstOrDefault(e => e.Key == key);
    }

    public void Save(string filePath, TimeSpan position, RepeatSegment segment)
    {
        var key = KeyOf(filePath);
        var entries = Load(forSave: true);
        entries.RemoveAll(e => e.Key == key);
        entries.Insert(0, new ResumeEntry
        {
            Key = key,
            PositionMs = (long)position.TotalMilliseconds,
            RepeatStartMs = (long?)segment.Start?.TotalMilliseconds,
            RepeatEndMs = (long?)segment.End?.TotalMilliseconds,
            UpdatedUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(entries.OrderByDescending(e => e.UpdatedUnixMs).Take(MaxEntries)));
    }

    /// <summary>For a save, a file that can't be read now throws, so the others' positions are not overwritten.</summary>
    private List<ResumeEntry> Load(bool forSave = false)
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<List<ResumeEntry>>(File.ReadAllText(_path)) ?? new() : new();
        }
        catch (Exception ex) when (ex is JsonException || !forSave && ex is IOException or UnauthorizedAccessException)
        {
            StartupLog.Append("resume.load", ex);
            return new();
        }
    }
}
