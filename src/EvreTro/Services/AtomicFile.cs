namespace EvreTro.Services;

/// <summary>Writes a file through a temporary sibling so a crash never leaves it half written.</summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string text)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, overwrite: true);
    }
}
