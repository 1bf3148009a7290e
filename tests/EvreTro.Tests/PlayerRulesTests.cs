/*
 * Checks the pure rules under the player window with fixed inputs and expected outputs: the next
 * item at the playlist end, folder files joining a playlist, batched inserts, the A-B repeat pair,
 * bar placement, window sizing, time text and file scanning. Only the scanning test touches the
 * disk, inside a temporary folder.
 */
using System.Collections.Specialized;
using EvreTro.Models;
using EvreTro.Services;

namespace EvreTro.Tests;

/// <summary>The WPF-free rules the main window rests on.</summary>
public class PlayerRulesTests
{
    [Fact]
    public void TheNextItemAtTheEndFollowsTheLoopMode()
    {
        // The last index (2 of 3) has no successor under None but wraps to 0 under All. Under One,
        // index 5 of 3 comes back as 0, and an empty list gives null even under All.
        Assert.Equal(1, PlaylistNavigator.NextOnEnd(0, 3, LoopMode.None));
        Assert.Null(PlaylistNavigator.NextOnEnd(2, 3, LoopMode.None));
        Assert.Equal(0, PlaylistNavigator.NextOnEnd(2, 3, LoopMode.All));
        Assert.Equal(1, PlaylistNavigator.NextOnEnd(1, 3, LoopMode.One));
        Assert.Equal(0, PlaylistNavigator.NextOnEnd(5, 3, LoopMode.One));
        Assert.Null(PlaylistNavigator.NextOnEnd(0, 0, LoopMode.All));
    }

    [Fact]
    public void AFileBringsTheMissingFilesOfItsFolderAroundIt()
    {
        // b counts as already present because B matches it regardless of case, so only a goes
        // before c and only d goes after it.
        var (before, after) = PlaylistFolderInsertion.CreateMissingInsertionPlan(
            new[] { @"C:\v\B.mp4" }, new[] { @"C:\v\a.mp4", @"C:\v\b.mp4", @"C:\v\c.mp4", @"C:\v\d.mp4" }, @"C:\v\c.mp4");
        Assert.Equal(new[] { @"C:\v\a.mp4" }, before);
        Assert.Equal(new[] { @"C:\v\d.mp4" }, after);

        var none = PlaylistFolderInsertion.CreateMissingInsertionPlan([], new[] { @"C:\v\a.mp4" }, @"C:\other.mp4");
        Assert.Empty(none.Before.Concat(none.After));
    }

    [Fact]
    public void InsertRangeAddsInOrderWithOneNotification()
    {
        var list = new RangeObservableCollection<string> { "a", "d" };
        var events = new List<NotifyCollectionChangedAction>();
        list.CollectionChanged += (_, e) => events.Add(e.Action);

        // The empty insert raises nothing, so a single Reset covers both calls.
        list.InsertRange(1, ["b", "c"]);
        list.InsertRange(0, []);

        Assert.Equal(new[] { "a", "b", "c", "d" }, list);
        Assert.Equal(new[] { NotifyCollectionChangedAction.Reset }, events);
    }

