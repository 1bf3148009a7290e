/*
 * Declares the libmpv client calls and the C structures they hand back, as cdecl P/Invoke
 * signatures with names and values marshalled as UTF-8 strings. The context pointer from
 * mpv_create is the first argument to every other call and is released by mpv_terminate_destroy.
 * Events arrive from mpv_wait_event as an MpvEvent, and for property changes its Data is read as
 * an MpvEventProperty. The enum values cross the boundary as plain integers, so each one must
 * equal its C constant.
 */
using System.Runtime.InteropServices;

namespace EvreTro.Services.Mpv;

/// <summary>The libmpv client API functions (mpv/client.h) that <see cref="MediaPlayerService"/> calls.</summary>
internal static class MpvInterop
{
    /// <summary>
    /// The library is loaded by file name at the first call, so libmpv-2.dll must sit where the
    /// Windows loader searches, such as the app folder.
    /// </summary>
    private const string Lib = "libmpv-2.dll";

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr mpv_create();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_initialize(IntPtr ctx);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_terminate_destroy(IntPtr ctx);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_set_option_string(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_set_property_string(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    /// <summary>
    /// data points to a value of the given format: an int for Flag, a long for Int64 and a double
    /// for Double.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_set_property(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, MpvFormat format, IntPtr data);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_get_property(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, MpvFormat format, IntPtr data);

    /// <summary>Returns a string that must be released with <see cref="mpv_free"/>, or zero.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr mpv_get_property_string(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_free(IntPtr data);

    /// <summary>
    /// The replyUserdata given here comes back as the ReplyUserdata of each PropertyChange event,
    /// so one number can tell observed properties apart.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_observe_property(IntPtr ctx, ulong replyUserdata,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, MpvFormat format);

    /// <param name="args">A null-terminated array of UTF-8 strings.</param>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_command_async(IntPtr ctx, ulong replyUserdata, IntPtr args);

    /// <summary>Returns a pointer to an <see cref="MpvEvent"/> owned by mpv (valid until the next call).</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr mpv_wait_event(IntPtr ctx, double timeout);

    /// <summary>
    /// Makes an mpv_wait_event call that is blocked on another thread return before its timeout.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_wakeup(IntPtr ctx);
}

/// <summary>mpv_format (only the formats used here).</summary>
internal enum MpvFormat
{
    Flag = 3,
    Int64 = 4,
    Double = 5
}

/// <summary>mpv_event_id (only the events handled here).</summary>
internal enum MpvEventId
{
    Shutdown = 1,
    CommandReply = 5,
    EndFile = 7,
    FileLoaded = 8,
    PlaybackRestart = 21,
    PropertyChange = 22
}

/// <summary>mpv_end_file_reason (only the reasons handled here).</summary>
internal enum MpvEndFileReason
{
    Eof = 0,
    Stop = 2,
    Error = 4
}

/// <summary>struct mpv_event.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MpvEvent
{
    /// <summary>
    /// Field order and types mirror the C struct, so on 64-bit the fields take 4 + 4 + 8 + 8 = 24
    /// bytes with no padding.
    /// </summary>
    public MpvEventId EventId;
    public int Error;
    public ulong ReplyUserdata;
    public IntPtr Data;
}

/// <summary>struct mpv_event_property.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MpvEventProperty
{
    /// <summary>
    /// Name is a UTF-8 C string owned by mpv. On 64-bit, Format is followed by 4 bytes of padding,
    /// so Data starts at offset 16.
    /// </summary>
    public IntPtr Name;
    public MpvFormat Format;
    public IntPtr Data;
}
