using System.Diagnostics;
using System.Runtime.CompilerServices;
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
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace EldeTia.Azure;

/// <summary>
/// TFVC session: every operation runs the EldeTia.TfvcHelper program (copied beside the running program) on the
/// workspace and reads its JSON from stdout and its exit code (0 ok, 1 error, 2 conflict not fully resolved).
/// </summary>
public class TfsVersionControlSession : IVersionControlSession
{
    private const string HelperName = "EldeTia.TfvcHelper";
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly AzureActivityConnectionSettings _settings;
    private readonly IEventAggregatorService? _eventAggregator;
    private string? _serverRoot;

    public TfsVersionControlSession(AzureActivityConnectionSettings settings, string workspacePath, IEventAggregatorService? eventAggregator = null)
    {
        _settings = settings;
        LocalWorkspacePath = workspacePath;
        _eventAggregator = eventAggregator;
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

    public async Task<bool> TestConnection()
    {
        await Connect(CancellationToken.None);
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
        return result;
    }

    private async Task<PendingChangesResult> ReadStatus(CancellationToken cancellationToken)
    {
        var status = await Run<PendingChangesResult>(["status", LocalWorkspacePath], null, cancellationToken);
        ResolvedServerUri = status.ServerUri;
        WorkspaceName = status.WorkspaceName;
        foreach (var change in status.Changes)
        {
            var relative = "/" + RelativePath(change.LocalItem);
            if (change.ServerItem.EndsWith(relative, StringComparison.OrdinalIgnoreCase))
                _serverRoot ??= change.ServerItem[..^relative.Length];
        }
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

    public Task PendChanges(IEnumerable<PendChangeRequest> requests, CancellationToken cancellationToken) =>
        Run<PendChangesResult>(["pend", LocalWorkspacePath], requests.Select(r => $"{r.Operation}:{FullPath(r.LocalPath)}"), cancellationToken);

    /// <summary>
    /// Without an operation the helper picks add, edit or delete from what it finds on disk.
    /// </summary>
    public Task PendChanges(IEnumerable<string> localPaths, CancellationToken cancellationToken) =>
        Run<PendChangesResult>(["pend", LocalWorkspacePath], localPaths.Select(FullPath), cancellationToken);

    public async Task UndoPendingChanges(IEnumerable<string> localPaths, CancellationToken cancellationToken)
    {
        await Run<PendChangesResult>(["undo", LocalWorkspacePath], localPaths.Select(FullPath), cancellationToken);
        Publish(VersionControlEventType.UndoCompleted);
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
        var result = await Run<CheckInOutput>(args, localPaths.Select(FullPath), cancellationToken);
        Publish(VersionControlEventType.CheckinCompleted);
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
    public Task ResolveConflict(VersionControlConflict conflict, ConflictResolution resolution, CancellationToken cancellationToken)
    {
        var how = resolution switch
        {
            ConflictResolution.AcceptYours => "keep-ours",
            ConflictResolution.AcceptTheirs => "keep-theirs",
            _ => "accept-merge"
        };
        return Run<ResolveOutput>(["resolve-conflict", LocalWorkspacePath, conflict.FilePath, how], null, cancellationToken);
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

    // The TfvcHelper program has no verb for history, item downloads, diffs or listing projects.
    private static NotSupportedException NoHelperVerb([CallerMemberName] string operation = "") =>
        new($"{operation} is not offered by the {HelperName} program");

    public Task<string> Diff(string path, bool staged = true, CancellationToken cancellationToken = default) => throw NoHelperVerb();
    public IAsyncEnumerable<VcsItem> GetHistory(string path, CancellationToken cancellationToken) => throw NoHelperVerb();
    public IAsyncEnumerable<VcsItem> GetHistory(string path, DateTime? fromDate, DateTime? toDate, string? author, int skip, int take, CancellationToken cancellationToken) => throw NoHelperVerb();
    public IAsyncEnumerable<VcsItem> GetVcsItems(string[] paths, CancellationToken cancellationToken = default) => throw NoHelperVerb();
    public IAsyncEnumerable<VcsItem> GetVersionedItems(VersionSpec from, VersionSpec? to, IList<LinkItem> itemFilter, CancellationToken cancellationToken) => throw NoHelperVerb();
    public IAsyncEnumerable<RevisionDetail> GetRevisionDetails(string[] paths, VersionSpec version, CancellationToken cancellationToken) => throw NoHelperVerb();
    public Task WriteVersionControlEntry(string version, string path, string filePath, CancellationToken cancellationToken) => throw NoHelperVerb();
    public Task WriteLatestVersionControlEntry(string path, string filePath, CancellationToken cancellationToken) => throw NoHelperVerb();
    public Task WriteVersionControlConflictFiles(VersionControlConflict conflict) => throw NoHelperVerb();
    public Task<IReadOnlySet<string>> GetPathsExistingAtVersion(IReadOnlyCollection<string> paths, string version, CancellationToken cancellationToken) => throw NoHelperVerb();
    public Task<string?> GetLatestNonDeletedVersion(string path, string? fromVersion, CancellationToken cancellationToken) => throw NoHelperVerb();
    public Task<IReadOnlyDictionary<string, PathLatestInfo>> ResolveLatestNonDeletedForPathsAsync(IReadOnlyCollection<string> paths, CancellationToken cancellationToken) => throw NoHelperVerb();
    public Task<List<VersionControlStatusEntry>> GetChangesetEntriesAsync(int changesetId, CancellationToken cancellationToken) => throw NoHelperVerb();
    public Task<List<RevisionDetail>> GetChangesetFilesAsync(int changesetId, CancellationToken cancellationToken) => throw NoHelperVerb();
    public Task<string> DiffChangesetFileAsync(string serverPath, int changesetId, CancellationToken cancellationToken) => throw NoHelperVerb();
    public Task<List<string>> ListServerProjectsAsync(CancellationToken cancellationToken) => throw NoHelperVerb();

    private void Publish(VersionControlEventType eventType) =>
        _eventAggregator?.PublishOnCurrentThread(new VersionControlEvent(eventType, WorkspaceName));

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
