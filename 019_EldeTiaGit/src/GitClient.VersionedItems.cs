/*
 * Turns git history and JSON file contents into async streams of VcsItem change records.
 * GetVersionRecord groups commit ids into batched `git log --no-walk` runs, parses each buffered
 * output through the stream overload of GetVersionRecord, and flattens each record's path map into
 * items. GetFileChangeBetweenCommitsAsync reads one JSON file at two revisions and, for each
 * configured folder, compares child entries by key to report inserts, updates and removals.
 * GetVersionedItemsAsync re-exposes a fully read collection as an async stream.
 */
using System.Runtime.CompilerServices;
using System.IO.Compression;
using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git
{
    public partial class GitClient
    {
        public async IAsyncEnumerable<VcsItem> GetVersionedItemsAsync(string[] paths, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The whole collection is awaited before the first yield, so the caller gets no item
            // until the read completes, and the token only reaches that read.
            var items = await ReadVersionedItemsAsync(paths, cancellationToken).ConfigureAwait(false);
            foreach (var item in items)
            {
                yield return item;
            }
        }

        private async IAsyncEnumerable<VcsItem> GetVersionRecord(string[] commits, string? pathFilter, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Null or empty input ends the stream without starting any git process.
            if (commits == null || commits.Length == 0)
                yield break;

            var list = new List<string>();
            var total = 0;
            var i = 0;
            foreach (var commit in commits)
            {
                // Each commit passes the guard before it can join a batch and reach the git
                // command line.
                GitArgumentGuard.RejectFlagLike(commit, nameof(commits));

                i++;
                list.Add(commit);
                // Counts each id plus one separator to keep the command line bounded; with
                // 40-character hashes each adds 41, so a batch flushes at the 122nd hash (5002 >
                // 5000), and the last commit flushes whatever remains.
                total += commit.Length + 1;
                if (total > 5000 || i == commits.Length)
                {
                    // The format puts 0x1e before each commit and 0x1f after the full hash, commit
                    // timestamp, committer email, short hash and subject, so the parser can split
                    // records and fields; -z NUL-separates the name-status entries.
                    var arguments = new List<string>
                    {
                        "log", "--no-walk", "--pretty=format:%x1e%H%x1f%ct%x1f%cE%x1f%h%x1f%s%x1f",
                        "--stat", "--name-status", "--abbrev-commit", "--show-pulls", "-z"
                    };
                    arguments.AddRange(list);
                    if (!string.IsNullOrEmpty(pathFilter))
                    {
                        // "--" makes git treat pathFilter as a path, not a revision.
                        arguments.AddRange(["--", pathFilter]);
                    }

                    var (command, stream, stderr) = BuildStreamCommand();
                    var result = await RunReadAsync(command.WithArguments(arguments), GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);
                    await ValidateResult(result, (command, stream, stderr)).ConfigureAwait(false);
                    // The buffered output was just written, so it is rewound before parsing.
                    stream.Position = 0;

                    await foreach (var versionRecord in GetVersionRecord(stream, cancellationToken).ConfigureAwait(false))
                    {
                        // A commit whose record lists no paths gets one entry keyed by pathFilter
                        // with kind None, so it still yields an item.
                        if (versionRecord.PathDictionary.Count == 0)
                        {
                            versionRecord.PathDictionary.Add(pathFilter!, VersionControlChangeKind.None);
                        }
                        foreach (var item in versionRecord.PathDictionary.Select(kv => versionRecord.ToVcsItem(kv)))
                        {
                            yield return item;
                        }
                    }

                    // Resets the batch so the next flush starts empty.
                    list.Clear();
                    total = 0;
                }
            }
        }

        public async IAsyncEnumerable<(VcsItem Old, VcsItem New)> GetFileChangeBetweenCommitsAsync(string branchName, string fileName, string commitTilde, string commit)
        {
            GitArgumentGuard.RejectFlagLike(fileName, nameof(fileName));
            // The revision:path form reads the file as it was at commitTilde; both versions must
            // parse as JSON objects.
            JObject oldFile = JObject.Parse((await ReadTextAsync(branchName, $"{commitTilde}:{fileName}")).Text);
            JObject newFile = JObject.Parse((await ReadTextAsync(branchName, $"{commit}:{fileName}")).Text);

            // Duplicate and blank folder names are skipped.
            foreach (var folder in GitFolders.Distinct().Where(a => !string.IsNullOrWhiteSpace(a)))
            {
                var old = oldFile.SelectEldeTiaFolder(folder);
                var nw = newFile.SelectEldeTiaFolder(folder);

                // Children are matched by NoNameCaseKey: keys only in the new version are inserts,
                // keys in both whose text differs are updates, and keys only in the old version
                // are removals.
                var inserted = nw!.Children().ExceptBy(old!.Children().Select(c => c.NoNameCaseKey()), c => c.NoNameCaseKey()).ToArray();
                var updated = nw!.Children().IntersectBy(old!.Children().Select(c => c.NoNameCaseKey()), c => c.NoNameCaseKey()).Where(p => old[p.NoNameCaseKey()]!.ToString() != nw[p.NoNameCaseKey()]!.ToString()).ToArray();
                var removed = old!.Children().ExceptBy(nw!.Children().Select(c => c.NoNameCaseKey()), c => c.NoNameCaseKey()).ToArray();

                foreach (var item in inserted)
                {
                    // Both tuple elements carry the same folder-dot-key path and kind.
                    yield return (
                        new VcsItem() { Path = $"{folder}.{item.NoNameCaseKey()}", Kind = VersionControlChangeKind.Insert, TreeType = folder },
                        new VcsItem() { Path = $"{folder}.{item.NoNameCaseKey()}", Kind = VersionControlChangeKind.Insert, TreeType = folder }
                    );
                }

                foreach (var item in updated)
                {
                    yield return (
                        new VcsItem() { Path = $"{folder}.{item.NoNameCaseKey()}", Kind = VersionControlChangeKind.Update, TreeType = folder },
                        new VcsItem() { Path = $"{folder}.{item.NoNameCaseKey()}", Kind = VersionControlChangeKind.Update, TreeType = folder }
                    );
                }

                foreach (var item in removed)
                {
                    yield return (
                        new VcsItem() { Path = $"{folder}.{item.NoNameCaseKey()}", Kind = VersionControlChangeKind.Delete, TreeType = folder },
                        new VcsItem() { Path = $"{folder}.{item.NoNameCaseKey()}", Kind = VersionControlChangeKind.Delete, TreeType = folder }
                    );
                }

                // Yields after each folder so the method returns to its caller asynchronously,
                // since the folder loop awaits nothing else.
                await Task.Yield();
            }
        }
    }
}
