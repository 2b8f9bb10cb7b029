/*
 * Compares each deployed file's recorded git commit with the history after it. For every distinct
 * deployed version it runs git log over version..HEAD to find, per path, the newest commit after
 * that version. It then runs git log on the version commit itself to list the paths that commit
 * changed. Both git calls use the same record- and field-separated format, which GetVersionRecord
 * parses from each command's stream. Only paths deployed at that version are reported, each as a
 * pair: the item at the deployed commit, and the latest later commit or null when nothing later
 * touched it.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using CliWrap;
using CliWrap.Buffered;
using EldeTia.Foundation;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;

namespace EldeTia.Git;

public partial class GitForWindows
{
    /// <summary>
    /// Results stream per version, in the order versions first appear in deploymentItems. A
    /// version's pairs follow only after both git commands for it have run.
    /// </summary>
    internal async IAsyncEnumerable<(VcsItem, VcsItem?)> GetRevisionDetails(
        IList<DeploymentItem> deploymentItems, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Keys join path and version with a dash: path src/a.cs at version abc123 gives
        // src/a.cs-abc123, and the final filter rebuilds the same key to pick deployed paths.
        var checkedOut = deploymentItems.Select(item => $"{item.Path}-{item.Version}").ToHashSet();
        var versions = deploymentItems.Select(s => s.Version).Distinct();
        foreach (var version in versions)
        {
            // Each git call gets its own command and stream pair, and GetVersionRecord reads that
            // stream only after RunReadAsync has been awaited.
            var command = BuildStreamCommand();
            // Do not add parameter '--remove-empty', added changes are GONE
            var args = $@"log --pretty=""format:{RECORD_SEPARATOR}%H{FIELD_SEPARATOR}%ct{FIELD_SEPARATOR}%cE{FIELD_SEPARATOR}%h{FIELD_SEPARATOR}%s{FIELD_SEPARATOR}"" --stat --name-status --abbrev-commit --date-order -z {version}..HEAD";
            var result = await RunReadAsync(command.command.WithArguments(args), GitOperationCategory.StandardRead, cancellationToken)
                .ConfigureAwait(false);
            var latestDictionary = new Dictionary<string, VersionRecord>();
            // A nonzero exit from git log falls back to the path-based overload, which looks up
            // each path deployed at this version.
            if (result.ExitCode != 0)
            {
                await foreach (var revisionDetail in GetRevisionDetails(deploymentItems
                                       .Where(s => s.Version == version)
                                       .Select(s => s.Path)
                                       .OfType<string>()
                                       .ToArray(), cancellationToken)
                                   .WithCancellation(cancellationToken)
                                   .ConfigureAwait(false))
                {
                    var item = new VersionRecord
                    {
                        CommitSha = revisionDetail.Revision ?? string.Empty,
                        CommitDateTime = revisionDetail.ModifiedDate
                    };
                    // Add throws if the fallback yields the same path twice.
                    latestDictionary.Add(revisionDetail.Path, item);
                }
            }
            else
            {
                await foreach (var versionRecord in GetVersionRecord(command.stream, cancellationToken)
                                   .ConfigureAwait(false))
                {
                    // git log lists newer commits first, so keeping only the first record seen for
                    // a path leaves the most recent later commit that touched it.
                    foreach (var kvp in versionRecord.PathDictionary.Where(kvp => !latestDictionary.ContainsKey(kvp.Key)))
                        latestDictionary.Add(kvp.Key, versionRecord);
                }
            }

            var logCommand = BuildStreamCommand();
            // Do not add parameter '--remove-empty', added changes are GONE
            var logFilesArgs = $@"log -1 --pretty=""format:{RECORD_SEPARATOR}%H{FIELD_SEPARATOR}%ct{FIELD_SEPARATOR}%cE{FIELD_SEPARATOR}%h{FIELD_SEPARATOR}%s{FIELD_SEPARATOR}"" --stat --name-status --abbrev-commit -m -z {version}";
            var logResult = await RunReadAsync(
                    logCommand.command.WithArguments(logFilesArgs),
                    GitOperationCategory.StandardRead, cancellationToken)
                .ConfigureAwait(false);
            // When the version commit cannot be read, every item of this version is still
            // reported, with only its path set on the first element.
            if (logResult.ExitCode != 0)
            {
                _logger.LogError("No commit found for {Version}", version);
                foreach (var deploymentItem in deploymentItems.Where(a => a.Version == version))
                {
                    VcsItem? latestFile = null;
                    if (deploymentItem.Path != null && latestDictionary.TryGetValue(deploymentItem.Path, out var latest))
                        latestFile = new VcsItem
                        {
                            Path = deploymentItem.Path,
                            UserName = latest.UserName ?? string.Empty,
                            Comments = latest.Message ?? string.Empty,
                            CheckinDateTime = latest.CommitDateTime ?? DateTime.MinValue,
                            CommitShortId = latest.CommitShortId ?? string.Empty,
                            Id = latest.CommitSha ?? string.Empty
                        };

                    yield return (
                        new VcsItem { Path = deploymentItem.Path ?? string.Empty },
                        latestFile
                    );
                }
            }

            await foreach (var versionRecord in GetVersionRecord(logCommand.stream, cancellationToken)
                               .ConfigureAwait(false))
            {
                foreach (var kvp in versionRecord.PathDictionary)
                {
                    var key = kvp.Key + "-" + version;
                    // Paths the commit changed that were not deployed at this version are skipped.
                    if (!checkedOut.Contains(key))
                        continue;

                    VcsItem? oldFile = null;
                    // The second element is filled only when a later commit touched the path;
                    // otherwise it stays null.
                    if (latestDictionary.TryGetValue(kvp.Key, out var latestRecord))
                        oldFile = new VcsItem
                        {
                            Path = kvp.Key,
                            ChangeType = kvp.Value,
                            CommitId = latestRecord.CommitSha ?? string.Empty,
                            UserName = latestRecord.UserName ?? string.Empty,
                            Comments = latestRecord.Message ?? string.Empty,
                            CheckinDateTime = latestRecord.CommitDateTime ?? DateTime.MinValue,
                            CommitShortId = latestRecord.CommitShortId ?? string.Empty,
                            Id = latestRecord.CommitSha ?? string.Empty
                        };

                    // CommitId and Id take the deployed version string itself, not a hash parsed
                    // from the log.
                    var newFile = new VcsItem
                    {
                        Path = kvp.Key,
                        ChangeType = kvp.Value,
                        CommitId = version ?? string.Empty,
                        UserName = versionRecord.UserName ?? string.Empty,
                        Comments = versionRecord.Message ?? string.Empty,
                        CheckinDateTime = versionRecord.CommitDateTime ?? DateTime.MinValue,
                        CommitShortId = versionRecord.CommitShortId ?? string.Empty,
                        Id = version ?? string.Empty
                    };
                    yield return (newFile, oldFile);
                }
            }
        }
    }
}
