using System.Diagnostics;
using System.Runtime.CompilerServices;
using CliWrap;
using EldeTia.Common.Utils;
using EldeTia.Foundation;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git;

/// <summary>
/// Represents a Git client for interacting with a Git repository.
/// </summary>
public partial class GitClient
{
    /// <summary>
    /// Returns an async enumerator of the paths of files that are pending commit (staged or modified).
    /// </summary>
    /// <param name="paths">The paths to limit the status check to.</param>
    /// <param name="cancellationToken">The cancellation token to cancel the asynchronous operation.</param>
    /// <returns>An async enumerator of files paths that are "pending" in the current repository</returns>
    public async IAsyncEnumerable<Tuple<string, VersionControlFileStatus>> GetPendingStatusAsync(string[]? paths = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Flow: build status query -> run command -> validate result -> read pending entries

        paths ??= [];

        // A null or empty path list means the whole repository, with no filtering.
        var noPaths = paths.Length == 0;
        
        // To avoid iterating twice over the paths, convert to HashSet<string> for O(1) 'Contains' performance
        var pathsHashSet = new HashSet<string>(paths);

        #region Check if all paths are files or contain directories
        
        var dirPaths = new List<string>();
        var allPathsAreFiles = true; // Provisioning variable to test if all paths are files
        
        if (noPaths == false)
        {
            foreach (var path in paths)
            {
                var fileInfo = new FileInfo(Path.Combine(_workingDirectory, path));

                if (fileInfo.Exists == false)
                {
                    var directoryInfo = new DirectoryInfo(Path.Combine(_workingDirectory, path));

                    // A path that is neither a file nor a directory adds no directory. Its entries
                    // appear only if another path's directory covers it. If no directory is
                    // collected at all, git status runs over the whole working tree.
                    if (directoryInfo.Exists == false) continue;

                    // FullName gives an absolute path, so it can be compared with
                    // _workingDirectory and with FileInfo.DirectoryName.
                    dirPaths.Add(directoryInfo.FullName);
                    
                    allPathsAreFiles = false;
                }
                else
                {
                    // A file is queried through its containing directory, not by itself. The loop
                    // below narrows the result back to the requested files.
                    if (fileInfo.DirectoryName != null && dirPaths.Contains(fileInfo.DirectoryName) == false)
                    {
                        dirPaths.Add(fileInfo.DirectoryName);
                    }    
                }
            }
        }
        #endregion

        #region Build command for status check 
        // -s: shortened formatting option that gives a two-letter code
        // -z: used with --porcelain to direct output into a NUL terminated format, easier to parse
        // -u: shows individual files of untracked directories
        List<string> args = ["status", "-s", "--porcelain", "-z", "-u"]; 
        
        if (noPaths == false)
        {
            // Limit the status check to the directories of the supplied paths (relative to the working directory)
            foreach (var dirPath in dirPaths)
            {
                // The working directory itself becomes ".". A directory whose relative path comes
                // back null is not passed to git.
                var path = dirPath.Equals(_workingDirectory) ? "." : FileUtils.GetRelativePath(dirPath, _workingDirectory);
                if (path != null) args.Add(path);
            }
        }
        #endregion
            
        // Build the command (the output is captured to a stream)
        var (command, pathsStream, errorBuilder) = BuildStreamCommand();
        
        #region Run the command
        // Run the command
        var commandResult = await RunReadAsync(command.WithArguments(args), GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);

        // Validates the exit result before the captured output stream is read.
        await ValidateResult(commandResult, (command, pathsStream, errorBuilder)).ConfigureAwait(false);
        #endregion

        #region Process the output
        // Read the output stream
        var (statusEntries, realModifiedPaths) = await ReadPendingEntries(pathsStream, cancellationToken)
            .ConfigureAwait(false);
        
        // Iterate over the entries
        foreach (var entry in statusEntries)
        {
            // When only files were requested, skip the entries of their directories that were not requested
            if (noPaths == false && pathsHashSet.Contains(entry.FilePath) == false && allPathsAreFiles)
            {
                // Only reached when every existing path is a file. Git was queried per directory,
                // so sibling files must be dropped here. For example, "src/a.cs" queries "src",
                // and "src/b.cs" is skipped. Once any directory is requested, every entry under
                // the queried directories is yielded.
                continue;
            }

            // Suppress line ending-only changes from pending status when EOL config would convert them
            if (GitPendingStatus.IsLineEndingOnlyFileStatus(entry, realModifiedPaths))
            {
                pathsHashSet.Remove(entry.FilePath);
                continue;
            }

            pathsHashSet.Remove(entry.FilePath);

            yield return new Tuple<string, VersionControlFileStatus>(entry.FilePath, entry.FileStatus);
        }
        #endregion
    }

    /// <summary>
    /// Returns the versioned items for the given date range, read from the history cache when it is available.
    /// </summary>
    /// <param name="since">The start date.</param>
    /// <param name="until">The end date.</param>
    /// <param name="cancellationToken">The cancellation token to cancel the asynchronous operation.</param>
    /// <returns>An IAsyncEnumerable of VcsItem.</returns>
    private async IAsyncEnumerable<VcsItem> GetCachedOrVersionedItemsByDateRange(DateTime since, DateTime until, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var historyCacheStream = await ReadCachedHistory(since, until, cancellationToken).ConfigureAwait(false);

        // git is only run when no cached history is found for the range.
        var items = historyCacheStream == null
            ? FilterRevLog(since, until, cancellationToken)
            : ReadVcsItems(historyCacheStream, cancellationToken);

        await foreach (var item in items.ConfigureAwait(false))
        {
            yield return item;
        }
    }
}
