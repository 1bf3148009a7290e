using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using EvreTro.Localization;

namespace EvreTro.Services;

/// <summary>
/// Serial FIFO queue for downloads. The queue state is persisted on every change so it
/// survives a restart; after shutdown an interrupted download can be resumed through
/// yt-dlp's continuation.
/// </summary>
public sealed class DownloadQueue
{
    private const int MaxStoredJobs = 100;

    public ObservableCollection<DownloadJob> Jobs { get; } = new();
    public event Action? Changed;

    public bool IsRunning => _active != null || HasPending;
    public bool HasPending => Jobs.Any(j => j.State is DownloadState.Queued or DownloadState.Preparing or DownloadState.Downloading);

    private readonly DownloadEngineInstaller _installer;
    private readonly string _path;
    private readonly SerialWorkQueue _persistence = new SerialWorkQueue();
    private Task _pump = Task.CompletedTask;
    private CancellationTokenSource? _activeCts;
    private DownloadJob? _active;
    private bool _stopping;
    private FileStream? _lease;
    private bool _stopped;

    public DownloadQueue(DownloadEngineInstaller installer, string? path = null)
    {
        _installer = installer;
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvreTro", "Downloader", "queue.json");
    }

    /// <summary>Creates the data directory, acquires the instance lease, and restores the snapshot.</summary>
    public async Task LoadAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        _lease = InstanceLease.TryAcquire(_path + ".lock");
        if (_lease == null) return;

        List<DownloadJob>? saved = null;
        if (File.Exists(_path))
        {
            try
            {
                var json = await File.ReadAllTextAsync(_path);
                saved = JsonSerializer.Deserialize<List<DownloadJob>>(json);
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                StartupLog.Append("downloads.restore", ex);
            }
        }
        foreach (var job in saved ?? new())
        {
            if (job.State is DownloadState.Preparing or DownloadState.Downloading)
            { job.State = DownloadState.Queued; job.Detail = ""; }
            Jobs.Add(job);
        }
        Start();
    }

    public DownloadJob Enqueue(DownloadOptions options, string title)
    {
        var job = new DownloadJob
        {
            Options = options with { Url = DownloadEngine.NormalizeUrl(options.Url) },
            Title = title
        };
        Jobs.Add(job);
        Save();
        Start();
        return job;
    }

    public void Pause(DownloadJob job)
    {
        if (job.State is not (DownloadState.Queued or DownloadState.Preparing or DownloadState.Downloading)) return;
        job.State = DownloadState.Paused;
        if (ReferenceEquals(_active, job)) _activeCts?.Cancel();
        job.Detail = "";
        Notify(job);
    }

    public void Resume(DownloadJob job)
    {
        if (job.State is not (DownloadState.Paused or DownloadState.Failed or DownloadState.Cancelled)) return;
        job.State = DownloadState.Queued;
        job.Error = "";
        Notify(job);
        Start();
    }

    public void Cancel(DownloadJob job)
    {
        if (job.State == DownloadState.Completed) return;
        job.State = DownloadState.Cancelled;
        if (ReferenceEquals(_active, job)) _activeCts?.Cancel();
        job.Detail = "";
        Notify(job);
    }

    public void ClearFinished()
    {
        foreach (var job in Jobs.Where(j => !ReferenceEquals(j, _active) &&
                                            j.State is DownloadState.Completed or DownloadState.Cancelled)
            .ToList())
        {
            Jobs.Remove(job);
            _persistence.Enqueue(() => DownloadEngine.RemovePartialFiles(job.Options, job.Id));
        }
        Save();
    }

    private void Start()
    {
        if (_stopping || !_pump.IsCompleted) return;
        _pump = PumpAsync();
    }

    private async Task PumpAsync()
    {
        // Every Notify->Save->Changed below is synchronous; yielding first keeps the
        // pump from running inside the caller that started it.
        await Task.Yield();
        while (true)
        {
            if (_stopping) break;
            var job = Jobs.FirstOrDefault(j => j.State == DownloadState.Queued);
            if (job == null) break;

            _active = job;
            using var cts = new CancellationTokenSource();
            _activeCts = cts;
            try
            {
                // The engine pair may not be installed yet: set it up first with visible state.
                job.State = DownloadState.Preparing;
                Notify(job);
                await _installer.EnsureAsync(
                    new Progress<double>(p =>
                    {
                        if (!ReferenceEquals(_active, job) || cts.IsCancellationRequested) return;
                        job.Detail = L.T("DL_SetupProgress", p.ToString("0"));
                        job.Refresh();
                    }),
                    cts.Token);
                cts.Token.ThrowIfCancellationRequested();

                job.State = DownloadState.Downloading;
                job.Detail = "";
                Notify(job);

                var engine = new DownloadEngine(_installer.ToolsPath);
                var progress = new Progress<DownloadProgress>(p =>
                {
                    // While the job is paused or cancelled all [download] lines must be ignored:
                    // after a pause the partial file is still on disk and yt-dlp reports
                    // 100% through it - without this guard sudden 100%/done flashes below
                    // the still standing Pause bar (Resume then starts exactly there).
                    if (!ReferenceEquals(_active, job) || job.State != DownloadState.Downloading) return;
                    job.Percent = p.Percent;
                    job.Detail = p.Detail;
                    job.Refresh();
                });

                job.Output = await engine.DownloadAsync(job.Options, job.Id, progress, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                job.Title = Path.GetFileNameWithoutExtension(job.Output);
                job.State = DownloadState.Completed;
                job.Percent = 100;
                job.Detail = "";
            }
            catch (OperationCanceledException)
            {
                // Pause or cancel: the state was already set by the user.
            }
            catch (Exception ex)
            {
                // A Pause or Cancel that arrives between two engine phases cancels the token but
                // this state cannot be distinguished from a connection error while processes run:
                // the state the user has set before never flips to Failed.
                if (job.State is DownloadState.Paused or DownloadState.Cancelled) continue;
                job.State = DownloadState.Failed;
                job.Error = ex.Message.StartsWith("DL_") ? L.T(ex.Message) : ex.Message;
                job.Detail = "";
            }
            finally
            {
                _activeCts = null;
                _active = null;
                Notify(job);
            }
        }
        Changed?.Invoke();
    }

    private void Notify(DownloadJob job)
    {
        job.Refresh();
        Save();
        Changed?.Invoke();
    }

    /// <summary>Serialized and atomic persistence on a background thread: a yt-dlp line burst
    /// must not be able to push UI input through two frames of synchronous I/O.</summary>
    private void Save()
    {
        if (_lease == null) return;
        var snapshot = JsonSerializer.Serialize(Jobs.TakeLast(MaxStoredJobs));
        _persistence.Enqueue(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            AtomicFile.WriteAllText(_path, snapshot);
        });
    }

    /// <summary>Process exit: stops the current file (the .part is kept so the next run can
    /// resume), waits for background persistence, and releases the instance lease.</summary>
    public async Task StopAsync()
    {
        if (_stopped) return;
        _stopping = true;
        foreach (var job in Jobs.Where(j => j.State is DownloadState.Queued or DownloadState.Preparing or DownloadState.Downloading))
        {
            job.State = DownloadState.Paused;
            job.Detail = "";
            job.Refresh();
        }
        _activeCts?.Cancel();
        await _pump;
        Save();
        await _persistence.Completion;
        _lease?.Dispose();
        _lease = null;
        _stopped = true;
    }
}
