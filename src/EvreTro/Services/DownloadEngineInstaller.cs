using System.IO.Compression;
using System.Net.Http;

namespace EvreTro.Services;

/// <summary>
/// Installs the download engine (yt-dlp, and ffmpeg with ffprobe) into <see cref="ToolsPath"/>
/// from their release addresses on first use, and updates yt-dlp on request.
/// </summary>
public sealed class DownloadEngineInstaller
{
    public const string YtDlpName = "yt-dlp.exe";
    private static readonly string[] FfmpegNames = ["ffmpeg.exe", "ffprobe.exe"];
    private static readonly HttpClient Http = new();

    // The queue and the window share one installer and may both ask at once.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DownloadEngineInstaller(string? toolsPath)
    {
        ToolsPath = toolsPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvreTro", "Downloader", "tools");
    }

    public string ToolsPath { get; }

    public string YtDlpUrl { get; set; } = "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe";

    /// <summary>A zip that holds ffmpeg.exe and ffprobe.exe (in any folder).</summary>
    public string FfmpegUrl { get; set; } = "https://github.com/yt-dlp/FFmpeg-Builds/releases/latest/download/ffmpeg-master-latest-win64-gpl.zip";

    public bool IsInstalled => FfmpegNames.Append(YtDlpName).All(name => File.Exists(Path.Combine(ToolsPath, name)));

    /// <summary>Downloads whatever is missing, reporting 0-100.</summary>
    public async Task EnsureAsync(IProgress<double>? progress, CancellationToken token)
    {
        if (IsInstalled) return;
        await _gate.WaitAsync(token);
        try
        {
            Directory.CreateDirectory(ToolsPath);
            var ytDlp = Path.Combine(ToolsPath, YtDlpName);
            if (!File.Exists(ytDlp))
                await DownloadFileAsync(YtDlpUrl, ytDlp, progress, 0, 30, token);
            if (!IsInstalled)
            {
                var zip = Path.Combine(ToolsPath, "ffmpeg.zip");
                await DownloadFileAsync(FfmpegUrl, zip, progress, 30, 100, token);
                using (var archive = ZipFile.OpenRead(zip))
                {
                    foreach (var entry in archive.Entries.Where(e => FfmpegNames.Contains(e.Name, StringComparer.OrdinalIgnoreCase)))
                        entry.ExtractToFile(Path.Combine(ToolsPath, entry.Name.ToLowerInvariant()), overwrite: true);
                }
                File.Delete(zip);
                if (!IsInstalled)
                    throw new InvalidOperationException("DL_EngineInstallFailed");
            }
            progress?.Report(100);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Replaces yt-dlp with the current release and returns the version it then reports.</summary>
    public async Task<string> UpdateAsync(IProgress<double>? progress, CancellationToken token)
    {
        await EnsureAsync(progress, token);
        await _gate.WaitAsync(token);
        try
        {
            await DownloadFileAsync(YtDlpUrl, Path.Combine(ToolsPath, YtDlpName), progress, 0, 100, token);
            var version = await new DownloadEngine(ToolsPath).RunAsync(["--version"], null, token);
            return version.Trim();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Downloads to a .part file, then puts it in place; progress runs from <paramref name="from"/> to <paramref name="to"/>.</summary>
    private static async Task DownloadFileAsync(string url, string target, IProgress<double>? progress, double from, double to, CancellationToken token)
    {
        var part = target + ".part";
        using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
        {
            response.EnsureSuccessStatusCode();
            var length = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(token);
            await using var file = File.Create(part);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, token)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), token);
                done += read;
                if (length > 0)
                    progress?.Report(from + (to - from) * done / length.Value);
            }
        }
        File.Move(part, target, overwrite: true);
    }
}
