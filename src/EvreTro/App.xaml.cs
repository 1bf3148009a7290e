/*
 * Starts the WPF player: it sets the taskbar identity, hooks unhandled-exception reporting, loads
 * settings, picks the UI language, then shows the main window and hands it the command-line files.
 * When single-window mode is on, a named mutex decides which process is primary. A later process
 * sends its arguments as a JSON string array over a per-user named pipe and exits if the send
 * succeeds. The primary runs a background loop that accepts one connection at a time and posts the
 * received files to the window's dispatcher. The mutex, cancellation source and listener task are
 * shared state guarded by _singleInstanceLock, and ConfigureSingleInstance can start or stop the
 * listener while the app runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shell;
using System.Windows.Threading;
using EvreTro.Localization;
using EvreTro.Models;
using EvreTro.Services;
using Microsoft.Win32;

namespace EvreTro;

public partial class App : Application
{
    private const string AppUserModelId = "BLUE.EvreTro";
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\EvreTro.SingleInstance";
    /// <summary>
    /// Cap on characters accepted from one pipe connection, 65536; ReadBoundedAsync returns null
    /// once more than this arrive.
    /// </summary>
    private const int MaxPipePayloadChars = 0x10000;

    // Per-user pipe name (distinct per Windows SID) so one Windows account's instance does not collide with another's.
    private static readonly string SingleInstancePipeName =
        @"EvreTro.SingleInstance." + (WindowsIdentity.GetCurrent().User?.Value ?? "nosid");
    /// <summary>
    /// Neither side writes a BOM, and the reader does not detect one, so a BOM would otherwise end
    /// up inside the JSON text.
    /// </summary>
    private static readonly Encoding PipeEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Non-null only while this process owns the single-instance mutex; OnStartup checks it to
    /// decide whether to start the listener.
    /// </summary>
    private Mutex? _singleInstanceMutex;
    private readonly object _singleInstanceLock = new();
    /// <summary>
    /// Non-null means the listener is running; StartSingleInstanceServer uses it as the guard
    /// against starting a second loop.
    /// </summary>
    private CancellationTokenSource? _singleInstanceCts;
    private Task? _singleInstanceTask;
    private const string LanguageRegKey = @"Software\EvreTro";
    /// <summary>
    /// Set after the first dispatcher error is shown, so later errors are swallowed without another
    /// message box.
    /// </summary>
    private bool _unhandledReported;

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception, which OnStartup catches and
    /// ignores.
    /// </summary>
    [DllImport("shell32.dll", PreserveSig = false)]
    private static extern void SetCurrentProcessExplicitAppUserModelID(
        [MarshalAs(UnmanagedType.LPWStr)] string appId);

    protected override void OnStartup(StartupEventArgs e)
    {
        // Must be set before the first window; otherwise the taskbar shows the host icon and releases pins.
        try
        {
            SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
        }
        catch
        {
        }

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        var settings = new SettingsService().Load();
        ApplyStartupLanguage(settings);

        // The mutex is only tried in single-window mode, and arguments are only sent when it is
        // already taken. If sending fails, startup goes on as an ordinary window that does not own
        // the mutex, so no listener starts.
        if (settings.SingleWindowMode && !TryAcquireSingleInstanceMutex()
            && SendArgsToPrimary(e.Args))
        {
            Shutdown();
            return;
        }

        base.OnStartup(e);

        // Pin tasks only - Recent/Frequent show up as fake history for a media window.
        var jump = new JumpList
        {
            ShowRecentCategory = false,
            ShowFrequentCategory = false
        };
        JumpList.SetJumpList(this, jump);
        jump.Apply();

        MainWindow window;
        try
        {
            // Engine load failures surface here as one of the three filtered exception types; they
            // are reported and the process exits with code 1.
            window = new MainWindow(settings);
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or InvalidOperationException)
        {
            MessageBox.Show(
                L.T("App_EngineLoadFailed", ex.Message),
                "EvreTro", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        MainWindow = window;
        window.Show();
        window.OpenExternalFiles(e.Args);

        // Only the process that acquired the mutex in TryAcquireSingleInstanceMutex listens for
        // forwarded arguments.
        if (_singleInstanceMutex != null)
        {
            StartSingleInstanceServer(window);
        }
    }

    /// <summary>
    /// Priority is the saved setting first, then the installer's registry marker, then the OS UI
    /// culture.
    /// </summary>
    private static void ApplyStartupLanguage(PlayerSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.Language))
        {
            LocalizationManager.Instance.SetCulture(settings.Language);
            return;
        }

        // First launch after install: pick up the language the user chose on the setup's language step.
        var marker = ReadInstallLanguageMarker();
        if (!string.IsNullOrWhiteSpace(marker))
        {
            var resolved = LocalizationManager.ResolveSupportedCode(marker);
            LocalizationManager.Instance.SetCulture(resolved);
            settings.Language = resolved;
            // A failed save is ignored but the marker is still cleared, so the next launch would
            // fall back to the OS culture.
            try { new SettingsService().Save(settings); } catch { }
            ClearInstallLanguageMarker();
            return;
        }

        // Delegates to ResolveSupportedCode, which already maps unsupported codes to English.
        LocalizationManager.Instance.SetCulture(System.Globalization.CultureInfo.CurrentUICulture.Name);
    }

    private static string? ReadInstallLanguageMarker()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(LanguageRegKey);
            return key?.GetValue("Language") as string;
        }
        catch
        {
            return null;
        }
    }

    private static void ClearInstallLanguageMarker()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(LanguageRegKey, writable: true);
            key?.DeleteValue("Language", throwOnMissingValue: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Marking the exception handled keeps the app running; only the first one in the process
    /// lifetime gets a message box.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;
        if (_unhandledReported)
        {
            return;
        }

        _unhandledReported = true;
        MessageBox.Show(
            L.T("App_UnexpectedError", e.Exception.Message),
            "EvreTro", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Unlike the dispatcher handler, this one cannot mark the exception handled and shows a box
    /// for every exception object.
    /// </summary>
    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            MessageBox.Show(
                L.T("App_FatalError", ex.Message),
                "EvreTro", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cancels the listener and releases the mutex so a later launch can become primary.
        StopSingleInstanceServer();
        base.OnExit(e);
    }

    /// <summary>Toggles the single-window listener on demand (settings toggle) without a restart.</summary>
    public bool ConfigureSingleInstance(bool enabled, MainWindow window)
    {
        lock (_singleInstanceLock)
        {
            // Disabling also releases the mutex, so the next launch starts its own window instead
            // of forwarding here.
            if (!enabled)
            {
                StopSingleInstanceServerCore();
                return true;
            }

            // When the mutex is already owned, this only (re)starts the listener, which is a no-op
            // if it is already running.
            if (_singleInstanceMutex is null && !TryAcquireSingleInstanceMutex())
            {
                return false; // Another instance already owns the single window.
            }

            StartSingleInstanceServer(window);
            return true;
        }
    }

    private bool TryAcquireSingleInstanceMutex()
    {
        try
        {
            // createdNew is false when another process holds the name; that handle is disposed so
            // this process does not keep the mutex alive.
            _singleInstanceMutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out var createdNew);
            if (createdNew)
            {
                return true;
            }

            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            return false;
        }
        catch
        {
            _singleInstanceMutex = null;
            return false;
        }
    }

    private void StartSingleInstanceServer(MainWindow window)
    {
        CancellationTokenSource cts;
        lock (_singleInstanceLock)
        {
            if (_singleInstanceCts != null)
            {
                return;
            }

            cts = new CancellationTokenSource();
            _singleInstanceCts = cts;
            // The token comes from the local cts, so the loop keeps its token after
            // StopSingleInstanceServerCore clears the field.
            _singleInstanceTask = Task.Run(() => RunSingleInstanceServerAsync(window, cts.Token));
        }
    }

    /// <summary>
    /// Each pass creates one pipe instance, waits for a client, reads with a deadline, decodes and
    /// posts the arguments. Unexpected errors pause 100 ms before retrying so a persistent failure
    /// does not spin.
    /// </summary>
    private async Task RunSingleInstanceServerAsync(MainWindow window, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var server = CreateSecuredServer();
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);

                using var reader = new StreamReader(server, PipeEncoding, detectEncodingFromByteOrderMarks: false, 4096, leaveOpen: true);
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The linked source gives each connection 2 seconds to finish writing while still
                // honouring shutdown.
                readCts.CancelAfter(TimeSpan.FromSeconds(2));
                var payload = await ReadBoundedAsync(reader, readCts.Token).ConfigureAwait(false);
                if (payload is null)
                {
                    continue; // Oversized or stalled: drop this connection.
                }
                // Malformed JSON throws and goes to the generic catch; a literal JSON null becomes
                // an empty array.
                var args = JsonSerializer.Deserialize<string[]>(payload) ?? Array.Empty<string>();

                // BeginInvoke moves the call onto the UI thread without waiting, so the loop
                // returns at once to accept the next client.
                _ = window.Dispatcher.BeginInvoke(new Action(() => window.OpenExternalFiles(args)));
            }
            // Cancellation by StopSingleInstanceServer is expected; a waiter canceled mid-teardown may surface its
            // ObjectDisposedException on its own frame rather than as cancellation, so exit quietly for that too.
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (OperationCanceledException)
            {
                // Read timeout: loop around and accept the next connection.
            }
            catch (ObjectDisposedException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                try { await Task.Delay(100, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Grants full control only to the current user's SID. With one server instance and inbound
    /// direction, this process is the only listener and only reads.
    /// </summary>
    private static NamedPipeServerStream CreateSecuredServer()
    {
        var security = new PipeSecurity();
        var sid = WindowsIdentity.GetCurrent().User;
        if (sid != null)
        {
            security.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        }

        return NamedPipeServerStreamAcl.Create(
            SingleInstancePipeName,
            PipeDirection.In,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            pipeSecurity: security);
    }

    /// <summary>
    /// Reads until the client closes the pipe. The buffer is one larger than the cap so overflow is
    /// detectable: exactly 65536 chars leaves one free slot, the next read returns 0, and the text
    /// is returned; 70000 chars fill all 65537 slots and the result is null.
    /// </summary>
    private static async Task<string?> ReadBoundedAsync(StreamReader reader, CancellationToken token)
    {
        var buf = new char[MaxPipePayloadChars + 1];
        var total = 0;
        while (total <= MaxPipePayloadChars)
        {
            var n = await reader.ReadAsync(buf.AsMemory(total, buf.Length - total), token).ConfigureAwait(false);
            if (n == 0)
            {
                break;
            }
            total += n;
        }

        return total > MaxPipePayloadChars ? null : new string(buf, 0, total);
    }

    /// <summary>
    /// Returns true once the payload is written. Returns false when no mutex exists any more, or
    /// after 20 tries; each failed try waits up to 150 ms to connect and then 50 ms more.
    /// </summary>
    private static bool SendArgsToPrimary(IReadOnlyList<string> args)
    {
        // Absolutize paths here: the primary runs in its own working directory and could not resolve a relative name.
        var payload = JsonSerializer.Serialize(args.Select(a => { try { return Path.GetFullPath(a); } catch { return a; } }).ToArray());
        for (var i = 0; i < 20; i++) // up to ~1 second if primary is still starting.
        {
            try
            {
                using var client = new NamedPipeClientStream(".", SingleInstancePipeName, PipeDirection.Out);
                client.Connect(150);
                // leaveOpen is false, so disposing the writer closes the pipe, which is the
                // end-of-data signal ReadBoundedAsync waits for.
                using var writer = new StreamWriter(client, PipeEncoding, bufferSize: 4096, leaveOpen: false);
                writer.Write(payload);
                writer.Flush();
                return true;
            }
            catch (TimeoutException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                // The primary's pipe ACL rejected us.
            }

            try
            {
                // A missing mutex means the primary has exited, so retrying is pointless and the
                // caller opens its own window.
                if (!Mutex.TryOpenExisting(SingleInstanceMutexName, out var mutex))
                {
                    return false;
                }

                mutex.Dispose();
            }
            catch
            {
            }

            Thread.Sleep(50);
        }

        return false;
    }

    private void StopSingleInstanceServer()
    {
        lock (_singleInstanceLock)
        {
            StopSingleInstanceServerCore();
        }
    }

    /// <summary>
    /// Callers must hold _singleInstanceLock. Cancel comes before Dispose so the loop observes
    /// cancellation, and clearing the fields lets StartSingleInstanceServer run again. Release
    /// errors are ignored so the handle is still disposed.
    /// </summary>
    private void StopSingleInstanceServerCore()
    {
        _singleInstanceCts?.Cancel();
        _singleInstanceCts?.Dispose();
        _singleInstanceCts = null;
        _singleInstanceTask = null;

        if (_singleInstanceMutex is null)
        {
            return;
        }

        try
        {
            _singleInstanceMutex.ReleaseMutex();
        }
        catch
        {
        }

        _singleInstanceMutex.Dispose();
        _singleInstanceMutex = null;
    }
}
