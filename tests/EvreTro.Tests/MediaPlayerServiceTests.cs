using EvreTro.Services;

namespace EvreTro.Tests;

/// <summary>Through libmpv (Debian's libmpv2 here), as the main window drives it.</summary>
public class MediaPlayerServiceTests
{
    private static MediaPlayerService Start()
    {
        var player = new MediaPlayerService();
        // Any non-zero handle: an audio-only file opens no video output.
        player.SetVideoWindow(new IntPtr(1));
        return player;
    }

    [Fact]
    public async Task PlaysSeeksPausesAndEndsAnAudioFile()
    {
        using var dir = new TempDir();
        // The null sound device here takes audio as fast as it is decoded: an hour plays in about a second.
        var minute = TestMedia.Tone(dir, "minute.mp4", 60);
        var file = dir.File("hour.mp4");
        TestMedia.Ffmpeg("-stream_loop", "59", "-i", minute, "-c", "copy", file);
        using var player = Start();
        var length = new TaskCompletionSource();
        var ended = new TaskCompletionSource();
        player.LengthAvailable += (_, _) => length.TrySetResult();
        player.MediaEnded += (_, _) => ended.TrySetResult();
        player.MediaErrored += (_, message) => ended.TrySetException(new Exception(message));

        Assert.True(player.Open(file, startPaused: true));
        await length.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.InRange(player.Length.TotalMinutes, 59.9, 60.1);
        Assert.False(player.IsPlaying);

        // The first playback restart: the file is ready to seek.
        await TestMedia.WaitUntil(() => player.SeekCompletionCount > 0);
        var seeks = player.SeekCompletionCount;
        player.SeekTo(TimeSpan.FromMinutes(10), exact: true);
        await TestMedia.WaitUntil(() => player.SeekCompletionCount > seeks && player.Position >= TimeSpan.FromMinutes(9.9));
        Assert.InRange(player.Position.TotalMinutes, 9.9, 10.1);

        player.Play();
        await TestMedia.WaitUntil(() => player.IsPlaying && player.Position > TimeSpan.FromMinutes(10.1));
        player.Pause();
        await TestMedia.WaitUntil(() => !player.IsPlaying);
        await Task.Delay(200);
        var paused = player.Position;
        await Task.Delay(300);
        Assert.Equal(paused, player.Position);

        player.Play();
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.False(player.HasMedia);
    }

    [Fact]
    public async Task AFileThatDoesNotExistIsReported()
    {
        using var dir = new TempDir();
        using var player = Start();
        var errored = new TaskCompletionSource<string>();
        player.MediaErrored += (_, message) => errored.TrySetResult(message);

        player.Open(dir.File("missing.mp4"));

        Assert.False(string.IsNullOrEmpty(await errored.Task.WaitAsync(TimeSpan.FromSeconds(20))));
        Assert.False(player.HasMedia);
    }

    [Fact]
    public async Task ChaptersComeFromTheFile()
    {
        using var dir = new TempDir();
        var metadata = dir.File("chapters.txt");
        File.WriteAllText(metadata,
            ";FFMETADATA1\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=0\nEND=1500\ntitle=Intro\n" +
            "[CHAPTER]\nTIMEBASE=1/1000\nSTART=1500\nEND=4000\ntitle=Main\n");
        var file = dir.File("chapters.mp4");
        TestMedia.Ffmpeg("-f", "lavfi", "-i", "sine=duration=4", "-i", metadata, "-map_metadata", "1", "-map_chapters", "1",
            "-c:a", "aac", file);
        using var player = Start();
        var length = new TaskCompletionSource();
        player.LengthAvailable += (_, _) => length.TrySetResult();

        player.Open(file, startPaused: true);
        await length.Task.WaitAsync(TimeSpan.FromSeconds(20));

        var chapters = player.GetChapters();
        Assert.Equal(new[] { "Intro", "Main" }, chapters.Select(c => c.Title));
        Assert.Equal(0, chapters[0].Seconds, 2);
        Assert.Equal(1.5, chapters[1].Seconds, 2);
    }
}
