/*
 * Describes one session on a Git or TFVC workspace as clients use it: connecting and validating,
 * pulling and fetching, reading branch, file status and history, and mapping between local and
 * remote paths. Most members that touch the repository return tasks or async streams and take
 * cancellation tokens, so callers can stop long operations.
 */
using EldeTia.Foundation;
using EldeTia.VersionControl.VersionControl.Interfaces;

namespace EldeTia.VersionControl.VersionControl;

/// <summary>
/// The client's view of a version-control session (Git or TFVC).
/// </summary>
public interface IVersionControlSession
{
    string ConnectionId { get; }
    VersionControlSystem VersionControlSystem { get; }
    string LocalWorkspacePath { get; }
    string ConnectionSummary { get; }
    bool IsValid { get; }

    Task Validate();
    Task InitializeConnection(CancellationToken cancellationToken);
    void Close();

    Task Pull(CancellationToken cancellationToken);
    Task Fetch(CancellationToken cancellationToken);
    Task<IVersionControlBranch> GetCurrentBranch(CancellationToken cancellationToken);

    Task<string> Diff(string path, bool workingDirectory = true, CancellationToken cancellationToken = default);
    Task RevertFileChanges(string[] paths, CancellationToken cancellationToken);

    /// <summary>
    /// The changed files among the paths, relative to the workspace; no paths means the whole workspace.
    /// </summary>
    IAsyncEnumerable<(string FilePath, VersionControlFileStatus Status)> GetFileStatus(IList<string> paths, CancellationToken cancellationToken);

    IAsyncEnumerable<VcsItem> GetHistory(string path, CancellationToken cancellationToken);
    IAsyncEnumerable<VcsItem> GetVcsItems(string[] paths, CancellationToken cancellationToken = default);
    IAsyncEnumerable<VcsItem> GetVersionedItems(VersionSpec from, VersionSpec? to, IList<LinkItem> itemFilter, CancellationToken cancellationToken);

    Task WriteVersionControlEntry(string version, string path, string filePath, CancellationToken cancellationToken);
    Task WriteLatestVersionControlEntry(string path, string filePath, CancellationToken cancellationToken);

    /// <summary>
    /// Takes a whole collection of paths and returns, as a read-only set, those that exist at the
    /// given version.
    /// </summary>
    Task<IReadOnlySet<string>> GetPathsExistingAtVersion(IReadOnlyCollection<string> paths, string version, CancellationToken cancellationToken);
    Task<string?> GetLatestNonDeletedVersion(string path, string? fromVersion, CancellationToken cancellationToken);
    /// <summary>
    /// Batch counterpart of the lookup above: it answers for many paths in one call, keyed by path.
    /// </summary>
    Task<IReadOnlyDictionary<string, PathLatestInfo>> ResolveLatestNonDeletedForPathsAsync(IReadOnlyCollection<string> paths, CancellationToken cancellationToken);

    /// <summary>
    /// Path translation between the local workspace and the remote repository is synchronous,
    /// unlike the repository queries above.
    /// </summary>
    string GetRemoteItemForLocalItem(string localPath);
    string GetLocalItemForRemoteItem(string path);
    string GetRelativePathFromRemotePath(string path);
}
