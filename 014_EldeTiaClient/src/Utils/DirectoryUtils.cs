using System.Diagnostics;

namespace EldeTia.Client.Utils;

/// <summary>
/// Shows a folder in the platform's file manager.
/// </summary>
public static class DirectoryUtils
{
    public static Task OpenExplorer(string path)
    {
        var program = OperatingSystem.IsWindows() ? "explorer.exe" : OperatingSystem.IsMacOS() ? "open" : "xdg-open";
        return Task.Run(() => Process.Start(new ProcessStartInfo(program) { ArgumentList = { path }, UseShellExecute = false }));
    }
}
