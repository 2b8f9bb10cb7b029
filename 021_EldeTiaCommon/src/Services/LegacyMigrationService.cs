using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using Microsoft.Extensions.Logging;

namespace EldeTia.Common.Services;

/// <summary>
/// Carries the settings of the previous version (application data folder "EldeTia") over to this version's folder.
/// </summary>
public static class LegacyMigrationService
{
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Runs only while this version has no application data folder yet, so it happens once; nothing there is overwritten.
    /// </summary>
    public static void MigrateIfNeeded()
    {
        var target = PathUtils.GetApplicationDataDirectory();
        if (target == null || Directory.Exists(target)) return;

        var source = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductInfo.LegacyProduct);
        if (!Directory.Exists(source)) return;

        try
        {
            Logger.LogInformation("Migrating settings from {Source} to {Target}", source, target);
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var destination = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(file, destination, overwrite: false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A partial copy is kept; the program starts with whatever was carried over.
            Logger.LogError(ex, "Failed to migrate settings from {Source}", source);
        }
    }
}
