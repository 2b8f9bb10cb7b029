using System.Text;

namespace EldeTia.Common.Utils;

public static class FileUtils
{
    /// <summary>
    /// Characters no file name may hold on any system the product runs on (the Windows set).
    /// </summary>
    private static readonly char[] InvalidFileNameChars =
        [.. "<>:\"/\\|?*", .. Enumerable.Range(0, 32).Select(i => (char)i)];

    /// <summary>
    /// Each character no file name may hold becomes '_', e.g. "Sales: Q1/Q2" gives "Sales_ Q1_Q2".
    /// </summary>
    public static string MakeValidFileName(string name)
    {
        return string.Join("_", name.Split(InvalidFileNameChars));
    }

    /// <summary>
    /// The category of a component file is the name of the folder holding it; either separator counts.
    /// </summary>
    public static string GetCategoryFromPath(string path)
    {
        var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? parts[^2] : string.Empty;
    }

    public static bool FileContainsString(string filePath, string value)
    {
        return File.ReadAllText(filePath).Contains(value, StringComparison.Ordinal);
    }

    /// <summary>
    /// The path of dirPath from workingDirectory with '/' separators, or null when dirPath lies outside it.
    /// </summary>
    public static string? GetRelativePath(string dirPath, string workingDirectory)
    {
        var relative = Path.GetRelativePath(workingDirectory, dirPath);
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative)) return null;
        return relative.Replace('\\', '/');
    }

    public static bool FilesAreEqual(FileInfo first, FileInfo second)
    {
        if (first.Length != second.Length) return false;
        return File.ReadAllBytes(first.FullName).AsSpan().SequenceEqual(File.ReadAllBytes(second.FullName));
    }

    /// <summary>
    /// Compares the text line by line, so files that differ only in line endings or a byte-order mark are equal.
    /// </summary>
    public static async Task<bool> TextFilesAreEqualAsync(FileInfo first, FileInfo second)
    {
        var firstLines = await File.ReadAllLinesAsync(first.FullName);
        var secondLines = await File.ReadAllLinesAsync(second.FullName);
        return firstLines.SequenceEqual(secondLines, StringComparer.Ordinal);
    }

    /// <summary>
    /// Writes to a temporary file beside the target and then moves it over the target, so a crash never leaves a half-written file.
    /// </summary>
    public static void WriteAllTextAtomic(string path, string content)
    {
        var tempPath = TempPathFor(path);
        File.WriteAllText(tempPath, content, Encoding.UTF8);
        File.Move(tempPath, path, overwrite: true);
    }

    public static async Task WriteAllTextAtomicAsync(string path, string content, CancellationToken cancellationToken = default)
    {
        var tempPath = TempPathFor(path);
        try
        {
            await File.WriteAllTextAsync(tempPath, content, Encoding.UTF8, cancellationToken);
        }
        catch
        {
            File.Delete(tempPath);
            throw;
        }
        File.Move(tempPath, path, overwrite: true);
    }

    private static string TempPathFor(string path)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
    }
}
