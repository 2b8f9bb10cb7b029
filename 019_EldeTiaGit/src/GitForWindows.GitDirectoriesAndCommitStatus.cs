using System.Runtime.CompilerServices;
using System.Text;

using CliWrap;

using EldeTia.VersionControl;

using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git;

public partial class GitForWindows
{
    /// <summary>
    /// Enumerates all subdirectories in the .git directory.
    /// This is Git-specific as it uses the .git directory structure.
    /// </summary>
    /// <param name="path">The working directory path</param>
    /// <param name="cancellationToken">Cancellation token to cancel the operation</param>
    /// <returns>An async enumerable of directory names (not full paths)</returns>
    public async IAsyncEnumerable<string> GetGitDirectoriesAsync(string path, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The using disposes the enumerator when iteration completes or the caller stops early.
        using var directories = await Task.Run(() =>
        {
            var gitDir = Path.Combine(path, Git.DOT_GIT);

            // A missing .git directory yields an empty sequence instead of throwing.
            if (!Directory.Exists(gitDir))
                return Enumerable.Empty<string>().GetEnumerator();
                
            return Directory.EnumerateDirectories(gitDir).GetEnumerator();
        }, cancellationToken)
        .ConfigureAwait(false);

        // Each MoveNext runs on the thread pool because enumerating directories blocks on the file
        // system; the token is only checked before each step starts.
        while (await Task.Run(() => directories.MoveNext(), cancellationToken).ConfigureAwait(false))
            yield return Path.GetFileName(directories.Current);
    }

    private async Task<(CliWrap.CommandResult Result, (Command Command, StringBuilder StdoutBuffer, StringBuilder? StderrBuffer) CommandOutput)> ExecuteAndReturnCommandAndResultAsync(string args, CancellationToken cancellationToken)
    {
        var commandOutput = BuildCommand();
        
        var result = await ExecuteWithTimeoutAsync(
            commandOutput.Item1.WithArguments(args),
            GitOperationCategory.StandardWrite,
            cancellationToken)
            .ConfigureAwait(false);

        // The command and its buffers are returned so callers can read the captured output.
        return (result, commandOutput);
    }

    /// <summary>
    /// Streams diff-tree output for one commit: --root lists every file of a root commit, -m
    /// includes merge commits, -z makes the output NUL-separated.
    /// </summary>
    private async IAsyncEnumerable<VersionControlStatusEntry> IterateStatusEntriesAsync(string commit, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Use StandardRead since we're only reading tree state, not status
        var commandOutput = BuildStreamCommand();
        
        // Execute command and capture output for streaming processing
        var result = await RunReadAsync(commandOutput.Item1.WithArguments($"diff-tree --no-commit-id --name-status -r -m -z --root {commit}"), GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);
        // The result is checked before any entry is yielded.
        await ValidateResult(result, commandOutput).ConfigureAwait(false);
        
        await foreach (var entry in ConvertStreamToStatusEntry(commandOutput.Item2, cancellationToken).ConfigureAwait(false))
            yield return entry;
    }
}
