using System.Text;
using CliWrap;
using EldeTia.Common;
using EldeTia.Common.Logging;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;

namespace EldeTia.Git;

/// <summary>
/// The git command line through CliWrap, shared by GitClient and GitForWindows: building commands,
/// running them under the reader/writer gate with a timeout per category, checking their exit code,
/// and parsing what they print.
/// </summary>
public abstract class GitCli
{
    protected const string RECORD_SEPARATOR = "%x1e";
    protected const string FIELD_SEPARATOR = "%x1f";

    protected static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    protected readonly string _workingDirectory;
    protected readonly GitExecutionOptions _options;
    private readonly AsyncReaderWriterGate _gate;
    private readonly string? _gitPath;

    protected GitCli(string workingDirectory, bool useSystemPath, GitExecutionOptions? executionOptions)
    {
        _workingDirectory = Path.GetFullPath(workingDirectory);
        _options = executionOptions ?? new GitExecutionOptions();
        _gate = new AsyncReaderWriterGate(_options.MaxConcurrentReaders);
        _gitPath = GitConfigHelper.ResolveGitExecutablePath(useSystemPath);
    }

    /// <summary>
    /// The git executable in use; null when none was found.
    /// </summary>
    public string? GitForWindowsPath => _gitPath;

    public string WorkingDirectory => _workingDirectory;

    private Command NewCommand() =>
        Cli.Wrap(_gitPath ?? throw GitNotInstalledException.ForCurrentPlatform())
            .WithWorkingDirectory(_workingDirectory)
            .WithEnvironmentVariables(new Dictionary<string, string?> { ["LC_ALL"] = "C", ["GIT_TERMINAL_PROMPT"] = "0" })
            .WithValidation(CommandResultValidation.None);

    protected (Command command, StringBuilder stdout, StringBuilder stderr) BuildCommand()
    {
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        var command = NewCommand()
            .WithStandardOutputPipe(PipeTarget.ToStringBuilder(stdout))
            .WithStandardErrorPipe(PipeTarget.ToStringBuilder(stderr));
        return (command, stdout, stderr);
    }

    /// <summary>
    /// Output goes to a seekable memory stream, so parsers can rewind it after the command has run.
    /// </summary>
    protected (Command command, Stream stream, StringBuilder stderr) BuildStreamCommand()
    {
        var stream = new MemoryStream();
        var stderr = new StringBuilder();
        var command = NewCommand()
            .WithStandardOutputPipe(PipeTarget.ToStream(stream))
            .WithStandardErrorPipe(PipeTarget.ToStringBuilder(stderr));
        return (command, stream, stderr);
    }

    protected Task<IDisposable> AcquireReadAsync(CancellationToken cancellationToken) =>
        _gate.AcquireReadAsync(_options.LockAcquireTimeout, cancellationToken);

    protected Task<IDisposable> AcquireWriteAsync(CancellationToken cancellationToken) =>
        _gate.AcquireWriteAsync(_options.LockAcquireTimeout, cancellationToken);

