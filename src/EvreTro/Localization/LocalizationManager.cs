/*
 * Keeps one shared instance whose active string table is picked by SetCulture from a fixed map of
 * two language codes. Find reads only the active table and returns null on a miss, which L.T turns
 * into the key itself. Each SetCulture call raises CultureChanged, even when the code stays the
 * same, so listeners can redraw their text.
 */
namespace EvreTro.Localization;

/// <summary>The UI language: English or Korean, switchable at run time.</summary>
public sealed class LocalizationManager
{
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Tables =
        new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            ["en"] = StringTables.English,
            ["ko"] = StringTables.Korean
        };

    private IReadOnlyDictionary<string, string> _table = StringTables.English;

    public static LocalizationManager Instance { get; } = new();

    public string Code { get; private set; } = "en";

    public event EventHandler? CultureChanged;

    /// <summary>"ko-KR" gives "ko"; anything unsupported gives "en".</summary>
    public static string ResolveSupportedCode(string? code)
    {
        var language = (code ?? "").Split('-', '_')[0].Trim().ToLowerInvariant();
        return Tables.ContainsKey(language) ? language : "en";
    }

    public void SetCulture(string? code)
    {
        Code = ResolveSupportedCode(code);
        // Cannot miss: ResolveSupportedCode only returns keys of Tables or "en", which is one of
        // them.
        _table = Tables[Code];
        CultureChanged?.Invoke(this, EventArgs.Empty);
    }

    internal string? Find(string key) => _table.TryGetValue(key, out var text) ? text : null;
}
