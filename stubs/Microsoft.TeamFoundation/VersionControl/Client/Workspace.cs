// Stands in for Microsoft.TeamFoundation.VersionControl.Client.Workspace (TFS client library): mappings, pending
// changes, candidates found on disk, get, check-in and conflicts, kept in the collection folder.
using System.Text.RegularExpressions;

namespace Microsoft.TeamFoundation.VersionControl.Client;

public class Workspace
{
    internal Workspace(VersionControlServer versionControl, WorkspaceRecord record)
    {
        VersionControlServer = versionControl;
        Name = record.Name;
        OwnerName = record.Owner;
        Folders = record.Folders.ToArray();
    }

    public VersionControlServer VersionControlServer { get; }
    public string Name { get; }
    public string OwnerName { get; }
    public WorkingFolder[] Folders { get; private set; }

    private T Run<T>(bool save, Func<ServerState, WorkspaceRecord, ServerStore, T> action)
    {
        var store = VersionControlServer.Store;
        Func<ServerState, T> body = s =>
        {
            var w = s.Workspace(Name, OwnerName) ?? throw new InvalidOperationException($"The workspace {Name};{OwnerName} does not exist.");
            var result = action(s, w, store);
            Folders = w.Folders.ToArray();
            return result;
        };
        return save ? store.Write(body) : store.Read(body);
    }

    public void Map(string teamProjectPath, string localPath)
    {
        Run(true, (s, w, _) =>
        {
            var local = Path.GetFullPath(localPath).TrimEnd(Path.DirectorySeparatorChar);
            var server = ServerPath.Normalize(teamProjectPath);
            if (!ServerPath.IsServer(server)) throw new ArgumentException($"{teamProjectPath} is not a server path.");
            var other = s.Workspaces.FirstOrDefault(o => o != w && string.Equals(o.Computer, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                && o.Folders.Any(f => string.Equals(f.LocalItem, local, StringComparison.OrdinalIgnoreCase)));
            if (other != null) throw new InvalidOperationException($"The working folder {local} is already in use by the workspace {other.Name};{other.Owner}.");
            w.Folders.RemoveAll(f => string.Equals(f.LocalItem, local, StringComparison.OrdinalIgnoreCase) || ServerPath.Equal(f.ServerItem, server));
            w.Folders.Add(new WorkingFolder { ServerItem = server, LocalItem = local });
            return 0;
        });
    }

    /// <summary>
    /// An unmapped path throws InvalidOperationException here, while the library throws
    /// ItemNotMappedException.
    /// </summary>
    public string GetServerItemForLocalItem(string localItem) =>
        Run(false, (_, w, _) => w.ToServer(localItem) ?? throw new InvalidOperationException($"There is no working folder mapping for {localItem}."));

    public PendingChange[] GetPendingChanges() => Run(false, (_, w, _) => w.Pending.Select(p => ToPendingChange(w, p)).ToArray());

    public PendingChange[] GetPendingChanges(ItemSpec[] items) =>
        Run(false, (_, w, _) => w.Pending.Where(p => Covers(w, items, p.ServerItem)).Select(p => ToPendingChange(w, p)).ToArray());

    // Candidates are changes on disk not pended yet: new files (add), files differing from the workspace version
    // (edit) and workspace files gone from disk (delete). New files a .tfignore names are left out.
    public PendingChange[] GetPendingChangesWithCandidates(ItemSpec[] items, bool includeDownloadInfo, out PendingChange[] candidates)
    {
        // The includeDownloadInfo argument is ignored, so no download details are set on the
        // returned changes, unlike the library, which adds them when it is true.
        var (pending, found) = Run(false, (_, w, store) =>
        {
            var list = new List<PendingChange>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in w.Folders.Where(f => Directory.Exists(f.LocalItem)))
            foreach (var file in Directory.EnumerateFiles(folder.LocalItem, "*", SearchOption.AllDirectories).Where(f => !IsMetadata(f)))
            {
                var server = w.ToServer(file);
                if (server == null || !seen.Add(server) || !Covers(w, items, server) || w.PendingFor(server) != null) continue;
                var have = w.HaveVersion(server);
                if (have == 0 && IsIgnored(folder.LocalItem, file)) continue;
                if (have == 0)
                    list.Add(Candidate(server, file, ChangeType.Add, 0));
                else if (!SameContent(file, store.ContentPath(server, have)))
                    list.Add(Candidate(server, file, ChangeType.Edit, have));
            }
            foreach (var h in w.Have.Where(h => w.PendingFor(h.ServerItem) == null && Covers(w, items, h.ServerItem)))
            {
                var local = w.ToLocal(h.ServerItem);
                if (local != null && !File.Exists(local)) list.Add(Candidate(h.ServerItem, local, ChangeType.Delete, h.Version));
            }
            return (w.Pending.Where(p => Covers(w, items, p.ServerItem)).Select(p => ToPendingChange(w, p)).ToArray(), list.ToArray());
        });
        candidates = found;
        return pending;
    }

