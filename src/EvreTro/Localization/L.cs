using System.Globalization;

namespace EvreTro.Localization;

/// <summary>Short access to the current language's text.</summary>
public static class L
{
    /// <summary>The text of <paramref name="key"/> in the current language, formatted with <paramref name="args"/>; the key itself when missing.</summary>
    public static string T(string key, params object?[] args)
    {
        var text = LocalizationManager.Instance.Find(key) ?? key;
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }
}
