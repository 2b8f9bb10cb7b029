/*
 * Streams Git results as async sequences: the contents of a stash as status entries, and unpushed
 * commits as commit entries. Each method runs git through RunReadAsync with the command from
 * BuildStreamCommand, checks the result with ValidateResult, and only then passes the captured
 * output stream to a parser that yields entries.
 */
using System.Runtime.CompilerServices;
using CliWrap;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git;

/// <summary>
/// Native Windows Git operations using CliWrap.
/// </summary>
public partial class GitForWindows
{
    public async IAsyncEnumerable<VersionControlStatusEntry>
        GetStatusEntries(string stashId,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var streams = BuildStreamCommand();

        // The -u flag includes untracked files, and -z separates entries with NUL bytes.
        var arguments = new List<string> { "stash", "show", "-u", "--name-status", "-r", "-m", "-z" };
        // If stashId is null or empty, no stash is named, so git shows the latest stash.
        if (!string.IsNullOrEmpty(stashId))
            arguments.Add(stashId);

        var result = await RunReadAsync(
            streams.Item1.WithArguments(arguments),
            GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);
        await ValidateResult(result, streams).ConfigureAwait(false);

        await foreach (var statusEntry in ConvertStreamToStatusEntry(streams.Item2, cancellationToken).ConfigureAwait(false))
            yield return statusEntry;
    }

    public async IAsyncEnumerable<VersionControlCommitEntry> GetLog(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Get the log output
        var streams = BuildStreamCommand();
        var result = await RunReadAsync(
            streams.Item1.WithArguments(
                "log HEAD --not --remotes --shortstat --pretty=\"format:%x1e%H%x1f%ct%x1f%cE%x1f%s%x1f%b\" -z"),
            GitOperationCategory.StandardRead,
            cancellationToken).ConfigureAwait(false);
        await ValidateResult(result, streams).ConfigureAwait(false);
        
        // Parse the contents to produce VersionControlCommitEntry objects
        await foreach (var entry in GetVersionControlCommitEntries(streams.Item2, cancellationToken)
            .ConfigureAwait(false))
            yield return entry;
    }
}
