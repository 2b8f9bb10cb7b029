using System.Diagnostics;

namespace EldeTia.Client.Utils;

/// <summary>
/// Opens a web address in the user's default browser.
/// </summary>
public static class BrowserUtils
{
    public static void OpenBrowser(string url)
    {
        if (OperatingSystem.IsWindows())
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        else if (OperatingSystem.IsMacOS())
            Process.Start("open", url);
        else
            Process.Start("xdg-open", url);
    }
}
