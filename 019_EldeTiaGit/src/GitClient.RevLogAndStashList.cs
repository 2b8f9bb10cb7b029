/*
 * Reads commit history within a date range and the stash list from git, yielding parsed items.
 * Each method gets a command, an output target and error capture from BuildStreamCommand, then
 * runs the command as a standard read. It checks the result and only then parses the captured
 * output into items that are yielded one at a time.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using CliWrap;
using EldeTia.VersionControl;

namespace EldeTia.Git;

public partial class GitClient
{
    /// <summary>
    /// Because this is an async iterator, git does not run until the caller starts enumerating.
    /// </summary>
    private async IAsyncEnumerable<VersionControl.VersionControl.VcsItem> FilterRevLog(DateTime since, DateTime until,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        (Command command, var history, var commandError) = BuildStreamCommand();

        var commandResult = await RunReadAsync(command.WithArguments(DateRangeLogArguments(since, until, "HEAD", false)),
                GitOperationCategory.StandardRead, cancellationToken)
            .ConfigureAwait(false);

        // Validation comes before parsing, so no item is yielded until the finished command's
        // result has been checked.
        await ValidateResult(commandResult, (command, history, commandError)).ConfigureAwait(false);

        await foreach (var item in ReadVcsItems(history, cancellationToken).ConfigureAwait(false))
            yield return item;
    }

    private async IAsyncEnumerable<GitStashedItem> GetStashedItemsInternal(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        (Command command, var stashList, var commandError) = BuildStreamCommand();

        // Each entry begins with %x1e, and a %x1f follows each field: full hash, committer Unix
        // timestamp, reflog selector such as stash@{0}, and subject. The -z option ends entries
        // with NUL.
        var commandResult = await RunReadAsync(command.WithArguments("stash list -z --pretty=format:\"%x1e%H%x1f%ct%x1f%gd%x1f%s%x1f\""),
                GitOperationCategory.StandardRead, cancellationToken)
            .ConfigureAwait(false);

        await ValidateResult(commandResult, (command, stashList, commandError)).ConfigureAwait(false);

        await foreach (var item in ConvertStreamToGitStashedItem(stashList, cancellationToken).ConfigureAwait(false))
            yield return item;
    }
}
