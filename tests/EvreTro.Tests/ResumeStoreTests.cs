/*
 * Checks that a resume entry, made of a playback position plus an optional A-B pair, saved to
 * resume.json in a shared folder is found again through a copy of the video at another path. It
 * also checks that a failed save leaves the stored entries intact.
 */
using EvreTro.Models;
using EvreTro.Services;

namespace EvreTro.Tests;

public class ResumeStoreTests
{
    [Fact]
    public void APositionAndItsABPairComeBackThroughTheSyncFolder()
    {
        using var dir = new TempDir();
        var sync = dir.File("sync");
        // Writes movie.mp4 into a named subfolder, so every copy shares the name and differs only
        // by folder and content length.
        string Video(string folder, string content)
        {
            Directory.CreateDirectory(dir.File(folder));
            var path = Path.Combine(dir.File(folder), "movie.mp4");
            File.WriteAllText(path, content);
            return path;
        }
        var segment = new RepeatSegment();
        segment.SetStart(TimeSpan.FromSeconds(10));
        segment.TrySetEnd(TimeSpan.FromSeconds(20));

        new ResumeStore(sync).Save(Video("pc1", "video"), TimeSpan.FromSeconds(42.5), segment);

        Assert.True(File.Exists(Path.Combine(sync, "resume.json")));
        // The same file on another PC: same name and size.
        var entry = new ResumeStore(sync).Find(Video("pc2", "video"));
        // Times are stored in milliseconds: 42.5 s becomes 42500, and the pair becomes 10000 and
        // 20000.
        Assert.Equal((42_500L, 10_000L, 20_000L), (entry!.PositionMs, entry.RepeatStartMs, entry.RepeatEndMs));
        // Same name but a different length gives no match.
        Assert.Null(new ResumeStore(sync).Find(Video("pc3", "another video")));

        segment.Clear();
        // Saving a cleared pair from pc2 overwrites the entry that pc1 sees, with both ends null.
        new ResumeStore(sync).Save(Video("pc2", "video"), TimeSpan.FromSeconds(5), segment);
        entry = new ResumeStore(sync).Find(Video("pc1", "video"));
        Assert.Equal((5_000L, (long?)null, (long?)null), (entry!.PositionMs, entry.RepeatStartMs, entry.RepeatEndMs));

        // resume.json briefly locked by the sync client: the save fails (the window logs it), the list stays.
        using (new FileStream(Path.Combine(sync, "resume.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => new ResumeStore(sync).Save(Video("pc3", "another video"), TimeSpan.FromSeconds(7), segment));
        // The failed save left the earlier entry in place.
        Assert.Equal(5_000L, new ResumeStore(sync).Find(Video("pc1", "video"))!.PositionMs);
    }
}
