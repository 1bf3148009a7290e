/*
 * Defines named colour palettes and applies one by writing frozen SolidColorBrushes into the
 * application resources under fixed keys, then raising ThemeChanged. A null, blank or unknown code
 * always resolves to the first palette. Current starts as the first palette and is replaced on
 * each Apply. Colours are #AARRGGBB strings parsed with the WPF ColorConverter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace EvreTro.Services;

/// <summary>
/// Every colour is an ARGB hex string, and palette entries supply them positionally, so their order
/// must follow this parameter list.
/// </summary>
public sealed record ThemePalette(
    string Code, string Label, bool IsDark, string AppBg, string Accent, string AccentHover, string AccentInk,
    string Text, string Dim, string Muted, string Glass, string GlassStrong, string Drawer, string Border,
    string Chip, string Rail, string Tick, string ThumbRing, string LoopBand, string LoopEdge, string Hover);

public static class ThemeService
{
    /// <summary>
    /// Same code as the first palette, which is also the fallback used by Resolve.
    /// </summary>
    public const string DefaultCode = "bluedark";

    public static readonly IReadOnlyList<ThemePalette> Palettes = new ThemePalette[]
    {
        new("bluedark", "Blue Dark", true,
            "#FF090E1A", "#FF4F5BD5", "#FF6E79E4", "#FFFFFFFF",
            "#FFEFF2F9", "#FFABB4C8", "#FF798399",
            "#CC101726", "#F0101726", "#F0101726", "#FF232B3E", "#FF1B2234", "#FF28324A", "#73ABB4C8", "#334F5BD5", "#334F5BD5", "#8C4F5BD5", "#FF1B2234"),
        new("bluelight", "Blue Light", false,
            "#FFF5F7F9", "#FF4F5BD5", "#FF3D48B8", "#FFFFFFFF",
            "#FF161B22", "#FF50565E", "#FF7B8187",
            "#E6FFFFFF", "#FAFFFFFF", "#FAFFFFFF", "#FFDADEE3", "#FFEAEDF1", "#FFDADEE3", "#59161B22", "#334F5BD5", "#264F5BD5", "#804F5BD5", "#FFEAEDF1"),
    };

    public static ThemePalette Current { get; private set; } = Palettes[0];

    public static event EventHandler? ThemeChanged;

    /// <summary>
    /// The match ignores case, so "BlueLight" finds the second palette; null, whitespace or an
    /// unmatched code returns Palettes[0].
    /// </summary>
    public static ThemePalette Resolve(string? code)
    {
        if (!string.IsNullOrWhiteSpace(code))
        {
            foreach (var p in Palettes)
                if (string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase))
                    return p;
        }
        return Palettes[0];
    }

    public static void Apply(string? code)
    {
        var t = Resolve(code);
        // Current is updated even when there is no Application, in which case Set writes no
        // brushes.
        Current = t;
        Set("AppBackgroundBrush", t.AppBg);
        Set("AccentBrush", t.Accent);
        Set("AccentHoverBrush", t.AccentHover);
        Set("AccentInkBrush", t.AccentInk);
        Set("TextPrimaryBrush", t.Text);
        Set("TextSecondaryBrush", t.Dim);
        Set("TextMutedBrush", t.Muted);
        Set("GlassBrush", t.Glass);
        Set("GlassStrongBrush", t.GlassStrong);
        Set("DrawerBrush", t.Drawer);
        Set("BorderKeyBrush", t.Border);
        Set("ChipBrush", t.Chip);
        Set("RailBrush", t.Rail);
        Set("TickBrush", t.Tick);
        Set("ThumbRingBrush", t.ThumbRing);
        Set("LoopBandBrush", t.LoopBand);
        Set("LoopEdgeBrush", t.LoopEdge);
        Set("HoverBrush", t.Hover);
        // Raised only after every brush is written, so handlers see the complete palette; the
        // sender is null because the class is static.
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// An invalid colour string makes ConvertFromString throw.
    /// </summary>
    public static Color Parse(string argb) => (Color)ColorConverter.ConvertFromString(argb);

    /// <summary>Same RGB as <paramref name="c"/> with a fresh byte alpha (0-1).</summary>
    public static Color WithAlpha(Color c, double alpha)
        => Color.FromArgb((byte)Math.Clamp(Math.Round(alpha * 255.0, MidpointRounding.AwayFromZero), 0, 255), c.R, c.G, c.B);

    /// <summary>
    /// The resource entry is replaced with a new frozen brush rather than mutated, so
    /// DynamicResource references pick up the new colour.
    /// </summary>
    private static void Set(string key, string argb)
    {
        var app = Application.Current;
        if (app is null) return;
        var b = new SolidColorBrush(Parse(argb));
        b.Freeze();
        app.Resources[key] = b;
    }

    /// <summary>
    /// An unknown code yields "Blue Dark".
    /// </summary>
    public static string LabelOf(string? code) => Resolve(code).Label;

    /// <summary>
    /// Up to two decimals with trailing zeros dropped, e.g. 2.0 gives "2", 1.234 gives "1.23",
    /// always with a dot.
    /// </summary>
    internal static string Format(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
