/*
 * Runs a download window where a URL can be inspected for its title, duration and available
 * heights, and Add turns the form into DownloadOptions queued on a DownloadQueue whose Jobs
 * collection is bound to the list. An inspect or an engine update is a tool operation, tracked by
 * _operation and _operationDone and linked to the window-wide _lifetime token. Analyze and Add
 * stay disabled until the queue has loaded. Closing only hides the window; ShutdownAsync does the
 * real teardown: it cancels work, waits for the queue and any operation, then closes.
 */
using EvreTro.Localization;
using EvreTro.Services;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EvreTro;

public partial class DownloadWindow
{
    private readonly DownloadEngineInstaller _installer;
    private readonly DownloadQueue _queue;
    /// <summary>
    /// Cancelled once, in ShutdownAsync; each operation source is linked to it, so shutdown also
    /// cancels a running inspect or update.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Set by BeginOperation and cleared by EndOperation; the guards and RefreshActions use it as
    /// the busy flag.
    /// </summary>
    private CancellationTokenSource? _operation;
    private bool _shutdown;
    private bool _loaded;
    private bool _loadStarted;
    /// <summary>
    /// Shared with ShutdownAsync so a load already in progress is awaited rather than started
    /// twice; reset to null after a failed load so it can be retried.
    /// </summary>
    private Task? _loadTask;
    /// <summary>
    /// Completed by EndOperation so ShutdownAsync can wait until the last operation's finally block
    /// has run.
    /// </summary>
    private TaskCompletionSource? _operationDone;
    private VideoInfo? _video;
    /// <summary>
    /// Normalized URL that _video belongs to; both are cleared on every edit of the URL box.
    /// </summary>
    private string _inspectedUrl = "";
    public bool HasPending => _queue.HasPending || _operation is not null;


    public DownloadWindow() : this(new DownloadEngineInstaller(null), null)
    {
    }

