using System.IO;

namespace EldeTia.Database.Helper;

/// <summary>Joins a relative path read from a script or template to a directory it must stay inside.</summary>
public static class ContainedPath
{
    /// <param name="root">The directory the result must lie in.</param>
    /// <param name="relative">The path beneath it.</param>
    /// <param name="what">What the relative path is, for the error.</param>
    /// <returns>The full path.</returns>
    public static string Combine(string root, string relative, string what)
    {
        string fullRoot = Path.GetFullPath(root);
        string full = Path.GetFullPath(Path.Combine(fullRoot, relative ?? string.Empty));
        string relativeToRoot = Path.GetRelativePath(fullRoot, full);

        if (relativeToRoot == ".." || relativeToRoot.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relativeToRoot))
            throw new InvalidOperationException($"'{relative}', {what}, leads outside '{fullRoot}'");

        return full;
    }
}
