using System.Text;
using Microsoft.Extensions.Logging;
using EldeTia.Common;
using EldeTia.VersionControl;
using CliWrap;

namespace EldeTia.Git;

public partial class GitClient
{
    /// <summary>
    /// Executes a git command as a write operation and returns the result together
    /// with the built command and its output buffers.
    /// </summary>
    /// <param name="args">Git command arguments (e.g., ["status", "--porcelain"])</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The command result and the command with its stdout/stderr buffers</returns>
    /// <exception cref="TimeoutException">Thrown when operation exceeds the per-category timeout</exception>
    public async Task<(CommandResult result, (Command cmd, StringBuilder stdout, StringBuilder stderr) command)> GitAsync(IReadOnlyList<string> args, CancellationToken cancellationToken = default)
    {
        var command = BuildCommand();
        var cmd = command.Item1;

        var resolvedArgs = await WithParallelCheckoutAsync(args, cancellationToken).ConfigureAwait(false);

        var result = await ExecuteWithTimeoutAsync(
            cmd.WithArguments(resolvedArgs),
            GitOperationCategory.StandardWrite,
            cancellationToken).ConfigureAwait(false);

        return (result, command);
    }

    /// <summary>
    /// Runs a command with a per-category timeout. If the timeout fires, the process is
    /// killed and a <see cref="TimeoutException"/> is thrown, converting a wedged hang
    /// into a catchable error. A caller-initiated <see cref="OperationCanceledException"/>
    /// (no timeout) is allowed to propagate unchanged.
    /// </summary>
    /// <remarks>
    /// Cancellation precedence: when both the timeout CTS and the caller's token fire,
    /// the caller's token wins — the operation is reported as a cancellation (see
    /// <c>when</c> filter below).
    /// </remarks>
    private async Task<CommandResult> ExecuteWithTimeoutAsync(Command cmd, GitOperationCategory category, CancellationToken cancellationToken, bool? takesIndexLock = null)
    {
        var timeout = _options.TimeoutFor(category);
        // An explicit takesIndexLock overrides the category default in either direction.
        var recordsLock = takesIndexLock ??
            // Only StandardWrite commands touch .git/index.lock.
            category == GitOperationCategory.StandardWrite;

        // Reads run --no-optional-locks so they don't block on a lock holder.
        if (category is GitOperationCategory.StandardRead or GitOperationCategory.StreamingRead)
        {
            cmd = WithoutOptionalLocks(cmd);
        }

        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        // Killing goes through a separate source so the callback can check the index lock before
        // the process is cancelled; passing linkedCts straight to ExecuteAsync would kill with no
        // chance to look first.
        using var killCts = new CancellationTokenSource();

        // Taken before the command starts, and only when the lock is recorded. Both catch blocks
        // pass this snapshot on.
        DateTime? lockWriteTimeAtKill = recordsLock ? IndexLockWriteTime() : null;
        // True when git still owned the index lock at kill time.
        var heldAtKill = false;

        // Runs on either the timeout or caller cancellation. The callback thread writes heldAtKill
        // and the catch block reads it, hence the Volatile access.
        using var killRegistration = linkedCts.Token.Register(() =>
        {
            if (recordsLock)
            {
                Volatile.Write(ref heldAtKill, TryReleaseIndexLock());
            }
            killCts.Cancel();
        });

        try
        {
            // A timeout is reported only when the caller's token has not fired. If both fire, the
            // second catch rethrows the cancellation unchanged.
            return await cmd.ExecuteAsync(killCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            if (recordsLock)
            {
                RememberOrphanedIndexLock(lockWriteTimeAtKill, Volatile.Read(ref heldAtKill));
            }
            _logger.LogError("Git command exceeded {Timeout} ({Category}) - process was killed", timeout, category);
            throw new TimeoutException($"git command exceeded {timeout} ({category}) and was terminated");
        }
        catch (OperationCanceledException)
        {
            if (recordsLock)
            {
                RememberOrphanedIndexLock(lockWriteTimeAtKill, Volatile.Read(ref heldAtKill));
            }
            throw;
        }
    }

    /// <summary>
    /// Streams file status changes for a commit using Cli Wrap.
    /// </summary>
    /// <param name="commit">Commit hash or reference</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Async enumerable of versionControlStatusEntry for each changed file</returns>
    public async IAsyncEnumerable<EldeTia.VersionControl.VersionControl.VersionControlStatusEntry> ExecuteWithStreamStatusEntry(
        string commit,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Reject flag-like refs (e.g. "--output=FILE") so the value can never be
        // parsed as a git option.
        GitArgumentGuard.RejectFlagLike(commit, nameof(commit));

        // Build command with CLI arguments
        var (cmd, stdout, stderr) = BuildStreamCommand();
        // -z gives NUL-separated, unquoted paths. --root makes a root commit list its files. -m
        // includes merge diffs against each parent. -r recurses into subdirectories.
        var result = await RunReadAsync(cmd.WithArguments([
            "diff-tree",
            "--no-commit-id",
            "--name-status",
            "-r",
            "-m",
            "-z",
            "--root",
            commit
        ]), GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);

        // The process has finished by here, so a failing diff-tree throws before any entry is
        // yielded.
        await ValidateResult(result, (cmd, stdout, stderr)).ConfigureAwait(false);

        await foreach (var entry in ConvertStreamToStatusEntry(stdout, cancellationToken).ConfigureAwait(false))
        {
            yield return entry;
        }
    }

    public async IAsyncEnumerable<string> ListRecentGitDirsAsync(string path, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Blocking filesystem calls go to the thread pool. The token only stops a Task.Run that
        // has not started; a running MoveNext is not interrupted.
        using var entries = await Task.Run(() => Directory.EnumerateDirectories(path).GetEnumerator(), cancellationToken).ConfigureAwait(false);

        while (await Task.Run(() => entries.MoveNext(), cancellationToken).ConfigureAwait(false))
        {
            // Only the directory name is yielded, not the full path.
            yield return Path.GetFileName(entries.Current);
        }
    }
}