    public int PendAdd(string[] items, bool recursive)
    {
        return Run(true, (_, w, _) =>
        {
            var count = 0;
            var files = items.SelectMany(i => recursive && Directory.Exists(i)
                ? Directory.EnumerateFiles(i, "*", SearchOption.AllDirectories).Where(f => !IsMetadata(f))
                : new[] { i });
            foreach (var file in files)
            {
                var server = w.ToServer(file) ?? throw new InvalidOperationException($"The item {file} is not mapped in the workspace {Name}.");
                if (w.PendingFor(server) != null || w.HaveVersion(server) > 0) continue;
                w.Pending.Add(new PendingRecord { ServerItem = server, ChangeType = ChangeType.Add, CreationDate = DateTime.Now });
                count++;
            }
            return count;
        });
    }

    // Only items the workspace has from the server can be edited.
    public int PendEdit(string[] items, RecursionType recursion)
    {
        return Run(true, (_, w, _) =>
        {
            var count = 0;
            foreach (var h in w.Have.Where(h => items.Any(i => w.Covers(i, recursion, h.ServerItem))).ToList())
            {
                if (w.PendingFor(h.ServerItem) != null) continue;
                w.Pending.Add(new PendingRecord { ServerItem = h.ServerItem, ChangeType = ChangeType.Edit, Version = h.Version, CreationDate = DateTime.Now });
                count++;
            }
            return count;
        });
    }

    public int PendDelete(string[] items, RecursionType recursion)
    {
        return Run(true, (_, w, _) =>
        {
            var count = 0;
            foreach (var h in w.Have.Where(h => items.Any(i => w.Covers(i, recursion, h.ServerItem))).ToList())
            {
                var pending = w.PendingFor(h.ServerItem);
                if (pending != null && (pending.ChangeType & ChangeType.Delete) != 0) continue;
                if (pending != null)
                    pending.ChangeType = ChangeType.Delete;
                else
                    w.Pending.Add(new PendingRecord { ServerItem = h.ServerItem, ChangeType = ChangeType.Delete, Version = h.Version, CreationDate = DateTime.Now });
                var local = w.ToLocal(h.ServerItem);
                if (File.Exists(local)) File.Delete(local);
                count++;
            }
            return count;
        });
    }

    // Undoing an edit or delete puts the workspace version back on disk; an undone add leaves the file.
    public int Undo(string[] items, RecursionType recursion)
    {
        return Run(true, (_, w, store) =>
        {
            var undone = w.Pending.Where(p => items.Any(i => w.Covers(i, recursion, p.ServerItem))).ToList();
            foreach (var p in undone)
            {
                w.Pending.Remove(p);
                w.Conflicts.RemoveAll(c => ServerPath.Equal(c.ServerItem, p.ServerItem));
                var have = w.HaveVersion(p.ServerItem);
                if (have > 0 && (p.ChangeType & ChangeType.Add) == 0) CopyTo(store.ContentPath(p.ServerItem, have), w.ToLocal(p.ServerItem));
            }
            return undone.Count;
        });
    }

    /// <summary>
    /// Only GetAll and Overwrite take effect here, so Preview still writes files and records the
    /// new versions, whereas the library's Preview changes nothing on disk or in the workspace.
    /// </summary>
    public GetStatus Get(GetRequest request, GetOptions options)
    {
        return Run(true, (s, w, store) =>
        {
            var status = new GetStatus();
            var target = VersionControlServer.Resolve(s, request.VersionSpec);
            var spec = request.ItemSpec;
            var serverItems = s.Items.Select(i => i.Path).Concat(w.Have.Select(h => h.ServerItem))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(p => w.Covers(spec.Item, spec.RecursionType, p))
                .ToList();
            foreach (var server in serverItems)
            {
                var local = w.ToLocal(server);
                if (local == null) continue;
                var version = s.Item(server)?.At(target);
                var their = version is { Deleted: false } ? version.Changeset : 0;
                var have = w.HaveVersion(server);
                var pending = w.PendingFor(server);
                if (pending != null)
                {
                    var changed = (pending.ChangeType & ChangeType.Add) != 0 ? their != 0 : version != null && version.Changeset != have;
                    if (!changed) continue;
                    if (!w.Conflicts.Any(c => ServerPath.Equal(c.ServerItem, server)))
                        w.Conflicts.Add(new ConflictRecord { Id = ++w.LastConflictId, ServerItem = server, BaseVersion = have, TheirVersion = version.Changeset, YourVersion = pending.Version, Type = ConflictType.Get });
                    status.NumConflicts++;
                    continue;
                }
                if (their == have && (options & GetOptions.GetAll) == 0) continue;
                if (File.Exists(local) && (options & GetOptions.Overwrite) == 0
                    && !SameContent(local, have > 0 ? store.ContentPath(server, have) : null)
                    && !SameContent(local, their > 0 ? store.ContentPath(server, their) : null))
                {
                    status.Failures.Add(new Failure { LocalItem = local, ServerItem = server, Message = $"The local file {local} has changes that are not pended; it was not replaced." });
                    continue;
                }
                if (their > 0)
                    CopyTo(store.ContentPath(server, their), local);
                else if (File.Exists(local))
                    File.Delete(local);
                status.NumFiles++;
                if (their != have) status.NumUpdated++;
                w.SetHave(server, their);
            }
            if (spec.RecursionType == RecursionType.Full) w.Version = target;
            return status;
        });
    }

