/*
 * Checks that SettingsService writes PlayerSettings to a JSON file and reads it back. It also
 * checks that Load falls back to defaults instead of failing when the file is missing or broken.
 */
using EvreTro.Models;
using EvreTro.Services;

namespace EvreTro.Tests;

public class SettingsServiceTests
{
    [Fact]
    public void SavedSettingsLoadBack()
    {
        using var dir = new TempDir();
        var service = new SettingsService(dir.File("settings.json"));
        var settings = new PlayerSettings
        {
            Volume = 35,
            IsMuted = true,
            WindowLeft = 10,
            WindowWidth = 900,
            LoopMode = LoopMode.All,
            PlaylistDock = PanelDock.Bottom,
            BarPlacement = BarPlacement.Top,
            ResumeSyncFolder = dir.Path,
            Language = "ko",
            Theme = "bluelight"
        };

        service.Save(settings);
        // A fresh service on the same path proves the values come from the disk, not from memory.
        var loaded = new SettingsService(dir.File("settings.json")).Load();

        Assert.Equal((35, true, 10.0, 900.0), (loaded.Volume, loaded.IsMuted, loaded.WindowLeft, loaded.WindowWidth));
        Assert.Equal((LoopMode.All, PanelDock.Bottom, BarPlacement.Top), (loaded.LoopMode, loaded.PlaylistDock, loaded.BarPlacement));
        Assert.Equal((dir.Path, "ko", "bluelight"), (loaded.ResumeSyncFolder, loaded.Language, loaded.Theme));
        // WindowTop was never set, so it stays null rather than becoming 0.
        Assert.Null(loaded.WindowTop);
    }

    [Fact]
    public void MissingOrUnreadableFileGivesDefaults()
    {
        using var dir = new TempDir();
        Assert.Equal(80, new SettingsService(dir.File("none.json")).Load().Volume);

        // Truncated JSON must still load, and the asserted values are the same defaults a missing
        // file gives.
        File.WriteAllText(dir.File("broken.json"), "{ \"Volume\": ");
        var loaded = new SettingsService(dir.File("broken.json")).Load();

        Assert.Equal(80, loaded.Volume);
        Assert.Equal(LoopMode.None, loaded.LoopMode);
        Assert.Equal(PanelDock.Right, loaded.PlaylistDock);
    }
}
