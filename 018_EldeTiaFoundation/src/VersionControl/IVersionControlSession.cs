using EldeTia.Foundation.Deployment.Model;
using EldeTia.Foundation.Workspace;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EldeTia.Foundation.VersionControl.Interfaces;

namespace EldeTia.Foundation.VersionControl
{
    public interface IVersionControlSession
    {
        string VersionIdTitle { get; }
        string ConnectionId { get; }
        /// <summary>
        ///  Gets the version control system this session is bound to.
        /// </summary>
        VersionControlSystem VersionControlSystem { get; }

        /// <summary>
        /// Gets the path of the local workspace for the current branch or empty when no local workspace is available.
        /// </summary>
        string LocalWorkspacePath { get; }

        /// <summary>
        /// Gets the base path of the repository to work with.
        /// </summary>
        string BasePath { get; }


        bool IsValid { get; }

        Task Validate();


        /// <summary>
        /// Gets or sets the <see cref="WorkspaceContext"/>.
        /// </summary>
        WorkspaceContext WorkspaceContext { get; set; }

        /// <summary>
        /// Gets the connection string.
        /// </summary>
        string ConnectionString { get; }

        void DiscardFileChanges(string[] filePaths);

        /// <summary>
        /// workingDirectory defaults to true, so callers that omit it get the working-directory
        /// form of the diff.
        /// </summary>
        string Diff(string path, bool workingDirectory = true);

        Task Pull(CancellationToken cancellationToken);

        Task Fetch(CancellationToken cancellationToken);

        /// <summary>
        /// Gets the local version control branch.
        /// </summary>
        IVersionControlBranch GetCurrentBranch();

        /// <summary>
        /// The range is bounded by two System.Version values, and itemFilter narrows the result to
        /// the given link items.
        /// </summary>
        List<VcsItem> GetVersionedItems(Version startVersion, Version endVersion, IList<LinkItem> itemFilter, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the file status.
        /// </summary>
        /// <param name="itemList">The item list.</param>
        IList<Tuple<string, VersionControlFileStatus>> GetFileStatus(IList<string> itemList);

        /// <summary>
        /// Gets the file status for an item (un-versioned, locally modified, up-to-date).
        /// </summary>
        /// <param name="paths">A <see cref="T:System.String" /> array containing the paths whose status should be determined.</param>
        IAsyncEnumerable<Tuple<string, VersionControlFileStatus>> GetAsyncFileStatus(string[] paths);

        string GetRemoteItemForLocalItem(string localPath);

        string GetLocalItemForRemoteItem(string path);

        string GetRelativePathFromRemotePath(string fullPath);

        List<VcsItem> GetHistory(string serverPath);

        void WriteVersionControlIndexEntry(VersionControlIndexEntry versionControlIndexEntry);

        /// <summary>
        /// recursive defaults to true when the caller omits it.
        /// </summary>
        bool GetLatestForRemotePath(string serverPath, bool recursive = true);

        Task<IList<string>> GetIncomingItems(string[] paths, CancellationToken cancellationToken);

        string GetVersionedFile(string serverPath, string localPath);

        /// <summary>
        /// Overload that also takes an explicit version string alongside the server and local
        /// paths.
        /// </summary>
        string GetVersionedFile(string serverPath, string localPath, string version);

        /// <summary>
        /// Also streamed asynchronously, with the token passed at the call rather than at
        /// enumeration.
        /// </summary>
        IAsyncEnumerable<RevisionDetail> GetRevisionDetails(string[] path, Version version, CancellationToken cancellationToken);


        List<VcsItem> GetVcsItems(string[] path);

        /// <summary>
        /// Returns an async stream rather than a list, so a caller can consume items one at a time;
        /// the cancellation token is passed here, not at enumeration.
        /// </summary>
        IAsyncEnumerable<DeploymentItem> ValidateDeployItemsAsync(List<DeploymentItem> list, CancellationToken cancellationToken);

        string GetCommitUrl(string commitId);
        string ConnectionSummary { get; }
        Task<bool> TestConnection();
        bool SupportsWorkItems { get; }
        void Close();
    }
}
