/*
 * Runs read-only git commands whose output is captured into a stream, then parses that stream into
 * async sequences: file changes committed within a time window, and stash entries. Each method
 * builds the command, runs it, checks the result, then hands the stream to a parser that splits it
 * on the record and field separators set in the format string.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;
using static CliWrap.Cli;
using VCS=EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git;

public partial class GitForWindows
{
    #region IVersionControlComputeMethods

    public async IAsyncEnumerable<VCS.VcsItem> GetVersionControlledStateAsync(
        DateTime since,
        DateTime until,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (cmd, stream, errorBuilder) = BuildStreamCommand();

        var sb = new StringBuilder("log --since=\"");
        // The "O" round-trip format writes ISO 8601 text, and the quotes keep it a single
        // argument.
        sb.Append(since.ToString("O"));
        sb.Append("\" ");
        // An until of DateTime.MinValue means no upper bound, so the --until option is left out.
        if (until != DateTime.MinValue)
        {
            sb.Append(" --until=\"");
            sb.Append(until.ToString("O"));
            sb.Append("\" ");
        }

        // %x1e = record separator (0x1E), %x1f = unit separator (0x1F) where fields need independence
        sb.Append(@"--pretty=""format:%x1e%H%x1f%ct%x1f%cE%x1f%h%x1f%s%x1f"" --stat --name-status --abbrev-commit -z HEAD");

        var result = await RunReadAsync(cmd.WithArguments(sb.ToString()),
            GitOperationCategory.StandardRead,
            cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // The result is checked before any of the captured output is parsed.
        await ValidateResult(result, (cmd, stream, errorBuilder))
            .ConfigureAwait(false);

        // The stream is rewound so parsing starts at the first record rather than where writing
        // stopped.
        stream.Position = 0;

        // Each commit record's PathDictionary is flattened into one VcsItem per path, so a file
        // changed in several commits is yielded once per commit.
        await foreach (var versionRecord in GetVersionRecord(stream, cancellationToken).ConfigureAwait(false))
            foreach(VCS.VcsItem vcsItem in versionRecord.PathDictionary.Select(pathDictionary => new VCS.VcsItem
                                                                           {
                                                                               FileName = pathDictionary.Key,
                                                                               ChangeKind = pathDictionary.Value,
                                                                           }))
                yield return vcsItem;
    }
    #endregion IVersionControlComputeMethods

    #region IVersionControlOtherMethods

    public async IAsyncEnumerable<GitStashedItem> GetStashedChangesAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (cmd, stream, errorBuilder) = BuildStreamCommand();

        // Uses the same separators as the log format, with %gd giving the stash's reflog selector
        // such as stash@{0}.
        var result = await RunReadAsync(cmd.WithArguments(@"stash list -z --pretty=format:""%x1e%H%x1f%ct%x1f%gd%x1f%s%x1f"""),
            GitOperationCategory.StandardRead,
            cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        await ValidateResult(result, (cmd, stream, errorBuilder))
            .ConfigureAwait(false);

        await foreach (var item in ConvertStreamToGitStashedItem(stream, cancellationToken).ConfigureAwait(false))
            yield return item;
    }
    #endregion IVersionControlOtherMethods
}
