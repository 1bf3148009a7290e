/*
 * Formats a TimeSpan as mm:ss, or hh:mm:ss from one hour, clamping negatives to zero.
 */
using System;

namespace EvreTro.Services;

public static class TimeFormat
{
    public static string Format(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}"
            : $"{t.Minutes:D2}:{t.Seconds:D2}";
    }
}
