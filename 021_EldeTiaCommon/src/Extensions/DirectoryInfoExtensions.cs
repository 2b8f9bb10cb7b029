namespace EldeTia.Common.Extensions;

public static class DirectoryInfoExtensions
{
    /// <summary>
    /// Top-level files whose extension is one of the given ones (".lkf"), in any letter case.
    /// </summary>
    public static IEnumerable<FileInfo> GetFilesByExtensions(this DirectoryInfo directory, params string[] extensions)
    {
        return directory.EnumerateFiles().Where(f => extensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase));
    }
}
