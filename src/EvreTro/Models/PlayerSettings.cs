namespace EvreTro.Models;

public sealed class PlayerSettings
{
    /// <summary>
    /// Defaults to 80; no range is enforced here, so callers must clamp it themselves.
    /// </summary>
    public int Volume { get; set; } = 80;
    public bool IsMuted { get; set; }

    /// <summary>
    /// Explicit persisted window bounds. All nullable so a fresh install (or a
    /// monitor that's since been disconnected) can fall back to a computed/default
    /// placement rather than restoring nonsense geometry.
    /// </summary>
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    /// <summary>
    /// Unlike the bounds above, this is not nullable, so a missing value restores as not maximized.
    /// </summary>
    public bool WindowMaximized { get; set; }

    /// <summary>
    /// "One window" mode: embed the video surface inside the player window instead
    /// of popping out a separate video window. Defaults on.
    /// </summary>
    public bool SingleWindowMode { get; set; } = true;

    /// <summary>Seconds skipped by Shift+Arrow (and Shift+wheel / Shift+marquee drag).</summary>
    public int SeekStepShiftSeconds { get; set; } = 10;

    /// <summary>Seconds skipped by Ctrl+Arrow (and Ctrl+wheel / Ctrl+marquee drag).</summary>
    public int SeekStepCtrlSeconds { get; set; } = 30;

    /// <summary>
    /// When unset, this takes the enum's zero value, as do PlaylistDock and BarPlacement.
    /// </summary>
    public LoopMode LoopMode { get; set; }

    public bool ResumePlayback { get; set; } = true;

    public string? ResumeSyncFolder { get; set; }

    /// <summary>Theme code (<see cref="EvreTro.Services.ThemeService"/>), e.g. "bluedark".</summary>
    public string Theme { get; set; } = "bluedark";

    /// <summary>UI language code (<see cref="EvreTro.Localization.LocalizationManager"/>).</summary>
    public string? Language { get; set; }

    /// <summary>Controls-profile revision the user has been migrated to (0 = pre-customization defaults).</summary>
    public int UiRevision { get; set; }

    // ---- Layout: the playlist and the control bar are independent panels ----

    public PanelDock PlaylistDock { get; set; }
    public bool PlaylistVisible { get; set; } = true;
    public bool PlaylistPinned { get; set; } = true;
    public double PlaylistWidth { get; set; } = 300;
    public double PlaylistHeight { get; set; } = 200;
    /// <summary>
    /// Null means no floating position has been saved for the playlist yet.
    /// </summary>
    public double? PlaylistFloatX { get; set; }
    public double? PlaylistFloatY { get; set; }

    public BarPlacement BarPlacement { get; set; }
    public bool BarVisible { get; set; } = true;
    public bool BarPinned { get; set; } = true;
    /// <summary>
    /// Null means no floating position has been saved for the bar yet.
    /// </summary>
    public double? BarFloatX { get; set; }
    public double? BarFloatY { get; set; }
}
