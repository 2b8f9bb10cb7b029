/*
 * Turns a list of commit ids into change items, one per changed path per commit. Ids are gathered
 * into batches, and each batch goes to one git log --no-walk call with an optional path filter.
 * The streamed output is rewound and parsed into records by GetVersionRecord, and each record is
 * expanded into items before the next batch runs. A null or empty list yields nothing.
 */
using System.Runtime.CompilerServices;
using System.Text;

using CliWrap;

using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git;

public partial class GitForWindows
{
    public async IAsyncEnumerable<VcsItem> GetVersionControlHistoryAsync(string[] commits, string pathFilter, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (commits == null || commits.Length == 0)
        {
            yield break;
        }

        StringBuilder sb = new();
        var batch = new List<string>();
        var batchCount = 0;
        var commitsSeen = 0;

        foreach (var commit in commits)
        {
            if (batchCount > 0)
            {
                sb.Append(", ");
            }

            // commitsSeen counts across batches and is never reset, so it detects the last commit and
            // flushes the final partial batch.
            commitsSeen++;

            batchCount++;
            sb.Append(commit);
            batch.Add(commit);

            // A batch is flushed once the joined text passes 5000 characters or the last id is
            // reached; with 40-character ids joined by ", " the length is 40 + 42·(n−1), so the
            // 120th id gives 5038 and triggers a flush.
            if (sb.Length > 5000 || commitsSeen == commits.Length)
            {
                var (cmd, outPipe, stdErr) = BuildStreamCommand();

                var response = await RunReadAsync(cmd
                    .WithArguments(args =>
                    {
                        // Added unescaped so the options split on spaces; --end-of-options keeps
                        // an id that starts with a dash from being read as an option.
                        args.Add($"log --no-walk --pretty=\"format:{RECORD_SEPARATOR}%H{FIELD_SEPARATOR}%ct{FIELD_SEPARATOR}%cE{FIELD_SEPARATOR}%h{FIELD_SEPARATOR}%s{FIELD_SEPARATOR}\" --stat --name-status --abbrev-commit --show-pulls -z --end-of-options", false);
                        for (var i = 0; i < batch.Count; i++)
                        {
                            // Each id is passed as its own argument; the comma-joined text
                            // in sb is kept only for the length check.
                            args.Add(batch[i]);
                        }

                        // Separates revisions from the pathspec; with no filter every changed path
                        // of each commit is reported.
                        args.Add("--", false);
                        if (!string.IsNullOrEmpty(pathFilter))
                        {
                            args.Add(pathFilter);
                        }
                    }), GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);

                await ValidateResult(response, (cmd, outPipe, stdErr)).ConfigureAwait(false);

                // The command wrote into this stream and left it at its end; rewinding lets the
                // parser read the output from the start.
                outPipe.Position = 0;

                await foreach (var versionRecord in GetVersionRecord(outPipe, cancellationToken).ConfigureAwait(false))
                {
                    // A record with no listed paths still produces one item, keyed by the path
                    // filter with an Unknown change kind.
                    if (versionRecord.PathDictionary.Count is 0)
                    {
                        versionRecord.PathDictionary.Add(pathFilter, VersionControlChangeKind.Unknown);
                    }

                    foreach (var item in versionRecord.PathDictionary.Select(pathDictionaryItem => new VcsItem
                    {
                        CommitId = versionRecord.CommitId,
                        CheckinDateTime = versionRecord.CheckinDateTime,
                        Comments = versionRecord.Comments,
                        ContentLength = versionRecord.ContentLength,
                        Delete = versionRecord.Delete,
                        FileCount = versionRecord.PathDictionary.Count,
                        IsDirectory = versionRecord.PathDictionary.Count is 0,
                        IsFile = versionRecord.PathDictionary.Count > 0,
                        LineCount = versionRecord.LineCount,
                        Path = pathDictionaryItem.Key,
                        VersionControlChangeKind = pathDictionaryItem.Value,
                        UserName = versionRecord.UserName,
                        Id = versionRecord.Id,
                        CommitShortId = versionRecord.CommitShortId,
                    }))
                    {
                        yield return item;
                    }
                }

                // Resets the per-batch state; commitsSeen is kept so the end-of-input check still
                // works.
                batchCount = 0;
                sb.Clear();
                batch.Clear();
                outPipe = null;
                cmd = null;
            }
        }
    }
}
