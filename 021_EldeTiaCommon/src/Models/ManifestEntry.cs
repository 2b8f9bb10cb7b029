namespace EldeTia.Common.Models;

/// <summary>
/// A line of a manifest file, read as a path relative to the manifest's folder.
/// </summary>
public static class ManifestEntry
{
    /// <summary>
    /// Trims the line and turns either separator into this system's, so manifests written on Windows resolve here.
    /// </summary>
    public static string Normalize(string line)
    {
        return line.Trim().Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
    }
}
