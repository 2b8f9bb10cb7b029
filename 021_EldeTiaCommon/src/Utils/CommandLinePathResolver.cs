namespace EldeTia.Common.Utils;

/// <summary>
/// Finds a program the way a shell would: an existing (relative or absolute) path first, then each
/// PATH directory. Off Windows a ".exe" suffix is also tried without the suffix.
/// </summary>
public static class CommandLinePathResolver
{
    public static string? TryGetFullPathForCommand(string command)
    {
        var names = new List<string> { command };
        if (!OperatingSystem.IsWindows() && command.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            names.Add(command[..^4]);

        foreach (var name in names)
        {
            if (name.Contains('/') || name.Contains('\\'))
            {
                var full = Path.GetFullPath(name, AppContext.BaseDirectory);
                if (File.Exists(full))
                    return full;
                continue;
            }

            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                var full = Path.Combine(dir.Trim('"'), name);
                if (File.Exists(full))
                    return full;
            }
        }

        return null;
    }
}