    public DownloadWindow(DownloadEngineInstaller installer, string? queuePath)
    {
        _installer = installer;
        InitializeComponent();
        // Created after InitializeComponent, so RefreshActions calls made during initialization
        // see _queue null and return early.
        _queue = new DownloadQueue(_installer, queuePath);
        JobsBox.ItemsSource = _queue.Jobs;
        _queue.Changed += RefreshActions;
        FolderBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "EVRETRO");
        SetQualities([2160, 1440, 1080, 720, 480, 360]);
        Loaded += OnLoaded;
        // Retries the load when the window is shown again after a failed load cleared
        // _loadStarted; the flags prevent a second concurrent load.
        IsVisibleChanged += (_, _) => { if (IsVisible && !_loaded && !_loadStarted && !_shutdown) OnLoaded(this, new RoutedEventArgs()); };
        Closing += OnClosing;
        ThemeService.ThemeChanged += OnThemeChanged;
        // Unsubscribes from the static ThemeChanged event so it no longer references this window.
        Closed += (_, _) => ThemeService.ThemeChanged -= OnThemeChanged;
        _queue.Jobs.CollectionChanged += (_, _) => UpdateQueueSummary();
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
        RefreshActions();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The window handle exists only from this point; earlier ApplyTitleBarTheme calls return
        // at the zero-handle check.
        ApplyTitleBarTheme();
    }

    private void OnThemeChanged(object? sender, EventArgs e) => ApplyTitleBarTheme();

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    private void ApplyTitleBarTheme()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        int dark = ThemeService.Current.IsDark ? 1 : 0;
        // Passes a 4-byte int flag, 1 for dark and 0 for light, to attribute 20, and retries with
        // attribute 19 when the first call returns a nonzero result.
        if (DwmSetWindowAttribute(hwnd, 20, ref dark, 4) != 0) DwmSetWindowAttribute(hwnd, 19, ref dark, 4);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_loadStarted) return;

        _loadStarted = true;
        // Stays disabled until loading ends; RefreshActions in the finally block re-enables it
        // from _loaded.
        AddButton.IsEnabled = false;

        try
        {
            await (_loadTask ??= _queue.LoadAsync());
            _loaded = true;
        }
        catch (Exception ex)
        {
            ShowError(ex);
            // Clearing both flags lets a later visibility change start a fresh load.
            _loadStarted = false;
            _loadTask = null;
        }
        finally
        {
            RefreshActions();
        }
    }

    private void SetQualities(IEnumerable<int> heights)
    {
        // Keeps the current height across rebuilds, defaulting to 1080 when nothing is selected.
        int selected = QualityBox.SelectedValue is int value ? value : 1080;

        // Best (height 0) comes first, then distinct heights in descending order; for example,
        // [720, 1080, 720] gives Best, 1080p, 720p.
        QualityBox.ItemsSource = new[] { new QualityOption(0, L.T("DL_Best")) }
            .Concat(heights.Distinct().OrderByDescending(x => x).Select(x => new QualityOption(x, x + "p")))
            .ToList();

        QualityBox.SelectedValue = selected;

        // When the kept height is not in the new list, selection falls back to Best; for example,
        // 1440 selected with a video offering 1080 and 720 gives Best.
        if (QualityBox.SelectedIndex < 0)
            QualityBox.SelectedIndex = 0;
    }

    private void OnCultureChanged(object? sender, EventArgs e)
    {
        // Rebuilding relabels the Best entry in the new culture.
        SetQualities(_video?.Heights ?? [2160, 1440, 1080, 720, 480, 360]);
        foreach (var job in _queue.Jobs) job.Refresh();
        RefreshActions();
    }

    private void OnUrlChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        _video = null;
        _inspectedUrl = "";

        // These elements may not be assigned yet if TextChanged fires while InitializeComponent is
        // still running.
        if (VideoTitle is not null)
            VideoTitle.Text = "";

        if (VideoCard is not null)
            VideoCard.Visibility = Visibility.Collapsed;
    }

    private async void OnUrlKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
            return;

        e.Handled = true;
        await AnalyzeAsync();
    }

    private async void OnAnalyzeClick(object sender, RoutedEventArgs e)
        => await AnalyzeAsync();

    private async Task AnalyzeAsync()
    {
        if (_operation is not null || !_loaded)
            return;

        try
        {
            // Normalization runs before BeginOperation, so an invalid URL is reported through
            // ShowError without starting an operation.
            string url = DownloadEngine.NormalizeUrl(UrlBox.Text);
            BeginOperation();

            MessageText.Text = L.T("DL_Analyzing");
            await _installer.EnsureAsync(SetupProgress(), _operation!.Token);

            var tools = new DownloadEngine(_installer.ToolsPath);
            var info = await tools.InspectAsync(url, _operation!.Token);

            // The result is applied only if the box still holds the same URL, so text edited
            // during the inspection does not receive another video's info.
            if (DownloadEngine.NormalizeUrl(UrlBox.Text) == url)
            {
                _video = info;
                _inspectedUrl = url;
                // A duration of 3725 seconds appends " · 01:02:05".
                VideoTitle.Text = info.Title + (info.Duration > 0 ? " · " + TimeSpan.FromSeconds(info.Duration).ToString(@"hh\:mm\:ss") : "");

                VideoCard.Visibility = Visibility.Visible;

                // An empty height list leaves the current choices in place.
                if (info.Heights.Count > 0)
                    SetQualities(info.Heights);
            }

            MessageText.Text = "";
        }
        catch (OperationCanceledException)
        {
            MessageText.Text = L.T("DL_Cancelled");
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
        finally
        {
            EndOperation();
        }
    }

    private IProgress<double> SetupProgress() => new Progress<double>(p =>
    {
        // Progress posts its callback asynchronously, so reports that arrive after the operation
        // ended or after shutdown began are dropped.
        if (!_shutdown && _operation is not null)
            MessageText.Text = L.T("DL_SetupProgress", p.ToString("0"));
    });

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        if (!_loaded || _operation is not null) return;

        try
        {
            string url = DownloadEngine.NormalizeUrl(UrlBox.Text);

            bool playlist = PlaylistCheck.IsChecked == true;
            if (playlist && !DownloadEngine.ValidRange(RangeBox.Text))
                throw new ArgumentException("DL_InvalidRange");

            var options = new DownloadOptions(
                url,
                FolderBox.Text,
                QualityBox.SelectedValue is int height ? height : 1080,
                AudioCheck.IsChecked == true,
                SubtitleCheck.IsChecked == true,
                playlist,
                RangeBox.Text);

            // The inspected title is used only when it belongs to this exact URL; otherwise the
            // URL itself serves as the title.
            string title = _inspectedUrl == url && _video is not null ? _video.Title : url;
            var job = _queue.Enqueue(options, title);
            JobsBox.SelectedItem = job;
            MessageText.Text = "";
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = L.T("DL_Folder"),
            AddToRecent = false,
            InitialDirectory = FolderBox.Text
        };
        if (dialog.ShowDialog(this) == true) FolderBox.Text = dialog.FolderName;
    }

    private void OnAudioChanged(object sender, RoutedEventArgs e)
    {
        if (QualityBox is null || SubtitleCheck is null) return;
        // Audio-only disables both the quality and subtitle choices.
        QualityBox.IsEnabled = AudioCheck.IsChecked != true;
        SubtitleCheck.IsEnabled = AudioCheck.IsChecked != true;
    }

    private void BeginOperation()
    {
        _operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Asynchronous continuations keep ShutdownAsync's await from resuming inline inside
        // EndOperation.
        _operationDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        RefreshActions();
    }

    private void EndOperation()
    {
        _operation?.Dispose();
        _operation = null;
        _operationDone?.TrySetResult();
        RefreshActions();
    }

    private async void OnUpdateClick(object sender, RoutedEventArgs e)
    {
        // Updating is refused while any job is pending.
        if (_operation is not null || _queue.HasPending) return;
        BeginOperation();

        try
        {
            string version = await _installer.UpdateAsync(SetupProgress(), _operation!.Token);
            MessageText.Text = L.T("DL_Updated", version);
        }
        catch (OperationCanceledException) { MessageText.Text = L.T("DL_Cancelled"); }
        catch (Exception ex) { ShowError(ex); }
        finally { EndOperation(); }
    }

    /// <summary>
    /// Cancels only the tool operation, not queued downloads.
    /// </summary>
    private void OnStopToolClick(object sender, RoutedEventArgs e) => _operation?.Cancel();
    private DownloadJob? Selected => JobsBox.SelectedItem as DownloadJob;
    private void OnPauseClick(object sender, RoutedEventArgs e) { if (Selected is { } job) _queue.Pause(job); }
    private void OnResumeClick(object sender, RoutedEventArgs e) { if (Selected is { } job) _queue.Resume(job); }
    private void OnCancelClick(object sender, RoutedEventArgs e) { if (Selected is { } job) _queue.Cancel(job); }
    private void OnClearClick(object sender, RoutedEventArgs e) => _queue.ClearFinished();
    private void OnJobSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => RefreshActions();

    private void OnPlayClick(object sender, RoutedEventArgs e)
    {
        // Plays only completed jobs whose output file still exists.
        if (Selected is { State: DownloadState.Completed } job && File.Exists(job.Output))
            PlayRequested?.Invoke(job.Output);
    }

    private void OnOpenFolderClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Uses the selected job's folder, or else the folder box; the folder is created first
            // so Explorer opens an existing path.
            string folder = Selected?.Options.Folder ?? FolderBox.Text;
            Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = false,
                ArgumentList = { Path.GetFullPath(folder) }
            });
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private void RefreshActions()
    {
        if (_queue is null) return;

        AnalyzeButton.IsEnabled = _loaded && _operation is null;
        AddButton.IsEnabled = _loaded && _operation is null;
        UpdateButton.IsEnabled = _loaded && _operation is null && !_queue.HasPending && !_queue.IsRunning;
        StopToolButton.Visibility = _operation is null ? Visibility.Collapsed : Visibility.Visible;
        EngineNotice.Visibility = _installer.IsInstalled ? Visibility.Collapsed : Visibility.Visible;

        var state = Selected?.State;

        PauseButton.IsEnabled = state is DownloadState.Queued or DownloadState.Downloading or DownloadState.Processing;
        // Resume is also blocked while a tool operation runs.
        ResumeButton.IsEnabled = _operation is null && (state is DownloadState.Paused or DownloadState.Cancelled or DownloadState.Failed);
        CancelButton.IsEnabled = state is DownloadState.Queued or DownloadState.Downloading or DownloadState.Processing or DownloadState.Paused or DownloadState.Failed;
        PlayButton.IsEnabled = state is DownloadState.Completed;

        UpdateQueueSummary();
    }

    private void UpdateQueueSummary()
    {
        QueueCount.Text = _queue.Jobs.Count.ToString();
        QueueEmpty.Visibility = _queue.Jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowError(Exception ex)
        => MessageText.Text = ex.Message.StartsWith("DL_") ? L.T(ex.Message) : ex.Message;

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_shutdown) return;

        // Closing by the user only hides the window, so the queue and its jobs continue until
        // ShutdownAsync.
        e.Cancel = true;
        Hide();
    }

    public async Task ShutdownAsync()
    {
        _shutdown = true;
        _lifetime.Cancel();
        _operation?.Cancel();
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;

        try
        {
            // Makes sure the queue is loaded before it is stopped; IO and permission errors are
            // ignored so that shutdown continues, while other exceptions propagate.
            await (_loadTask ??= _queue.LoadAsync());
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        await _queue.StopAsync();
        if (_operationDone is not null) await _operationDone.Task;
        _lifetime.Dispose();
        // With _shutdown set, OnClosing lets this close go through.
        Close();
    }

    public event Action<string>? PlayRequested;

    public sealed record QualityOption(int Height, string Label)
    {
        /// <summary>
        /// The combo box displays Label through ToString.
        /// </summary>
        public override string ToString() => Label;
    }
}
