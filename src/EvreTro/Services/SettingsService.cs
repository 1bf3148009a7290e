/*
 * Reads and writes the player settings as indented JSON, by default in settings.json under
 * LocalAppData\EvreTro. Load logs a missing-permission, I/O or JSON failure and returns defaults.
 * Save creates the folder and replaces the file through a temporary sibling.
 */
using System.Text.Json;
using EvreTro.Models;

namespace EvreTro.Services;

/// <summary>Loads and saves <see cref="PlayerSettings"/> as JSON under LocalAppData\EvreTro.</summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;

    public SettingsService(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvreTro", "settings.json");
    }

    /// <summary>The saved settings, or the defaults when the file is missing or unreadable.</summary>
    public PlayerSettings Load()
    {
        try
        {
            // A file that holds the JSON literal null deserializes to null, which also yields
            // defaults.
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<PlayerSettings>(File.ReadAllText(_path)) ?? new PlayerSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            StartupLog.Append("settings.load", ex);
        }
        return new PlayerSettings();
    }

    public void Save(PlayerSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
