/*
 * Saved playback position and optional repeat range, in milliseconds, under a key, with update
 * time.
 */
namespace EvreTro.Models;

public sealed class ResumeEntry
{
    public string Key { get; set; } = "";
    public long PositionMs { get; set; }

    public long? RepeatStartMs { get; set; }
    public long? RepeatEndMs { get; set; }

    public long UpdatedUnixMs { get; set; }
}
