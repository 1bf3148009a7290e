namespace EvreTro.Services;

/// <summary>An exclusive lock file: only one process at a time owns the data next to it.</summary>
public static class InstanceLease
{
    /// <returns>The open lock file (dispose to release), or null when another instance holds it.</returns>
    public static FileStream? TryAcquire(string path)
    {
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }
    }
}
