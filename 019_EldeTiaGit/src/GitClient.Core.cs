using System.Runtime.CompilerServices;
using System.Text;
using CliWrap;
using EldeTia.Foundation;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;

namespace EldeTia.Git;

/// <summary>
/// GitClient's base, constructor and the helpers its other halves call.
/// </summary>
public partial class GitClient : GitCli
{
    private const string IncomingLogArguments = "log --abbrev-commit --show-pulls -m -z --pretty=format:\"%x1e%H%x1f%cn%x1f%ce%x1f%s%x1f%b%x1f%ct%x1f\" ..@{u}";

    public GitClient(string workingDirectory, bool useSystemPath = true, GitExecutionOptions? executionOptions = null)
        : base(workingDirectory, useSystemPath, executionOptions)
    {
    }

    /// <summary>
    /// Top-level folders of the JSON documents GetFileChangeBetweenCommitsAsync compares.
    /// </summary>
    public List<string> GitFolders { get; set; } = [];

    protected override IAsyncEnumerable<VersionControlCommitEntry> GetVersionControlCommitEntries(Stream stream, CancellationToken cancellationToken) =>
        ReadCommitLogAsync(stream, cancellationToken);

    /// <summary>
    /// Runs a changing git command under the write side of the gate and returns its output; a
    /// failure exit throws CommandFailureException.
    /// </summary>
    public async Task<string> RunAsync(IReadOnlyList<string> args, CancellationToken cancellationToken = default)
    {
        using var _ = await AcquireWriteAsync(cancellationToken).ConfigureAwait(false);
        var (result, (cmd, stdout, stderr)) = await GitAsync(args, cancellationToken).ConfigureAwait(false);
        ValidateResult(result, (cmd, stdout, stderr));
        return stdout.ToString();
    }

    /// <summary>
    /// Runs a reading git command and returns its output; a failure exit throws.
    /// </summary>
    public Task<string> ReadAsync(IReadOnlyList<string> args, CancellationToken cancellationToken = default) =>
        ReadOutputAsync(args, GitOperationCategory.StandardRead, cancellationToken);

    /// <summary>
    /// The full commit id a revision (branch, tag, short id, HEAD~1, …) names; null when it names no commit.
    /// </summary>
    public async Task<string?> ResolveRevision(string revision, CancellationToken cancellationToken = default)
    {
        GitArgumentGuard.RejectFlagLike(revision, nameof(revision));
        var (cmd, stdout, _) = BuildCommand();
        var result = await RunReadAsync(cmd.WithArguments(["rev-parse", "--verify", "--quiet", "--end-of-options", revision + "^{commit}"]),
            GitOperationCategory.QuickRead, cancellationToken).ConfigureAwait(false);
        var sha = stdout.ToString().Trim();
        return result.ExitCode == 0 && sha.Length > 0 ? sha : null;
    }

    /// <summary>
    /// Reads many files at their revisions through one "git cat-file --batch" process. A request
    /// that names no file comes back with a Problem instead of Content; results keep request order.
    /// </summary>
    public async Task<IReadOnlyList<GitBlobResult>> ReadBlobs(IReadOnlyList<GitBlobRequest> requests, CancellationToken cancellationToken = default)
    {
        if (requests.Count == 0)
            return [];

        foreach (var request in requests)
            GitArgumentGuard.RejectFlagLike(request.Revision, nameof(requests));

        var input = new StringBuilder();
        foreach (var request in requests)
            input.Append(request.ObjectName).Append('\n');

        var (command, stream, stderr) = BuildStreamCommand();
        var result = await RunReadAsync(command.WithArguments(["cat-file", "--batch"]).WithStandardInputPipe(PipeSource.FromString(input.ToString())),
            GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);
        await ValidateResult(result, (command, stream, stderr)).ConfigureAwait(false);

        var bytes = ((MemoryStream)stream).ToArray();
        var results = new List<GitBlobResult>(requests.Count);
        var position = 0;
        foreach (var request in requests)
        {
            // Each answer is "<sha> <type> <size>\n<content>\n" or "<name> missing\n".
            var end = Array.IndexOf(bytes, (byte)'\n', position);
            if (end < 0)
            {
                results.Add(new GitBlobResult(request, null, "git gave no answer"));
                continue;
            }

            var header = Encoding.UTF8.GetString(bytes, position, end - position).Split(' ');
            position = end + 1;
            if (header.Length == 3 && long.TryParse(header[2], out var size))
            {
                var content = bytes[position..(position + (int)size)];
                position += (int)size + 1;
                results.Add(header[1] == "blob"
                    ? new GitBlobResult(request, content, null)
                    : new GitBlobResult(request, null, $"{request.Path} is a {header[1]} at {request.Revision}, not a file"));
            }
            else
            {
                results.Add(new GitBlobResult(request, null, $"{request.Path} does not exist at {request.Revision}"));
            }
        }

        return results;
    }

