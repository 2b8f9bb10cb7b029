using EldeTia.Common;
using EldeTia.Common.Workspace;
using Microsoft.Extensions.Logging;

namespace EldeTia.Tools;

/// <summary>
/// Reads the optional <c>.ds</c> configuration workspace and applies the
/// behavior nobody should have to re-specify on every command line: which
/// template stores to load, how to treat line endings, and so on.
///
/// <para>Explicit options always win over workspace values; the workspace only
/// fills in what was left unset.</para>
/// </summary>
internal static class ToolsWorkspace
{
    /// <summary>
    /// Walks up from <paramref name="directory"/> looking for a workspace,
    /// returning the directory containing the <c>.ds</c> file. Null when none.
    /// </summary>
    public static string? Find(string directory)
    {
        var current = new DirectoryInfo(directory);
        // Stops at the filesystem root, where Parent is null; the nearest .ds wins over any
        // further up.
        while (current is not null)
        {
            if (WorkspaceJsonService.Exists(Path.Combine(current.FullName, ".ds")))
            {
                return current.FullName;
            }

            current = current.Parent;
        }

        return null;
    }

    /// <summary>
    /// Loads the workspace configuration found at <paramref name="root"/>.
    /// </summary>
    public static WorkspaceConfiguration Load(string root)
    {
        var workspaceJson = WorkspaceJsonService.LoadFromFile(WorkspaceJsonService.GetJsonPath(Path.Combine(root, ".ds")));
        return WorkspaceJsonService.ToWorkspaceConfiguration(workspaceJson);
    }

    /// <summary>
    /// Applies just the settings that govern file handling and generated content - line endings. Safe to call
    /// before any pipeline services run.
    /// </summary>
    public static bool ApplyLineEndings(string directory, ILogger logger)
    {
        var root = Find(directory);
        if (root is null)
        {
            return false;
        }

        var configuration = Load(root);
        // Overwrites the process-wide setting, affecting everything generated afterwards in this
        // process.
        GlobalSettings.Instance.UseUnixStyleLineEndings = configuration.UseUnixStyleLineEndings;
        logger.LogInformation("Using workspace {Workspace}: {LineEndings} line endings", root, configuration.UseUnixStyleLineEndings ? "LF" : "CRLF");
        return true;
    }

    /// <summary>
    /// Fills unset options from the workspace discovered at or above <paramref name="directory"/>.
    /// </summary>
    public static WorkspaceConfiguration? Apply(string directory, ToolsOptions options, ILogger logger)
    {
        var current = new DirectoryInfo(directory);
        while (current is not null)
        {
            var workspaceJsonPath = Path.Combine(current.FullName, ".ds");
            if (WorkspaceJsonService.Exists(workspaceJsonPath))
            {
                var workspaceJson = WorkspaceJsonService.LoadFromFile(WorkspaceJsonService.GetJsonPath(workspaceJsonPath));
                var configuration = WorkspaceJsonService.ToWorkspaceConfiguration(workspaceJson);

                // Line endings always come from the workspace, unlike TemplateDirectory which is
                // only filled when unset.
                GlobalSettings.Instance.UseUnixStyleLineEndings = configuration.UseUnixStyleLineEndings;

                // template store: first enabled, existing directory wins.
                if (string.IsNullOrWhiteSpace(options.TemplateDirectory))
                {
                    // Relative paths resolve against the workspace directory, not the working
                    // directory; if no enabled entry exists on disk this stays null.
                    options.TemplateDirectory = configuration.TemplateElements
                        .Where(t => t.IsEnabled && !string.IsNullOrWhiteSpace(t.Path))
                        .Select(t => Path.IsPathRooted(t.Path) ? t.Path : Path.Combine(current.FullName, t.Path))
                        .FirstOrDefault(Directory.Exists);
                }

                logger.LogInformation(
                    "Using workspace {Workspace}: templates from {Templates}, {LineEndings} line endings",
                    current.FullName,
                    options.TemplateDirectory ?? "(none)",
                    configuration.UseUnixStyleLineEndings ? "LF" : "CRLF");

                return configuration;
            }

            current = current.Parent;
        }

        return null;
    }
}
