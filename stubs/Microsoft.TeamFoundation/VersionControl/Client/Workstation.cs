// Stands in for Microsoft.TeamFoundation.VersionControl.Client.Workstation (TFS client library): the local workspace
// cache is a $tf/workspace.json file at the root of each mapped local folder.
using System.Text.Json;

namespace Microsoft.TeamFoundation.VersionControl.Client;

public class Workstation
{
    internal const string MetadataFolder = "$tf";

    public static Workstation Current { get; } = new();

    public WorkspaceInfo GetLocalWorkspaceInfo(string localPath)
    {
        // This takes the nearest info file found walking up from the path and does not check the
        // path against the workspace's working folders, unlike the library, which matches
        // mappings.
        for (var dir = Path.GetFullPath(localPath); dir != null; dir = Path.GetDirectoryName(dir))
        {
            var file = Path.Combine(dir, MetadataFolder, "workspace.json");
            if (File.Exists(file)) return JsonSerializer.Deserialize<WorkspaceInfo>(File.ReadAllText(file));
        }
        return null;
    }

    public void EnsureUpdateWorkspaceInfoCache(VersionControlServer versionControl, string ownerName)
    {
        var workspaces = versionControl.Store.Read(s => s.Workspaces
            .Where(w => string.Equals(w.Owner, ownerName, StringComparison.OrdinalIgnoreCase) && string.Equals(w.Computer, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            .ToList());
        foreach (var w in workspaces)
        foreach (var folder in w.Folders)
        {
            var dir = Directory.CreateDirectory(Path.Combine(folder.LocalItem, MetadataFolder));
            var info = new WorkspaceInfo { ServerUri = new Uri(versionControl.TeamProjectCollection.Uri.AbsoluteUri), Name = w.Name, OwnerName = w.Owner };
            File.WriteAllText(Path.Combine(dir.FullName, "workspace.json"), JsonSerializer.Serialize(info));
        }
    }
}
