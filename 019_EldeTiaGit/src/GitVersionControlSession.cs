using System.Runtime.CompilerServices;
using System.Text;
using EldeTia.Common;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Foundation;
using EldeTia.VersionControl.VersionControl;
using EldeTia.VersionControl.VersionControl.Interfaces;
using Microsoft.Extensions.Logging;

namespace EldeTia.Git;

/// <summary>
/// The client's git session: branches, fetch, pull, push, stage, commit, stash, merge and its
/// conflicts, tags, history and pending changes, each run through the git command line in the
/// workspace. Failures surface as CommandFailureException, or as the Git*Exception that names them.
/// </summary>
public class GitVersionControlSession : GitBaseSession, IVersionControlSession
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly Func<IActivitySession?> _activitySession;

    public GitVersionControlSession(IEventAggregatorService eventAggregatorService, Func<IActivitySession?> activitySession,
        string localWorkspacePath, bool useSystemPath, GitExecutionOptions? executionOptions = null)
        : base(localWorkspacePath, useSystemPath, executionOptions)
    {
        _eventAggregatorService = eventAggregatorService;
        _activitySession = activitySession;
    }

    public event EventHandler? BranchCreatedEvent;
    public event EventHandler? BranchDeletedEvent;
    public event EventHandler<BranchChangedEventArgs>? BranchChangedEvent;

    public bool IsValid { get; private set; }

    /// <summary>
    /// The task-tracking session in effect now (it may change while this session lives).
    /// </summary>
    public IActivitySession? ActivitySession => _activitySession();

    private Task<string> Run(CancellationToken cancellationToken, params string[] args) => GitClient.RunAsync(args, cancellationToken);

    private Task<string> Read(CancellationToken cancellationToken, params string[] args) => GitClient.ReadAsync(args, cancellationToken);

    private void Publish(VersionControlEventType eventType, string? context = null, IList<string>? paths = null) =>
        _eventAggregatorService.PublishOnBackgroundThread(new VersionControlEvent(eventType, context, paths));

    // A "before" event is handled here, ahead of the git command that rewrites the working tree.
    private void PublishBefore(VersionControlEventType eventType, IList<string>? paths = null) =>
        _eventAggregatorService.PublishOnCurrentThread(new VersionControlEvent(eventType, null, paths));

    #region session

    public override async Task Validate()
    {
        try
        {
            IsValid = (await Read(CancellationToken.None, "rev-parse", "--is-inside-work-tree").ConfigureAwait(false)).Trim() == "true";
            GitUrl = await GitClient.GetRemoteUrl().ConfigureAwait(false);
        }
        catch (CommandFailureException ex)
        {
            _logger.LogWarning("{Path} is not a git working tree: {Error}", LocalWorkspacePath, ex.StandardError);
            IsValid = false;
        }
    }

    public Task InitializeConnection(CancellationToken cancellationToken) => Validate();

    /// <summary>
    /// True when the remote answers.
    /// </summary>
    public async Task<bool> TestConnection()
    {
        try
        {
            await Read(CancellationToken.None, "ls-remote", "--heads", "origin").ConfigureAwait(false);
            return true;
        }
        catch (CommandFailureException)
        {
            return false;
        }
    }

    public void Close() => IsValid = false;

    #endregion

    #region remote

    public async Task Fetch(CancellationToken cancellationToken)
    {
        await Run(cancellationToken, "fetch", "origin").ConfigureAwait(false);
        Publish(VersionControlEventType.FetchComplete);
        Publish(VersionControlEventType.Updated);
    }

    /// <summary>
    /// Merges the upstream branch in. Stopping on conflicts throws GitMergeConflictException (the
    /// merge stays pending); local changes in the way throw GitUncommittedChangesException.
    /// </summary>
    public async Task Pull(CancellationToken cancellationToken)
    {
        PublishBefore(VersionControlEventType.MergeStarted);
        try
        {
            await Run(cancellationToken, "pull", "--no-rebase", "--no-edit").ConfigureAwait(false);
        }
        catch (CommandFailureException ex)
        {
            await ThrowIfConflictsOrLocalChanges(ex).ConfigureAwait(false);
            throw;
        }
        finally
        {
            Publish(VersionControlEventType.Pull);
            Publish(VersionControlEventType.MergeComplete);
            Publish(VersionControlEventType.Updated);
        }
    }

    /// <summary>
    /// Pushes the current branch to origin and sets it as upstream. A refusal throws
    /// GitPushRejectedException, with IsRemoteAhead when the remote has commits this branch lacks.
    /// </summary>
    public async Task Push(CancellationToken cancellationToken)
    {
        try
        {
            await Run(cancellationToken, "push", "-u", "origin", "HEAD").ConfigureAwait(false);
        }
        catch (CommandFailureException ex) when (ex.StandardError?.Contains("rejected", StringComparison.Ordinal) == true)
        {
            var error = ex.StandardError;
            var remoteAhead = error.Contains("fetch first", StringComparison.Ordinal) || error.Contains("non-fast-forward", StringComparison.Ordinal);
            throw new GitPushRejectedException(error, remoteAhead);
        }

        Publish(VersionControlEventType.Push);
    }

    /// <summary>
    /// Pushes the commits of the repository holding gitProjectPath (this session's).
    /// </summary>
    public Task PushGitCommits(string gitProjectPath, CancellationToken cancellationToken) => Push(cancellationToken);

    /// <summary>
    /// Remote-tracking branches whose branch is gone from origin.
    /// </summary>
    public async Task<List<string>> GetBranchesToPrune(CancellationToken cancellationToken)
    {
        var output = await Read(cancellationToken, "remote", "prune", "--dry-run", "origin").ConfigureAwait(false);
        const string marker = "[would prune] ";
        return output.Split('\n')
            .Select(line => line.IndexOf(marker, StringComparison.Ordinal) is var i and >= 0 ? line[(i + marker.Length)..].Trim() : null)
            .OfType<string>()
            .ToList();
    }

    public async Task PruneBranches(CancellationToken cancellationToken)
    {
        await Run(cancellationToken, "remote", "prune", "origin").ConfigureAwait(false);
        BranchDeletedEvent?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region branches

    public async Task<List<IVersionControlBranch>> GetBranches(bool getLocalBranches, bool getRemoteBranches)
    {
        var branches = new List<IVersionControlBranch>();
        if (getLocalBranches)
            foreach (var name in await BranchNames(false).ConfigureAwait(false))
                branches.Add(new VersionControlBranch(name, false));
        if (getRemoteBranches)
            // "origin/HEAD" (shown as "origin") only points at another remote branch.
            foreach (var name in await BranchNames(true).ConfigureAwait(false))
                if (name.Contains('/') && !name.EndsWith("/HEAD", StringComparison.Ordinal))
                    branches.Add(new VersionControlBranch(name, true));
        return branches;
    }

    /// <summary>
    /// Whether the checked-out branch has an upstream branch.
    /// </summary>
    public bool IsTrackingBranch
    {
        get
        {
            try
            {
                // Run off the caller's context: a UI thread waiting here would block the git read it waits for.
                Task.Run(() => Read(CancellationToken.None, "rev-parse", "--abbrev-ref", "--symbolic-full-name", "@{u}")).GetAwaiter().GetResult();
                return true;
            }
            catch (CommandFailureException)
            {
                return false;
            }
        }
    }

    private async Task<string[]> BranchNames(bool remote)
    {
        var args = remote ? new[] { "branch", "-r", "--format=%(refname:short)" } : ["branch", "--format=%(refname:short)"];
        return (await Read(CancellationToken.None, args).ConfigureAwait(false)).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// The checked-out branch; "HEAD" when detached.
    /// </summary>
    public async Task<IVersionControlBranch> GetCurrentBranch(CancellationToken cancellationToken)
    {
        try
        {
            return new VersionControlBranch((await Read(cancellationToken, "symbolic-ref", "--short", "HEAD").ConfigureAwait(false)).Trim(), false);
        }
        catch (CommandFailureException)
        {
            return new VersionControlBranch("HEAD", false);
        }
    }

    /// <summary>
    /// Creates branchName at baseBranch (the current commit when null), switching to it when checkout is set.
    /// </summary>
    public async Task CreateBranch(string branchName, IVersionControlBranch? baseBranch, bool checkout, CancellationToken cancellationToken)
    {
        GitArgumentGuard.ValidateBranchName(branchName, nameof(branchName));
        var args = new List<string> { checkout ? "switch" : "branch" };
        if (checkout)
            args.Add("-c");
        args.Add(branchName);
        if (baseBranch != null)
            args.Add(baseBranch.BranchName);
        await Run(cancellationToken, [.. args]).ConfigureAwait(false);

        BranchCreatedEvent?.Invoke(this, EventArgs.Empty);
        if (checkout)
            RaiseBranchChanged(new VersionControlBranch(branchName, false));
    }

    /// <summary>
    /// Deletes a local branch; git refuses one that is not merged.
    /// </summary>
    public async Task DeleteBranch(IVersionControlBranch branch, CancellationToken cancellationToken)
    {
        GitArgumentGuard.RejectUnsafeName(branch.BranchName, nameof(branch));
        await Run(cancellationToken, "branch", "-d", branch.BranchName).ConfigureAwait(false);
        BranchDeletedEvent?.Invoke(this, EventArgs.Empty);
    }

    public async Task DeleteRemoteBranch(string remote, string branchName, CancellationToken cancellationToken)
    {
        GitArgumentGuard.RejectUnsafeName(remote, nameof(remote));
        GitArgumentGuard.RejectUnsafeName(branchName, nameof(branchName));
        await Run(cancellationToken, "push", remote, "--delete", branchName).ConfigureAwait(false);
        BranchDeletedEvent?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Switches to branch (a remote one through a local tracking branch of the same name). Local
    /// changes in the way throw GitUncommittedChangesException unless force discards them.
    /// </summary>
    public async Task ChangeBranch(IVersionControlBranch branch, CancellationToken cancellationToken, bool force = false)
    {
        GitArgumentGuard.RejectUnsafeName(branch.BranchName, nameof(branch));
        var local = branch.IsRemote ? branch.RemoteBranchName : branch.BranchName;
        var args = new List<string> { "switch" };
        if (force)
            args.Add("--discard-changes");
        if (branch.IsRemote && !(await BranchNames(false).ConfigureAwait(false)).Contains(local))
            args.AddRange(["--track", branch.BranchName]);
        else
            args.Add(local);

        PublishBefore(VersionControlEventType.BranchChanging);
        var switched = false;
        try
        {
            await Run(cancellationToken, [.. args]).ConfigureAwait(false);
            switched = true;
        }
        catch (CommandFailureException ex) when (OverwrittenFiles(ex.StandardError) is { Count: > 0 } files)
        {
            throw new GitUncommittedChangesException($"Switching to {branch.BranchName} would overwrite local changes.", files);
        }
        finally
        {
            if (!switched)
                Publish(VersionControlEventType.BranchChanged, "CheckoutFailed");
        }

        RaiseBranchChanged(new VersionControlBranch(local, false));
    }

    private void RaiseBranchChanged(IVersionControlBranch branch)
    {
        BranchChangedEvent?.Invoke(this, new BranchChangedEventArgs(branch));
        _eventAggregatorService.PublishOnBackgroundThread(new VersionControlBranchEvent(branch));
        Publish(VersionControlEventType.BranchChanged);
        Publish(VersionControlEventType.BranchSwitched);
    }

    /// <summary>
    /// Merges source into the current branch. Conflicts leave the merge pending and come back as
    /// HasConflict; with commit false the merge is staged but not committed.
    /// </summary>
    public async Task<VersionControlMergeResult> MergeBranch(IVersionControlBranch source, bool commit, bool noFastForward, CancellationToken cancellationToken)
    {
        GitArgumentGuard.RejectUnsafeName(source.BranchName, nameof(source));
        var args = new List<string> { "merge", "--no-edit" };
        if (noFastForward)
            args.Add("--no-ff");
        if (!commit)
            args.Add("--no-commit");
        args.Add(source.BranchName);

        PublishBefore(VersionControlEventType.MergeStarted);
        try
        {
            await Run(cancellationToken, [.. args]).ConfigureAwait(false);
        }
        catch (CommandFailureException)
        {
            if (await HasMergePending().ConfigureAwait(false) && (await GetConflicts().ConfigureAwait(false)).Count > 0)
                return new VersionControlMergeResult(null, true);
            throw;
        }
        finally
        {
            Publish(VersionControlEventType.MergeComplete);
            Publish(VersionControlEventType.Updated);
        }

        var head = (await Read(cancellationToken, "rev-parse", "HEAD").ConfigureAwait(false)).Trim();
        return new VersionControlMergeResult(head, false);
    }

    public Task<bool> HasMergePending() => Task.FromResult(File.Exists(Path.Combine(GitClient.WorkingDirectory, Git.DOT_GIT, "MERGE_HEAD")));

    public async Task AbortMerge(CancellationToken cancellationToken)
    {
        await Run(cancellationToken, "merge", "--abort").ConfigureAwait(false);
        Publish(VersionControlEventType.MergeComplete);
        Publish(VersionControlEventType.Updated);
    }

    /// <summary>
    /// The unmerged paths with their base, ours and theirs stages.
    /// </summary>
    public async Task<List<VersionControlConflict>> GetConflicts()
    {
        var output = await Read(CancellationToken.None, "ls-files", "-u", "-z").ConfigureAwait(false);
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(output));
        var conflicts = new List<VersionControlConflict>();
#pragma warning disable DSCOMMITEXPERIMENTAL001
        await foreach (var conflict in GitClient.GetStatusAsyncWithUnicodeWithNewZLineEnd(stream).ConfigureAwait(false))
#pragma warning restore DSCOMMITEXPERIMENTAL001
            conflicts.Add(conflict);
        return conflicts;
    }

    /// <summary>
    /// Marks the conflicted path resolved with what the working file now holds.
    /// </summary>
    public Task ResolveConflict(VersionControlConflict conflict, CancellationToken cancellationToken) =>
        Run(cancellationToken, "add", "--", conflict.FilePath);

    /// <summary>
    /// Replaces the working file with one stage of the conflict (base, ours or theirs).
    /// </summary>
    public async Task ApplyVersionControlIndexEntry(VersionControlIndexEntry? indexEntry, CancellationToken cancellationToken)
    {
        if (indexEntry == null)
            return;
        var content = await StageContent(indexEntry, cancellationToken).ConfigureAwait(false);
        await File.WriteAllBytesAsync(Path.Combine(LocalWorkspacePath, indexEntry.Path), content, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes each stage of the conflict beside the file as name.base.ext, name.ours.ext and name.theirs.ext.
    /// </summary>
    public async Task WriteVersionControlConflictFiles(VersionControlConflict conflict)
    {
        foreach (var entry in new[] { conflict.AncestorIndexEntry, conflict.OursIndexEntry, conflict.TheirsIndexEntry })
        {
            if (entry == null)
                continue;
            var localPath = Path.Combine(LocalWorkspacePath, entry.Path);
            var target = Path.Combine(Path.GetDirectoryName(localPath)!, $"{Path.GetFileNameWithoutExtension(localPath)}.{entry.Id}{Path.GetExtension(localPath)}");
            await File.WriteAllBytesAsync(target, await StageContent(entry, CancellationToken.None).ConfigureAwait(false)).ConfigureAwait(false);
        }
    }

    private async Task<byte[]> StageContent(VersionControlIndexEntry entry, CancellationToken cancellationToken)
    {
        var stage = entry.Id switch { "base" => 1, "ours" => 2, _ => 3 };
        var blob = (await GitClient.ReadBlobs([new GitBlobRequest($":{stage}", entry.Path)], cancellationToken).ConfigureAwait(false))[0];
        return blob.Content ?? throw new FileNotFoundException(blob.Problem, entry.Path);
    }

    #endregion

    #region working tree and commits

    public IAsyncEnumerable<VersionControlStatusEntry> GetPendingChanges(CancellationToken cancellationToken) => GitClient.EnumerateStatus(cancellationToken);

    public async IAsyncEnumerable<(string FilePath, VersionControlFileStatus Status)> GetFileStatus(IList<string> paths, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var wanted = paths.Select(RepositoryPath).ToHashSet(StringComparer.Ordinal);
        await foreach (var entry in GitClient.EnumerateStatus(cancellationToken).ConfigureAwait(false))
            if (wanted.Count == 0 || wanted.Contains(entry.FilePath))
                yield return (entry.FilePath, entry.FileStatus);
    }

    /// <summary>
    /// Local commits not yet on any remote.
    /// </summary>
    public IAsyncEnumerable<VersionControlCommitEntry> GetCommittedChanges(CancellationToken cancellationToken) => GitClient.GetUnpushedCommitsAsync(cancellationToken);

    /// <summary>
    /// Commits on the upstream branch not yet merged here (as of the last fetch).
    /// </summary>
    public IAsyncEnumerable<VersionControlCommitEntry> GetIncomingEntries(CancellationToken cancellationToken) => GitClient.GetIncomingEntries(false, cancellationToken);

    public IAsyncEnumerable<VersionControlStatusEntry> GetEntriesForCommit(string commitId, CancellationToken cancellationToken) =>
        GitClient.ExecuteWithStreamStatusEntry(commitId, cancellationToken);

    public IAsyncEnumerable<VersionControlStatusEntry> GetEntriesForStash(string stashId, CancellationToken cancellationToken) =>
        GitClient.GetFilesFromStashAsync(stashId, cancellationToken);

    /// <summary>
    /// The paths a commit changed, leaving out files whose only change is at line ends.
    /// </summary>
    public async Task<List<string>> GetMeaningfulChangedPathsForCommitAsync(string commitId, CancellationToken cancellationToken)
    {
        GitArgumentGuard.RejectFlagLike(commitId, nameof(commitId));
        var output = await Read(cancellationToken, "diff-tree", "--root", "--no-commit-id", "-r", "-z", "--numstat", "--ignore-cr-at-eol", commitId).ConfigureAwait(false);
        var paths = new List<string>();
        foreach (var record in output.Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = record.Split('\t');
            if (fields.Length == 3 && (fields[0] != "0" || fields[1] != "0"))
                paths.Add(fields[2]);
        }
        return paths;
    }

    public async Task Stage(CancellationToken cancellationToken) => await Run(cancellationToken, "add", "-A").ConfigureAwait(false);

    public async Task Stage(string[] paths, CancellationToken cancellationToken) => await Run(cancellationToken, ["add", "-A", "--", .. paths]).ConfigureAwait(false);

    public async Task UnStage(CancellationToken cancellationToken) => await Run(cancellationToken, "reset", "-q").ConfigureAwait(false);

    public async Task UnStage(IEnumerable<string> paths, CancellationToken cancellationToken = default) =>
        await Run(cancellationToken, ["reset", "-q", "--", .. paths]).ConfigureAwait(false);

    /// <summary>
    /// Commits what is staged and returns the new commit id.
    /// </summary>
    public async Task<string> Commit(string message, CancellationToken cancellationToken)
    {
        await Run(cancellationToken, "commit", "-m", message).ConfigureAwait(false);
        return await Committed(cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> CommitEmpty(string message, CancellationToken cancellationToken)
    {
        await Run(cancellationToken, "commit", "--allow-empty", "-m", message).ConfigureAwait(false);
        return await Committed(cancellationToken).ConfigureAwait(false);
    }

    private async Task<string> Committed(CancellationToken cancellationToken)
    {
        var sha = (await Read(cancellationToken, "rev-parse", "HEAD").ConfigureAwait(false)).Trim();
        Publish(VersionControlEventType.Committed, sha);
        var paths = (await Read(cancellationToken, "diff-tree", "--root", "--no-commit-id", "--name-only", "-r", "-z", sha).ConfigureAwait(false))
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
        Publish(VersionControlEventType.Commit, sha, paths);
        return sha;
    }

    /// <summary>
    /// Stages one file and commits only it.
    /// </summary>
    public async Task<string> StageAndCommitGitFile(string path, string message, CancellationToken cancellationToken, string source, string kind,
        VersionControlFileStatus? status, bool generateSummary = true)
    {
        _logger.LogInformation("{Source}: committing {Kind} {Path} ({Status})", source, kind, path, status);
        await Run(cancellationToken, "add", "-A", "--", path).ConfigureAwait(false);
        await Run(cancellationToken, "commit", "-m", message, "--", path).ConfigureAwait(false);
        return await Committed(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stages and commits everything under directory; returns how many files went in, or null when
    /// there was nothing to commit.
    /// </summary>
    public async Task<int?> CommitDirectoryQuick(string directory, int stagingCount, string message, CancellationToken cancellationToken, string source)
    {
        await Run(cancellationToken, "add", "-A", "--", directory).ConfigureAwait(false);
        var staged = (await Read(cancellationToken, "diff", "--cached", "--name-only", "-z", "--", directory).ConfigureAwait(false))
            .Split('\0', StringSplitOptions.RemoveEmptyEntries).Length;
        _logger.LogInformation("{Source}: {Staged} of {Expected} files staged in {Directory}", source, staged, stagingCount, directory);
        if (staged == 0)
            return null;
        await Run(cancellationToken, "commit", "-m", message, "--", directory).ConfigureAwait(false);
        await Committed(cancellationToken).ConfigureAwait(false);
        return staged;
    }

    /// <summary>
    /// Undoes the last commit, keeping its changes staged.
    /// </summary>
    public async Task SoftReset()
    {
        await Run(CancellationToken.None, "reset", "--soft", "HEAD~1").ConfigureAwait(false);
        Publish(VersionControlEventType.UndoCompleted);
    }

    /// <summary>
    /// Discards unstaged changes to the paths (all of them when all is set).
    /// </summary>
    public async Task Restore(string[] paths, bool all, CancellationToken cancellationToken)
    {
        await Run(cancellationToken, all ? ["restore", "--", "."] : ["restore", "--", .. paths]).ConfigureAwait(false);
        Publish(VersionControlEventType.Reverted, null, paths);
    }

    /// <summary>
    /// Deletes untracked files.
    /// </summary>
    public async Task Clean(string[] paths, CancellationToken cancellationToken) => await Run(cancellationToken, ["clean", "-f", "--", .. paths]).ConfigureAwait(false);

    public async Task RevertFileChanges(string[] paths, CancellationToken cancellationToken)
    {
        // The paths are relative to the workspace's components folder, as the component tab gives them.
        await Run(cancellationToken, ["checkout", "HEAD", "--", .. paths.Select(p => Path.Combine("components", p))]).ConfigureAwait(false);
        Publish(VersionControlEventType.Reverted, null, paths);
    }

    /// <summary>
    /// Adds the patterns to the repository's .gitignore.
    /// </summary>
    public void AddIgnore(string[] patterns)
    {
        var file = Path.Combine(LocalWorkspacePath, ".gitignore");
        var existing = File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        var text = new StringBuilder(existing);
        if (existing.Length > 0 && !existing.EndsWith('\n'))
            text.Append('\n');
        foreach (var pattern in patterns)
            text.Append(pattern.Replace('\\', '/')).Append('\n');
        File.WriteAllText(file, text.ToString());
    }

    #endregion

    #region stash and tags

    public async Task Stash(string message, CancellationToken cancellationToken)
    {
        await Run(cancellationToken, "stash", "push", "-u", "-m", message).ConfigureAwait(false);
        Publish(VersionControlEventType.StashChanged, message);
    }

    public IAsyncEnumerable<GitStashedItem> ListStashedItems(CancellationToken cancellationToken) => GitClient.GetStashedItems(cancellationToken);

    /// <summary>
    /// Applies the stash and drops it (git stash pop); conflicts throw GitMergeConflictException and keep the stash.
    /// </summary>
    public async Task ApplyStash(GitStashedItem item, CancellationToken cancellationToken)
    {
        try
        {
            await Run(cancellationToken, "stash", "pop", StashName(item)).ConfigureAwait(false);
        }
        catch (CommandFailureException ex)
        {
            await ThrowIfConflictsOrLocalChanges(ex).ConfigureAwait(false);
            throw;
        }
        Publish(VersionControlEventType.StashChanged, item.Name);
    }

    public async Task DeleteStash(GitStashedItem item, CancellationToken cancellationToken)
    {
        await Run(cancellationToken, "stash", "drop", StashName(item)).ConfigureAwait(false);
        Publish(VersionControlEventType.StashChanged, item.Name);
    }

    public async Task ClearStash(CancellationToken cancellationToken)
    {
        await Run(cancellationToken, "stash", "clear").ConfigureAwait(false);
        Publish(VersionControlEventType.StashChanged);
    }

    private static string StashName(GitStashedItem item) => string.IsNullOrEmpty(item.RefId) ? item.Id : item.RefId;

    /// <summary>
    /// Puts the tag on HEAD, moving it there when it already exists.
    /// </summary>
    public async Task CreateTag(string tagName, string? message, CancellationToken cancellationToken)
    {
        GitArgumentGuard.RejectUnsafeName(tagName, nameof(tagName));
        await Run(cancellationToken, message == null ? ["tag", "-f", tagName] : ["tag", "-f", "-a", tagName, "-m", message]).ConfigureAwait(false);
    }

    public async Task<bool> TagExists(string tagName, CancellationToken cancellationToken)
    {
        GitArgumentGuard.RejectUnsafeName(tagName, nameof(tagName));
        try
        {
            await Read(cancellationToken, "rev-parse", "-q", "--verify", "refs/tags/" + tagName).ConfigureAwait(false);
            return true;
        }
        catch (CommandFailureException)
        {
            return false;
        }
    }

    #endregion

    #region history and file versions

    /// <summary>
    /// The diff of one file: working tree against the index, or (workingDirectory false) the index against HEAD.
    /// </summary>
    public Task<string> Diff(string path, bool workingDirectory = true, CancellationToken cancellationToken = default) =>
        Read(cancellationToken, workingDirectory ? ["diff", "--", path] : ["diff", "--cached", "--", path]);

    /// <summary>
    /// For HEAD or a range ("a..b") the diff of the paths against it; for a commit, the change it made to them.
    /// </summary>
    public Task<string> Diff(string revision, string[] paths, CancellationToken cancellationToken)
    {
        GitArgumentGuard.RejectFlagLike(revision, nameof(revision));
        return revision == "HEAD" || revision.Contains("..", StringComparison.Ordinal)
            ? Read(cancellationToken, ["diff", revision, "--", .. paths])
            : Read(cancellationToken, ["show", "--format=", revision, "--", .. paths]);
    }

    /// <summary>
    /// Writes the file as it is at version (a commit, branch, tag or stash) to filePath.
    /// </summary>
    public async Task WriteVersionControlEntry(string version, string path, string filePath, CancellationToken cancellationToken)
    {
        // Written over its own working file, the version is a checkout of that file.
        var checkout = Path.GetFullPath(filePath) == Path.GetFullPath(Path.Combine(GitClient.WorkingDirectory, RepositoryPath(path)));
        if (checkout)
            PublishBefore(VersionControlEventType.CheckingOutChange, [path]);
        try
        {
            var blob = (await GitClient.ReadBlobs([new GitBlobRequest(version, RepositoryPath(path))], cancellationToken).ConfigureAwait(false))[0];
            if (blob.Content == null)
                throw new FileNotFoundException(blob.Problem, path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            await File.WriteAllBytesAsync(filePath, blob.Content, cancellationToken).ConfigureAwait(false);
        }
        catch when (checkout)
        {
            Publish(VersionControlEventType.CheckedOutChange, "CheckoutFailed", [path]);
            throw;
        }
        if (checkout)
            Publish(VersionControlEventType.CheckedOutChange, null, [path]);
    }

    public Task WriteLatestVersionControlEntry(string path, string filePath, CancellationToken cancellationToken) =>
        WriteVersionControlEntry("HEAD", path, filePath, cancellationToken);

    /// <summary>
    /// One item per commit that changed the path, newest first.
    /// </summary>
    public IAsyncEnumerable<VcsItem> GetHistory(string path, CancellationToken cancellationToken) =>
        GitClient.GetVersionedItemsAsync([RepositoryPath(path)], cancellationToken);

    /// <summary>
    /// Each tracked file under the paths with the last commit that changed it.
    /// </summary>
    public async IAsyncEnumerable<VcsItem> GetVcsItems(string[] paths, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var files = (await Read(cancellationToken, ["ls-files", "-z", "--", .. paths.Select(RepositoryPath)]).ConfigureAwait(false))
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
        foreach (var file in files)
        {
            var fields = (await Read(cancellationToken, "log", "-1", "--format=%H%x1f%ct%x1f%cE%x1f%h%x1f%s", "--", file).ConfigureAwait(false)).Trim().Split('\x1f');
            var item = new VcsItem { Path = file, IsFile = true };
            if (fields.Length == 5)
            {
                item.CommitId = item.Id = fields[0];
                item.CheckinDateTime = GitCli.UnixTimeStampToDateTime(fields[1]);
                item.UserName = fields[2];
                item.CommitShortId = fields[3];
                item.Comments = fields[4];
            }
            yield return item;
        }
    }

    /// <summary>
    /// The files changed in a version range: commits (or tags) from..to (HEAD when to is off), a
    /// date range, or the commits whose message names a task. Narrowed to the filter's paths when
    /// it has any.
    /// </summary>
    public async IAsyncEnumerable<VcsItem> GetVersionedItems(VersionSpec from, VersionSpec? to, IList<LinkItem> itemFilter, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var paths = itemFilter.Select(f => f.Path).OfType<string>().ToHashSet(StringComparer.Ordinal);
        IAsyncEnumerable<VcsItem> items = from.Option switch
        {
            EldeTia.Common.VersionOption.DATE => GitClient.GetVersionedItemsByDateRange(from.DateTime, to is { IsEnabled: true } ? to.DateTime : DateTime.MinValue, cancellationToken),
            EldeTia.Common.VersionOption.COMMIT or EldeTia.Common.VersionOption.LABEL =>
                GitClient.GetCommitItems(await Commits(cancellationToken, Range(from, to)).ConfigureAwait(false), string.Empty, cancellationToken),
            EldeTia.Common.VersionOption.TASKID =>
                GitClient.GetCommitItems(await Commits(cancellationToken, "--fixed-strings", "--grep=" + from.TaskId, "HEAD").ConfigureAwait(false), string.Empty, cancellationToken),
            _ => throw new NotSupportedException($"Git has no {from.Option} versions.")
        };

        await foreach (var item in items.WithCancellation(cancellationToken).ConfigureAwait(false))
            if (item.Path.Length > 0 && (paths.Count == 0 || paths.Contains(item.Path)))
                yield return item;
    }

    private static string Range(VersionSpec from, VersionSpec? to)
    {
        var start = from.Option == EldeTia.Common.VersionOption.LABEL ? from.Label : from.Commit;
        var end = to is { IsEnabled: true } ? (to.Option == EldeTia.Common.VersionOption.LABEL ? to.Label : to.Commit) : "HEAD";
        GitArgumentGuard.RejectUnsafeName(start!, nameof(from));
        GitArgumentGuard.RejectFlagLike(end, nameof(to));
        return $"{start}..{end}";
    }

    private async Task<string[]> Commits(CancellationToken cancellationToken, params string[] revisions) =>
        (await Read(cancellationToken, ["rev-list", .. revisions]).ConfigureAwait(false)).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// The paths that exist in the tree at version.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetPathsExistingAtVersion(IReadOnlyCollection<string> paths, string version, CancellationToken cancellationToken)
    {
        GitArgumentGuard.RejectFlagLike(version, nameof(version));
        if (paths.Count == 0)
            return new HashSet<string>();
        var output = await Read(cancellationToken, ["ls-tree", "-r", "--name-only", "-z", version, "--", .. paths]).ConfigureAwait(false);
        return output.Split('\0', StringSplitOptions.RemoveEmptyEntries).Intersect(paths, StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// The newest commit (at or before fromVersion, else HEAD) that changed the path without deleting it.
    /// </summary>
    public async Task<string?> GetLatestNonDeletedVersion(string path, string? fromVersion, CancellationToken cancellationToken)
    {
        GitArgumentGuard.RejectFlagLike(fromVersion, nameof(fromVersion));
        var sha = (await Read(cancellationToken, "log", "-1", "--diff-filter=ACMRTUXB", "--format=%H", string.IsNullOrEmpty(fromVersion) ? "HEAD" : fromVersion, "--", path).ConfigureAwait(false)).Trim();
        return sha.Length == 0 ? null : sha;
    }

    public async Task<IReadOnlyDictionary<string, PathLatestInfo>> ResolveLatestNonDeletedForPathsAsync(IReadOnlyCollection<string> paths, CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, PathLatestInfo>(StringComparer.Ordinal);
        foreach (var path in paths)
        {
            var fields = (await Read(cancellationToken, "log", "-1", "--diff-filter=ACMRTUXB", "--format=%H%x1f%ct", "--", path).ConfigureAwait(false)).Trim().Split('\x1f');
            if (fields.Length == 2 && long.TryParse(fields[1], out var unix))
            {
                // The newest commit touching the path is a deletion when it is not the newest non-deleting one.
                var last = (await Read(cancellationToken, "log", "-1", "--format=%H", "--", path).ConfigureAwait(false)).Trim();
                result[path] = new PathLatestInfo(path, fields[0], DateTime.UnixEpoch.AddSeconds(unix).ToLocalTime())
                {
                    DeletedAtVersion = last == fields[0] ? null : last
                };
            }
        }
        return result;
    }

    /// <summary>
    /// The repository path (forward slashes, relative to the working tree) of a local path.
    /// </summary>
    public string GetRemoteItemForLocalItem(string localPath) => RepositoryPath(localPath);

    public string GetLocalItemForRemoteItem(string path) => Path.Combine(LocalWorkspacePath, GetRelativePathFromRemotePath(path));

    public string GetRelativePathFromRemotePath(string path) => path.Replace('\\', '/').TrimStart('/');

    private string RepositoryPath(string path) =>
        (Path.IsPathRooted(path) ? Path.GetRelativePath(GitClient.WorkingDirectory, path) : path).Replace('\\', '/');

    #endregion

    private async Task ThrowIfConflictsOrLocalChanges(CommandFailureException ex)
    {
        if (await HasMergePending().ConfigureAwait(false) || ex.StandardError?.Contains("CONFLICT", StringComparison.Ordinal) == true)
        {
            var conflicts = await GetConflicts().ConfigureAwait(false);
            if (conflicts.Count > 0)
                throw new GitMergeConflictException("Merge conflicts in: " + string.Join(", ", conflicts.Select(c => c.FilePath)));
        }

        if (OverwrittenFiles(ex.StandardError) is { Count: > 0 } files)
            throw new GitUncommittedChangesException("Local changes would be overwritten.", files);
    }

    /// <summary>
    /// The files git lists after "would be overwritten by …:" (tab-indented lines).
    /// </summary>
    private static List<string> OverwrittenFiles(string? error)
    {
        var files = new List<string>();
        if (error == null || !error.Contains("would be overwritten", StringComparison.Ordinal))
            return files;
        foreach (var line in error.Split('\n'))
            if (line.StartsWith('\t'))
                files.Add(line.Trim());
        return files;
    }
}
