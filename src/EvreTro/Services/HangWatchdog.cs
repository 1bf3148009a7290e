using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32.SafeHandles;

namespace EvreTro.Services;

/// <summary>
/// Detects a frozen UI thread. A sentinel posted via BeginInvoke(Send) is acknowledged
/// by the dispatcher; if no acknowledgment arrives within the threshold, the UI thread is
/// stalled and a minidump of the process plus a short log are written. Rate-limited and
/// count-capped so a recurring hang cannot fill the disk. Debugger usage suppresses dump writing.
/// </summary>
public sealed class HangWatchdog : IDisposable
{
    /// <summary>At most two dumps per run - enough to confirm or refute a recurring hang
    /// without a long-tailed disk footprint. MinInterval still spaces them: the cap bounds
    /// the count, not the frequency.</summary>
    public const int MaxDumps = 2;

    // MiniDumpWithDataSegs | MiniDumpWithHandleData | MiniDumpWithUnloadedModules |
    // MiniDumpWithPrivateReadWriteMemory | MiniDumpWithFullMemoryInfo | MiniDumpWithThreadInfo |
    // MiniDumpIgnoreInaccessibleMemory | MiniDumpWithTokenInformation
    private const int DumpType = 0x61A25;
    /// <summary>
    /// Minimum spacing between two dumps, measured on the TickCount64 clock.
    /// </summary>
    private static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(5);

    private readonly Dispatcher _dispatcher;
    private readonly TimeSpan _threshold;
    private readonly string _dumpDir;
    private readonly Action<string> _onDumpWritten;
    private Thread? _thread;
    /// <summary>
    /// Volatile so that a Dispose call on another thread is seen by the loop.
    /// </summary>
    private volatile bool _running;
    private long _lastBeatTicks;
    private int _beatPending;
    private int _dumpsWritten;
    /// <summary>
    /// Starting at minus MinInterval lets the first hang dump immediately, because now - (-300000)
    /// &gt;= 300000 for any tick count.
    /// </summary>
    private long _lastDumpTicks = -(long)MinInterval.TotalMilliseconds;

    public HangWatchdog(Dispatcher dispatcher, TimeSpan threshold, string dumpDir, Action<string> onDumpWritten)
    {
        _dispatcher = dispatcher;
        _threshold = threshold;
        _dumpDir = dumpDir;
        _onDumpWritten = onDumpWritten;
    }

    public static string DefaultDumpDir() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvreTro", "hangdumps");

    public void Start()
    {
        if (_running) return;
        _running = true;
        // Without this reset the first tick would measure the stall from zero and report the whole
        // system uptime.
        _lastBeatTicks = Environment.TickCount64;
        // A background thread does not keep the process alive on exit.
        _thread = new Thread(Loop) { IsBackground = true, Name = "ui-watchdog", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    private void Loop()
    {
        long lastWake = Environment.TickCount64;
        while (_running)
        {
            // Polling every 500 ms means a hang is noticed within about the threshold plus 500 ms.
            Thread.Sleep(500);
            var now = Environment.TickCount64;
            // If this thread itself was delayed by a scheduling gap (machine suspend,
            // comparable with a wall-clock jump over the threshold), the dispatcher just had
            // no chance to run the sentinel - that is not a hang.
            if (now - lastWake > _threshold.TotalMilliseconds)
                Volatile.Write(ref _lastBeatTicks, now);
            lastWake = now;

            // Only one sentinel is in flight at a time. Otherwise a frozen dispatcher would
            // collect a new queued item every tick.
            if (Interlocked.CompareExchange(ref _beatPending, 1, 0) == 0)
            {
                try
                {
                    _dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                    {
                        Volatile.Write(ref _lastBeatTicks, Environment.TickCount64);
                        Volatile.Write(ref _beatPending, 0);
                    }));
                }
                catch
                {
                    // The pending flag is cleared when the post fails, so the next tick tries
                    // again.
                    Volatile.Write(ref _beatPending, 0);
                }
            }

            var stalled = now - Volatile.Read(ref _lastBeatTicks);
            if (stalled < _threshold.TotalMilliseconds) continue;
            if (Debugger.IsAttached) continue;
            // _dumpsWritten and _lastDumpTicks are touched only on this thread, so they need no
            // interlocking.
            if (_dumpsWritten >= MaxDumps) continue;
            if (now - _lastDumpTicks < MinInterval.TotalMilliseconds) continue;

            // Claim the interval and the cap up front: a write that fails (for example disk full)
            // must not let the next 500 ms tick rewrite a dump on top of another failed attempt.
            _lastDumpTicks = now;
            _dumpsWritten++;

            var path = TryWriteDump(stalled);
            if (path != null)
            {
                try
                {
                    // The callback is posted at Background priority and only runs once the UI
                    // thread has recovered.
                    _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => _onDumpWritten(path)));
                }
                catch
                {
                    // Dispatcher already shut down.
                }
            }
        }
    }

    private string? TryWriteDump(long stalledMs)
    {
        try
        {
            Directory.CreateDirectory(_dumpDir);
            Prune();
            // The timestamp has one-second resolution. MinInterval keeps two dumps from sharing a
            // name.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var dmp = Path.Combine(_dumpDir, $"hang-{stamp}.dmp");

            using (var process = Process.GetCurrentProcess())
            using (var fs = new FileStream(dmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                if (!MiniDumpWriteDump(process.Handle, (uint)process.Id, fs.SafeFileHandle, DumpType, 0, 0, 0))
                    throw new InvalidOperationException($"MiniDumpWriteDump failed ({Marshal.GetLastWin32Error()})");
            }

            // The log shares the dump's base name, so Prune can delete the pair together.
            File.WriteAllText(Path.ChangeExtension(dmp, ".txt"),
                $"EvreTro UI thread unresponsive for {stalledMs} ms\r\n" +
                $"time: {DateTime.Now:O}\r\n" +
                $"version: {typeof(HangWatchdog).Assembly.GetName().Version}\r\n" +
                $"os: {Environment.OSVersion}\r\n" +
                $"threshold: {_threshold.TotalMilliseconds} ms\r\n");
            return dmp;
        }
        catch
        {
            // A hang watchdog must never crash the app it is supposed to observe.
            return null;
        }
    }

    private void Prune()
    {
        try
        {
            // Keeps the newest MaxDumps - 1 files, so with MaxDumps = 2 one old dump remains
            // beside the one about to be written.
            foreach (var f in new DirectoryInfo(_dumpDir).GetFiles("hang-*.dmp")
                         .OrderByDescending(f => f.LastWriteTimeUtc)
                         .Skip(MaxDumps - 1))
            {
                try { f.Delete(); } catch { /* in use; try next round */ }
                try { File.Delete(Path.ChangeExtension(f.FullName, ".txt")); } catch { }
            }
        }
        catch
        {
            // Cleanup is best-effort.
        }
    }

    [DllImport("dbghelp.dll", SetLastError = true)]
    private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, SafeFileHandle hFile,
        int dumpType, IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

    /// <summary>
    /// This only clears the flag. The thread exits after its current sleep, up to 500 ms later, and
    /// is not joined.
    /// </summary>
    public void Dispose() => _running = false;
}