    public int CheckIn(PendingChange[] changes, string comment) => CheckIn(changes, comment, null, null);

    public int CheckIn(WorkspaceCheckInParameters checkinParameters) =>
        CheckIn(checkinParameters.PendingChanges, checkinParameters.Comment,
            checkinParameters.AssociatedWorkItems?.Select(i => i.WorkItem.Id).ToList(), checkinParameters.PolicyOverride?.Comment);

    private int CheckIn(PendingChange[] changes, string comment, List<int> workItems, string policyOverrideComment)
    {
        string error = null;
        var id = Run(true, (s, w, store) =>
        {
            var selected = w.Pending.Where(p => changes.Any(c => ServerPath.Equal(c.ServerItem, p.ServerItem))).ToList();
            if (selected.Count == 0) return 0;
            if (selected.Any(p => w.Conflicts.Any(c => ServerPath.Equal(c.ServerItem, p.ServerItem))))
            {
                error = "No files checked in: resolve the conflicts and try again.";
                return 0;
            }
            var outdated = 0;
            foreach (var p in selected)
            {
                var latest = s.Item(p.ServerItem)?.Versions.LastOrDefault();
                var behind = (p.ChangeType & ChangeType.Add) != 0 ? latest is { Deleted: false } : latest != null && latest.Changeset != p.Version;
                if (!behind) continue;
                w.Conflicts.Add(new ConflictRecord { Id = ++w.LastConflictId, ServerItem = p.ServerItem, BaseVersion = w.HaveVersion(p.ServerItem), TheirVersion = latest.Changeset, YourVersion = p.Version, Type = ConflictType.Checkin });
                outdated++;
            }
            if (outdated > 0)
            {
                error = $"No files checked in: {outdated} item(s) changed on the server since they were got; resolve the conflicts and try again.";
                return 0;
            }
            foreach (var p in selected)
            {
                var local = w.ToLocal(p.ServerItem);
                if ((p.ChangeType & ChangeType.Delete) == 0 && !File.Exists(local))
                {
                    error = $"No files checked in: the local file {local} is missing.";
                    return 0;
                }
            }

            var changeset = new ChangesetRecord
            {
                Id = ++s.LastChangeset,
                Committer = VersionControlServer.AuthorizedUser,
                Comment = comment,
                CreationDate = DateTime.Now,
                WorkItems = workItems ?? new List<int>(),
                PolicyOverrideComment = policyOverrideComment
            };
            foreach (var p in selected)
            {
                var item = s.Item(p.ServerItem);
                if (item == null) s.Items.Add(item = new ItemRecord { Path = p.ServerItem });
                var deleted = (p.ChangeType & ChangeType.Delete) != 0;
                if (!deleted) CopyTo(w.ToLocal(p.ServerItem), store.ContentPath(p.ServerItem, changeset.Id));
                item.Versions.Add(new ItemVersionRecord { Changeset = changeset.Id, Deleted = deleted });
                w.SetHave(p.ServerItem, deleted ? 0 : changeset.Id);
                w.Pending.Remove(p);
                changeset.Changes.Add(new ChangeRecord { ServerItem = p.ServerItem, ChangeType = p.ChangeType });
            }
            s.Changesets.Add(changeset);
            if (w.Version == changeset.Id - 1) w.Version = changeset.Id;
            return changeset.Id;
        });
        // Every failed check-in throws InvalidOperationException here, where the library throws
        // CheckinException.
        if (error != null) throw new InvalidOperationException(error);
        return id;
    }

    public Conflict[] QueryConflicts(string[] pathFilters, bool recursive)
    {
        var recursion = recursive ? RecursionType.Full : RecursionType.None;
        return Run(false, (_, w, _) => w.Conflicts
            .Where(c => pathFilters.Any(p => w.Covers(p, recursion, c.ServerItem)))
            .Select(c => new Conflict
            {
                ConflictId = c.Id,
                LocalPath = w.ToLocal(c.ServerItem),
                TargetLocalItem = w.ToLocal(c.ServerItem),
                ServerPath = c.ServerItem,
                BaseVersion = c.BaseVersion,
                TheirVersion = c.TheirVersion,
                YourVersion = c.YourVersion,
                Type = c.Type
            })
            .ToArray());
    }

