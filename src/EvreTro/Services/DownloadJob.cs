using System.ComponentModel;
using System.Text.Json.Serialization;
using EvreTro.Localization;

namespace EvreTro.Services;

public enum DownloadState
{
    Queued,
    Preparing,
    Downloading,
    Processing,
    Paused,
    Failed,
    Cancelled,
    Completed
}

/// <summary>One entry of the download queue; persisted with System.Text.Json by <see cref="DownloadQueue"/>.</summary>
public sealed class DownloadJob : INotifyPropertyChanged
{
    private static readonly PropertyChangedEventArgs AllChanged = new(string.Empty);

    /// <summary>Stays the same across restarts: it names the job's partial files.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public DownloadOptions Options { get; init; } = new("", "", 0, false, false, false, "");
    public string Title { get; set; } = "";
    public DownloadState State { get; set; }
    public double Percent { get; set; }
    public string Detail { get; set; } = "";
    public string Error { get; set; } = "";
    public string Output { get; set; } = "";

    [JsonIgnore]
    public string StateText => L.T("DL_State_" + State);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Tells bindings that any property (and the localized state text) may have changed.</summary>
    public void Refresh() => PropertyChanged?.Invoke(this, AllChanged);
}
