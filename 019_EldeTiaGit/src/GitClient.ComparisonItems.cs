/*
 * Pairs each deployed file with its state in the local Git repository, streaming one tuple per
 * file: the first item describes the commit the file was deployed at, and the second describes the
 * newest later commit that touched it, or is null. Items are grouped by distinct version. For each
 * version, a `git log version..HEAD` run fills a path-to-commit map, then a `git log -1` of the
 * version itself lists its changed files. Both runs use the same pretty format and are read back
 * through GetVersionRecord. The map must be complete before the second run's files are matched
 * against it.
 */
#pragma warning disable IDE0011

using System.Buffers;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using CliWrap;
using CliWrap.Buffered;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;

namespace EldeTia.Git;

public partial class GitClient
{
    /// <summary>
    /// Cancellation is passed to every git run and every record stream, so stopping the enumeration
    /// stops the git work in progress.
    /// </summary>
    public async IAsyncEnumerable<(VcsItem, VcsItem?)> GetComparisonItems(
        IList<DeploymentItem> deploymentItems,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Keys join path and version with a dash, so path src/a.sql at version abc123 becomes
        // src/a.sql-abc123; they later narrow each version's changed files to those actually
        // deployed.
        var ids = deploymentItems.Select(item => $"{item.Path}-{item.Version}").ToHashSet();
        // Distinct, so each version runs git once however many items share it; items with a null
        // version form one group.
        var versions = deploymentItems.Select(s => s.Version).Distinct();
        foreach (var version in versions)
        {
            // A leading dash would make git read the version as an option, so such items get a
            // path-only first item and null, and no git call is made.
            if (version is not null && version.StartsWith('-'))
            {
                _logger.LogError("No commit found for {Version}", version);
                var missingItems = deploymentItems.Where(i => i.Version == version);
                foreach (var item in missingItems)
                {
                    yield return (new()
                    {
                        Path = item.Path ?? string.Empty
                    }, null);
                }

                continue;
            }

            var sinceResult = BuildStreamCommand();
            // Control characters separate commits and fields: full hash, commit time, committer
            // email, short hash and subject. With --name-status and -z each changed path follows,
            // and --date-order lists children before parents.
            var sinceCommand = sinceResult.command.WithArguments(
            [
                "log",
                "--pretty=format:%x1e%H%x1f%ct%x1f%cE%x1f%h%x1f%s%x1f",
                "--stat",
                "--name-status",
                "--abbrev-commit",
                "--date-order",
                "-z",
                $"{version}..HEAD",
            ]);
            var sinceCommandResult = await RunReadAsync(
                    sinceCommand,
                    GitOperationCategory.StandardRead,
                    cancellationToken)
                .ConfigureAwait(false);

            var latestDictionary = new Dictionary<string, VersionRecord>();
            // If the range cannot be read, such as a version absent from the repository,
            // GetRevisionDetails is used for this version's paths, and each returned revision and
            // modified date becomes that path's latest commit.
            if (sinceCommandResult.ExitCode != 0)
            {
                var prevRevisions = GetRevisionDetails(deploymentItems
                        .Where(s => s.Version == version)
                        .Select(s => s.Path)
                        .OfType<string>()
                        .ToArray(),
                    cancellationToken);
                await foreach (var prevItem in prevRevisions.WithCancellation(cancellationToken).ConfigureAwait(false))
                {
                    var versionRecord = new VersionRecord
                    {
                        CommitSha = prevItem.Revision ?? string.Empty,
                        CommitDateTime = prevItem.ModifiedDate
                    };
                    latestDictionary.Add(prevItem.Path, versionRecord);
                }
            }
            else
            {
                var sinceRecords = GetVersionRecord(sinceResult.Item2, cancellationToken);
                await foreach (var prevItem in sinceRecords.ConfigureAwait(false))
                foreach (var keyValuePair in prevItem.PathDictionary.Where(i =>
                             i.Value != VersionControlChangeKind.Deleted && !latestDictionary.ContainsKey(i.Key)))
                    latestDictionary.Add(keyValuePair.Key, prevItem);
            }

            var latestResult = BuildStreamCommand();
            // -1 limits output to the version's own commit, and -m makes git list changed files
            // for a merge commit as well.
            var latestArguments = new List<string>
            {
                "log",
                "-1",
                "--pretty=format:%x1e%H%x1f%ct%x1f%cE%x1f%h%x1f%s%x1f",
                "--stat",
                "--name-status",
                "--abbrev-commit",
                "-m",
                "-z"
            };
            // With a null or empty version no revision is passed, so git describes HEAD.
            if (!string.IsNullOrEmpty(version))
            {
                latestArguments.Add(version);
            }

            var latestCommand = latestResult.command.WithArguments(latestArguments);
            var latestCommandResult = await RunReadAsync(
                    latestCommand,
                    GitOperationCategory.StandardRead,
                    cancellationToken)
                .ConfigureAwait(false);
            // When the version commit cannot be read, each item of this version still yields a
            // path-only first item, paired with its map entry when one exists.
            if (latestCommandResult.ExitCode != 0)
            {
                _logger.LogError("No commit found for {Version}", version);
                var unmatchedItems = deploymentItems.Where(i => i.Version == version);
                foreach (var item in unmatchedItems)
                {
                    VcsItem? cleanItem = null;
                    if (item.Path != null && latestDictionary.TryGetValue(item.Path, out var lastCommit))
                    {
                        cleanItem = new()
                        {
                            Path = item.Path,
                            UserName = lastCommit.UserName ?? string.Empty,
                            Comments = lastCommit.Message ?? string.Empty,
                            CheckinDateTime = lastCommit.CommitDateTime ?? DateTime.MinValue,
                            CommitShortId = lastCommit.CommitShortId ?? string.Empty,
                            Id = lastCommit.CommitSha ?? string.Empty
                        };
                    }

                    yield return (new()
                    {
                        Path = item.Path ?? string.Empty
                    }, cleanItem);
                }
            }

            var versionRecords = GetVersionRecord(latestResult.Item2, cancellationToken);

            await foreach (var record in versionRecords.ConfigureAwait(false))
            {
                foreach (var fileChange in record.PathDictionary)
                {
                    var id = $"{fileChange.Key}-{version}";
                    // Files the commit changed but that were not deployed at this version are
                    // skipped.
                    if (!ids.Contains(id))
                    {
                        continue;
                    }
                    VcsItem? cleanItem = null;
                    // A null second item means the map has no entry for this path, for example
                    // when no later commit touched it.
                    if (latestDictionary.TryGetValue(fileChange.Key, out var lastCommit))
                    {
                        cleanItem = new()
                        {
                            Path = fileChange.Key,
                            ChangeType = fileChange.Value,
                            CommitId = lastCommit.CommitSha ?? string.Empty,
                            UserName = lastCommit.UserName ?? string.Empty,
                            Comments = lastCommit.Message ?? string.Empty,
                            CheckinDateTime = lastCommit.CommitDateTime ?? DateTime.MinValue,
                            CommitShortId = lastCommit.CommitShortId ?? string.Empty,
                            Id = lastCommit.CommitSha ?? string.Empty
                        };
                    }

                    // The first item takes the version string, not the parsed full hash, as its
                    // CommitId and Id.
                    yield return (new()
                    {
                        Path = fileChange.Key,
                        ChangeType = fileChange.Value,
                        CommitId = version ?? string.Empty,
                        UserName = record.UserName ?? string.Empty,
                        Comments = record.Message ?? string.Empty,
                        CheckinDateTime = record.CommitDateTime ?? DateTime.MinValue,
                        CommitShortId = record.CommitShortId ?? string.Empty,
                        Id = version ?? string.Empty
                    }, cleanItem);
                }
            }
        }
    }
}
