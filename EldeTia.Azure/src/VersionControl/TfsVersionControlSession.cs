using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using EldeTia.Common;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Exceptions;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Foundation;
using EldeTia.TfvcHelper.Models;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using EldeTia.VersionControl.VersionControl.Interfaces;
using DiffPlex.Renderer;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EldeTia.Azure;

/// <summary>
/// TFVC session: every operation on the workspace runs the EldeTia.TfvcHelper program (copied beside the running program)
/// and reads its JSON from stdout and its exit code (0 ok, 1 error, 2 conflict not fully resolved). The server reads
/// (history, changesets, item versions, projects) go to the collection's REST API with the settings' authentication.
/// </summary>
public class TfsVersionControlSession : IVersionControlSession
{
    private const string HelperName = "EldeTia.TfvcHelper";
    private const string ApiVersion = "api-version=7.1";
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly AzureActivityConnectionSettings _settings;
    private readonly IEventAggregatorService? _eventAggregator;
    private readonly HttpClient _httpClient;
    private readonly string _collectionUrl;
    private string? _serverRoot;

    public TfsVersionControlSession(AzureActivityConnectionSettings settings, string workspacePath, IEventAggregatorService? eventAggregator = null)
    {
        _settings = settings;
        LocalWorkspacePath = workspacePath;
        _eventAggregator = eventAggregator;

        var server = (settings.ServerUrl ?? string.Empty).TrimEnd('/');
        _collectionUrl = string.IsNullOrWhiteSpace(settings.CollectionName) ? server : $"{server}/{settings.CollectionName.Trim('/')}";
        _httpClient = new HttpClient(new HttpClientHandler { UseProxy = false, UseDefaultCredentials = settings.Authentication == Authentication.Windows });
        var token = settings.PersonalAccessToken.ToUnsecureString();
        if (!string.IsNullOrEmpty(token))
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + token)));
    }

    public record PendChangeRequest(string LocalPath, string Operation);

    public class CreateWorkspaceResult
    {
        public bool Success { get; set; }
        public string WorkspaceName { get; set; } = string.Empty;
        public string? Message { get; set; }
        [JsonProperty("FilesUpdated")]
        public int NumUpdated { get; set; }
        public int NumFailures { get; set; }
    }

    private sealed class CheckInOutput
    {
        public bool Success { get; set; }
        public int ChangesetId { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ResolveOutput
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
    }

    public string LocalWorkspacePath { get; }
    public string? ResolvedServerUri { get; private set; }
    public string? WorkspaceName { get; private set; }
    public bool IsValid { get; private set; }
    public VersionControlSystem VersionControlSystem => VersionControlSystem.Tfs;
    public string ConnectionId => $"{ResolvedServerUri ?? _settings.ServerUrl}|{WorkspaceName}";
    public string ConnectionSummary => $"{WorkspaceName} on {ResolvedServerUri ?? _settings.ServerUrl}";

    public Task InitializeConnection(CancellationToken cancellationToken) => Connect(cancellationToken);

    public Task Validate() => Connect(CancellationToken.None);

    /// <summary>
    /// The workspace is usable and the collection at the settings' URL answers with the settings' authentication.
    /// </summary>
    public async Task<bool> TestConnection()
    {
        await Connect(CancellationToken.None);
        if (IsValid) await ListServerProjectsAsync(CancellationToken.None);
        return IsValid;
    }

    public void Close() => IsValid = false;

    private async Task Connect(CancellationToken cancellationToken)
    {
        try
        {
            await ReadStatus(cancellationToken);
            IsValid = true;
        }
        catch (CommandFailureException ex)
        {
            Log.LogWarning("TFVC workspace {Path} is not usable: {Error}", LocalWorkspacePath, ex.Message);
            IsValid = false;
        }
    }

    public async Task<CreateWorkspaceResult> CreateWorkspaceAsync(string serverUrl, string serverPath, string localPath, string? connectionNotebookId, CancellationToken cancellationToken)
    {
        var args = new List<string> { "create-workspace", serverUrl, serverPath, localPath };
        if (connectionNotebookId != null) args.Add(connectionNotebookId);
        var result = await Run<CreateWorkspaceResult>(args, null, cancellationToken);
        if (!result.Success) throw new EldeTiaException(result.Message ?? $"Could not create a workspace at {localPath}");
        if (SamePath(localPath, LocalWorkspacePath)) _serverRoot = serverPath.TrimEnd('/');
        WorkspaceName = result.WorkspaceName;
        Publish(VersionControlEventType.WorkspaceMapped);
        return result;
    }

    private async Task<PendingChangesResult> ReadStatus(CancellationToken cancellationToken)
    {
        var status = await Run<PendingChangesResult>(["status", LocalWorkspacePath], null, cancellationToken);
        ResolvedServerUri = status.ServerUri;
        WorkspaceName = status.WorkspaceName;
        _serverRoot = status.ServerPath;
        return status;
    }

    /// <summary>
    /// Pended changes come as Staged* states, changes only found on disk as Add, Edit or Delete; paths are relative
    /// to the workspace with forward slashes. No paths means the whole workspace.
    /// </summary>
    public async IAsyncEnumerable<(string FilePath, VersionControlFileStatus Status)> GetFileStatus(IList<string> paths, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var wanted = paths.Select(RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var status = await ReadStatus(cancellationToken);
        foreach (var change in status.Changes)
        {
            var path = RelativePath(change.LocalItem);
            if (wanted.Count > 0 && !wanted.Contains(path)) continue;
            yield return (path, change.IsStaged
                ? change.IsAdd ? VersionControlFileStatus.StagedAdd
                : change.IsDelete ? VersionControlFileStatus.StagedDelete
                : change.IsRename ? VersionControlFileStatus.StagedRename
                : change.IsBranch ? VersionControlFileStatus.StagedBranch
                : VersionControlFileStatus.StagedEdit
                : change.IsDelete ? VersionControlFileStatus.Delete
                : change.IsEdit ? VersionControlFileStatus.Edit
                : VersionControlFileStatus.Add);
        }
    }

    public async Task PendChanges(IEnumerable<PendChangeRequest> requests, CancellationToken cancellationToken)
    {
        await Run<PendChangesResult>(["pend", LocalWorkspacePath], requests.Select(r => $"{r.Operation}:{FullPath(r.LocalPath)}"), cancellationToken);
        Publish(VersionControlEventType.PendingChangesUpdated);
    }

    /// <summary>
    /// Without an operation the helper picks add, edit or delete from what it finds on disk.
    /// </summary>
    public async Task PendChanges(IEnumerable<string> localPaths, CancellationToken cancellationToken)
    {
        await Run<PendChangesResult>(["pend", LocalWorkspacePath], localPaths.Select(FullPath), cancellationToken);
        Publish(VersionControlEventType.PendingChangesUpdated);
    }

    public async Task UndoPendingChanges(IEnumerable<string> localPaths, CancellationToken cancellationToken)
    {
        await Run<PendChangesResult>(["undo", LocalWorkspacePath], localPaths.Select(FullPath), cancellationToken);
        Publish(VersionControlEventType.UndoCompleted);
        Publish(VersionControlEventType.PendingChangesUpdated);
    }

    /// <summary>
    /// Edits only found on disk are pended first (a TFS local workspace pends edits by itself), so that undoing
    /// them brings back the server version; missing files are restored by the undo.
    /// </summary>
    public async Task RevertFileChanges(string[] paths, CancellationToken cancellationToken)
    {
        var present = paths.Where(p => File.Exists(FullPath(p))).ToList();
        if (present.Count > 0) await PendChanges(present, cancellationToken);
        await UndoPendingChanges(paths, cancellationToken);
    }

    /// <summary>
    /// Checks in the given files (all pending changes when none are given) and returns the changeset id.
    /// </summary>
    public async Task<int> CheckIn(string comment, IEnumerable<int> workItemIds, IEnumerable<string> localPaths, CancellationToken cancellationToken)
    {
        var args = new List<string> { "checkin", LocalWorkspacePath, comment };
        var ids = string.Join(",", workItemIds);
        if (ids.Length > 0) args.Add(ids);
        var files = localPaths.ToList();
        var result = await Run<CheckInOutput>(args, files.Select(FullPath), cancellationToken);
        Publish(VersionControlEventType.CheckinCompleted);
        Publish(VersionControlEventType.CheckInCompleted, $"Changeset {result.ChangesetId}", files.Select(RelativePath).ToList());
        Publish(VersionControlEventType.CheckedIn);
        Publish(VersionControlEventType.ChangesetUpdated);
        Publish(VersionControlEventType.CommitComplete);
        return result.ChangesetId;
    }

    public async Task Fetch(CancellationToken cancellationToken)
    {
        await Run<IncomingChangesResult>(["incoming", LocalWorkspacePath], null, cancellationToken);
        Publish(VersionControlEventType.FetchComplete);
    }

    public async Task Pull(CancellationToken cancellationToken)
    {
        await Run<object>(["get-latest", LocalWorkspacePath], null, cancellationToken);
        Publish(VersionControlEventType.GetLatestComplete);
        Publish(VersionControlEventType.ChangesetUpdated);
        Publish(VersionControlEventType.Pull);
    }

    /// <summary>
    /// Changesets on the server newer than the one the workspace is at.
    /// </summary>
    public async Task<List<VcsItem>> GetIncomingChangesetsAsync(CancellationToken cancellationToken)
    {
        var incoming = await Run<IncomingChangesResult>(["incoming", LocalWorkspacePath], null, cancellationToken);
        return incoming.Changesets
            .Where(c => c.ChangesetId > incoming.WorkspaceVersion)
            .Select(c => new VcsItem
            {
                CommitId = c.ChangesetId.ToString(),
                CommitShortId = c.ChangesetId.ToString(),
                UserName = c.Author,
                Author = c.Author,
                Comments = c.Comment,
                Message = c.Comment,
                CheckinDateTime = c.CreatedDate
            })
            .ToList();
    }

    /// <summary>
    /// The stages of a conflict carry the changeset ids: base, theirs (server) and yours (workspace).
    /// </summary>
    public async Task<List<VersionControlConflict>> GetConflicts()
    {
        var result = await Run<ConflictsResult>(["conflicts", LocalWorkspacePath], null, CancellationToken.None);
        return result.Conflicts.Select(c => new VersionControlConflict
        {
            AncestorIndexEntry = new VersionControlIndexEntry { Id = c.BaseChangesetId.ToString(), Path = c.LocalPath },
            OursIndexEntry = new VersionControlIndexEntry { Id = c.YourChangesetId.ToString(), Path = c.LocalPath },
            TheirsIndexEntry = new VersionControlIndexEntry { Id = c.TheirChangesetId.ToString(), Path = c.LocalPath }
        }).ToList();
    }

    /// <summary>
    /// Merge keeps the text in the local file (written by the user) as the resolved content.
    /// </summary>
    public async Task ResolveConflict(VersionControlConflict conflict, ConflictResolution resolution, CancellationToken cancellationToken)
    {
        var how = resolution switch
        {
            ConflictResolution.AcceptYours => "keep-ours",
            ConflictResolution.AcceptTheirs => "keep-theirs",
            _ => "accept-merge"
        };
        await Run<ResolveOutput>(["resolve-conflict", LocalWorkspacePath, conflict.FilePath, how], null, cancellationToken);
        Publish(VersionControlEventType.PendingChangesUpdated);
    }

    public string GetCommitUrl(string commitId) => $"{(ResolvedServerUri ?? _settings.ServerUrl)?.TrimEnd('/')}/_versionControl/changeset/{commitId}";

    public Task<IVersionControlBranch> GetCurrentBranch(CancellationToken cancellationToken) =>
        Task.FromResult<IVersionControlBranch>(new VersionControlBranch(_serverRoot ?? LocalWorkspacePath, false));

    public string GetRemoteItemForLocalItem(string localPath)
    {
        var relative = RelativePath(localPath);
        return relative == "." ? ServerRoot : $"{ServerRoot}/{relative}";
    }

    public string GetLocalItemForRemoteItem(string path) => FullPath(GetRelativePathFromRemotePath(path));

    public string GetRelativePathFromRemotePath(string path) =>
        path.StartsWith(ServerRoot, StringComparison.OrdinalIgnoreCase) ? path[ServerRoot.Length..].TrimStart('/') : path;

    private string ServerRoot => _serverRoot ?? throw new InvalidOperationException($"The server folder mapped to {LocalWorkspacePath} is not known yet");

    /// <summary>
    /// The diff of one item, older side first: for a server path ($/...) the workspace's version against the latest on the
    /// server (what get latest brings), for a local path the version its change is based on against the file on disk
    /// (empty when it has no change). TFVC has no index, so staged makes no difference.
    /// </summary>
    public async Task<string> Diff(string path, bool staged = true, CancellationToken cancellationToken = default)
    {
        if (path.StartsWith("$/", StringComparison.Ordinal))
        {
            var workspaceVersion = (await Run<IncomingChangesResult>(["incoming", LocalWorkspacePath], null, cancellationToken)).WorkspaceVersion;
            return UnifiedDiff(await Content(path, workspaceVersion, cancellationToken), $"{path};C{workspaceVersion}", await Content(path, null, cancellationToken), path);
        }
        var change = (await ReadStatus(cancellationToken)).Changes.FirstOrDefault(c => string.Equals(RelativePath(c.LocalItem), RelativePath(path), StringComparison.OrdinalIgnoreCase));
        if (change == null) return string.Empty;
        var local = change.IsDelete || !File.Exists(change.LocalItem) ? null : await File.ReadAllBytesAsync(change.LocalItem, cancellationToken);
        return UnifiedDiff(change.IsAdd ? null : await Content(change.ServerItem, change.Version, cancellationToken), $"{change.ServerItem};C{change.Version}", local, change.LocalItem);
    }

    /// <summary>
    /// One item per changeset that changed the path (local or server), newest first, with how it changed it.
    /// </summary>
    public async IAsyncEnumerable<VcsItem> GetHistory(string path, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var serverPath = ServerItem(path);
        foreach (var item in (await Changesets(serverPath, Criteria("$top", int.MaxValue), cancellationToken)).Select(ToVcsItem))
        {
            item.Path = GetRelativePathFromRemotePath(serverPath);
            item.ChangeKind = (await Changes(int.Parse(item.CommitId), cancellationToken)).FirstOrDefault(c => string.Equals(c.Path, serverPath, StringComparison.OrdinalIgnoreCase)).Kind;
            yield return item;
        }
    }

    /// <summary>
    /// A page of the changesets that changed anything under the path, newest first, narrowed to the dates and author given.
    /// </summary>
    public async IAsyncEnumerable<VcsItem> GetHistory(string path, DateTime? fromDate, DateTime? toDate, string? author, int skip, int take, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var criteria = Criteria("searchCriteria.fromDate", fromDate) + Criteria("searchCriteria.toDate", toDate) + Criteria("searchCriteria.author", author) + Criteria("$skip", skip) + Criteria("$top", take);
        foreach (var changeset in await Changesets(ServerItem(path), criteria, cancellationToken))
            yield return ToVcsItem(changeset);
    }

    /// <summary>
    /// Each file under the paths at the latest version, with the changeset that last changed it.
    /// </summary>
    public async IAsyncEnumerable<VcsItem> GetVcsItems(string[] paths, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var path in paths)
        foreach (var item in Values(await Json($"tfvc/items?scopePath={Uri.EscapeDataString(ServerItem(path))}&recursionLevel=Full", cancellationToken, true)))
        {
            var changeset = (string)item["version"]!;
            yield return new VcsItem { Path = GetRelativePathFromRemotePath((string)item["path"]!), IsFile = true, CommitId = changeset, Id = changeset, CommitShortId = changeset, CheckinDateTime = Date(item["changeDate"]) };
        }
    }

    /// <summary>
    /// The files changed by the changesets of a range, one item per file and changeset, oldest first: by date, by
    /// changeset (a commit is a changeset here) from..to (the latest when to is off), or the changesets whose comment
    /// names the task. Narrowed to the filter's paths when it has any.
    /// </summary>
    public async IAsyncEnumerable<VcsItem> GetVersionedItems(VersionSpec from, VersionSpec? to, IList<LinkItem> itemFilter, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var paths = itemFilter.Select(f => f.Path).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var end = to is { IsEnabled: true } ? to : null;
        var criteria = from.Option switch
        {
            VersionOption.DATE => Criteria("searchCriteria.fromDate", from.DateTime) + Criteria("searchCriteria.toDate", end?.DateTime),
            VersionOption.CHANGESET or VersionOption.COMMIT => Criteria("searchCriteria.fromId", from.ChangesetId?.ToString() ?? from.Commit) + Criteria("searchCriteria.toId", end?.ChangesetId?.ToString() ?? end?.Commit),
            VersionOption.TASKID => string.Empty,
            _ => throw new NotSupportedException($"TFVC reads here have no {from.Option} versions.")
        };
        var changesets = await Changesets(ServerRoot, criteria + Criteria("$top", int.MaxValue), cancellationToken);
        foreach (var changeset in Enumerable.Reverse(changesets))
        {
            if (from.Option == VersionOption.TASKID && ((string?)changeset["comment"])?.Contains(from.TaskId!, StringComparison.Ordinal) != true) continue;
            foreach (var change in await Changes((int)changeset["changesetId"]!, cancellationToken))
            {
                var item = ToVcsItem(changeset);
                (item.Path, item.ChangeKind) = (GetRelativePathFromRemotePath(change.Path), change.Kind);
                if (paths.Count == 0 || paths.Contains(item.Path)) yield return item;
            }
        }
    }

    /// <summary>
    /// The server paths under the given paths that the version's changeset changed, with that changeset and its date.
    /// </summary>
    public async IAsyncEnumerable<RevisionDetail> GetRevisionDetails(string[] paths, VersionSpec version, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var folders = paths.Select(ServerItem).ToList();
        foreach (var file in await GetChangesetFilesAsync(version.ChangesetId.GetValueOrDefault(), cancellationToken))
            if (folders.Any(f => string.Equals(file.Path, f, StringComparison.OrdinalIgnoreCase) || file.Path.StartsWith(f.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)))
                yield return file;
    }

    /// <summary>
    /// Writes the file as it is at the changeset (the latest version when the version is no changeset number) to filePath.
    /// A filePath in the workspace is a checkout of that version: CheckingOutChange before, CheckedOutChange after.
    /// </summary>
    public async Task WriteVersionControlEntry(string version, string path, string filePath, CancellationToken cancellationToken)
    {
        List<string> checkedOut = [RelativePath(filePath)];
        var checkout = !Path.IsPathRooted(checkedOut[0]) && !(checkedOut[0] + "/").StartsWith("../", StringComparison.Ordinal);
        if (checkout) Publish(VersionControlEventType.CheckingOutChange, null, checkedOut);
        try
        {
            var content = await Content(ServerItem(path), ChangesetNumber(version), cancellationToken) ?? throw new FileNotFoundException($"{path} does not exist at version {version}", path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            await File.WriteAllBytesAsync(filePath, content, cancellationToken);
        }
        catch when (checkout)
        {
            Publish(VersionControlEventType.CheckedOutChange, "CheckoutFailed", checkedOut);
            throw;
        }
        if (checkout) Publish(VersionControlEventType.CheckedOutChange, null, checkedOut);
    }

    public Task WriteLatestVersionControlEntry(string path, string filePath, CancellationToken cancellationToken) =>
        WriteVersionControlEntry(string.Empty, path, filePath, cancellationToken);

    /// <summary>
    /// Writes beside the conflicted file name.base.ext and name.theirs.ext (the server versions the conflict names) and
    /// name.ours.ext (the workspace's own text).
    /// </summary>
    public async Task WriteVersionControlConflictFiles(VersionControlConflict conflict)
    {
        var local = FullPath(conflict.FilePath);
        string Beside(string stage) => Path.Combine(Path.GetDirectoryName(local)!, $"{Path.GetFileNameWithoutExtension(local)}.{stage}{Path.GetExtension(local)}");
        var serverPath = GetRemoteItemForLocalItem(local);
        await File.WriteAllBytesAsync(Beside("base"), await Content(serverPath, ChangesetNumber(conflict.AncestorIndexEntry?.Id), CancellationToken.None) ?? []);
        await File.WriteAllBytesAsync(Beside("theirs"), await Content(serverPath, ChangesetNumber(conflict.TheirsIndexEntry?.Id), CancellationToken.None) ?? []);
        await File.WriteAllBytesAsync(Beside("ours"), File.Exists(local) ? await File.ReadAllBytesAsync(local) : []);
    }

    /// <summary>
    /// The paths (as given) that exist at the changeset.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetPathsExistingAtVersion(IReadOnlyCollection<string> paths, string version, CancellationToken cancellationToken)
    {
        var existing = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in paths)
            if (await Item(ServerItem(path), ChangesetNumber(version), cancellationToken) != null) existing.Add(path);
        return existing;
    }

    /// <summary>
    /// The newest changeset, at or before fromVersion (else the latest), in which the path exists.
    /// </summary>
    public async Task<string?> GetLatestNonDeletedVersion(string path, string? fromVersion, CancellationToken cancellationToken) =>
        (await LatestNonDeleted(path, ChangesetNumber(fromVersion), cancellationToken))?.LatestNonDeletedVersion;

    public async Task<IReadOnlyDictionary<string, PathLatestInfo>> ResolveLatestNonDeletedForPathsAsync(IReadOnlyCollection<string> paths, CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, PathLatestInfo>(StringComparer.Ordinal);
        foreach (var path in paths)
            if (await LatestNonDeleted(path, null, cancellationToken) is { } info) result[path] = info;
        return result;
    }

    /// <summary>
    /// The files the changeset changed, relative to the workspace where they lie under it.
    /// </summary>
    public async Task<List<VersionControlStatusEntry>> GetChangesetEntriesAsync(int changesetId, CancellationToken cancellationToken) =>
        (await Changes(changesetId, cancellationToken)).Select(c => new VersionControlStatusEntry(GetRelativePathFromRemotePath(c.Path)) { ChangeKind = c.Kind }).ToList();

    /// <summary>
    /// The server paths the changeset changed, each with the changeset and its date.
    /// </summary>
    public async Task<List<RevisionDetail>> GetChangesetFilesAsync(int changesetId, CancellationToken cancellationToken)
    {
        var changeset = await Changeset(changesetId.ToString(), cancellationToken);
        return (await Changes(changesetId, cancellationToken)).Select(c => new RevisionDetail(c.Path, changeset.CommitId, changeset.CheckinDateTime)).ToList();
    }

    /// <summary>
    /// The change the changeset made to the file: its version before the changeset against its version in it.
    /// </summary>
    public async Task<string> DiffChangesetFileAsync(string serverPath, int changesetId, CancellationToken cancellationToken) =>
        UnifiedDiff(await Content(serverPath, changesetId - 1, cancellationToken), $"{serverPath};C{changesetId - 1}",
            await Content(serverPath, changesetId, cancellationToken), $"{serverPath};C{changesetId}");

    /// <summary>
    /// The team projects of the collection, as their version control folders ($/Name).
    /// </summary>
    public async Task<List<string>> ListServerProjectsAsync(CancellationToken cancellationToken) =>
        Values(await Json("projects", cancellationToken)).Select(p => "$/" + (string)p["name"]!).ToList();

    /// <summary>
    /// The path at the newest changeset, at or before the version (else the latest), in which it exists; when it is
    /// deleted there, its version before the deleting changeset, which becomes DeletedAtVersion. Null when it never existed.
    /// </summary>
    private async Task<PathLatestInfo?> LatestNonDeleted(string path, int? version, CancellationToken cancellationToken)
    {
        var serverPath = ServerItem(path);
        var item = await Item(serverPath, version, cancellationToken);
        string? deletedAt = null;
        if (item == null)
        {
            deletedAt = (string?)(await Changesets(serverPath, Criteria("searchCriteria.toId", version) + Criteria("$top", 1), cancellationToken)).FirstOrDefault()?["changesetId"];
            if (deletedAt == null) return null;
            item = await Item(serverPath, int.Parse(deletedAt) - 1, cancellationToken);
            if (item == null) return null;
        }
        return new PathLatestInfo(path, (string)item["version"]!, Date(item["changeDate"])) { DeletedAtVersion = deletedAt };
    }

    private string ServerItem(string path) => path.StartsWith("$/", StringComparison.Ordinal) ? path : GetRemoteItemForLocalItem(path);

    private static int? ChangesetNumber(string? version) => int.TryParse(version, out var changeset) ? changeset : null;

    private static string Criteria(string name, object? value) =>
        value == null ? string.Empty : $"&{name}={Uri.EscapeDataString(value is DateTime date ? date.ToUniversalTime().ToString("o") : value.ToString()!)}";

    // The changesets under the server path, newest first (the server gives 100 unless $top says otherwise).
    private async Task<List<JToken>> Changesets(string serverPath, string criteria, CancellationToken cancellationToken) =>
        Values(await Json($"tfvc/changesets?searchCriteria.itemPath={Uri.EscapeDataString(serverPath)}{criteria}", cancellationToken)).ToList();

    private async Task<VcsItem> Changeset(string changesetId, CancellationToken cancellationToken) =>
        ToVcsItem((await Json($"tfvc/changesets/{changesetId}", cancellationToken))!);

    private static VcsItem ToVcsItem(JToken changeset)
    {
        var id = (string)changeset["changesetId"]!;
        var author = (string?)changeset["author"]?["displayName"] ?? string.Empty;
        var comment = (string?)changeset["comment"] ?? string.Empty;
        return new VcsItem { CommitId = id, CommitShortId = id, UserName = author, Author = author, Comments = comment, Message = comment, CheckinDateTime = Date(changeset["createdDate"]) };
    }

    private async Task<List<(string Path, VersionControlChangeKind Kind)>> Changes(int changesetId, CancellationToken cancellationToken) =>
        Values(await Json($"tfvc/changesets/{changesetId}/changes?$top={int.MaxValue}", cancellationToken)).Select(c => ((string)c["item"]!["path"]!, Kind((string)c["changeType"]!))).ToList();

    // changeType lists the kinds of the change, as "add, edit, encoding".
    private static VersionControlChangeKind Kind(string changeType)
    {
        var kinds = changeType.Split(',', StringSplitOptions.TrimEntries);
        return kinds.Contains("delete") ? VersionControlChangeKind.Delete
            : kinds.Contains("add") ? VersionControlChangeKind.Added
            : kinds.Contains("rename") ? VersionControlChangeKind.Renamed
            : VersionControlChangeKind.Modified;
    }

    // The item at the changeset (the latest when null); null when it does not exist there.
    private Task<JToken?> Item(string serverPath, int? changeset, CancellationToken cancellationToken) =>
        Json($"tfvc/items?path={Uri.EscapeDataString(serverPath)}{Version(changeset)}", cancellationToken, true);

    private async Task<byte[]?> Content(string serverPath, int? changeset, CancellationToken cancellationToken) =>
        await Get($"tfvc/items?path={Uri.EscapeDataString(serverPath)}{Version(changeset)}&download=true", "application/octet-stream", cancellationToken);

    private static string Version(int? changeset) =>
        changeset == null ? string.Empty : $"&versionDescriptor.versionType=changeset&versionDescriptor.version={changeset}";

    private static string UnifiedDiff(byte[]? oldContent, string oldName, byte[]? newContent, string newName) =>
        UnidiffRenderer.GenerateUnidiff(Encoding.UTF8.GetString(oldContent ?? []), Encoding.UTF8.GetString(newContent ?? []), oldName, newName, false);

    private static DateTime Date(JToken? date) => ((DateTime)date!).ToLocalTime();

    private static IEnumerable<JToken> Values(JToken? list) => list?["value"] as JArray ?? [];

    /// <summary>
    /// Reads a REST resource of the collection as JSON; a resource that is not found throws, or is null when missing is allowed.
    /// </summary>
    private async Task<JToken?> Json(string resource, CancellationToken cancellationToken, bool missingAllowed = false)
    {
        var body = await Get(resource, "application/json", cancellationToken);
        if (body == null && !missingAllowed) throw new EldeTiaException($"{_collectionUrl}/_apis/{resource} was not found.");
        return body == null ? null : JToken.Parse(Encoding.UTF8.GetString(body));
    }

    // The body of a GET on the collection's REST API; null when the resource is not found (404).
    private async Task<byte[]?> Get(string resource, string accept, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_collectionUrl}/_apis/{resource}{(resource.Contains('?') ? '&' : '?')}{ApiVersion}");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            if (response.IsSuccessStatusCode) return body;
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            throw new EldeTiaException(response.StatusCode == HttpStatusCode.Unauthorized
                ? $"The collection {_collectionUrl} refused the credentials (401 Unauthorized): check the personal access token."
                : $"The collection {_collectionUrl} answered {(int)response.StatusCode} {response.ReasonPhrase}: {Encoding.UTF8.GetString(body)}");
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or NotSupportedException)
        {
            throw new EldeTiaException($"Cannot reach the collection {_collectionUrl}: {ex.Message}", ex);
        }
    }

    private void Publish(VersionControlEventType eventType, string? context = null, IList<string>? paths = null) =>
        _eventAggregator?.PublishOnCurrentThread(new VersionControlEvent(eventType, context ?? WorkspaceName, paths));

    private string FullPath(string path) => Path.GetFullPath(Path.Combine(LocalWorkspacePath, path));

    private string RelativePath(string path) => Path.GetRelativePath(LocalWorkspacePath, FullPath(path)).Replace('\\', '/');

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs the work while no helper verb runs and no other serialized work does. The gate is not re-entrant:
    /// the work must not call the session.
    /// </summary>
    public static async Task RunSerializedAsync(Func<Task> work, CancellationToken cancellationToken)
    {
        await Gate.WaitAsync(cancellationToken);
        try
        {
            await work();
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task<T> Run<T>(IReadOnlyList<string> args, IEnumerable<string>? input, CancellationToken cancellationToken)
    {
        T result = default!;
        await RunSerializedAsync(async () => result = await RunHelper<T>(args, input, cancellationToken), cancellationToken);
        return result;
    }

    /// <summary>
    /// Runs one helper verb; file lists go through stdin, one a line. A non-zero exit throws
    /// <see cref="CommandFailureException"/> with the helper's own error text.
    /// </summary>
    private static async Task<T> RunHelper<T>(IReadOnlyList<string> args, IEnumerable<string>? input, CancellationToken cancellationToken)
    {
        var apphost = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? HelperName + ".exe" : HelperName);
        var start = File.Exists(apphost) ? new ProcessStartInfo(apphost) : new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, HelperName + ".dll") } };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        start.UseShellExecute = false;

        Log.LogDebug("Running {Helper} {Verb}", HelperName, args[0]);
        using var process = Process.Start(start) ?? throw new EldeTiaException($"Could not start {HelperName}");
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            foreach (var line in input ?? []) await process.StandardInput.WriteLineAsync(line);
            process.StandardInput.Close();
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            process.Kill(true);
            throw;
        }

        var json = await output;
        if (process.ExitCode != 0)
        {
            var stderr = await error;
            throw new CommandFailureException(FailureMessage(args[0], process.ExitCode, json, stderr), process.ExitCode, stderr);
        }
        return JsonConvert.DeserializeObject<T>(json) ?? throw new EldeTiaException($"{HelperName} {args[0]} printed no result");
    }

    private static string FailureMessage(string verb, int exitCode, string json, string stderr)
    {
        if (exitCode == 2) return JsonConvert.DeserializeObject<ResolveOutput>(json)?.Message ?? "Conflict was not fully resolved";
        if (json.Length > 0)
        {
            var pend = JsonConvert.DeserializeObject<PendChangesResult>(json);
            var failed = pend?.Results?.Where(r => !r.Success).Select(r => $"{r.FilePath}: {r.Error}").ToList();
            if (failed is { Count: > 0 }) return string.Join(Environment.NewLine, failed);
            var checkIn = JsonConvert.DeserializeObject<CheckInOutput>(json);
            if (!string.IsNullOrEmpty(checkIn?.Error)) return checkIn.Error;
        }
        return stderr.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("Error:")) ?? $"{HelperName} {verb} failed with exit code {exitCode}";
    }
}
