using System.Text.RegularExpressions;
using EvreTro.Localization;
using EvreTro.Models;
using EvreTro.Services;

namespace EvreTro.Tests;

// One class: these tests switch the process-wide language.
public class LocalizationTests
{
    [Fact]
    public void ResolveSupportedCodeMapsToEnglishOrKorean()
    {
        Assert.Equal("ko", LocalizationManager.ResolveSupportedCode("ko-KR"));
        Assert.Equal("ko", LocalizationManager.ResolveSupportedCode("KO"));
        Assert.Equal("en", LocalizationManager.ResolveSupportedCode("en-GB"));
        Assert.Equal("en", LocalizationManager.ResolveSupportedCode("fr-FR"));
        Assert.Equal("en", LocalizationManager.ResolveSupportedCode(""));
    }

    [Fact]
    public void TextIsFormattedInTheCurrentLanguageAndAMissingKeyShowsItself()
    {
        var changed = 0;
        EventHandler count = (_, _) => changed++;
        LocalizationManager.Instance.CultureChanged += count;
        try
        {
            LocalizationManager.Instance.SetCulture("ko-KR");
            Assert.Equal("다운로드 엔진 설치 중... 42%", L.T("DL_SetupProgress", 42));
            LocalizationManager.Instance.SetCulture("en");
            Assert.Equal("Installing the download engine... 42%", L.T("DL_SetupProgress", 42));
            Assert.Equal("No_Such_Key", L.T("No_Such_Key"));
            Assert.Equal(2, changed);
        }
        finally
        {
            LocalizationManager.Instance.CultureChanged -= count;
        }
    }

    [Fact]
    public void EveryKeyTheSourcesUseIsInBothTables()
    {
        var keys = SourceKeys().ToList();
        Assert.Contains("App_EngineLoadFailed", keys);
        foreach (var code in new[] { "en", "ko" })
        {
            LocalizationManager.Instance.SetCulture(code);
            Assert.Empty(keys.Where(key => L.T(key) == key).Select(key => code + ": " + key));
        }
        LocalizationManager.Instance.SetCulture("en");
    }

    /// <summary>Keys passed to L.T, DL_ keys thrown as messages, and the keys built from enum names.</summary>
    private static IEnumerable<string> SourceKeys()
    {
        var src = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(src, "src", "EvreTro")))
            src = Path.GetDirectoryName(src)!;
        var pattern = new Regex(@"L\.T\(""(\w+)""|""(DL_\w+)""");
        var found = Directory.EnumerateFiles(Path.Combine(src, "src", "EvreTro"), "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => pattern.Matches(File.ReadAllText(file)))
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
            .Where(key => !key.EndsWith('_'));
        return found
            .Concat(Enum.GetNames<DownloadState>().Select(s => "DL_State_" + s))
            .Concat(Enum.GetNames<LoopMode>().Select(m => "Loop_" + m))
            .Distinct();
    }
}