    /// <summary>
    /// The text of a file at a revision ("rev:path").
    /// </summary>
    private async Task<(string Text, string Error)> ReadTextAsync(string branchName, string objectName, CancellationToken cancellationToken = default)
    {
        var (cmd, stdout, stderr) = BuildCommand();
        var result = await RunReadAsync(cmd.WithArguments(["show", objectName]), GitOperationCategory.QuickRead, cancellationToken).ConfigureAwait(false);
        ValidateResult(result, (cmd, stdout, stderr));
        return (stdout.ToString(), stderr.ToString());
    }

    private async Task<List<VcsItem>> ReadVersionedItemsAsync(string[] paths, CancellationToken cancellationToken)
    {
        var items = new List<VcsItem>();
        foreach (var path in paths)
            await foreach (var item in GetVcsItemsAsync(path, cancellationToken).ConfigureAwait(false))
                items.Add(item);
        return items;
    }

    private async Task<List<RevisionDetail>> ReadRevisionDetailsAsync(string[] paths, CancellationToken cancellationToken)
    {
        var details = new List<RevisionDetail>();
        foreach (var path in paths)
            details.Add(await GetRevisionDetail(path, null, cancellationToken).ConfigureAwait(false));
        return details;
    }

    private static string DateRangeLogArguments(DateTime since, DateTime until, string revision, bool allBranches)
    {
        var sb = new StringBuilder("log --since=\"").Append(since.ToString("O")).Append('"');
        if (until != DateTime.MinValue)
            sb.Append(" --until=\"").Append(until.ToString("O")).Append('"');
        sb.Append(" --pretty=\"format:%x1e%H%x1f%ct%x1f%cE%x1f%h%x1f%s%x1f\" --stat --name-status --abbrev-commit -z ");
        sb.Append(allBranches ? "--all" : revision);
        return sb.ToString();
    }

    /// <summary>
    /// No part of the program writes a history cache, so there is never one to read and the
    /// caller asks git.
    /// </summary>
    private static Task<Stream?> ReadCachedHistory(DateTime since, DateTime until, CancellationToken cancellationToken) =>
        Task.FromResult<Stream?>(null);

    /// <summary>
    /// Splits the bytes after the subject into the body and a trailing "N files changed" line.
    /// </summary>
    private static void ApplyBodyAndShortstat(VersionControlCommitEntry commit, List<byte> bodyChars)
    {
        var lines = Encoding.UTF8.GetString([.. bodyChars]).Split('\n');
        var body = new List<string>();
        foreach (var line in lines)
        {
            var index = line.IndexOf(" file", StringComparison.Ordinal);
            if (index > 0 && line.Contains("changed", StringComparison.Ordinal) && int.TryParse(line[..index].Trim(), out var count))
                commit.FileCount = count;
            else
                body.Add(line);
        }

        commit.Message = string.Join('\n', body).Trim();
    }