    /// <summary>
    /// Runs a reading command under the read side of the gate.
    /// </summary>
    protected async Task<CommandResult> RunReadAsync(Command command, GitOperationCategory category = GitOperationCategory.StandardRead, CancellationToken cancellationToken = default)
    {
        using var _ = await AcquireReadAsync(cancellationToken).ConfigureAwait(false);
        return await ExecuteWithTimeoutAsync(command, category, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a changing command under the write side of the gate.
    /// </summary>
    protected async Task<CommandResult> RunWriteAsync(Command command, GitOperationCategory category = GitOperationCategory.StandardWrite, CancellationToken cancellationToken = default)
    {
        using var _ = await AcquireWriteAsync(cancellationToken).ConfigureAwait(false);
        return await ExecuteWithTimeoutAsync(command, category, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Kills the process when the category's timeout passes and reports that as a TimeoutException;
    /// the caller's own cancellation passes through unchanged.
    /// </summary>
    protected async Task<CommandResult> ExecuteWithTimeoutAsync(Command cmd, GitOperationCategory category, CancellationToken cancellationToken)
    {
        var timeout = _options.TimeoutFor(category);
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        try
        {
            return await cmd.ExecuteAsync(linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogError("Git command exceeded {Timeout} ({Category}) - process was killed", timeout, category);
            throw new TimeoutException($"git command exceeded {timeout} ({category}) and was terminated");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or { InnerException: System.ComponentModel.Win32Exception })
        {
            throw GitNotInstalledException.ForCurrentPlatform();
        }
    }

    /// <summary>
    /// Throws CommandFailureException when git exited with a failure code.
    /// </summary>
    protected void ValidateResult(CommandResult result, (Command command, StringBuilder stdout, StringBuilder? stderr) output)
    {
        if (result.ExitCode == 0)
            return;
        var error = output.stderr?.ToString().Trim();
        if (string.IsNullOrEmpty(error))
            error = output.stdout.ToString().Trim();
        throw Failure(output.command, result.ExitCode, error);
    }

    protected Task ValidateResult(CommandResult result, (Command command, Stream stream, StringBuilder stderr) output)
    {
        if (result.ExitCode == 0)
            return Task.CompletedTask;
        return Task.FromException(Failure(output.command, result.ExitCode, output.stderr.ToString().Trim()));
    }

    private static CommandFailureException Failure(Command command, int exitCode, string? error)
    {
        _logger.LogError("git {Arguments} failed ({ExitCode}): {Error}", command.Arguments, exitCode, error);
        return new CommandFailureException($"git {command.Arguments} failed: {error}", exitCode, error);
    }

    /// <summary>
    /// Runs git with the arguments and returns its standard output; throws on a failure exit.
    /// </summary>
    protected async Task<string> ReadOutputAsync(IEnumerable<string> args, GitOperationCategory category, CancellationToken cancellationToken)
    {
        var (cmd, stdout, stderr) = BuildCommand();
        cmd = cmd.WithArguments(args);
        var result = await RunReadAsync(cmd, category, cancellationToken).ConfigureAwait(false);
        ValidateResult(result, (cmd, stdout, stderr));
        return stdout.ToString();
    }

    /// <summary>
    /// Runs a changing git command and returns its standard output; throws on a failure exit.
    /// </summary>
    protected async Task<string> WriteAsync(IEnumerable<string> args, GitOperationCategory category, CancellationToken cancellationToken)
    {
        var (cmd, stdout, stderr) = BuildCommand();
        cmd = cmd.WithArguments(args);
        var result = await RunWriteAsync(cmd, category, cancellationToken).ConfigureAwait(false);
        ValidateResult(result, (cmd, stdout, stderr));
        return stdout.ToString();
    }

    public async Task<string> GetRemoteUrl(CancellationToken cancellationToken = default)
    {
        var (cmd, stdout, _) = BuildCommand();
        var result = await RunReadAsync(cmd.WithArguments(["remote", "get-url", "origin"]), GitOperationCategory.QuickRead, cancellationToken).ConfigureAwait(false);
        return result.ExitCode == 0 ? stdout.ToString().Trim() : string.Empty;
    }

    /// <summary>
    /// The branch names on the remote at url, without the refs/heads/ prefix.
    /// </summary>
    public async Task<List<string>> GetRemoteBranches(string? url, CancellationToken cancellationToken = default)
    {
        GitArgumentGuard.RejectFlagLike(url, nameof(url));
        var output = await ReadOutputAsync(["ls-remote", "--heads", string.IsNullOrEmpty(url) ? "origin" : url], GitOperationCategory.Network, cancellationToken).ConfigureAwait(false);
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\t').Last().Trim())
            .Select(name => name.StartsWith("refs/heads/", StringComparison.Ordinal) ? name["refs/heads/".Length..] : name)
            .ToList();
    }

    public async Task<RevisionDetail> GetRevisionDetail(string path, string? commit, CancellationToken cancellationToken = default)
    {
        var args = new List<string> { "log", "-1", "--format=%H%x1f%ct" };
        if (!string.IsNullOrEmpty(commit))
        {
            GitArgumentGuard.RejectFlagLike(commit, nameof(commit));
            args.Add(commit);
        }
        args.AddRange(["--", path]);
        var fields = (await ReadOutputAsync(args, GitOperationCategory.QuickRead, cancellationToken).ConfigureAwait(false)).Trim().Split('\x1f');
        return fields.Length < 2
            ? new RevisionDetail(path, null, DateTime.MinValue)
            : new RevisionDetail(path, fields[0], UnixTimeStampToDateTime(fields[1]));
    }

    public async IAsyncEnumerable<RevisionDetail> GetRevisionDetails(string[] paths, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var path in paths)
            yield return await GetRevisionDetail(path, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Paths whose content really differs from the index (git diff compares content, so a file only
    /// touched or changed in line endings that git normalises is not listed).
    /// </summary>
    protected async Task<HashSet<string>> GetRealModifiedFiles(CancellationToken cancellationToken)
    {
        var output = await ReadOutputAsync(["diff", "--name-only", "-z"], GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);
        return output.Split('\0', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Reads "status --porcelain -z" output and the set of really modified paths beside it.
    /// </summary>
    protected async Task<(List<VersionControlStatusEntry> entries, HashSet<string> realModified)> ReadPendingEntries(Stream stream, CancellationToken cancellationToken)
    {
        var entries = new List<VersionControlStatusEntry>();
        await foreach (var entry in ConvertStreamToPendingEntry(stream, cancellationToken).ConfigureAwait(false))
            entries.Add(entry);
        return (entries, await GetRealModifiedFiles(cancellationToken).ConfigureAwait(false));
    }

    protected static IAsyncEnumerable<VersionControlStatusEntry> ConvertStreamToPendingEntry(Stream stream, CancellationToken cancellationToken) =>
        GitForWindows.GetModifiedFiles(stream, cancellationToken);

    /// <summary>
    /// Reads "--name-status -z" output (a status letter record, then its path records).
    /// </summary>
    protected static IAsyncEnumerable<VersionControlStatusEntry> ConvertStreamToStatusEntry(Stream stream, CancellationToken cancellationToken) =>
        GitForWindows.GetModifiedFilesNoStatus(stream, cancellationToken);

    protected static IAsyncEnumerable<VersionControlCommitEntry> ConvertStreamToCommitEntry(Stream stream, EldeTia.Foundation.VersionControlSystem versionControlSystem, CancellationToken cancellationToken = default) =>
        GitForWindows.ReadCommitEntries(stream, versionControlSystem, cancellationToken);

    protected static IAsyncEnumerable<GitStashedItem> ConvertStreamToGitStashedItem(Stream stream, CancellationToken cancellationToken) =>
        GitForWindows.ReadStashedItems(stream, cancellationToken);

    protected static IAsyncEnumerable<VersionRecord> GetVersionRecord(Stream stream, CancellationToken cancellationToken) =>
        GitForWindows.GetVersionRecords(stream, cancellationToken);

    /// <summary>
    /// Reads "log --pretty=format:%x1e%H%x1f%ct%x1f%cE%x1f%s%x1f%b -z" output.
    /// </summary>
    protected abstract IAsyncEnumerable<VersionControlCommitEntry> GetVersionControlCommitEntries(Stream stream, CancellationToken cancellationToken);

    protected internal static DateTime UnixTimeStampToDateTime(string seconds) =>
        long.TryParse(seconds, out var unix) ? DateTime.UnixEpoch.AddSeconds(unix).ToLocalTime() : DateTime.MinValue;
}
