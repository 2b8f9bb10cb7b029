// Stands in for Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer (TFS client library): workspaces,
// history and labels of the collection folder.
using System.Collections;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client;

public class VersionControlServer
{
    internal VersionControlServer(TfsTeamProjectCollection collection)
    {
        TeamProjectCollection = collection;
    }

    public TfsTeamProjectCollection TeamProjectCollection { get; }

    public string AuthorizedUser => Environment.UserName;

    internal ServerStore Store => new(TeamProjectCollection.Root);

    public Workspace GetWorkspace(WorkspaceInfo workspaceInfo)
    {
        var record = Store.Read(s => s.Workspace(workspaceInfo.Name, workspaceInfo.OwnerName));
        return record == null ? null : new Workspace(this, record);
    }

    public Workspace GetWorkspace(string workspaceName, string workspaceOwner)
    {
        var record = Store.Read(s => s.Workspace(workspaceName, workspaceOwner));
        return record == null
            ? throw new InvalidOperationException($"The workspace {workspaceName};{workspaceOwner} does not exist.")
            : new Workspace(this, record);
    }

    public Workspace CreateWorkspace(string name, string owner, string comment)
    {
        var record = Store.Write(s =>
        {
            if (s.Workspace(name, owner) != null)
                throw new InvalidOperationException($"The workspace {name};{owner} already exists.");
            var w = new WorkspaceRecord { Name = name, Owner = owner, Computer = Environment.MachineName, Comment = comment };
            s.Workspaces.Add(w);
            return w;
        });
        return new Workspace(this, record);
    }

    internal static int Resolve(ServerState state, VersionSpec version)
    {
        switch (version)
        {
            case null:
            case LatestVersionSpec:
                return state.LastChangeset;
            case ChangesetVersionSpec c:
                return c.ChangesetId;
            case WorkspaceVersionSpec w:
                // A workspace version resolves to one number, the workspace's recorded Version,
                // whereas the library uses the version that each item has in the workspace.
                return (state.Workspace(w.Name, w.OwnerName) ?? throw new InvalidOperationException($"The workspace {w.Name};{w.OwnerName} does not exist.")).Version;
            default:
                throw new NotSupportedException(version.GetType().Name);
        }
    }

    public IEnumerable QueryHistory(string path, VersionSpec version, int deletionId, RecursionType recursion, string user,
        VersionSpec versionFrom, VersionSpec versionTo, int maxCount, bool includeChanges, bool slotMode, bool includeDownloadInfo) =>
        QueryHistory(path, version, deletionId, recursion, user, versionFrom, versionTo, maxCount, includeChanges, slotMode);

    // Newest first; the range from..to is inclusive and only changesets touching the path count.
    public IEnumerable QueryHistory(string path, VersionSpec version, int deletionId, RecursionType recursion, string user,
        VersionSpec versionFrom, VersionSpec versionTo, int maxCount, bool includeChanges, bool slotMode)
    {
        // The version, deletionId, slotMode and includeChanges arguments are ignored, so the
        // changesets carry no Changes, where the library fills them when includeChanges is true.
        return Store.Read(s =>
        {
            var from = versionFrom == null ? 1 : Resolve(s, versionFrom);
            var to = Resolve(s, versionTo);
            return s.Changesets
                .Where(c => c.Id >= from && c.Id <= to)
                .Where(c => user == null || string.Equals(c.Committer, user, StringComparison.OrdinalIgnoreCase))
                .Where(c => c.Changes.Any(ch => ServerPath.Equal(ch.ServerItem, path) || recursion == RecursionType.Full && ServerPath.IsUnder(ch.ServerItem, path)))
                .OrderByDescending(c => c.Id)
                .Take(maxCount)
                .Select(c => new Changeset { ChangesetId = c.Id, CommitterDisplayName = c.Committer, Comment = c.Comment, CreationDate = c.CreationDate })
                .ToList();
        });
    }

    // Returns the items that could not be labelled.
    public Failure[] CreateLabel(VersionControlLabel label, LabelItemSpec[] items, LabelChildOption options)
    {
        // The options argument is ignored: a label of the same name and scope is always dropped
        // and rebuilt, while the library acts on the LabelChildOption given.
        return Store.Write(s =>
        {
            var failures = new List<Failure>();
            var labelled = new List<HaveRecord>();
            foreach (var spec in items.Where(i => !i.Exclude))
            {
                var at = Resolve(s, spec.Version);
                var path = spec.ItemSpec.Item;
                var found = s.Items
                    .Where(i => ServerPath.Equal(i.Path, path) || spec.ItemSpec.RecursionType == RecursionType.Full && ServerPath.IsUnder(i.Path, path))
                    .Select(i => (i.Path, Version: i.At(at)))
                    .Where(i => i.Version is { Deleted: false })
                    .Select(i => new HaveRecord { ServerItem = i.Path, Version = i.Version.Changeset })
                    .ToList();
                if (found.Count == 0)
                    failures.Add(new Failure { ServerItem = path, Message = $"No items found at {path} to label." });
                labelled.AddRange(found);
            }

            if (labelled.Count > 0)
            {
                s.Labels.RemoveAll(l => string.Equals(l.Name, label.Name, StringComparison.OrdinalIgnoreCase) && ServerPath.Equal(l.Scope, label.Scope));
                s.Labels.Add(new LabelRecord { Name = label.Name, Owner = label.OwnerName, Scope = label.Scope, Comment = label.Comment, Items = labelled });
            }
            return failures.ToArray();
        });
    }
}
