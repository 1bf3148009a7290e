/*
 * Provides shared test helpers: a temporary folder removed on dispose, ffmpeg-generated media, a
 * polling wait and a loopback HTTP server. LocalServer picks a free port and starts listening. It
 * serves each request on its own task from a locked dictionary of paths to bytes until Dispose
 * closes the listener.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace EvreTro.Tests;

/// <summary>A temporary folder, deleted on dispose.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("evretro-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // A folder that is still held open is left behind rather than failing the test.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

public static class TestMedia
{
    /// <summary>Runs the machine's ffmpeg (installed by tests/run).</summary>
    public static void Ffmpeg(params string[] args)
    {
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        // The -v error flag limits stderr to errors, which become the assertion message, and -y
        // overwrites an existing output.
        foreach (var arg in new[] { "-v", "error", "-y" }.Concat(args))
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Reading stderr to the end before waiting keeps ffmpeg from blocking on a full pipe.
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, errors);
    }

    /// <summary>An audio-only .mp4 of a sine tone.</summary>
    public static string Tone(TempDir dir, string name, double seconds)
    {
        var path = dir.File(name);
        Ffmpeg("-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}", "-c:a", "aac", "-b:a", "64k", path);
        return path;
    }

    /// <summary>The tools folder that tests/run fills with Debian's yt-dlp and ffmpeg.</summary>
    public static string Tools => Environment.GetEnvironmentVariable("EVRETRO_TEST_TOOLS")
        ?? throw new InvalidOperationException("Run the tests through tests/run.");

    public static async Task WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 50 ms, and the assertion fails the test once the deadline (30 s by default)
        // has passed.
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
        }
    }
}

/// <summary>
/// A local HTTP server on 127.0.0.1 with a random port, serving fixed files; paths under /slow/
/// are sent in small pieces with pauses, so a download can be caught while it runs.
/// </summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();

    public LocalServer()
    {
        // Binding to port 0 lets the system choose a free port, which is then released for
        // HttpListener to claim.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The accept loop runs in the background. When Dispose closes the listener,
        // GetContextAsync throws and the loop returns.
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Counts every request, including 404s and HEADs. It is a field so that Interlocked can update
    /// it.
    /// </summary>
    public int Requests;

    public string Add(string path, byte[] content)
    {
        lock (_files) _files[path] = content;
        return BaseUrl + path;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Each request runs on its own task, so a slow download does not hold up the others.
            _ = Task.Run(() => Respond(context));
        }
    }

    private async Task Respond(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath.TrimStart('/');
        Interlocked.Increment(ref Requests);
        byte[]? content;
        lock (_files) _files.TryGetValue(path, out content);
        using var response = context.Response;
        if (content is null)
        {
            response.StatusCode = 404;
            return;
        }
        response.ContentType = "application/octet-stream";
        response.ContentLength64 = content.Length;
        // A HEAD request gets the headers with the full length but no body.
        if (context.Request.HttpMethod == "HEAD") return;
        var slow = path.StartsWith("slow/");
        // Files outside slow/ go out in one write, and for empty content the loop does not run,
        // since offset 0 is not below 0. A slow 20000-byte file goes out as 8192, 8192 and 3616
        // bytes, with 100 ms after each piece.
        var piece = slow ? 8192 : content.Length;
        try
        {
            for (var offset = 0; offset < content.Length; offset += piece)
            {
                await response.OutputStream.WriteAsync(content.AsMemory(offset, Math.Min(piece, content.Length - offset)));
                if (slow) await Task.Delay(100);
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The client went away (a paused or cancelled download).
        }
    }

    public void Dispose() => _listener.Close();
}
