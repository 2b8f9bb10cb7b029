/*
 * Stores one boolean preference as the presence of an empty marker file under the user's
 * application data folder. Reading it only checks whether the file exists. Writing true creates
 * the folder and the file, and writing false deletes the file. File errors are logged and
 * swallowed: a failed read returns false, and a failed write leaves the file as it was.
 */
using EldeTia.Common.Logging;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// Manages the workspace selector's startup preference.
/// State is stored as a plain file in ApplicationData — no OS registry dependency.
/// </summary>
public static class StartupSettings
{
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The path is recomputed on every access rather than cached.
    /// </summary>
    private static string FilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Globals.ApplicationName, "show-workspace-selector");

    public static bool ShowWorkspaceSelector
    {
        get
        {
            try { return File.Exists(FilePath); }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to read startup setting");
                return false;
            }
        }
        set
        {
            try
            {
                if (value)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    File.WriteAllText(FilePath, string.Empty);
                }
                else
                {
                    if (File.Exists(FilePath)) File.Delete(FilePath);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to save startup setting");
            }
        }
    }
}
