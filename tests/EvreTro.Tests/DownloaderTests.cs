using System.IO.Compression;
using System.Text.Json;
using EvreTro.Services;

namespace EvreTro.Tests;

/// <summary>Through DownloadQueue as the download window uses it: Debian's yt-dlp, media from a local server.</summary>
public class DownloaderTests
{
    private static DownloadOptions Options(string url, string folder) => new(url, folder, 0, false, false, false, "");

    private static async Task<DownloadQueue> StartQueue(string queuePath)
    {
        var queue = new DownloadQueue(new DownloadEngineInstaller(TestMedia.Tools), queuePath);
        await queue.LoadAsync();
        return queue;
    }

    /// <summary>A 30 s tone (about 240 KB), served slowly under /slow/ so it takes a few seconds.</summary>
    private static string ServeTone(TempDir dir, LocalServer server, string path)
        => server.Add(path, File.ReadAllBytes(TestMedia.Tone(dir, "source.mp4", 30)));

    private static Task UntilDownloading(DownloadJob job)
        => TestMedia.WaitUntil(() => job.State == DownloadState.Downloading && job.Percent > 0);

    private static async Task UntilCompleted(DownloadJob job)
    {
        await TestMedia.WaitUntil(() => job.State is DownloadState.Completed or DownloadState.Failed, 90);
        Assert.True(job.State == DownloadState.Completed, job.Error);
        Assert.True(File.Exists(job.Output));
        Assert.Equal(240_000, new FileInfo(job.Output).Length, 60_000d);
    }

    [Fact]
    public async Task AQueuedDownloadCompletesIntoItsFolder()
    {
        using var dir = new TempDir();
        using var server = new LocalServer();
        var queue = await StartQueue(dir.File("queue.json"));

        var job = queue.Enqueue(Options(ServeTone(dir, server, "tone.mp4"), dir.File("out")), "tone");

        await UntilCompleted(job);
        Assert.Equal(Path.Combine(dir.File("out"), "tone [tone].mp4"), job.Output);
        Assert.Equal("tone [tone]", job.Title);
        await queue.StopAsync();
    }

    [Fact]
    public async Task APausedDownloadKeepsItsPartialFileAndCompletesOnResume()
    {
        using var dir = new TempDir();
        using var server = new LocalServer();
        var queue = await StartQueue(dir.File("queue.json"));
        var job = queue.Enqueue(Options(ServeTone(dir, server, "slow/tone.mp4"), dir.File("out")), "tone");
        await UntilDownloading(job);

        queue.Pause(job);
        await TestMedia.WaitUntil(() => !queue.IsRunning);

        Assert.Equal(DownloadState.Paused, job.State);
        Assert.Contains(Directory.EnumerateFiles(Path.Combine(dir.File("out"), ".parts", job.Id)), f => f.EndsWith(".part"));
        queue.Resume(job);
        await UntilCompleted(job);
        await queue.StopAsync();
    }

    [Fact]
    public async Task ACancelledDownloadStopsAndClearingRemovesItsPartialFiles()
    {
        using var dir = new TempDir();
        using var server = new LocalServer();
        var queue = await StartQueue(dir.File("queue.json"));
        var job = queue.Enqueue(Options(ServeTone(dir, server, "slow/tone.mp4"), dir.File("out")), "tone");
        await UntilDownloading(job);

        queue.Cancel(job);
        await TestMedia.WaitUntil(() => !queue.IsRunning);
        var partials = Path.Combine(dir.File("out"), ".parts", job.Id);
        Assert.Equal(DownloadState.Cancelled, job.State);
        Assert.True(Directory.Exists(partials));

        queue.ClearFinished();

        Assert.Empty(queue.Jobs);
        await TestMedia.WaitUntil(() => !Directory.Exists(Path.Combine(dir.File("out"), ".parts")));
        await queue.StopAsync();
    }