    // AcceptYours keeps the local file and pending change, now based on their version; AcceptTheirs takes the
    // server version and drops the pending change.
    public void ResolveConflict(Conflict conflict)
    {
        Run(true, (s, w, store) =>
        {
            var c = w.Conflicts.FirstOrDefault(x => x.Id == conflict.ConflictId)
                ?? throw new InvalidOperationException($"The conflict on {conflict.ServerPath} does not exist.");
            if (conflict.Resolution == Resolution.None) return 0;
            var their = s.Item(c.ServerItem)?.Versions.FirstOrDefault(v => v.Changeset == c.TheirVersion);
            var theirExists = their is { Deleted: false };
            var pending = w.PendingFor(c.ServerItem);
            // Any resolution other than None and AcceptYours takes the server version as
            // AcceptTheirs does, AcceptMerge included, whereas the library merges the two contents
            // for AcceptMerge.
            if (conflict.Resolution == Resolution.AcceptYours)
            {
                if (pending != null)
                {
                    if ((pending.ChangeType & ChangeType.Add) != 0 && theirExists) pending.ChangeType = ChangeType.Edit;
                    pending.Version = c.TheirVersion;
                }
            }
            else
            {
                if (pending != null) w.Pending.Remove(pending);
                var local = w.ToLocal(c.ServerItem);
                if (theirExists) CopyTo(store.ContentPath(c.ServerItem, c.TheirVersion), local);
                else if (File.Exists(local)) File.Delete(local);
            }
            w.SetHave(c.ServerItem, theirExists ? c.TheirVersion : 0);
            w.Conflicts.Remove(c);
            return 0;
        });
    }

    private static bool Covers(WorkspaceRecord w, ItemSpec[] items, string serverItem) => items.Any(i => w.Covers(i.Item, i.RecursionType, serverItem));

    private static bool IsMetadata(string path) => path.Contains(Path.DirectorySeparatorChar + Workstation.MetadataFolder + Path.DirectorySeparatorChar);

    // A .tfignore in the file's folder or a folder above, up to the mapped folder: one entry a line, # starts a comment,
    // an entry with a slash is a path relative to that .tfignore's folder, one without is a file-name pattern; both take * and ?.
    // An entry ending in / names a folder: files under a folder of that name at any depth (or at that path) are left out.
    // An entry starting with ! takes back a match of an earlier line of the same .tfignore.
    private static bool IsIgnored(string root, string file)
    {
        for (var dir = Path.GetDirectoryName(file); dir != null && dir.Length >= root.Length; dir = Path.GetDirectoryName(dir))
        {
            var tfignore = Path.Combine(dir, ".tfignore");
            if (!File.Exists(tfignore)) continue;
            var relative = Path.GetRelativePath(dir, file).Replace('\\', '/');
            var ignored = false;
            foreach (var line in File.ReadAllLines(tfignore).Select(l => l.Trim().Replace('\\', '/')).Where(l => l.Length > 0 && l[0] != '#'))
            {
                var negate = line[0] == '!';
                var entry = negate ? line[1..] : line;
                var folder = entry.EndsWith('/');
                if (folder) entry = entry[..^1];
                var glob = Regex.Escape(entry.TrimStart('/')).Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]");
                var pattern = folder ? (entry.Contains('/') ? "^" : "^(.*/)?") + glob + "/" : "^" + glob + "$";
                if (Regex.IsMatch(folder || entry.Contains('/') ? relative : Path.GetFileName(file), pattern, RegexOptions.IgnoreCase)) ignored = !negate;
            }
            if (ignored) return true;
        }
        return false;
    }

    private static PendingChange ToPendingChange(WorkspaceRecord w, PendingRecord p) =>
        new() { LocalItem = w.ToLocal(p.ServerItem), ServerItem = p.ServerItem, ChangeType = p.ChangeType, Version = p.Version, CreationDate = p.CreationDate };

    private static PendingChange Candidate(string serverItem, string localItem, ChangeType changeType, int version) =>
        new() { LocalItem = localItem, ServerItem = serverItem, ChangeType = changeType, Version = version, CreationDate = File.Exists(localItem) ? File.GetLastWriteTime(localItem) : DateTime.Now };

    private static bool SameContent(string file, string other) =>
        other != null && File.Exists(file) && File.Exists(other) && File.ReadAllBytes(file).AsSpan().SequenceEqual(File.ReadAllBytes(other));

    private static void CopyTo(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, true);
    }
}
