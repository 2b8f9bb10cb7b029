/*
 * Runs git through CliWrap to list the commits coming from the remote and the working tree's
 * pending changes, streaming each parsed entry to the caller. The incoming path can fetch first;
 * if so, the fetch and the log read run together under the write lock, otherwise the log is read
 * through RunReadAsync. Each method checks the process result before parsing the captured output,
 * and status entries with line-ending-only changes are dropped.
 */
using CliWrap;

using EldeTia.Foundation;
using EldeTia.VersionControl;
using EldeTia.VersionControl.VersionControl;

using Microsoft.Extensions.Logging;

namespace EldeTia.Git;

public partial class GitClient
{
    #region Methods

    // get commit entries - incoming (fetch only)
    private async IAsyncEnumerable<VersionControlCommitEntry> GetIncomingCommitEntries(VersionControlSystem versionControlSystem, bool fetch, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The stream collects the log output that is parsed at the end, after any lock has been
        // released.
        var (command, stream, stderr) = BuildStreamCommand();

        if (fetch)
        {
            // both fetch + log occur poorly when 'simultaneous'.  they must respect a sequence lock.
            using (await AcquireWriteAsync(cancellationToken).ConfigureAwait(false))
            {
                _logger.LogDebug("Entering GitClient.GetIncomingCommitEntries:LOCK");

                // fetch origin updates
                var (fetchCommand, fetchOutput, fetchError) = BuildCommand();

                // The fetch is run in the Network category, while the log reads use StandardRead.
                var fetchResult = await ExecuteWithTimeoutAsync(fetchCommand.WithArguments($"fetch"), GitOperationCategory.Network, cancellationToken).ConfigureAwait(false);

                ValidateResult(fetchResult, (fetchCommand, fetchOutput, fetchError));

                // retrieve incoming commit log
                var process = await ExecuteWithTimeoutAsync(command.WithArguments(IncomingLogArguments), GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);

                await ValidateResult(process, (command, stream, stderr)).ConfigureAwait(false);

                _logger.LogDebug("Leaving GitClient.GetIncomingCommitEntries:LOCK");
            }
        }
        else
        {
            // retrieve incoming commit log
            var process = await RunReadAsync(command.WithArguments(IncomingLogArguments), GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);

            await ValidateResult(process, (command, stream, stderr)).ConfigureAwait(false);
        }

        // Parsing reads output already captured in the stream, so it runs outside the lock.
        await foreach (var result in ConvertStreamToCommitEntry(stream, versionControlSystem, cancellationToken: cancellationToken).ConfigureAwait(false))
            yield return result;
    }

    // get status entries
    public async IAsyncEnumerable<VersionControlStatusEntry> EnumerateStatus([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (command, stream, stderr) = BuildStreamCommand();

        // The -z flag ends entries with NUL instead of newlines, and -u lists each untracked file
        // on its own.
        var process = await RunReadAsync(command.WithArguments("status -s --porcelain -z -u"), GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);

        await ValidateResult(process, (command, stream, stderr)).ConfigureAwait(false);

        // Alongside the entries, this returns the paths with real content changes, which the
        // filter below uses.
        var (entries, realModifiedPaths) = await ReadPendingEntries(stream, cancellationToken).ConfigureAwait(false);

        foreach (var entry in entries)
        {
            if (GitPendingStatus.IsLineEndingOnlyPendingChange(entry, realModifiedPaths))
                continue;

            yield return entry;
        }
    }

    #endregion
}