    [Fact]
    public async Task ARestartRestoresTheQueueAndAnInterruptedJobRunsAgain()
    {
        using var dir = new TempDir();
        using var server = new LocalServer();
        var queuePath = dir.File("queue.json");
        var first = await StartQueue(queuePath);
        var options = Options(ServeTone(dir, server, "slow/tone.mp4"), dir.File("out"));
        var job = first.Enqueue(options, "tone");
        await UntilDownloading(job);

        await first.StopAsync();
        Assert.Equal(DownloadState.Paused, job.State);
        // As after a crash in the middle of the download: the snapshot still says Downloading.
        var saved = JsonSerializer.Deserialize<List<DownloadJob>>(File.ReadAllText(queuePath))!;
        saved[0].State = DownloadState.Downloading;
        File.WriteAllText(queuePath, JsonSerializer.Serialize(saved));

        var second = await StartQueue(queuePath);

        var restored = Assert.Single(second.Jobs);
        Assert.Equal((job.Id, "tone", options), (restored.Id, restored.Title, restored.Options));
        await UntilCompleted(restored);
        await second.StopAsync();
    }

    [Fact]
    public async Task InspectGivesTheTitle()
    {
        using var dir = new TempDir();
        using var server = new LocalServer();

        var info = await new DownloadEngine(TestMedia.Tools).InspectAsync(ServeTone(dir, server, "tone.mp4"), default);

        Assert.Equal("tone", info.Title);
    }

    [Fact]
    public void UrlsAreNormalizedAndOthersRefused()
    {
        Assert.Equal("https://example.com/watch?v=1", DownloadEngine.NormalizeUrl("  example.com/watch?v=1 "));
        Assert.Equal("http://127.0.0.1:8080/a.mp4", DownloadEngine.NormalizeUrl("http://127.0.0.1:8080/a.mp4"));
        foreach (var bad in new[] { "", "   ", "ftp://example.com/a", "https://" })
            Assert.Equal("DL_InvalidUrl", Assert.Throws<ArgumentException>(() => DownloadEngine.NormalizeUrl(bad)).Message);
    }

    [Fact]
    public void PlaylistRangesFollowYtDlpItems()
    {
        foreach (var valid in new[] { "", " ", "3", "1-3,7,10:20:2", "-2", "5:" })
            Assert.True(DownloadEngine.ValidRange(valid), valid);
        foreach (var invalid in new[] { "a", "1-3,", "1..3", "1-2-3", ":" })
            Assert.False(DownloadEngine.ValidRange(invalid), invalid);
    }

    [Fact]
    public async Task TheInstallerFillsTheToolsFolderOnceWithProgress()
    {
        using var dir = new TempDir();
        using var server = new LocalServer();
        var ytDlp = new byte[300_000];
        Random.Shared.NextBytes(ytDlp);
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var entry in new[] { "ffmpeg-build/bin/ffmpeg.exe", "ffmpeg-build/bin/ffprobe.exe", "ffmpeg-build/LICENSE.txt" })
                using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                    writer.Write(entry);
        }
        var tools = dir.File("tools");
        var installer = new DownloadEngineInstaller(tools)
        {
            YtDlpUrl = server.Add("yt-dlp.exe", ytDlp),
            FfmpegUrl = server.Add("ffmpeg.zip", zip.ToArray())
        };
        var progress = new Recorder();

        // The queue and the window may ask at once.
        await Task.WhenAll(installer.EnsureAsync(progress, default), installer.EnsureAsync(null, default));

        Assert.True(installer.IsInstalled);
        Assert.Equal(new[] { "ffmpeg.exe", "ffprobe.exe", "yt-dlp.exe" }, Directory.GetFiles(tools).Select(Path.GetFileName).Order());
        Assert.Equal(ytDlp, File.ReadAllBytes(Path.Combine(tools, "yt-dlp.exe")));
        Assert.Equal("ffmpeg-build/bin/ffprobe.exe", File.ReadAllText(Path.Combine(tools, "ffprobe.exe")));
        Assert.Equal(2, server.Requests);
        Assert.Equal(100, progress.Values[^1]);
        Assert.Contains(progress.Values, v => v is > 0 and < 100);
        Assert.Equal(progress.Values.Order(), progress.Values);
    }

    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = new();

        public void Report(double value)
        {
            lock (Values) Values.Add(value);
        }
    }
}
