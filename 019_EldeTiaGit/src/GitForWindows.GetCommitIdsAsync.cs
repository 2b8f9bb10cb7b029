/*
 * Finds the latest commit that touches each given path by running one git log -1 per path, and
 * yields one VcsItem per path in input order. A read lock is taken once and held for the whole
 * enumeration, so it is released only when the caller finishes or disposes the enumerator. A
 * failed command, empty output or fewer than five separated fields each yield an item with only
 * Path set, so callers still get one result per path.
 */
using System.Runtime.CompilerServices;
using System.Text;

using CliWrap;

using EldeTia.VersionControl.VersionControl;

using Microsoft.Extensions.Logging;

namespace EldeTia.Git;

public partial class GitForWindows
{
    public async IAsyncEnumerable<VcsItem> GetCommitIdsAsync(string[] paths, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Disposed when the iterator ends, so the lock spans every git call and every yield.
        using var lockToken = await AcquireReadAsync(cancellationToken).ConfigureAwait(false);

        foreach (var path in paths)
        {
            var (cmd, stdOut, stdErr) = BuildCommand();
            var logArguments = new StringBuilder();

            logArguments.Append("log -1 --format=format:%H%x1f%ct%x1f%cE%x1f%h%x1f%s --show-pulls -z");

            logArguments.Append(" -- ");

            var result = await ExecuteWithTimeoutAsync(cmd.WithArguments(args =>
            {
                args.Add(logArguments.ToString(), false);
                // An empty path adds no pathspec after the separator, so the result is the latest
                // commit of the whole history.
                if (!string.IsNullOrEmpty(path))
                {
                    args.Add(path);
                }
            }), GitOperationCategory.QuickRead, cancellationToken).ConfigureAwait(false);
            if (result.ExitCode != 0)
            {
                _logger.LogError(!string.IsNullOrWhiteSpace(stdErr.ToString()) ? stdErr.ToString() : stdOut.ToString());
                yield return new VcsItem { Path = path };
                continue;
            }

            if (string.IsNullOrWhiteSpace(stdOut.ToString()))
            {
                yield return new VcsItem { Path = path };
                continue;
            }

            var fields = stdOut.ToString().Split('\u001F');

            // Expected tokens: %H %ct %cE %h %s
            if (fields.Length < 5)
            {
                yield return new VcsItem { Path = path };
                continue;
            }

            DateTime checkinDateTime = new(1970, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
            // For example, "60" becomes one minute after the Unix epoch in UTC, then converted to
            // local time; text that does not parse gives DateTime.MinValue.
            checkinDateTime = long.TryParse(fields[1], out var epochSeconds) ? checkinDateTime.AddSeconds(epochSeconds).ToLocalTime() : DateTime.MinValue;

            yield return new VcsItem
            {
                Path = path,
                CommitId = fields[0],
                UserName = fields[2], // committer email
                Comments = fields[4],
                CheckinDateTime = checkinDateTime,
                CommitShortId = fields[3],
                Id = fields[0],
            };
        }
    }
}