    /// <summary>
    /// Maps a --name-status letter (R and C carry a score, as in "R100") to its change kind. Renames
    /// and copies name two paths, so they also return the kind for the first (old) path.
    /// </summary>
    private static bool TryMapNameStatusToken(string token, out VersionControlChangeKind delta, out VersionControlChangeKind? status)
    {
        status = null;
        delta = VersionControlChangeKind.None;
        if (token.Length == 0 || (token.Length > 1 && !token[1..].All(char.IsDigit)))
            return false;

        switch (token[0])
        {
            case 'A': delta = VersionControlChangeKind.Added; return true;
            case 'M': delta = VersionControlChangeKind.Modified; return true;
            case 'D': delta = VersionControlChangeKind.Deleted; return true;
            case 'T': delta = VersionControlChangeKind.TypeChanged; return true;
            case 'U': delta = VersionControlChangeKind.Unknown; return true;
            case 'R': delta = VersionControlChangeKind.Renamed; status = VersionControlChangeKind.Renamed; return true;
            case 'C': delta = VersionControlChangeKind.Added; status = VersionControlChangeKind.Added; return true;
            default: return false;
        }
    }

    private string IndexLockPath => Path.Combine(_workingDirectory, Git.DOT_GIT, "index.lock");

    private DateTime? IndexLockWriteTime() => File.Exists(IndexLockPath) ? File.GetLastWriteTimeUtc(IndexLockPath) : null;

    /// <summary>
    /// Whether git holds .git/index.lock at the moment its process is about to be killed.
    /// </summary>
    private bool TryReleaseIndexLock() => File.Exists(IndexLockPath);

    /// <summary>
    /// After a kill, an index.lock the killed git created (none before it started, or a newer one)
    /// is left behind by nobody and would block every later write, so it is removed.
    /// </summary>
    private void RememberOrphanedIndexLock(DateTime? lockWriteTimeBeforeStart, bool heldAtKill)
    {
        if (!heldAtKill || IndexLockWriteTime() is not { } now || now == lockWriteTimeBeforeStart)
            return;
        try
        {
            File.Delete(IndexLockPath);
            _logger.LogWarning("Removed {Lock} left by a killed git command", IndexLockPath);
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Could not remove {Lock}", IndexLockPath);
        }
    }

    private static Command WithoutOptionalLocks(Command cmd) => cmd.WithArguments("--no-optional-locks " + cmd.Arguments);

    /// <summary>
    /// Commands that write the working tree run with parallel checkout workers.
    /// </summary>
    private static Task<IReadOnlyList<string>> WithParallelCheckoutAsync(IReadOnlyList<string> args, CancellationToken cancellationToken)
    {
        if (args.Count > 0 && args[0] is "checkout" or "switch" or "clone" or "reset" or "restore")
            return Task.FromResult<IReadOnlyList<string>>(["-c", $"checkout.workers={Environment.ProcessorCount}", .. args]);
        return Task.FromResult(args);
    }
}

public partial class GitClient
{
    public IAsyncEnumerable<VersionControlCommitEntry> GetIncomingEntries(bool fetch, CancellationToken cancellationToken = default) =>
        GetIncomingCommitEntries(VersionControlSystem.Git, fetch, cancellationToken);

    public IAsyncEnumerable<GitStashedItem> GetStashedItems(CancellationToken cancellationToken = default) =>
        GetStashedItemsInternal(cancellationToken);

    public IAsyncEnumerable<VcsItem> GetVersionedItemsByDateRange(DateTime since, DateTime until, CancellationToken cancellationToken = default) =>
        GetCachedOrVersionedItemsByDateRange(since, until, cancellationToken);

    public IAsyncEnumerable<VcsItem> GetCommitItems(string[] commits, string? pathFilter, CancellationToken cancellationToken = default) =>
        GetVersionRecord(commits, pathFilter, cancellationToken);
}
