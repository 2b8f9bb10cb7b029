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
        var (command, streamReader, stdOut) = BuildStreamCommand();

        if (fetch)
        {
            // both fetch + log occur poorly when 'simultaneous'.  they must respect a sequence lock.
            using (await AcquireWriteAsync(cancellationToken).ConfigureAwait(false))
            {
                _logger.LogDebug("Entering GitClient.GetIncomingCommitEntries:LOCK");

                // fetch origin updates
                var (command1, stdError1, stdOut1) = BuildCommand();

                var process1 = await ExecuteWithTimeoutAsync(command1.WithArguments($"fetch"), GitOperationCategory.Network, cancellationToken).ConfigureAwait(false);

                ValidateResult(process1, (command1, stdError1, stdOut1));

                // retrieve incoming commit log
                var process = await ExecuteWithTimeoutAsync(command.WithArguments(IncomingLogArguments), GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);

                await ValidateResult(process, (command, streamReader, stdOut)).ConfigureAwait(false);

                _logger.LogDebug("Leaving GitClient.GetIncomingCommitEntries:LOCK");
            }
        }
        else
        {
            // retrieve incoming commit log
            var process = await RunReadAsync(command.WithArguments(IncomingLogArguments), GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);

            await ValidateResult(process, (command, streamReader, stdOut)).ConfigureAwait(false);
        }

        await foreach (var result in ConvertStreamToCommitEntry(streamReader, versionControlSystem, cancellationToken: cancellationToken).ConfigureAwait(false))
            yield return result;
    }

    // get status entries
    public async IAsyncEnumerable<VersionControlStatusEntry> EnumerateStatus([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        VersionControlStatusEntry? result;

        var (command1, streamReader, stdOut) = BuildStreamCommand();

        var process = await RunReadAsync(command1.WithArguments("status -s --porcelain -z -u"), GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);

        await ValidateResult(process, (command1, streamReader, stdOut)).ConfigureAwait(false);

        var (entries, eolOnlyPaths) = await ReadPendingEntries(streamReader, cancellationToken).ConfigureAwait(false);

        foreach (var entry in entries)
        {
            if (GitPendingStatus.IsLineEndingOnlyPendingChange(entry, eolOnlyPaths))
                continue;

            result = entry;

            yield return result;
        }
    }

    #endregion
}
