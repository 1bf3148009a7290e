using System;

namespace EvreTro.Models;

/// <summary>
/// A repeatable A→B video segment. A segment may be only partially defined:
/// <c>Start</c> set with <c>End</c> null means "set A, waiting for you to press
/// B at the current position" — <see cref="IsActive"/> only once both are set
/// (and at least <see cref="MinDuration"/> apart).
/// </summary>
public sealed class RepeatSegment
{
    /// <summary>Segments shorter than this are treated as "not set" (jitter filter).</summary>
    public static readonly TimeSpan MinDuration = TimeSpan.FromMilliseconds(500);

    public TimeSpan? Start { get; private set; }
    public TimeSpan? End { get; private set; }

    public bool HasStart => Start.HasValue;
    public bool HasEnd => End.HasValue;
    public bool IsActive => Start.HasValue && End.HasValue && End.Value - Start.Value >= MinDuration;

    public void SetStart(TimeSpan time)
    {
        Start = time < TimeSpan.Zero ? TimeSpan.Zero : time;
        End = null;
    }

    /// <summary>
    /// Keeps the current End (if set) and only moves Start. Returns false (and
    /// leaves Start untouched) if that would leave less than MinDuration between
    /// Start and End — the core A/B commands use this so a quick accidental press
    /// never destroys a previously complete pair.
    /// </summary>
    public bool TryMoveStart(TimeSpan time)
    {
        if (time < TimeSpan.Zero) time = TimeSpan.Zero;
        if (End.HasValue && End.Value - time < MinDuration)
            return false;
        Start = time;
        return true;
    }

    /// <summary>
    /// Sets End only. Returns false (and leaves End untouched) if Start is unset
    /// or the new time would leave less than MinDuration.
    /// </summary>
    public bool TrySetEnd(TimeSpan time)
    {
        if (!Start.HasValue || time - Start.Value < MinDuration)
            return false;
        End = time;
        return true;
    }

    public void Clear()
    {
        Start = null;
        End = null;
    }
}
