using System.IO;
using EldeTia.Common.Workspace;

namespace EldeTia.Database.Helper;

/// <summary>
/// Where a workspace keeps its changesets: <c>changesets/{work item}/{category}/{document file}</c>,
/// beside the component folder.
/// </summary>
public static class ChangesetLocation
{
    public const string FolderName = "changesets";

    private const string DefaultComponentPath = "components";

    /// <summary>A changeset's place read back from its workspace-relative path.</summary>
    public sealed record Parsed(string WorkItem, string CategoryFolder, string FileName);

    /// <summary>The workspace's changesets folder: beside the component folder, at the root for a plain one.</summary>
    public static string Directory(string workspaceDirectory, WorkspaceConfiguration configuration)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceDirectory);

        return Path.GetFullPath(Path.Combine(workspaceDirectory, RelativeDirectory(configuration)));
    }

    /// <summary>The folder name a work item's changesets are kept under: its id with characters no file name takes replaced.</summary>
    public static string WorkItemFolder(string workItem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workItem);

        return string.Join("_", workItem.Trim().Split(Path.GetInvalidFileNameChars()));
    }

    public static string File(string workspaceDirectory, WorkspaceConfiguration configuration, string workItem, string category, string documentFileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(category);
        ArgumentException.ThrowIfNullOrWhiteSpace(documentFileName);

        return Path.Combine(Directory(workspaceDirectory, configuration), WorkItemFolder(workItem), DefinitionLocation.CategoryFolder(category), documentFileName);
    }

    /// <summary>The work item, category folder and file of a workspace-relative path; null where it is no changeset's.</summary>
    public static Parsed? Parse(WorkspaceConfiguration configuration, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return null;

        string[] folder = RelativeDirectory(configuration).Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        string[] parts = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length != folder.Length + 3 || !folder.SequenceEqual(parts.Take(folder.Length), StringComparer.OrdinalIgnoreCase))
            return null;

        return new Parsed(parts[^3], parts[^2], parts[^1]);
    }

    private static string RelativeDirectory(WorkspaceConfiguration configuration)
    {
        string componentPath = string.IsNullOrWhiteSpace(configuration?.ComponentPath) ? DefaultComponentPath : configuration.ComponentPath;
        string? parent = Path.GetDirectoryName(componentPath.Replace('\\', '/').TrimEnd('/'));

        return string.IsNullOrEmpty(parent) ? FolderName : Path.Combine(parent, FolderName);
    }
}
