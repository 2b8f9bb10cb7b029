// Stands in for the TFS server side behind Microsoft.TeamFoundation.VersionControl.Client (TFS client library): the
// collection folder holds server.json (items with versions, changesets, labels, workspaces with mappings, local
// versions, pending changes and conflicts) and content/<changeset>/<server path> (file contents).
using System.Text.Json;

namespace Microsoft.TeamFoundation.VersionControl.Client;

internal sealed class ServerState
{
    public int LastChangeset { get; set; }
    public List<ItemRecord> Items { get; set; } = new();
    public List<ChangesetRecord> Changesets { get; set; } = new();
    public List<LabelRecord> Labels { get; set; } = new();
    public List<WorkspaceRecord> Workspaces { get; set; } = new();

    public ItemRecord Item(string serverItem) => Items.FirstOrDefault(i => ServerPath.Equal(i.Path, serverItem));

    public WorkspaceRecord Workspace(string name, string owner) =>
        Workspaces.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase) && string.Equals(w.Owner, owner, StringComparison.OrdinalIgnoreCase));
}

internal sealed class ItemRecord
{
    public string Path { get; set; }
    public List<ItemVersionRecord> Versions { get; set; } = new();

    public ItemVersionRecord At(int changeset) => Versions.LastOrDefault(v => v.Changeset <= changeset);
}

internal sealed class ItemVersionRecord
{
    public int Changeset { get; set; }
    public bool Deleted { get; set; }
}

internal sealed class ChangesetRecord
{
    public int Id { get; set; }
    public string Committer { get; set; }
    public string Comment { get; set; }
    public DateTime CreationDate { get; set; }
    public List<ChangeRecord> Changes { get; set; } = new();
    public List<int> WorkItems { get; set; } = new();
    public string PolicyOverrideComment { get; set; }
}

internal sealed class ChangeRecord
{
    public string ServerItem { get; set; }
    public ChangeType ChangeType { get; set; }
}

internal sealed class LabelRecord
{
    public string Name { get; set; }
    public string Owner { get; set; }
    public string Scope { get; set; }
    public string Comment { get; set; }
    public List<HaveRecord> Items { get; set; } = new();
}

internal sealed class WorkspaceRecord
{
    public string Name { get; set; }
    public string Owner { get; set; }
    public string Computer { get; set; }
    public string Comment { get; set; }
    public int Version { get; set; }
    public int LastConflictId { get; set; }
    public List<WorkingFolder> Folders { get; set; } = new();
    public List<HaveRecord> Have { get; set; } = new();
    public List<PendingRecord> Pending { get; set; } = new();
    public List<ConflictRecord> Conflicts { get; set; } = new();

    public int HaveVersion(string serverItem) => Have.FirstOrDefault(h => ServerPath.Equal(h.ServerItem, serverItem))?.Version ?? 0;

    public void SetHave(string serverItem, int version)
    {
        Have.RemoveAll(h => ServerPath.Equal(h.ServerItem, serverItem));
        if (version > 0) Have.Add(new HaveRecord { ServerItem = serverItem, Version = version });
    }

    public PendingRecord PendingFor(string serverItem) => Pending.FirstOrDefault(p => ServerPath.Equal(p.ServerItem, serverItem));

    public string ToServer(string localPath)
    {
        var full = Path.GetFullPath(localPath).TrimEnd(Path.DirectorySeparatorChar);
        foreach (var f in Folders.OrderByDescending(f => f.LocalItem.Length))
        {
            if (string.Equals(full, f.LocalItem, StringComparison.OrdinalIgnoreCase)) return f.ServerItem;
            if (full.StartsWith(f.LocalItem + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return ServerPath.Combine(f.ServerItem, full.Substring(f.LocalItem.Length + 1).Replace(Path.DirectorySeparatorChar, '/'));
        }
        return null;
    }

    public string ToLocal(string serverItem)
    {
        foreach (var f in Folders.OrderByDescending(f => f.ServerItem.Length))
        {
            if (ServerPath.Equal(serverItem, f.ServerItem)) return f.LocalItem;
            if (ServerPath.IsUnder(serverItem, f.ServerItem))
                return Path.Combine(f.LocalItem, serverItem.Substring(ServerPath.Prefix(f.ServerItem).Length).Replace('/', Path.DirectorySeparatorChar));
        }
        return null;
    }

    // An ItemSpec names a server path ("$/...") or a local path.
    public bool Covers(string item, RecursionType recursion, string serverItem)
    {
        var spec = ServerPath.IsServer(item) ? ServerPath.Normalize(item) : ToServer(item);
        return spec != null && (ServerPath.Equal(spec, serverItem) || recursion == RecursionType.Full && ServerPath.IsUnder(serverItem, spec));
    }
}

internal sealed class HaveRecord
{
    public string ServerItem { get; set; }
    public int Version { get; set; }
}

internal sealed class PendingRecord
{
    public string ServerItem { get; set; }
    public ChangeType ChangeType { get; set; }
    public int Version { get; set; }
    public DateTime CreationDate { get; set; }
}

internal sealed class ConflictRecord
{
    public int Id { get; set; }
    public string ServerItem { get; set; }
    public int BaseVersion { get; set; }
    public int TheirVersion { get; set; }
    public int YourVersion { get; set; }
    public ConflictType Type { get; set; }
}

internal static class ServerPath
{
    public static bool IsServer(string path) => path.StartsWith("$/", StringComparison.Ordinal) || path == "$";

    public static string Normalize(string path) => path.Length > 2 ? path.TrimEnd('/') : "$/";

    public static bool Equal(string a, string b) => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    public static string Prefix(string folder) => Normalize(folder) == "$/" ? "$/" : Normalize(folder) + "/";

    public static bool IsUnder(string item, string folder) => item.StartsWith(Prefix(folder), StringComparison.OrdinalIgnoreCase);

    public static string Combine(string folder, string relative) => Prefix(folder) + relative;
}

internal sealed class ServerStore
{
    private readonly string root;

    public ServerStore(string root) => this.root = root;

    private string StatePath => Path.Combine(root, "server.json");

    public string ContentPath(string serverItem, int changeset) =>
        Path.Combine(root, "content", changeset.ToString(), serverItem.Substring(2).Replace('/', Path.DirectorySeparatorChar));

    public T Read<T>(Func<ServerState, T> query) => Run(query, false);

    public T Write<T>(Func<ServerState, T> change) => Run(change, true);

    /// <summary>
    /// Each call reloads server.json under the lock, and a write replaces the whole file through a
    /// .tmp copy, so the state lives on disk and is shared by processes instead of being held by a
    /// running TFS server.
    /// </summary>
    private T Run<T>(Func<ServerState, T> action, bool save)
    {
        using var _ = Lock();
        var state = File.Exists(StatePath) ? JsonSerializer.Deserialize<ServerState>(File.ReadAllText(StatePath)) : new ServerState();
        var result = action(state);
        if (save)
        {
            var temp = StatePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, StatePath, true);
        }
        return result;
    }

    // One process at a time works on the collection folder.
    private FileStream Lock()
    {
        var path = Path.Combine(root, "server.lock");
        // Retries the exclusive lock file in 20 ms steps; after 1500 failed tries, about 30
        // seconds, the IOException reaches the caller.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < 1500)
            {
                Thread.Sleep(20);
            }
        }
    }
}