    [Fact]
    public void ARepeatSegmentKeepsAValidPair()
    {
        var segment = new RepeatSegment();
        // An end 300 ms after the start is refused but 2 s is accepted, so a pair needs some
        // minimum length between its ends.
        segment.SetStart(TimeSpan.FromSeconds(-1));
        Assert.Equal(TimeSpan.Zero, segment.Start);
        Assert.False(segment.TrySetEnd(TimeSpan.FromMilliseconds(300)));
        Assert.True(segment.TrySetEnd(TimeSpan.FromSeconds(2)));
        Assert.True(segment.IsActive);

        // At 1.8 s the start would sit only 0.2 s before the end, so the move fails and the start
        // stays at zero.
        Assert.False(segment.TryMoveStart(TimeSpan.FromSeconds(1.8)));
        Assert.Equal(TimeSpan.Zero, segment.Start);
        Assert.True(segment.TryMoveStart(TimeSpan.FromSeconds(1)));

        // A start placed past the end drops the end.
        segment.SetStart(TimeSpan.FromSeconds(5));
        Assert.False(segment.HasEnd);
        Assert.False(new RepeatSegment().TrySetEnd(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void TheBarSitsCenteredOrWhereItWasPutAndRevealsNearTheEdges()
    {
        // The bar is 400 by 60 in a 1000 by 600 area. Centred, x is (1000 - 400) / 2 = 300 and y
        // is 528. A saved 900, -5 is pulled inside to 600, 0, and with the flag set the saved
        // place is ignored.
        Assert.Equal((300.0, 528.0), PlaybackBarGeometry.GetPosition(1000, 600, 400, 60, false, null, null));
        Assert.Equal((600.0, 0.0), PlaybackBarGeometry.GetPosition(1000, 600, 400, 60, false, 900, -5));
        Assert.Equal((300.0, 528.0), PlaybackBarGeometry.GetPosition(1000, 600, 400, 60, true, 900, -5));

        Assert.Equal((true, false), PlaybackBarGeometry.GetRevealZones(10, 50, 1000, 600, 60));
        Assert.Equal((false, true), PlaybackBarGeometry.GetRevealZones(10, 431, 1000, 600, 60));
        Assert.Equal((false, false), PlaybackBarGeometry.GetRevealZones(10, 300, 1000, 600, 60));
        // An x of -1 is outside the area and reveals neither edge.
        Assert.Equal((false, false), PlaybackBarGeometry.GetRevealZones(-1, 50, 1000, 600, 60));
    }

    [Fact]
    public void WindowSizesFitTheWorkAreaAndKeepTheMinimum()
    {
        Assert.Equal((1600, 900), WindowSizingService.CalculateScaledSize(1920, 1080, 1.0, 1600, 900));
        // Scale 2 doubles 960 by 540. Half of 640 by 360 would be 320 by 180, but the minimum
        // holds. A zero size falls back to 1280 by 720.
        Assert.Equal((1920, 1080), WindowSizingService.CalculateScaledSize(960, 540, 2.0, 2560, 1400));
        Assert.Equal((640, 360), WindowSizingService.CalculateScaledSize(640, 360, 0.5, 1600, 900));
        Assert.Equal((1280, 720), WindowSizingService.CalculateScaledSize(0, 0, 1.0, 1600, 900));
        Assert.Equal((1728, 972), WindowSizingService.CalculateFitToWorkArea(1920, 1080, 0.9, 1920, 1080));
    }

    [Fact]
    public void TimesShowHoursOnlyWhenNeeded()
    {
        // Fractions are dropped, so 59.9 s shows 00:59, and negative times show 00:00.
        Assert.Equal("00:59", TimeFormat.Format(TimeSpan.FromSeconds(59.9)));
        Assert.Equal("01:01:01", TimeFormat.Format(new TimeSpan(1, 1, 1)));
        Assert.Equal("00:00", TimeFormat.Format(TimeSpan.FromSeconds(-3)));
    }

    [Fact]
    public async Task ScanningFindsSupportedVideosOnly()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.File("sub/deeper"));
        foreach (var name in new[] { "b.MP4", "a.mkv", "notes.txt", "sub/c.webm", "sub/deeper/d.avi" })
            File.WriteAllText(dir.File(name), "");

        // The same-folder listing skips notes.txt and the subfolders, and the folder scan descends
        // into them. Dropped items keep files, expand folders, and skip unsupported and missing
        // paths; their order is not asserted.
        Assert.Equal(new[] { "a.mkv", "b.MP4" },
            FileScanner.GetSupportedFilesInSameFolder(dir.File("b.MP4")).Select(Path.GetFileName));
        Assert.Equal(new[] { "a.mkv", "b.MP4", "c.webm", "d.avi" },
            (await FileScanner.ScanFolderAsync(dir.Path)).Select(Path.GetFileName));
        Assert.Equal(new[] { "b.MP4", "c.webm", "d.avi" },
            (await FileScanner.ExpandDroppedItemsAsync([dir.File("b.MP4"), dir.File("notes.txt"), dir.File("sub"), dir.File("gone.mp4")]))
            .Select(Path.GetFileName).Order(StringComparer.OrdinalIgnoreCase));
    }
}
