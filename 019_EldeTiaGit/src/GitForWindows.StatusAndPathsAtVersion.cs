/*
 * Lists working-tree status entries and checks which paths exist at a given commit, both by
 * running git and parsing its output. Status output is streamed and turned into entries lazily.
 * Unstaged entries reported as modified are dropped unless a separate check also lists them. The
 * path check runs ls-tree in batches and keeps only output lines that exactly equal a requested
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using CliWrap;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace EldeTia.Git;

public partial class GitForWindows
{
    private async IAsyncEnumerable<EldeTia.VersionControl.VersionControl.VersionControlStatusEntry> GetVersionControlStatusEntriesAsyncInternal([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Unstaged entries that status reports as modified are kept only if
        // they appear in this set.
        var modifiedFiles = await GetRealModifiedFiles(cancellationToken);

        (Command command, Stream standardOutputStream, StringBuilder standardErrorStringBuilder) = this.BuildStreamCommand();
        // -z ends each entry with NUL, so paths need no quoting, and -u lists every untracked file
        // instead of only its folder.
        var commandResult = await this.RunReadAsync(command.WithArguments("status -s --porcelain -z -u"), GitOperationCategory.StandardRead, cancellationToken)
            .ConfigureAwait(false);
        // The output stream is parsed only after the command has finished and its result has been
        // validated.
        await ValidateResult(commandResult, (command, standardOutputStream, standardErrorStringBuilder)).ConfigureAwait(false);

        await foreach (var entry in ConvertStreamToPendingEntry(standardOutputStream, cancellationToken).ConfigureAwait(false))
        {
            // Staged modifications always pass through this filter.
            if (entry.FileStatus == EldeTia.VersionControl.VersionControl.VersionControlFileStatus.Modified && !entry.IsStaged && !modifiedFiles.Contains(entry.FilePath)) continue;
            yield return entry;
        }
    }

    private async Task<IReadOnlySet<string>> GetPathsExistingAtVersion(IReadOnlyCollection<string> paths, string commit, CancellationToken cancellationToken)
    {
        var results = new HashSet<string>(StringComparer.Ordinal);
        // An empty path list or a blank commit returns an empty set without running git.
        if (paths.Count == 0 || string.IsNullOrWhiteSpace(commit))
            return results;

        // Matching is ordinal, so a path only matches with the same letter case.
        var pathSet = new HashSet<string>(paths, StringComparer.Ordinal);
        // Windows caps the length of a command line, so the paths are passed to
        // ls-tree in chunks of 100.
        var pathList = paths as IList<string> ?? paths.ToList();
        // For example, 250 paths run three ls-tree calls, covering indexes 0–99, 100–199 and
        // 200–249.
        for (var offset = 0; offset < pathList.Count; offset += 100)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var args = new List<string> { "ls-tree", "-r", "--name-only" };
            args.Add(commit);
            // The "--" makes git read the remaining arguments as paths, never as options or
            // revisions.
            args.Add("--");
            var end = Math.Min(offset + 100, pathList.Count);
            for (var i = offset; i < end; i++) { args.Add(pathList[i]); }

            var (command, standardOutput, standardError) = this.BuildCommand();
            try
            {
                var commandResult = await this.RunReadAsync(command.WithArguments(args), GitOperationCategory.QuickRead, cancellationToken)
                    .ConfigureAwait(false);
                ValidateResult(commandResult, (command, standardOutput, standardError));
            }
            catch (Exception ex)
            {
                GitForWindows._logger.LogWarning(ex, "GetPathsExistingAtVersion: ls-tree failed for commit {Commit} ({Count} paths)", commit, end - offset);
                // Rethrowing means one failed batch ends the whole lookup, and results from
                // earlier batches are lost.
                throw;
            }

            foreach (var raw in standardOutput.ToString().Split('\n'))
            {
                // Trimming removes a carriage return left by CRLF line endings.
                var line = raw.Trim('\r', ' ', '\t');
                if (line.Length == 0) continue;
                // With -r, ls-tree prints the files inside a requested directory but not the
                // directory itself, so a directory never ends up in the results.
                if (pathSet.Contains(line)) results.Add(line);
            }
        }
        return results;
    }
}
