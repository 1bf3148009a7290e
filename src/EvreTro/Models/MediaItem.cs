/*
 * Represents one media file in a bound list, with names taken from its path, an IsCurrent flag and
 * a thumbnail brush loaded on demand. EnsureThumbnail starts at most one load until
 * ReleaseThumbnail cancels it and clears the brush, so a row can drop its image and ask for it
 * again later. Both properties raise PropertyChanged only when their value actually changes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Media;
using EvreTro.Services;

namespace EvreTro.Models;

public sealed class MediaItem : INotifyPropertyChanged
{
    /// <summary>
    /// One event args instance per property is reused for every notification, so raising a change
    /// allocates nothing.
    /// </summary>
    private static readonly PropertyChangedEventArgs _isCurrentArgs =
        new(nameof(IsCurrent));
    private static readonly PropertyChangedEventArgs _thumbnailArgs =
        new(nameof(Thumbnail));

    private bool _isCurrent;
    private ImageBrush? _thumbnail;
    /// <summary>
    /// Stops repeat loads once one has started; only ReleaseThumbnail resets it.
    /// </summary>
    private bool _thumbnailRequested;
    private CancellationTokenSource? _thumbnailRequest;

    public string FilePath { get; }

    public string DisplayName { get; }

    public string FolderName { get; }

    public MediaItem(string filePath)
    {
        FilePath = filePath;
        DisplayName = Path.GetFileName(filePath);
        var dir = Path.GetDirectoryName(filePath);
        // Takes the last folder segment, e.g. C:\Videos\clip.mp4 gives Videos; when that segment
        // comes out empty, the next statement falls back to the whole directory string, or to
        // empty when there is no directory.
        FolderName = string.IsNullOrEmpty(dir) ? "" : Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar));
        if (string.IsNullOrEmpty(FolderName)) FolderName = dir ?? "";
    }

    public bool IsCurrent
    {
        get => _isCurrent;
        set
        {
            if (_isCurrent == value) return;
            _isCurrent = value;
            PropertyChanged?.Invoke(this, _isCurrentArgs);
        }
    }

    public ImageBrush? Thumbnail
    {
        get => _thumbnail;
        private set
        {
            if (ReferenceEquals(_thumbnail, value)) return;
            _thumbnail = value;
            PropertyChanged?.Invoke(this, _thumbnailArgs);
        }
    }

    public async void EnsureThumbnail()
    {
        if (_thumbnailRequested)
            return;

        _thumbnailRequested = true;
        var request = new CancellationTokenSource();
        _thumbnailRequest = request;
        try
        {
            var thumbnail = await ShellThumbnailService.GetAsync(FilePath, 184, 104, request.Token);
            // A release during the await must leave Thumbnail null, so a late result is dropped.
            if (!request.IsCancellationRequested)
                Thumbnail = thumbnail;
        }
        catch (OperationCanceledException)
        {
            // Virtualization can recycle the row while thumbnail extraction is in flight.
        }
        finally
        {
            // A release followed by a new EnsureThumbnail may have stored a newer request here, so
            // only our own is cleared.
            if (ReferenceEquals(_thumbnailRequest, request))
                _thumbnailRequest = null;
            request.Dispose();
        }
    }

    public void ReleaseThumbnail()
    {
        var request = _thumbnailRequest;
        _thumbnailRequest = null;
        request?.Cancel();
        _thumbnailRequested = false;
        Thumbnail = null;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public override string ToString() => DisplayName;
}
