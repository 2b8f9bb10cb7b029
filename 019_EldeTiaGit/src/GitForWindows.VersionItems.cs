/*
 * Runs git log over HEAD for one path, buffers the output, parses it into version records and
 * yields each record's path entries as VcsItem values. Both streaming methods follow the same
 * order: build the command, run it as a standard read, validate the result, rewind the buffer,
 * then enumerate the parsed records. The ordered variant also turns the given deployment items
 * into VcsItems before reading, and pairs each change with a null previous item.
 * AddVersionLogArguments supplies the git arguments for both.
 */
using System.Runtime.CompilerServices;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git;

/// <summary>
//  Git For Windows version control system wrapper.
/// </summary>
public partial class GitForWindows
    : IGitForWindows, IGitMainForWindowsVcs, IForArchiveCreationExportVcs, IFileRestorationForWindowsVcs,
        IVersionBrowsing
{
    public async IAsyncEnumerable<VcsItem> StreamVersionItems(
        string filterPath,
        [EnumeratorCancellation] CancellationToken cancellationToken
    )
    {
        // The command and its output and error buffers stay together because ValidateResult
        // receives the same triple after the run.
        var (command, outputStream, stderr) = BuildStreamCommand();

        var result = await RunReadAsync(
                command.WithArguments(args => AddVersionLogArguments(args, filterPath)),
                GitOperationCategory.StandardRead,
                cancellationToken
            )
            .ConfigureAwait(false);

        await ValidateResult(result, (command, outputStream, stderr)).ConfigureAwait(false);

        // Rewinding to zero lets GetVersionRecord parse the buffered output from its first byte
        // rather than from wherever writing stopped.
        outputStream.Position = 0;

        await using var enumerator = GetVersionRecord(outputStream, cancellationToken)
            .ConfigureAwait(false)
            .GetAsyncEnumerator();

        while (await enumerator.MoveNextAsync())
        {
            var versionRecord = enumerator.Current;

            // A record with no path entries yields no items, so it is skipped.
            if (versionRecord.PathDictionary.Count == 0)
                continue;

            // Each PathDictionary entry becomes one VcsItem, with the key as Revision and the
            // value as ChangeKind, and the record supplies the rest; a record with three entries
            // yields three items sharing Id, Committer, Epoch and Message.
            foreach (var change in versionRecord.PathDictionary.Select(item => new VcsItem(
                         Revision: item.Key,
                         FullPath: versionRecord.FilePath,
                         IsDirectory: false,
                         ChangeKind: item.Value,
                         RevisionId: versionRecord.Id,
                         OlderVersionId: null,
                         Author: item.Key,
                         Committer: versionRecord.Committer,
                         ModificationTime: versionRecord.Epoch,
                         Message: versionRecord.Message,
                         DeploymentItem: null))
                    )
                yield return change;
        }
    }

    public async IAsyncEnumerable<(VcsItem current, VcsItem? previous)> OrderedStreamVersionItems(
        IList<DeploymentItem> deploymentItems,
        string filterPath,
        [EnumeratorCancellation] CancellationToken cancellationToken
    )
    {
        var (command, outputStream, stderr) = BuildStreamCommand();

        var result = await RunReadAsync(
                command.WithArguments(args => AddVersionLogArguments(args, filterPath)),
                GitOperationCategory.StandardRead,
                cancellationToken
            )
            .ConfigureAwait(false);

        await ValidateResult(result, (command, outputStream, stderr)).ConfigureAwait(false);

        outputStream.Position = 0;

        await using var enumerator = GetVersionRecord(outputStream, cancellationToken)
            .ConfigureAwait(false)
            .GetAsyncEnumerator();

        // ToList runs the projection once before the list is wrapped as an async sequence. Each
        // item gets empty revision fields, the Other change kind and its check-in time as
        // ModificationTime.
        var allDeploymentItems = deploymentItems
            .Select(item => new VcsItem(
                Revision: string.Empty,
                FullPath: item.Path,
                IsDirectory: false,
                ChangeKind: VersionControlChangeKind.VcsItemChangeKindOther,
                RevisionId: string.Empty,
                OlderVersionId: null,
                Author: string.Empty,
                Committer: string.Empty,
                ModificationTime: item.CheckinDateTime,
                Message: string.Empty,
                DeploymentItem: item))
            .ToList()
            .ToAsyncEnumerable();

        await using var allDeploymentItemsEnumerator = allDeploymentItems.WithCancellation(cancellationToken)
            .ConfigureAwait(false).GetAsyncEnumerator();

        // Records are read and flattened as in StreamVersionItems, but each change is yielded with
        // null as the previous item.
        while (await enumerator.MoveNextAsync())
        {
            var versionRecord = enumerator.Current;

            if (versionRecord.PathDictionary.Count == 0)
                continue;

            foreach (var change in versionRecord.PathDictionary.Select(item => new VcsItem(
                         Revision: item.Key,
                         FullPath: versionRecord.FilePath,
                         IsDirectory: false,
                         ChangeKind: item.Value,
                         RevisionId: versionRecord.Id,
                         OlderVersionId: null,
                         Author: item.Key,
                         Committer: versionRecord.Committer,
                         ModificationTime: versionRecord.Epoch,
                         Message: versionRecord.Message,
                         DeploymentItem: null))
                    )
                yield return (change, null);
        }
    }

    private static void AddVersionLogArguments(CliWrap.Builders.ArgumentsBuilder args, string filterPath)
    {
        // Each commit header begins with RECORD_SEPARATOR and is followed by the full hash, the
        // committer Unix time, the committer email, the short hash and the subject, each ending in
        // FIELD_SEPARATOR. With -z, the name-status output is NUL-terminated. The "--" separator
        // makes git treat filterPath as a path and never as a revision.
        args.Add("log")
            .Add($"--pretty=format:{RECORD_SEPARATOR}%H{FIELD_SEPARATOR}%ct{FIELD_SEPARATOR}%cE{FIELD_SEPARATOR}%h{FIELD_SEPARATOR}%s{FIELD_SEPARATOR}")
            .Add("--stat")
            .Add("--name-status")
            .Add("--abbrev-commit")
            .Add("--show-pulls")
            .Add("-z")
            .Add("HEAD")
            .Add("--")
            .Add(filterPath);
    }
}
