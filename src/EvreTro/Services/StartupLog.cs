namespace EvreTro.Services;

/// <summary>Appends failures that must not stop the app to LocalAppData\EvreTro\startup.log.</summary>
public static class StartupLog
{
    private static readonly object Gate = new();

    public static void Append(string area, Exception exception)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvreTro");
            Directory.CreateDirectory(dir);
            lock (Gate)
                File.AppendAllText(Path.Combine(dir, "startup.log"), $"{DateTime.Now:O} [{area}] {exception}{Environment.NewLine}");
        }
        catch
        {
            // Logging is best-effort.
        }
    }
}
