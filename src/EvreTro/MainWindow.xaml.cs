/*
 * Joins a playback engine, a playlist, A-B repeat, resume points, window sizing and a movable
 * panel layout into one window. Engine events arrive off the UI thread and are passed through the
 * Dispatcher, while a 100 ms timer polls position to drive the seek bar, time text, A-B jumps and
 * the floating bar's reveal. PlayItem is the single place where a file starts: it saves the
 * outgoing file's resume point, restores the new file's position and A-B pair, then opens it.
 * ApplyLayout moves PlaylistPanel and BarPanel between the Stage dock panel and owned windows as
 * the settings and fullscreen state require. Closing runs in two passes: the first cancels, saves
 * state, awaits the downloads shutdown, then sets _closeReady and closes again.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Rectangle = System.Windows.Shapes.Rectangle;
using Shape = System.Windows.Shapes.Shape;
using System.Windows.Threading;
using EvreTro.Localization;
using EvreTro.Models;
using EvreTro.Services;
using Microsoft.Win32;

namespace EvreTro;

/// <summary>
/// The player window: joins MediaPlayerService, the playlist rules, A-B repeat, resume, window sizing,
/// the panel layout, settings and the downloads window. mpv draws into a native child window, so the
/// panels that float over the video live in owned windows.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Step with no modifier; Ctrl and Shift use step lengths from the settings instead, as
    /// SeekStep picks.
    /// </summary>
    private const double DefaultSeekSeconds = 5;
    private const int VolumeStep = 5;
    private const double SpeedStep = 0.25;
    /// <summary>
    /// Used only while the bar floats in its own window; when docked, its width is NaN so the dock
    /// panel stretches it.
    /// </summary>
    private const double FloatingBarWidth = 720;

    private readonly PlayerSettings _settings;
    private readonly SettingsService _settingsService = new();
    private readonly MediaPlayerService _player;
    /// <summary>
    /// Order here is play order. AddAndPlay skips paths already listed, comparing them
    /// case-insensitively.
    /// </summary>
    private readonly RangeObservableCollection<MediaItem> _playlist = new();
    /// <summary>
    /// A-B bounds for the current file; cleared on each PlayItem and refilled from that file's
    /// resume entry.
    /// </summary>
    private readonly RepeatSegment _segment = new();
    private readonly VideoHost _videoHost = new();
    private readonly DispatcherTimer _timer;
    private readonly HangWatchdog _watchdog;
    /// <summary>
    /// The item marked IsCurrent; null before the first play and after the playing item is removed.
    /// </summary>
    private MediaItem? _current;
    private DownloadWindow? _downloads;
    private Window? _barWindow;
    private Window? _playlistWindow;
    /// <summary>
    /// True while the bar lives in _barWindow; UpdateBarReveal does nothing otherwise.
    /// </summary>
    private bool _barFloating;
    /// <summary>
    /// Set during DragMove so the timer's reveal logic neither hides nor moves the bar under the
    /// pointer.
    /// </summary>
    private bool _draggingBar;
    /// <summary>
    /// True between mouse down and up on the seek slider, so ticks don't overwrite the value being
    /// dragged.
    /// </summary>
    private bool _seeking;
    private bool _fullscreen;
    /// <summary>
    /// State to go back to when leaving fullscreen, since fullscreen itself is Maximized.
    /// </summary>
    private WindowState _stateBeforeFullscreen;
    /// <summary>
    /// SeekCompletionCount recorded at the last jump back to A. OnTick waits for that count to
    /// change before jumping again, so a seek still in flight, with Position still past B, does not
    /// start a second one.
    /// </summary>
    private long _repeatSeekMark = -1;
    /// <summary>
    /// The save-and-shutdown sequence in OnClosing has begun; further close requests are cancelled
    /// and ignored.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// The sequence is finished; the second Close() and the owned playlist window's Closing then go
    /// through.
    /// </summary>
    private bool _closeReady;

    public MainWindow(PlayerSettings settings)
    {
        _settings = settings;
        // Throws DllNotFoundException when libmpv is missing; App reports it.
        _player = new MediaPlayerService();
        // Applied before InitializeComponent so the theme's resources are in place while the XAML
        // is built.
        ThemeService.Apply(settings.Theme);
        InitializeComponent();

        // The native host for mpv's output; its handle reaches the player in OnLoaded.
        VideoArea.Child = _videoHost;
        PlaylistBox.ItemsSource = _playlist;
        // Each palette item is tagged with its code so OnThemeClick and CheckTagged can match it.
        foreach (var palette in ThemeService.Palettes)
        {
            var item = new MenuItem { Header = palette.Label, Tag = palette.Code };
            item.Click += OnThemeClick;
            ThemeMenu.Items.Add(item);
        }

        // The player's state is set first and the controls then read it back, so they show
        // whatever value the player holds.
        _player.Volume = settings.Volume;
        _player.IsMuted = settings.IsMuted;
        VolumeSlider.Value = _player.Volume;
        MuteButton.IsChecked = _player.IsMuted;
        ApplySavedBounds();
        RefreshTexts();

        // Engine events arrive on mpv's event thread.
        _player.LengthAvailable += (_, _) => Dispatcher.InvokeAsync(OnLengthAvailable);
        _player.PlayingChanged += (_, _) => Dispatcher.InvokeAsync(UpdatePlayButton);
        _player.MediaEnded += (_, _) => Dispatcher.InvokeAsync(OnMediaEnded);
        _player.MediaErrored += (_, message) => Dispatcher.InvokeAsync(() => ShowStatus(message));
        _player.ScreenshotFailed += (_, message) => Dispatcher.InvokeAsync(() => ShowStatus(message));
        // Removed again in OnClosed: the manager is a static singleton, and its delegate would
        // otherwise keep this window reachable.
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;

        // This constructor overload starts the timer at once; OnTick then runs on the UI thread
        // every 100 ms until OnClosing stops it.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Normal, OnTick, Dispatcher);
        // Watches the UI dispatcher with a 10-second limit; the path of each dump it writes is
        // shown through ShowStatus.
        _watchdog = new HangWatchdog(Dispatcher, TimeSpan.FromSeconds(10), HangWatchdog.DefaultDumpDir(),
            path => ShowStatus(L.T("Main_HangDumpWritten", path)));
        _watchdog.Start();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The host's handle exists only once the window has loaded, so the video target and the
        // first layout wait until here.
        _player.SetVideoWindow(_videoHost.Handle);
        ApplyLayout();
    }

    private void ApplySavedBounds()
    {
        // Restores the saved rectangle only when all four values exist, the size is positive and
        // it overlaps the virtual screen spanning all monitors. For example, left = 5000 with a
        // virtual screen from 0 to 3840 is skipped, so the window opens at its default place.
        if (_settings is { WindowLeft: double left, WindowTop: double top, WindowWidth: double width and > 0, WindowHeight: double height and > 0 }
            && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth && left + width > SystemParameters.VirtualScreenLeft
            && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight && top + height > SystemParameters.VirtualScreenTop)
        {
            // Manual makes WPF honour Left and Top instead of choosing its own start position.
            WindowStartupLocation = WindowStartupLocation.Manual;
            (Left, Top, Width, Height) = (left, top, width, height);
        }
        // Maximizing after setting the bounds makes those bounds the size it restores to.
        if (_settings.WindowMaximized)
            WindowState = WindowState.Maximized;
    }

    private void OnCultureChanged(object? sender, EventArgs e) => RefreshTexts();

    private void RefreshTexts()
    {
        // The key is "Loop_" plus the enum member's name; L.T returns the key itself when the
        // table lacks it.
        LoopButton.Content = L.T("Loop_" + _settings.LoopMode);
        // Any status text still in the old language is cleared.
        StatusText.Text = "";
        if (_playlistWindow is not null)
            _playlistWindow.Title = L.T("Main_Playlist");
    }

    /// <summary>Feedback on the video (mpv OSD) and in the control bar.</summary>
    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        _player.ShowOsd(text);
    }

    // ---------------- opening media ----------------

    /// <summary>Files and folders from the command line, a second instance, a drop or a dialog.</summary>
    public void OpenExternalFiles(IReadOnlyList<string> paths) => _ = OpenPathsAsync(paths);

    private async Task OpenPathsAsync(IReadOnlyList<string> paths)
    {
        try
        {
            // Relative paths are made absolute before scanning.
            var files = await FileScanner.ExpandDroppedItemsAsync(paths.Select(Path.GetFullPath));
            // A single resulting file opens with its folder around it; zero or several go to
            // AddAndPlay, which does nothing for zero.
            if (files.Count == 1)
                await OpenWithFolderAsync(files[0]);
            else
                AddAndPlay(files);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Path.GetFullPath can throw ArgumentException or NotSupportedException for malformed
            // paths; those and I/O failures end here as a status message.
            ShowStatus(ex.Message);
        }
    }

    /// <summary>
    /// Linear search by path, case-insensitive; the first match wins.
    /// </summary>
    private MediaItem? Find(string path)
        => _playlist.FirstOrDefault(i => string.Equals(i.FilePath, path, StringComparison.OrdinalIgnoreCase));

    private void AddAndPlay(IReadOnlyList<string> files)
    {
        // Empty input leaves the playlist and playback untouched.
        if (files.Count == 0) return;
        // Duplicates inside the input and paths already listed are dropped; for example, [a, A, b]
        // with b already present adds only a.
        _playlist.AddRange(files.Distinct(StringComparer.OrdinalIgnoreCase).Where(f => Find(f) is null).Select(f => new MediaItem(f)));
        // The first input file is in the list either way, as new or already listed, so it plays
        // even when nothing was added.
        PlayItem(Find(files[0])!);
    }

    /// <summary>One file brings the other videos of its folder around it, in folder order.</summary>
    private async Task OpenWithFolderAsync(string file)
    {
        // The folder is listed on the thread pool; the await resumes on the UI thread, where the
        // playlist is changed.
        var folder = await Task.Run(() => FileScanner.GetSupportedFilesInSameFolder(file));
        var item = Find(file);
        if (item is null)
        {
            item = new MediaItem(file);
            _playlist.Add(item);
        }
        // before and after are the paths to place ahead of and behind the item.
        var (before, after) = PlaylistFolderInsertion.CreateMissingInsertionPlan(_playlist.Select(i => i.FilePath), folder, file);
        var index = _playlist.IndexOf(item);
        // The after-paths go in first, because inserting the before-paths first would shift the
        // item and make index + 1 wrong. For example, with the item at 3 and two before-paths,
        // after-paths start at 4, then the before-paths at 3 push the item to 5.
        _playlist.InsertRange(index + 1, after.Select(p => new MediaItem(p)));
        _playlist.InsertRange(index, before.Select(p => new MediaItem(p)));
        PlayItem(item);
    }

    private void PlayItem(MediaItem item)
    {
        // Saves the outgoing file's position while _current still points at it, since SaveResume
        // reads _current.
        SaveResume();
        if (_current is not null)
            _current.IsCurrent = false;
        _current = item;
        item.IsCurrent = true;
        PlaylistBox.ScrollIntoView(item);

        // Cleared first so a missing or partial resume entry never carries over the previous
        // file's A-B pair.
        _segment.Clear();
        TimeSpan? start = null;
        if (_settings.ResumePlayback && new ResumeStore(_settings.ResumeSyncFolder).Find(item.FilePath) is { } entry)
        {
            // A stored 0 means start from the beginning, which is what OnMediaEnded saves.
            if (entry.PositionMs > 0)
                start = TimeSpan.FromMilliseconds(entry.PositionMs);
            // B is restored only when A exists, and TrySetEnd can still reject it.
            if (entry.RepeatStartMs is long a)
            {
                _segment.SetStart(TimeSpan.FromMilliseconds(a));
                if (entry.RepeatEndMs is long b)
                    _segment.TrySetEnd(TimeSpan.FromMilliseconds(b));
            }
        }
        Title = item.DisplayName + " - EvreTro";
        _player.Open(item.FilePath, start);
        // The length may not be known yet; DrawSeekMarks then draws nothing, and OnLengthAvailable
        // redraws once it is.
        DrawSeekMarks();
    }

    /// <summary>Remembers where the current file was left; <paramref name="position"/> overrides the player's.</summary>
    private void SaveResume(TimeSpan? position = null)
    {
        // Skipped when resume is off, nothing is current, or no position is given and the player
        // has no media; a given position is saved even without media.
        if (!_settings.ResumePlayback || _current is null || position is null && !_player.HasMedia) return;
        try
        {
            // A new store is made on each call, so a changed sync folder takes effect at once.
            new ResumeStore(_settings.ResumeSyncFolder).Save(_current.FilePath, position ?? _player.Position, _segment);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Storage failures are logged rather than shown, and playback carries on.
            StartupLog.Append("resume.save", ex);
        }
    }

    private void OnMediaEnded()
    {
        // Zero is saved so the finished file starts from the beginning next time while keeping its
        // A-B pair.
        SaveResume(TimeSpan.Zero);
        var index = _current is null ? -1 : _playlist.IndexOf(_current);
        // The loop mode decides the next index, and -1 is passed when nothing is current. A null
        // result ends playback here, and only the play button is refreshed.
        if (PlaylistNavigator.NextOnEnd(index, _playlist.Count, _settings.LoopMode) is int next)
            PlayItem(_playlist[next]);
        else
            UpdatePlayButton();
    }

    private void Step(int delta)
    {
        // With nothing current the index is -1, so Step(1) plays the first item and Step(-1) does
        // nothing. Targets outside the list are ignored, with no wrap-around.
        var target = (_current is null ? -1 : _playlist.IndexOf(_current)) + delta;
        if (target >= 0 && target < _playlist.Count)
            PlayItem(_playlist[target]);
    }

    private void RemoveSelected()
    {
        if (PlaylistBox.SelectedItem is not MediaItem item) return;
        // Removing the playing item saves its resume point and stops playback before the current
        // marker and title are cleared.
        if (ReferenceEquals(item, _current))
        {
            SaveResume();
            _player.Stop();
            item.IsCurrent = false;
            _current = null;
            Title = "EvreTro";
        }
        item.ReleaseThumbnail();
        _playlist.Remove(item);
    }

    private void CycleLoopMode()
    {
        // Advances to the next member and wraps to the first; the arithmetic holds only while
        // LoopMode's members are numbered 0 to n-1 without gaps. The new mode is written to disk
        // with the settings saved at close.
        _settings.LoopMode = (LoopMode)(((int)_settings.LoopMode + 1) % Enum.GetValues<LoopMode>().Length);
        LoopButton.Content = L.T("Loop_" + _settings.LoopMode);
        ShowStatus(L.T("Loop_" + _settings.LoopMode));
    }

    /// <summary>
    /// Thumbnails load when a row is loaded and are released when it unloads, so only loaded rows
    /// hold images.
    /// </summary>
    private void OnPlaylistRowLoaded(object sender, RoutedEventArgs e)
        => ((sender as FrameworkElement)?.DataContext as MediaItem)?.EnsureThumbnail();

    private void OnPlaylistRowUnloaded(object sender, RoutedEventArgs e)
        => ((sender as FrameworkElement)?.DataContext as MediaItem)?.ReleaseThumbnail();

    private void OnPlaylistItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as ListBoxItem)?.DataContext is MediaItem item)
            PlayItem(item);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted; Handled keeps default drag handling from replacing
        // Effects.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            OpenExternalFiles(paths);
    }

    private void OnOpenFileClick(object sender, RoutedEventArgs e) => ShowOpenFileDialog();

    private void ShowOpenFileDialog()
    {
        // Each extension gets a "*" prefix and the results are joined with ";", so ".a" and ".b"
        // give "*.a;*.b"; the localized filter takes this as {0}.
        var patterns = string.Join(";", FileScanner.SupportedExtensions.Select(x => "*" + x));
        var dialog = new OpenFileDialog { Multiselect = true, Filter = L.T("Main_VideoFilter", patterns) };
        // ShowDialog returns bool?, and only true means files were chosen.
        if (dialog.ShowDialog(this) == true)
            OpenExternalFiles(dialog.FileNames);
    }

    private async void OnOpenFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        // An empty folder yields an empty list, which AddAndPlay ignores.
        if (dialog.ShowDialog(this) == true)
            AddAndPlay(await FileScanner.ScanFolderAsync(dialog.FolderName));
    }

    private void OnLoadSubtitleClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = L.T("Main_SubtitleFilter") };
        if (dialog.ShowDialog(this) == true)
            _player.AddSubtitle(dialog.FileName);
    }

    // ---------------- playback ----------------

    private void OnLengthAvailable()
    {
        // The slider works in seconds, matching OnTick and OnSeekMouseUp.
        SeekSlider.Maximum = _player.Length.TotalSeconds;
        DrawSeekMarks();
    }

    private void UpdatePlayButton() => PlayButton.Content = _player.IsPlaying ? "❚❚" : "▶";

    private void OnTick(object? sender, EventArgs e)
    {
        // Read once so the repeat check, the slider and the time text all use the same moment.
        var position = _player.Position;
        // A-B repeat: back to A at B, once per landed seek.
        if (_segment.IsActive && position >= _segment.End!.Value && _player.SeekCompletionCount != _repeatSeekMark)
        {
            // The count is recorded before seeking. Until a new seek completes, Position can still
            // read past B, and the mark stops repeated jumps. The exact seek lands on A itself.
            _repeatSeekMark = _player.SeekCompletionCount;
            _player.SeekTo(_segment.Start!.Value, exact: true);
        }
        if (!_seeking)
            SeekSlider.Value = position.TotalSeconds;
        TimeText.Text = TimeFormat.Format(position) + " / " + TimeFormat.Format(_player.Length);
        // Each tick also polls the pointer for the floating bar.
        UpdateBarReveal();
    }

    /// <summary>
    /// OnTick stops moving the thumb while it is dragged; the seek is sent once, on release.
    /// </summary>
    private void OnSeekMouseDown(object sender, MouseButtonEventArgs e) => _seeking = true;

    private void OnSeekMouseUp(object sender, MouseButtonEventArgs e)
    {
        _seeking = false;
        _player.SeekTo(TimeSpan.FromSeconds(SeekSlider.Value));
    }

    /// <summary>
    /// Ctrl is tested first, so Ctrl+Shift uses the Ctrl step.
    /// </summary>
    private double SeekStep(ModifierKeys modifiers)
        => modifiers.HasFlag(ModifierKeys.Control) ? _settings.SeekStepCtrlSeconds
            : modifiers.HasFlag(ModifierKeys.Shift) ? _settings.SeekStepShiftSeconds
            : DefaultSeekSeconds;

    private void SeekBy(double seconds)
    {
        // The target is built from the position before the seek, and the OSD shows that requested
        // time.
        var target = _player.Position + TimeSpan.FromSeconds(seconds);
        _player.SeekTo(target);
        ShowStatus(L.T("Osd_Seek", TimeFormat.Format(target), TimeFormat.Format(_player.Length)));
    }

    private void ChangeVolume(int delta)
    {
        // The player's value is read back for the slider and OSD, so any limit the player enforces
        // is what they show.
        _player.Volume += delta;
        VolumeSlider.Value = _player.Volume;
        ShowStatus(L.T("Osd_Volume", _player.Volume));
    }

    /// <summary>
    /// Every slider change, including the one ChangeVolume makes, is written to the player rounded
    /// to an int.
    /// </summary>
    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        => _player.Volume = (int)Math.Round(e.NewValue);

    private void ToggleMute()
    {
        _player.IsMuted = !_player.IsMuted;
        MuteButton.IsChecked = _player.IsMuted;
        ShowStatus(L.T(_player.IsMuted ? "Osd_Muted" : "Osd_Unmuted"));
    }

    private void SetSpeed(double speed)
    {
        _player.Speed = speed;
        // Uses the invariant culture, so 1.25 shows as "1.25x" even where the decimal separator is
        // a comma.
        SpeedText.Text = _player.Speed.ToString("0.00", CultureInfo.InvariantCulture) + "x";
        ShowStatus(L.T("Osd_Speed", SpeedText.Text));
    }

    private void JumpChapter(int direction)
    {
        // Chapters must be in ascending time order: FindIndex takes the first one after the
        // position and FindLastIndex the last one before it.
        var chapters = _player.GetChapters().ToList();
        var position = _player.Position.TotalSeconds;
        // Going back from just after a chapter start goes to the one before it.
        var index = direction > 0
            ? chapters.FindIndex(c => c.Seconds > position + 0.5)
            : chapters.FindLastIndex(c => c.Seconds < position - 2);
        // Forward needs a chapter more than 0.5 s ahead, so one just reached is skipped; back
        // needs one more than 2 s behind. At 61 s with chapters at 0, 60 and 120, forward goes to
        // 120 and back goes to 0. With no match nothing happens.
        if (index < 0) return;
        _player.SeekTo(TimeSpan.FromSeconds(chapters[index].Seconds), exact: true);
        // Chapter numbers shown to the user start at 1.
        ShowStatus(L.T("Osd_Chapter", index + 1, chapters[index].Title));
    }

    private void TakeScreenshot()
    {
        if (_current is null) return;
        // Shots go to a subfolder of the user's Pictures folder; CreateDirectory does nothing when
        // it already exists.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "EvreTro");
        Directory.CreateDirectory(folder);
        // Named after the video plus local time to the second; a shot of clip.mkv taken at
        // 14:05:09 ends in "-140509.png".
        var path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(_current.FilePath)}_{DateTime.Now:yyyyMMdd-HHmmss}.png");
        // The call's result picks the message; failures the engine reports also arrive through
        // ScreenshotFailed.
        ShowStatus(_player.CaptureScreenshot(path) ? L.T("Osd_Screenshot", path) : L.T("ScreenshotFailed"));
    }

    // ---------------- A-B repeat ----------------

    private void SetRepeatStart()
    {
        // A complete pair only moves its A, and only while that keeps it valid.
        if (!_segment.HasEnd)
        {
            // Without an end, A can go anywhere and replaces any earlier A.
            _segment.SetStart(_player.Position);
        }
        else if (!_segment.TryMoveStart(_player.Position))
        {
            ShowStatus(L.T("Osd_RepeatTooShort"));
            return;
        }
        ShowRepeat();
    }

    private void SetRepeatEnd()
    {
        // On refusal only the message is shown; ShowRepeat and the marks are skipped.
        if (!_segment.TrySetEnd(_player.Position))
        {
            ShowStatus(L.T("Osd_RepeatTooShort"));
            return;
        }
        ShowRepeat();
    }

    private void ClearRepeat()
    {
        _segment.Clear();
        ShowRepeat();
    }

    private void ShowRepeat()
    {
        DrawSeekMarks();
        // The full pair must be matched before the start-only case; anything else, including no
        // start, reports the segment as cleared.
        ShowStatus(_segment switch
        {
            { Start: { } a, End: { } b } => L.T("Osd_RepeatRange", TimeFormat.Format(a), TimeFormat.Format(b)),
            { Start: { } a } => L.T("Osd_RepeatStart", TimeFormat.Format(a)),
            _ => L.T("Osd_RepeatCleared")
        });
    }

    private void OnSeekMarksSizeChanged(object sender, SizeChangedEventArgs e) => DrawSeekMarks();

    /// <summary>Chapter ticks and the A-B band over the seek bar.</summary>
    private void DrawSeekMarks()
    {
        // Everything is rebuilt on each call, which comes after length, size, segment and file
        // changes.
        SeekMarks.Children.Clear();
        var length = _player.Length.TotalSeconds;
        var width = SeekMarks.ActualWidth;
        // Without a known length or a laid-out canvas there is nothing to scale to, so the canvas
        // stays empty.
        if (length <= 0 || width <= 0) return;
        if (_segment.Start is { } a)
        {
            // Times map linearly onto canvas x; A at 30 s in a 120 s video on a 400 px bar sits at
            // 100 px.
            var x = a.TotalSeconds / length * width;
            // With only A set, end equals x, so the band is drawn 2 px wide.
            var end = _segment.End is { } b ? b.TotalSeconds / length * width : x;
            AddMark(x, Math.Max(2, end - x), "LoopBandBrush");
            AddMark(x, 2, "LoopEdgeBrush");
            AddMark(end, 2, "LoopEdgeBrush");
        }
        foreach (var (seconds, _) in _player.GetChapters())
            AddMark(seconds / length * width, 2, "TickBrush");
    }

    private void AddMark(double x, double width, string brushKey)
    {
        // Marks span the canvas's full height; the fill is a resource reference, so a theme change
        // recolours marks already drawn.
        var mark = new Rectangle { Width = width, Height = SeekMarks.ActualHeight };
        mark.SetResourceReference(Shape.FillProperty, brushKey);
        Canvas.SetLeft(mark, x);
        SeekMarks.Children.Add(mark);
    }

    // ---------------- keyboard and wheel ----------------

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into the menu or a text box are left alone; all others are treated as
        // shortcuts.
        if (MainMenu.IsKeyboardFocusWithin || e.OriginalSource is TextBox) return;
        var modifiers = Keyboard.Modifiers;
        // Handled is set up front and cleared only by the default branch, so unlisted keys keep
        // their normal routing.
        e.Handled = true;
        switch (e.Key)
        {
            case Key.Space: _player.TogglePlay(); break;
            case Key.Left: SeekBy(-SeekStep(modifiers)); break;
            case Key.Right: SeekBy(SeekStep(modifiers)); break;
            case Key.Up: ChangeVolume(VolumeStep); break;
            case Key.Down: ChangeVolume(-VolumeStep); break;
            case Key.M: ToggleMute(); break;
            case Key.OemPeriod: _player.FrameStep(); break;
            case Key.OemComma: _player.FrameBackStep(); break;
            case Key.OemCloseBrackets: SetSpeed(_player.Speed + SpeedStep); break;
            case Key.OemOpenBrackets: SetSpeed(_player.Speed - SpeedStep); break;
            case Key.Back: SetSpeed(1.0); break;
            case Key.PageUp: JumpChapter(-1); break;
            case Key.PageDown: JumpChapter(1); break;
            case Key.P: Step(-1); break;
            case Key.N: Step(1); break;
            case Key.L: CycleRepeat(); break;
            case Key.V: _player.ToggleSubtitles(); break;
            case Key.J: _player.CycleSubtitleTrack(); break;
            case Key.K: _player.CycleAudioTrack(); break;
            case Key.S: TakeScreenshot(); break;
            case Key.F: ToggleFullscreen(); break;
            // Escape acts only in fullscreen; otherwise it falls to default and stays unhandled.
            case Key.Escape when _fullscreen: ToggleFullscreen(); break;
            case Key.Delete: RemoveSelected(); break;
            // Needs Ctrl alone: Ctrl+Shift+O and a plain O fall to default.
            case Key.O when modifiers == ModifierKeys.Control: ShowOpenFileDialog(); break;
            case Key.D when modifiers == ModifierKeys.Control: ShowDownloads(); break;
            default: e.Handled = false; break;
        }
    }

    private void CycleRepeat()
    {
        // One key walks through A, then B, then clear; if B is refused, the next press tries B
        // again.
        if (!_segment.HasStart) SetRepeatStart();
        else if (!_segment.HasEnd) SetRepeatEnd();
        else ClearRepeat();
    }

    /// <summary>Wheel: volume; with Shift or Ctrl, seeks by that modifier's step.</summary>
    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Over the playlist or the menu the wheel keeps its normal scrolling.
        if (PlaylistBox.IsMouseOver || MainMenu.IsMouseOver) return;
        // Only the sign of Delta counts, so every wheel event gives exactly one step, whatever its
        // size.
        var direction = Math.Sign(e.Delta);
        if (Keyboard.Modifiers == ModifierKeys.None)
            ChangeVolume(direction * VolumeStep);
        else
            SeekBy(direction * SeekStep(Keyboard.Modifiers));
        e.Handled = true;
    }

    // ---------------- window size, fullscreen and layout ----------------

    /// <summary>Sizes the window so the video shows at <paramref name="scale"/>, or fits the work area when null.</summary>
    private void SizeToVideo(double? scale)
    {
        // Ignored in fullscreen; otherwise a maximized window is restored first so the new size
        // takes effect.
        if (_fullscreen) return;
        WindowState = WindowState.Normal;
        var dpi = VisualTreeHelper.GetDpi(this);
        var (videoWidth, videoHeight) = _player.VideoSize;
        // The video's pixel size is turned into device-independent units; 1920 px at 150% scaling
        // gives 1280.
        var width = (int)Math.Round(videoWidth / dpi.DpiScaleX);
        var height = (int)Math.Round(videoHeight / dpi.DpiScaleY);
        // Menu, bar, docked playlist and borders take up the difference between window and video
        // area; it is added back after sizing the video.
        var extraWidth = ActualWidth - VideoArea.ActualWidth;
        var extraHeight = ActualHeight - VideoArea.ActualHeight;
        var work = SystemParameters.WorkArea;
        // Room left for video in the work area; a 1040-high work area with 140 of surrounding
        // controls leaves 900.
        var areaWidth = (int)(work.Width - extraWidth);
        var areaHeight = (int)(work.Height - extraHeight);
        // With no scale, the video is fitted to 0.9 of the available area.
        var size = scale is double s
            ? WindowSizingService.CalculateScaledSize(width, height, s, areaWidth, areaHeight)
            : WindowSizingService.CalculateFitToWorkArea(width, height, 0.9, areaWidth, areaHeight);
        Width = size.width + extraWidth;
        Height = size.height + extraHeight;
        // Keeps the window inside the work area. Math.Max keeps the clamp range valid when the
        // window is larger than the work area, pinning it to the left or top edge.
        Left = Math.Clamp(Left, work.Left, Math.Max(work.Left, work.Right - Width));
        Top = Math.Clamp(Top, work.Top, Math.Max(work.Top, work.Bottom - Height));
    }

    private void ToggleFullscreen()
    {
        _fullscreen = !_fullscreen;
        // Menu and resizing are off in fullscreen; ApplyLayout below makes the bar float.
        MainMenu.Visibility = _fullscreen ? Visibility.Collapsed : Visibility.Visible;
        ResizeMode = _fullscreen ? ResizeMode.NoResize : ResizeMode.CanResize;
        if (_fullscreen)
        {
            // Stored before any change, so leaving fullscreen can return to maximized as well as
            // normal.
            _stateBeforeFullscreen = WindowState;
            WindowStyle = WindowStyle.None;
            // Normal first, so Maximized covers the taskbar without a border.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = _stateBeforeFullscreen;
        }
        ApplyLayout();
    }

    /// <summary>Puts the playlist and the control bar where the settings say: docked, floating or hidden.</summary>
    private void ApplyLayout()
    {
        // Fullscreen hides the playlist whatever the settings say; docking needs it both visible
        // and pinned.
        var showPlaylist = _settings.PlaylistVisible && !_fullscreen;
        var dockPlaylist = showPlaylist && _settings.PlaylistPinned;
        // An element can have only one parent, so the panel is detached before this pass gives it
        // a new one.
        Detach(PlaylistPanel);
        PlaylistGrip.Visibility = dockPlaylist ? Visibility.Visible : Visibility.Collapsed;
        // Width applies to left and right docks and height to the bottom dock; in every other case
        // NaN lets the dock or the floating window size it.
        PlaylistPanel.Width = dockPlaylist && _settings.PlaylistDock != PanelDock.Bottom ? _settings.PlaylistWidth : double.NaN;
        PlaylistPanel.Height = dockPlaylist && _settings.PlaylistDock == PanelDock.Bottom ? _settings.PlaylistHeight : double.NaN;
        if (dockPlaylist)
        {
            // The grip sits on the panel's inner side, facing the video.
            var (side, gripSide) = _settings.PlaylistDock switch
            {
                PanelDock.Left => (Dock.Left, Dock.Right),
                PanelDock.Bottom => (Dock.Bottom, Dock.Top),
                _ => (Dock.Right, Dock.Left)
            };
            DockPanel.SetDock(PlaylistPanel, side);
            DockPanel.SetDock(PlaylistGrip, gripSide);
            PlaylistGrip.Cursor = side == Dock.Bottom ? Cursors.SizeNS : Cursors.SizeWE;
            // DockPanel docks children in order, so index 0 gives the panel the outer edge.
            Stage.Children.Insert(0, PlaylistPanel);
            _playlistWindow?.Hide();
        }
        else if (showPlaylist)
        {
            // Created once and kept; its Closing handler only hides it.
            _playlistWindow ??= CreatePlaylistWindow();
            _playlistWindow.Content = PlaylistPanel;
            _playlistWindow.Show();
        }
        else
        {
            _playlistWindow?.Hide();
        }

        // The bar floats when it is visible and either in fullscreen or unpinned, so fullscreen
        // overrides pinning.
        _barFloating = _settings.BarVisible && (_fullscreen || !_settings.BarPinned);
        Detach(BarPanel);
        // The drag grip shows only when floating outside fullscreen, matching OnBarGripDown's
        // refusal in fullscreen.
        BarGrip.Visibility = _barFloating && !_fullscreen ? Visibility.Visible : Visibility.Collapsed;
        BarPanel.Width = _barFloating ? FloatingBarWidth : double.NaN;
        if (_barFloating)
        {
            // Shown by UpdateBarReveal when the pointer enters its reveal zone.
            _barWindow ??= CreateBarWindow();
            _barWindow.Content = BarPanel;
        }
        else
        {
            // When BarVisible is false the bar is only detached and not re-added anywhere.
            _barWindow?.Hide();
            if (_settings.BarVisible)
            {
                DockPanel.SetDock(BarPanel, _settings.BarPlacement == BarPlacement.Top ? Dock.Top : Dock.Bottom);
                // Inserted at 0 after the playlist, so the bar ends up ahead of it and takes the
                // outer edge.
                Stage.Children.Insert(0, BarPanel);
            }
        }
    }

    /// <summary>
    /// Covers both kinds of parent the panels get here, a Panel or a ContentControl; any other
    /// parent leaves the element attached.
    /// </summary>
    private static void Detach(FrameworkElement element)
    {
        switch (element.Parent)
        {
            case Panel panel: panel.Children.Remove(element); break;
            case ContentControl host: host.Content = null; break;
        }
    }

    private Window CreateBarWindow()
    {
        // Borderless and transparent, kept out of the taskbar and not activated when shown, so
        // revealing the bar does not take focus from the main window.
        var window = new Window
        {
            Owner = this,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight
        };
        // Keys and wheel over the bar go to the same handlers as the main window.
        window.PreviewKeyDown += OnPreviewKeyDown;
        window.PreviewMouseWheel += OnPreviewMouseWheel;
        return window;
    }

    private Window CreatePlaylistWindow()
    {
        // Without a saved spot it opens 24 px inside the main window's right edge and 80 px below
        // its top.
        var window = new Window
        {
            Owner = this,
            Title = L.T("Main_Playlist"),
            WindowStyle = WindowStyle.ToolWindow,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Width = _settings.PlaylistWidth,
            Height = _settings.PlaylistHeight,
            Left = _settings.PlaylistFloatX ?? Left + ActualWidth - _settings.PlaylistWidth - 24,
            Top = _settings.PlaylistFloatY ?? Top + 80
        };
        window.SetResourceReference(BackgroundProperty, "DrawerBrush");
        window.PreviewKeyDown += OnPreviewKeyDown;
        // Moves and resizes write straight into the settings, which reach disk with the next
        // SaveSettings.
        window.LocationChanged += (_, _) => (_settings.PlaylistFloatX, _settings.PlaylistFloatY) = (window.Left, window.Top);
        window.SizeChanged += (_, _) => (_settings.PlaylistWidth, _settings.PlaylistHeight) = (window.Width, window.Height);
        window.Closing += (_, e) =>
        {
            // Once closing is ready the owner's close takes it down; before that, the close box
            // only hides it by setting PlaylistVisible to false.
            if (_closeReady) return;
            e.Cancel = true;
            _settings.PlaylistVisible = false;
            ApplyLayout();
        };
        return window;
    }

    /// <summary>A floating bar hides until the pointer enters the reveal zone on its side.</summary>
    private void UpdateBarReveal()
    {
        if (!_barFloating || _barWindow is null || _draggingBar) return;
        // WPF gets no mouse input over the native video window, so the position is read from Win32
        // instead.
        GetCursorPos(out var cursor);
        // Screen coordinates are converted into this window's coordinates for the zone test.
        var pointer = PointFromScreen(new Point(cursor.X, cursor.Y));
        var (up, down) = PlaybackBarGeometry.GetRevealZones(pointer.X, pointer.Y, ActualWidth, ActualHeight, BarPanel.ActualHeight);
        // The bar stays shown while the pointer is on it, even outside the zone.
        var reveal = (_settings.BarPlacement == BarPlacement.Top ? up : down) || _barWindow.IsMouseOver;
        // Never shown while minimized.
        if (reveal && WindowState != WindowState.Minimized)
        {
            if (!_barWindow.IsVisible)
                _barWindow.Show();
            PositionBar();
        }
        else if (_barWindow.IsVisible)
        {
            _barWindow.Hide();
        }
    }

    private void PositionBar()
    {
        var (x, y) = PlaybackBarGeometry.GetPosition(VideoArea.ActualWidth, VideoArea.ActualHeight,
            BarPanel.ActualWidth, BarPanel.ActualHeight, _fullscreen, _settings.BarFloatX, _settings.BarFloatY);
        // A top bar sits at the edge padding in fullscreen or when no custom position has been
        // saved.
        if (_settings.BarPlacement == BarPlacement.Top && (_fullscreen || _settings.BarFloatY is null))
            y = PlaybackBarGeometry.EdgePadding;
        // PointToScreen gives device pixels while window Left and Top are device-independent, so
        // the point is converted back; at 150% scaling, 300 px becomes 200.
        var device = PresentationSource.FromVisual(this)!.CompositionTarget.TransformFromDevice;
        var origin = device.Transform(VideoArea.PointToScreen(new Point(x, y)));
        (_barWindow!.Left, _barWindow.Top) = (origin.X, origin.Y);
    }

    private void OnBarGripDown(object sender, MouseButtonEventArgs e)
    {
        if (_barWindow is not { IsVisible: true } || _fullscreen) return;
        _draggingBar = true;
        // DragMove blocks until the button is released, so the flag covers the whole drag.
        _barWindow.DragMove();
        _draggingBar = false;
        // The reverse of PositionBar: window units to pixels, then into VideoArea coordinates,
        // stored as the bar's offset.
        var toDevice = PresentationSource.FromVisual(this)!.CompositionTarget.TransformToDevice;
        var position = VideoArea.PointFromScreen(toDevice.Transform(new Point(_barWindow.Left, _barWindow.Top)));
        (_settings.BarFloatX, _settings.BarFloatY) = (position.X, position.Y);
    }

    private void OnPlaylistGripDrag(object sender, DragDeltaEventArgs e)
    {
        // Bottom dock: dragging the grip up, a negative change, grows the panel, with a minimum of
        // 100. Left docks grow with a rightward drag and right docks with a leftward one, with a
        // minimum of 160. A right dock at 300 dragged 40 left becomes 340.
        if (_settings.PlaylistDock == PanelDock.Bottom)
            PlaylistPanel.Height = _settings.PlaylistHeight = Math.Max(100, _settings.PlaylistHeight - e.VerticalChange);
        else
            PlaylistPanel.Width = _settings.PlaylistWidth = Math.Max(160,
                _settings.PlaylistWidth + (_settings.PlaylistDock == PanelDock.Left ? e.HorizontalChange : -e.HorizontalChange));
    }

    /// <summary>
    /// Matches the Win32 POINT layout: two 32-bit ints in order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    // ---------------- settings and downloads ----------------

    private void SaveSettings()
    {
        // Save failures are only logged; the settings in memory stay as they are.
        try
        {
            _settingsService.Save(_settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StartupLog.Append("settings.save", ex);
        }
    }

    private void OnMenuOpened(object sender, RoutedEventArgs e)
    {
        // Check marks are refreshed from the settings each time the menu opens rather than bound.
        PlaylistVisibleItem.IsChecked = _settings.PlaylistVisible;
        PlaylistPinnedItem.IsChecked = _settings.PlaylistPinned;
        CheckTagged(DockMenu, _settings.PlaylistDock.ToString());
        BarVisibleItem.IsChecked = _settings.BarVisible;
        BarPinnedItem.IsChecked = _settings.BarPinned;
        CheckTagged(BarPlacementMenu, _settings.BarPlacement.ToString());
        CheckTagged(ThemeMenu, ThemeService.Current.Code);
        CheckTagged(LanguageMenu, LocalizationManager.Instance.Code);
        SingleWindowItem.IsChecked = _settings.SingleWindowMode;
        ResumeItem.IsChecked = _settings.ResumePlayback;
        SyncFolderItem.IsChecked = _settings.ResumeSyncFolder is not null;
    }

    private static void CheckTagged(MenuItem menu, string value)
    {
        // Equals compares the Tag with the text, so only an item whose string tag has exactly that
        // text gets checked.
        foreach (var item in menu.Items.OfType<MenuItem>())
            item.IsChecked = Equals(item.Tag, value);
    }

    /// <summary>
    /// Throws when a sender's Tag is not a string; the handlers that call this rely on their menu
    /// items having one.
    /// </summary>
    private static string TagOf(object sender) => (string)((FrameworkElement)sender).Tag;

    private void OnThemeClick(object sender, RoutedEventArgs e)
    {
        _settings.Theme = TagOf(sender);
        ThemeService.Apply(_settings.Theme);
        SaveSettings();
    }

    private void OnLanguageClick(object sender, RoutedEventArgs e)
    {
        LocalizationManager.Instance.SetCulture(TagOf(sender));
        // The stored language is the code the manager resolved, so an unsupported tag is saved as
        // "en".
        _settings.Language = LocalizationManager.Instance.Code;
        SaveSettings();
    }

    private void OnSingleWindowClick(object sender, RoutedEventArgs e)
    {
        var enabled = !_settings.SingleWindowMode;
        // The app changes single-instance handling first; the setting flips only if that succeeds.
        if (!((App)Application.Current).ConfigureSingleInstance(enabled, this))
        {
            MessageBox.Show(this, L.T("Main_SingleWindowUnavailable"), "EvreTro", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _settings.SingleWindowMode = enabled;
        SaveSettings();
    }

    private void OnResumeClick(object sender, RoutedEventArgs e)
    {
        _settings.ResumePlayback = !_settings.ResumePlayback;
        SaveSettings();
    }

    /// <summary>Chooses the resume sync folder, or goes back to the local list when one is set.</summary>
    private void OnSyncFolderClick(object sender, RoutedEventArgs e)
    {
        // Works as a toggle: with a folder set, a click clears it; otherwise a chosen folder is
        // stored, and a cancelled dialog changes nothing.
        if (_settings.ResumeSyncFolder is not null)
        {
            _settings.ResumeSyncFolder = null;
        }
        else
        {
            var dialog = new OpenFolderDialog();
            if (dialog.ShowDialog(this) != true) return;
            _settings.ResumeSyncFolder = dialog.FolderName;
        }
        SaveSettings();
    }

    private void ShowDownloads()
    {
        // Created once and reused; showing it again restores it from minimized and brings it
        // forward.
        if (_downloads is null)
        {
            _downloads = new DownloadWindow();
            // Play requests from downloads go through the normal open path.
            _downloads.PlayRequested += path => OpenExternalFiles([path]);
        }
        _downloads.Show();
        if (_downloads.WindowState == WindowState.Minimized)
            _downloads.WindowState = WindowState.Normal;
        _downloads.Activate();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The second pass, after the work below, lets the close go through.
        if (_closeReady) return;
        // The first pass always cancels, because the shutdown below is awaited and the close can
        // only finish after it.
        e.Cancel = true;
        // Close requests made during that await are ignored.
        if (_closing) return;
        // With pending downloads, any answer but Yes abandons the close; _closing is still false,
        // so a later close asks again.
        if (_downloads?.HasPending == true
            && MessageBox.Show(this, L.T("Main_ExitWithDownloads"), "EvreTro", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _closing = true;
        SaveResume();
        // The live rectangle is used only when the window is normal and not fullscreen; otherwise
        // RestoreBounds gives the normal size behind the maximized or minimized state.
        var bounds = WindowState == WindowState.Normal && !_fullscreen ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        (_settings.WindowLeft, _settings.WindowTop, _settings.WindowWidth, _settings.WindowHeight) = (bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        // In fullscreen the state before it counts, so the window reopens maximized only if it was
        // maximized before.
        _settings.WindowMaximized = (_fullscreen ? _stateBeforeFullscreen : WindowState) == WindowState.Maximized;
        _settings.Volume = _player.Volume;
        _settings.IsMuted = _player.IsMuted;
        SaveSettings();
        if (_downloads is not null)
        {
            // Stops and saves the queue; its jobs come back paused at the next start.
            try { await _downloads.ShutdownAsync(); }
            catch (Exception ex) { StartupLog.Append("downloads.shutdown", ex); }
        }
        // Owned windows close with this one: nothing may show them again.
        _timer.Stop();
        // Set right before Close() so the re-entered OnClosing and the playlist window's Closing
        // let this pass through.
        _closeReady = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Runs only after the second pass, once the close is final.
        _watchdog.Dispose();
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        _player.Dispose();
        base.OnClosed(e);
    }

    // ---------------- control handlers ----------------

    private void OnDownloadsClick(object sender, RoutedEventArgs e) => ShowDownloads();
    private void OnExitClick(object sender, RoutedEventArgs e) => Close();
    private void OnPlayPauseClick(object sender, RoutedEventArgs e) => _player.TogglePlay();
    private void OnStopClick(object sender, RoutedEventArgs e) => _player.Stop();
    private void OnPreviousClick(object sender, RoutedEventArgs e) => Step(-1);
    private void OnNextClick(object sender, RoutedEventArgs e) => Step(1);
    private void OnRemoveClick(object sender, RoutedEventArgs e) => RemoveSelected();
    private void OnLoopClick(object sender, RoutedEventArgs e) => CycleLoopMode();
    private void OnFrameStepClick(object sender, RoutedEventArgs e) => _player.FrameStep();
    private void OnFrameBackStepClick(object sender, RoutedEventArgs e) => _player.FrameBackStep();
    private void OnFasterClick(object sender, RoutedEventArgs e) => SetSpeed(_player.Speed + SpeedStep);
    private void OnSlowerClick(object sender, RoutedEventArgs e) => SetSpeed(_player.Speed - SpeedStep);
    private void OnNormalSpeedClick(object sender, RoutedEventArgs e) => SetSpeed(1.0);
    private void OnMuteClick(object sender, RoutedEventArgs e) => ToggleMute();
    private void OnPreviousChapterClick(object sender, RoutedEventArgs e) => JumpChapter(-1);
    private void OnNextChapterClick(object sender, RoutedEventArgs e) => JumpChapter(1);
    private void OnRepeatStartClick(object sender, RoutedEventArgs e) => SetRepeatStart();
    private void OnRepeatEndClick(object sender, RoutedEventArgs e) => SetRepeatEnd();
    private void OnRepeatClearClick(object sender, RoutedEventArgs e) => ClearRepeat();
    private void OnRepeatCycleClick(object sender, RoutedEventArgs e) => CycleRepeat();
    private void OnSubtitlesClick(object sender, RoutedEventArgs e) => _player.ToggleSubtitles();
    private void OnSubtitleTrackClick(object sender, RoutedEventArgs e) => _player.CycleSubtitleTrack();
    private void OnAudioTrackClick(object sender, RoutedEventArgs e) => _player.CycleAudioTrack();
    private void OnScreenshotClick(object sender, RoutedEventArgs e) => TakeScreenshot();
    private void OnFullscreenClick(object sender, RoutedEventArgs e) => ToggleFullscreen();

    /// <summary>
    /// Size tags are "fit" or a number in invariant form, such as "0.5" for half the video size;
    /// any other tag throws in double.Parse.
    /// </summary>
    private void OnSizeClick(object sender, RoutedEventArgs e)
        => SizeToVideo(TagOf(sender) == "fit" ? null : double.Parse(TagOf(sender), CultureInfo.InvariantCulture));

    private void OnPlaylistVisibleClick(object sender, RoutedEventArgs e)
    {
        // Layout toggles flip a setting and reapply the whole layout; they reach disk with the
        // settings saved at close.
        _settings.PlaylistVisible = !_settings.PlaylistVisible;
        ApplyLayout();
    }

    private void OnPlaylistPinnedClick(object sender, RoutedEventArgs e)
    {
        _settings.PlaylistPinned = !_settings.PlaylistPinned;
        ApplyLayout();
    }

    private void OnPlaylistDockClick(object sender, RoutedEventArgs e)
    {
        // The Tag must spell a PanelDock member; Enum.Parse throws otherwise.
        _settings.PlaylistDock = Enum.Parse<PanelDock>(TagOf(sender));
        ApplyLayout();
    }

    private void OnBarVisibleClick(object sender, RoutedEventArgs e)
    {
        _settings.BarVisible = !_settings.BarVisible;
        ApplyLayout();
    }

    private void OnBarPinnedClick(object sender, RoutedEventArgs e)
    {
        _settings.BarPinned = !_settings.BarPinned;
        ApplyLayout();
    }

    private void OnBarPlacementClick(object sender, RoutedEventArgs e)
    {
        // The Tag must spell a BarPlacement member, parsed the same way as the dock tags.
        _settings.BarPlacement = Enum.Parse<BarPlacement>(TagOf(sender));
        ApplyLayout();
    }
}
