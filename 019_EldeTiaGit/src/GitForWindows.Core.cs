using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git;

/// <summary>
/// GitForWindows' base, constructor and the repository-level commands the client calls on it.
/// </summary>
public partial class GitForWindows
{
    public GitForWindows(string workingDirectory, bool useSystemPath = true, GitExecutionOptions? executionOptions = null)
        : base(workingDirectory, useSystemPath, executionOptions)
    {
    }

    protected override IAsyncEnumerable<VersionControlCommitEntry> GetVersionControlCommitEntries(Stream stream, CancellationToken cancellationToken) =>
        ParseLogOutputAsync(stream, cancellationToken);

    public async Task InitRepository(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_workingDirectory);
        await WriteAsync(["init"], GitOperationCategory.StandardWrite, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Clones url into directory on the given branch; git's progress lines go to progress, and a
    /// failure is reported to error before it is thrown.
    /// </summary>
    public async Task Clone(string url, string directory, string branch, CancellationToken cancellationToken, Action<string>? progress = null, Action<string>? error = null)
    {
        GitArgumentGuard.RejectFlagLike(url, nameof(url));
        GitArgumentGuard.RejectFlagLike(branch, nameof(branch));
        var (cmd, stdout, stderr) = BuildCommand();
        cmd = cmd.WithArguments(["clone", "--progress", "--branch", branch, "--", url, directory])
            .WithStandardErrorPipe(CliWrap.PipeTarget.Merge(CliWrap.PipeTarget.ToStringBuilder(stderr), CliWrap.PipeTarget.ToDelegate(line => progress?.Invoke(line))));
        var result = await RunWriteAsync(cmd, GitOperationCategory.Network, cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
            error?.Invoke(stderr.ToString().Trim());
        ValidateResult(result, (cmd, stdout, stderr));
    }

    /// <summary>
    /// The checked-out branch name; "HEAD" when detached.
    /// </summary>
    public async Task<string> GetCurrentBranch(CancellationToken cancellationToken = default) =>
        (await ReadOutputAsync(["rev-parse", "--abbrev-ref", "HEAD"], GitOperationCategory.QuickRead, cancellationToken).ConfigureAwait(false)).Trim();

    public async Task SetRemoteUrl(string url, CancellationToken cancellationToken = default)
    {
        GitArgumentGuard.RejectFlagLike(url, nameof(url));
        await WriteAsync(["remote", "add", "origin", url], GitOperationCategory.StandardWrite, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateRemoteUrl(string url, CancellationToken cancellationToken = default)
    {
        GitArgumentGuard.RejectFlagLike(url, nameof(url));
        await WriteAsync(["remote", "set-url", "origin", url], GitOperationCategory.StandardWrite, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws when the remote at url cannot be reached or is no git repository.
    /// </summary>
    public async Task ValidateRemoteUrl(string url, CancellationToken cancellationToken = default)
    {
        GitArgumentGuard.RejectFlagLike(url, nameof(url));
        await ReadOutputAsync(["ls-remote", "--heads", url], GitOperationCategory.Network, cancellationToken).ConfigureAwait(false);
    }
}
