/*
 * Runs git commands asynchronously and turns their output into repository facts: whether the
 * directory is a repository, which files it holds, their status, and which upstream commits are
 * incoming. Each method builds a command with BuildStreamCommand, runs it, passes the result to
 * ValidateResult, and only then parses the captured stdout stream. Because the run is awaited
 * before parsing starts, every enumeration begins after the git process has finished. Incoming
 * commits are fetched under the write lock, while the other queries go through the read path.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Timers;
using EldeTia.Common.Utils;
using EldeTia.Foundation;
using EldeTia.VersionControl.VersionControl;
using CliWrap;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Timer = System.Timers.Timer;

namespace EldeTia.Git;

public partial class GitForWindows: GitCli
{
    #region ENTRY POINTS

    /// <summary>
    /// Runs `git status` and returns false if ValidateResult throws for any reason; an exception
    /// thrown by RunReadAsync itself is not caught here.
    /// </summary>
    public async Task<bool> IsRepository()
    {
        var (cmd, stream, stderr) = BuildStreamCommand();
        cmd = cmd.WithArguments("status")
            .WithStandardOutputPipe(PipeTarget.ToStream(stream))
            .WithStandardErrorPipe(PipeTarget.ToStringBuilder(stderr));

        var result = await RunReadAsync(cmd).ConfigureAwait(false);
        try
        {
            await ValidateResult(result, (cmd, stream, stderr)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return false;    
        }
        return true;
    }

    /// <summary>
    /// Asynchronously enumerates all project file paths under the Git working directory.
    /// </summary>
    /// <remarks>
    /// Paths are returned relative to the repository working directory.
    /// The operation may fail if the working directory is not a valid Git repository.
    /// </remarks>
    /// <returns>
    /// An asynchronous sequence of file paths relative to the Git working directory.
    /// The sequence may be empty if there are no matching files.
    /// </returns>
    /// <exception cref="Exception">
    /// Thrown if the underlying Git command fails during execution.
    /// </exception> 
    public async IAsyncEnumerable<string> GetProjectFileList(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Keeps only repository paths whose project data format is recognised, so unrelated files
        // are skipped.
        await foreach (var filePath in GetRepositoryFileList(cancellationToken))
        {
            if (DataFormats.GetProjectDataFileFormat(filePath) != DataFileFormat.Unknown)
            {
                yield return filePath;
            }
        }
    }

    public async IAsyncEnumerable<string> GetRepositoryFileList(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (cmd, stream, stderr) = BuildStreamCommand();
        // -z gives NUL-separated records, -c and -o list tracked and untracked files, -s adds
        // stage information, and --exclude-standard drops ignored files.
        cmd = cmd.WithArguments("ls-files -z -c -s -o --exclude-standard")
            .WithStandardOutputPipe(PipeTarget.ToStream((stream)))  
            .WithStandardErrorPipe(PipeTarget.ToStringBuilder(stderr));
    
        var result = await RunReadAsync(cmd).ConfigureAwait(false);
        await ValidateResult(result, (cmd, stream, stderr)).ConfigureAwait(false);
        
        // Only the path of each parsed entry is yielded; any stage information in the record is
        // not returned.
        await foreach(var entry in ConvertStreamToPendingEntry(stream, cancellationToken).ConfigureAwait(false))
            yield return (entry.FilePath);
    }


    public async IAsyncEnumerable<Tuple<string, VersionControlFileStatus>> GetRepositoryStatus(string[] paths,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // This flag is true when no paths were given, and then the whole working
        // copy is reported unfiltered.
        var noPaths = paths == null || paths.Length == 0;
        // The result is used below to decide whether an Unmerged entry is reported.
        var updatedFiles = await GetRealModifiedFiles(cancellationToken);
        Debug.Assert(updatedFiles is not null);
        
        var filePaths = noPaths ? new HashSet<string>() : new HashSet<string>(paths);
        var folderPaths = new List<string>();
        var allPathsAreFiles = true;
        if (!noPaths)
        {
            foreach (var path in paths)
            {
                // A path that exists as a file adds its parent folder to the status scope, and an
                // existing directory adds its full path. A path that is neither adds no scope but
                // stays in filePaths.
                var fileInfo = new FileInfo(Path.Combine(_workingDirectory, path));
                if (!fileInfo.Exists)
                {
                    var directoryInfo = new DirectoryInfo(Path.Combine(_workingDirectory, path));
                    if (directoryInfo.Exists)
                    {
                        folderPaths.Add(directoryInfo.FullName);
                        // One directory argument turns off the per-file filter below. For example,
                        // ["a/x.txt"] scopes status to "a" and yields only a/x.txt, but
                        // ["a/x.txt", "b"] yields every changed file under "a" and "b".
                        allPathsAreFiles = false;
                    }
                }
                else if (fileInfo.DirectoryName != null && !folderPaths.Contains(fileInfo.DirectoryName))
                {
                    folderPaths.Add(fileInfo.DirectoryName);
                }
            }
        }
        
        // Short porcelain output, NUL-separated, with untracked files included. Folder arguments
        // are appended only when paths were given.
        var optionArg = new StringBuilder("status -s --porcelain -z -u");
        if (!noPaths)
        {
            optionArg.Append(' ');
            foreach (var folder in folderPaths)
            {
                optionArg.Append('\"');
                // The working directory itself is passed as "."; other folders are passed quoted
                // and relative to it.
                optionArg.Append(folder.Equals(_workingDirectory) ? "." : FileUtils.GetRelativePath(folder, _workingDirectory));
                optionArg.Append("\" ");
            }
        }
        var (cmd, stream, stderr) = BuildStreamCommand();
       
        var result = await RunReadAsync(cmd.WithArguments(optionArg.ToString()), GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);
        await ValidateResult(result, (cmd, stream, stderr)).ConfigureAwait(false);
        
        await foreach(var entry in ConvertStreamToPendingEntry(stream, cancellationToken).ConfigureAwait(false))
        {
            if (!noPaths && !filePaths.Contains(entry.FilePath) && allPathsAreFiles)
            {
                continue;
            }

            // An Unmerged entry is dropped unless GetRealModifiedFiles also lists its path.
            if (entry.FileStatus == VersionControlFileStatus.Unmerged && !updatedFiles.Contains(entry.FilePath)) // only git can know if it is in merged state
            {
                filePaths.Remove(entry.FilePath);
                continue;
            }
            filePaths.Remove(entry.FilePath);
            yield return new Tuple<string, VersionControlFileStatus>(entry.FilePath, entry.FileStatus);
        }
    }

    public async IAsyncEnumerable<VersionControlCommitEntry> GetIncomingCommitEntries(VersionControlSystem versionControlSystem,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (cmd, stream, stderr) = BuildStreamCommand();
        // The fetch and the log run under the write lock, because the fetch updates
        // remote-tracking refs that the log then reads.
        using (await AcquireWriteAsync(cancellationToken).ConfigureAwait(false))
        {
            _logger.LogDebug("Entering GitForWindows.GetIncomingCommitEntries:LOCK");
            var (fetchCmd, fetchOut, fetchErr) = BuildCommand();
            // The fetch uses the Network timeout category, and the log that follows uses
            // StandardRead.
            var fetchResult = await ExecuteWithTimeoutAsync(fetchCmd.WithArguments("fetch"), GitOperationCategory.Network, cancellationToken).ConfigureAwait(false);
            ValidateResult(fetchResult, (fetchCmd, fetchOut, fetchErr));

            // `..@{u}` selects commits on the upstream branch that HEAD lacks. Each record starts
            // with 0x1E, and its fields (hash, committer name, committer email, subject, body,
            // commit time) are separated by 0x1F. ConvertStreamToCommitEntry splits the output on
            // these separators.
            var result = await ExecuteWithTimeoutAsync(
                cmd.WithArguments("log --abbrev-commit --show-pulls -m -z --pretty=format:\"%x1e%H%x1f%cn%x1f%ce%x1f%s%x1f%b%x1f%ct%x1f\" ..@{u}"),
                GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);
            await ValidateResult(result, (cmd, stream, stderr)).ConfigureAwait(false);
            _logger.LogDebug("Leaving GitForWindows.GetIncomingCommitEntries:LOCK");
        }

        // The output is parsed after the lock is released, since it is already buffered in
        // stream.
        await foreach (var entry in ConvertStreamToCommitEntry(stream, versionControlSystem, cancellationToken).ConfigureAwait(false))
            yield return entry;
    }
    #endregion
}
