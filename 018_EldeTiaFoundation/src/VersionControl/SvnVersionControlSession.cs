/*
 * Provides Subversion access through one SharpSvn client whose default credentials are set once in
 * the constructor and reused by every call. Server URLs are built from _svnUrl and _svnPath by
 * GetConfiguredServerWorkspacePath, so history, export, validation and connection tests all
 * resolve paths under the same configured root. Working-copy operations (status, revert/update,
 * check-in) combine paths with LocalWorkspacePath, so that property must be set first.
 * GetVersionedItems also needs WorkspaceContext, and the label methods need SvnLabelPath. Status
 * strings from the string table link GetVersionControlStatus to CheckInComponents, which
 * recognises unversioned files by the localized "new" text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Text;
using Catel.Logging;
using EldeTia.Core.Utils;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Foundation.Workspace;
using EldeTia.Resources;
using Microsoft.VisualStudio.Services.Common;
using SharpSvn;

namespace EldeTia.Foundation.VersionControl
{
    public class SvnVersionControlSession : IVersionControlSession
    {
        /// <summary>
        /// Repository base URL; every server URL in this class starts with it.
        /// </summary>
        private string _svnUrl;
        /// <summary>
        /// Repository sub-path under _svnUrl; a leading slash is dropped when URLs are joined, so
        /// "/proj" and "proj" give the same result.
        /// </summary>
        private string _svnPath;
        /// <summary>
        /// Kept so ConnectionString can rebuild the user name and password later.
        /// </summary>
        private NetworkCredential _networkCredential;
        /// <summary>
        /// The single client used for every Subversion call; its default credentials come from
        /// _networkCredential.
        /// </summary>
        private SvnClient _svnClient;
        /// <summary>
        /// Relative label location appended to _svnUrl by GetConfiguredSvnLabelPath; stays null
        /// until set, which makes the label methods throw.
        /// </summary>
        private string _svnLabelPath;
        private string _localWorkspacePath;
        /// <summary>
        /// Supplies the component path and path elements that GetVersionedItems turns into URLs and
        /// filters; it must be set before that method runs.
        /// </summary>
        private WorkspaceContext _workspaceContext;

        /// <summary>
        /// Unpacks the parsed connection string and defers to the four-argument constructor, so
        /// both construction paths set up the client the same way.
        /// </summary>
        public SvnVersionControlSession(SvnConnectionString connectionString)
            : this(connectionString.ServerUrl, connectionString.ServerPath, connectionString.Username, connectionString.Password)
        {
        }

        /// <summary>
        /// Repository URL of the working copy behind LocalWorkspacePath, recomputed by
        /// SetWorkspaceServerPath; stays empty when that folder is not a working copy.
        /// </summary>
        private string _serverWorkspacePath = string.Empty;

        public SvnVersionControlSession(string svnUrl, string svnPath, string username, string password)
        {
            _svnUrl = svnUrl;
            _svnPath = svnPath;
            _networkCredential = new NetworkCredential(username, password);
            _svnClient = new SvnClient();
            // Setting the default credentials here lets every later client call authenticate
            // without passing credentials again.
            _svnClient.Authentication.DefaultCredentials = _networkCredential;
        }

        private static readonly ILog Log = LogManager.GetCurrentClassLogger();

        public string VersionIdTitle
        {
            get { return "Revision"; }
        }

        public bool ValidateDeployItems(List<DeploymentItem> list)
        {
            throw new NotImplementedException();
        }

        public string ConnectionSummary
        {
            // Fills the localized summary template with the repository URL only; the sub-path and
            // user name are not shown.
            get { return String.Format(StringTableManager.Manager.GetString("SvnVersionControlConnectionSummaryTextKey"), _svnUrl); }
        }

        public string ServerWorkspacePath
        {
            get { return _serverWorkspacePath; }
            set { _serverWorkspacePath = value; }
        }

        /// <summary>
        /// The specifications to connect to a svn repository and project
        /// </summary>
        public string ConnectionString
        {
            // Rebuilds the serialized form from the current fields, so it matches what the
            // constructor received.
            get { return new SvnConnectionString(_svnUrl, _svnPath, Foundation.Authentication.Password, _networkCredential.UserName, _networkCredential.Password).ConnectionString; }
        }

        /// <summary>
        /// The optional specification to connect to a specific Svn repository path for labels
        /// </summary>
        public string SvnLabelPath
        {
            get { return _svnLabelPath; }
            set { _svnLabelPath = value; }
        }

        public VersionControlSystem VersionControlSystem
        {
            get { return VersionControlSystem.SVN; }
        }

        public string LocalWorkspacePath
        {
            get { return _localWorkspacePath; }
            set
            {
                // Only a changed value triggers the server lookup, so setting the same path again
                // makes no Subversion call.
                if (null == _localWorkspacePath || !_localWorkspacePath.Equals(value))
                {
                    _localWorkspacePath = value;
                    // Keeps ServerWorkspacePath in step with the local folder.
                    SetWorkspaceServerPath(_localWorkspacePath);
                }
            }
        }

        public WorkspaceContext WorkspaceContext
        {
            get { return _workspaceContext; }
            set { _workspaceContext = value; }
        }

        private void SetWorkspaceServerPath(string localPath)
        {
            // Asks the client which repository URL the local folder is checked out from; a null
            // result means it is not a working copy, and the path is then cleared.
            var uri = _svnClient.GetUriFromWorkingCopy(localPath);
            if (null != uri)
            {
                _serverWorkspacePath = uri.ToString();
            }
            else
            {
                _serverWorkspacePath = string.Empty;
            }
        }

        /// <summary>
        /// Returns a map from each requested relative path to a localized status text, calling
        /// Subversion once per directory instead of once per file. Paths are resolved against
        /// LocalWorkspacePath. Any exception is logged and the entries gathered so far are
        /// returned, so the map can be partial; a path listed twice, for example, makes the second
        /// details.Add throw and ends the scan there.
        /// </summary>
        public Dictionary<string, string> GetVersionControlStatus(List<string> itemList)
        {
            var details = new Dictionary<string, string>();

            try
            {
                // Keyed by directory full path; each value pairs a file's full path (used to match
                // status results) with the caller's relative path (used as the result key).
                var filesByDirectory = new Dictionary<string, List<KeyValuePair<string, string>>>();

                foreach (var path in itemList)
                {
                    // Requested paths are relative to the workspace root, e.g. "db\a.sql" under
                    // the workspace becomes its absolute path here.
                    var localPath = Path.Combine(LocalWorkspacePath, path);
                    var finfo = new FileInfo(localPath);
                    if (null == finfo)
                    {
                        // cannot determine the status of this file since it does not exist in the workspace
                        continue;
                    }

                    var directoryInfo = finfo.Directory;
                    if (null == directoryInfo)
                    {
                        // cannot determine the status of this file since the directory does not exist in the workspace
                        continue;
                    }

                    List<KeyValuePair<string, string>> directoryFiles;
                    // Groups files by parent folder so each folder gets only one status call
                    // below.
                    if (filesByDirectory.TryGetValue(directoryInfo.FullName, out directoryFiles))
                    {
                        directoryFiles.Add(finfo.FullName, path);
                    }
                    else
                    {
                        directoryFiles = new List<KeyValuePair<string, string>>();
                        directoryFiles.Add(finfo.FullName, path);
                        filesByDirectory.Add(directoryInfo.FullName, directoryFiles);
                    }
                }

                foreach (var dir in filesByDirectory.Keys)
                {
                    // perform Svn status command once per directory to reduce network overhead when the directory contains many files
                    var statusArgs = new SvnStatusArgs {RetrieveAllEntries = false, RetrieveRemoteStatus = true};
                    var results = new Collection<SvnStatusEventArgs>();
                    _svnClient.GetStatus(dir, statusArgs, out results);

                    List<KeyValuePair<string, string>> filesInThisDirectory;
                    if (filesByDirectory.TryGetValue(dir, out filesInThisDirectory))
                    {
                        foreach (var fileInThisDirectory in filesInThisDirectory)
                        {
                            var filename = fileInThisDirectory;

                            // Status results carry full paths, so they are matched against the
                            // full path stored as the pair's key.
                            var svnStatus = results.FirstOrDefault(a => a.Path.Equals(filename.Key));
                            if (null != svnStatus)
                            {
                                // A file in the status results but absent on disk gets the
                                // "missing" text only when it is unversioned; a versioned one gets
                                // no entry at all.
                                if (!File.Exists(filename.Key))
                                {
                                    if (!svnStatus.Versioned)
                                        details.Add(filename.Value, StringTableManager.Manager.GetString("VcsDescriptionMissingKey"));
                                    continue;
                                }

                                // Checks run in priority order: conflict, then local modification,
                                // then unversioned (new), then a newer server revision (edit); a
                                // versioned, unchanged, current file that still appears in the
                                // results gets no entry.
                                if (svnStatus.Conflicted)
                                {
                                    details.Add(filename.Value, StringTableManager.Manager.GetString("VcsDescriptionConflictKey"));
                                }
                                else if (svnStatus.Modified)
                                {
                                    details.Add(filename.Value, StringTableManager.Manager.GetString("VcsDescriptionModifiedKey"));
                                }
                                else if (!svnStatus.Versioned)
                                {
                                    details.Add(filename.Value, StringTableManager.Manager.GetString("VcsDescriptionNewKey"));
                                }
                                else if (svnStatus.IsRemoteUpdated)
                                {
                                    details.Add(filename.Value, StringTableManager.Manager.GetString("VcsDescriptionEditKey"));
                                }

                            }
                            else
                            {
                                // Files the status call did not report are treated as current.
                                details.Add(filename.Value, StringTableManager.Manager.GetString("VcsDescriptionCurrentKey"));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            return details;
        }


        public void ApplyVersionControlStatus(List<IVersionedComponent> components)
        {
            throw new NotImplementedException();
        }

        public string GetServerItemForLocalItem(string localPath)
        {
            // Returns the absolute repository URL for a working-copy path, or null when the path
            // is not inside a working copy.
            var uri = _svnClient.GetUriFromWorkingCopy(localPath);
            return null == uri ? null : uri.AbsoluteUri;
        }

        /*
         * Retrieves the version history information for the given server path
         */

        public List<VersionedItem> GetHistory(string serverPath)
        {
            // Collects one entry per revision whose changes touch a file matching serverPath.
            // Exceptions from the log call are logged and the entries gathered so far are
            // returned; the URI and substring steps before the try are not protected.
            var versionHistory = new List<VersionedItem>();

            // Get the remote URI for the base of the workspace

            var serverWorkspaceUri = new Uri(serverPath);

            // Builds the configured root URL the same way as GetConfiguredServerWorkspacePath,
            // e.g. _svnUrl "U" and _svnPath "/proj" give "U/proj".
            var filterPath = new StringBuilder();
            filterPath.Append(_svnUrl);

            if (!string.IsNullOrWhiteSpace(_svnPath))
            {
                // The svnPath must be preceded with a forward slash; if its not there then add it.
                if (!filterPath.ToString().EndsWith("/")) filterPath.Append("/");

                if (_svnPath.StartsWith("/")) filterPath.Append(_svnPath.Substring(1));
                else filterPath.Append(_svnPath);
            }

            // The path relative to the repository root is what log entries report in ChangedPaths,
            // so it is used for matching below.
            var repoRootUri = _svnClient.GetRepositoryRoot(serverWorkspaceUri);
            var relativeUri = repoRootUri.MakeRelativeUri(serverWorkspaceUri);
            // Unescaping turns sequences such as "%20" back into spaces so the text compares with
            // the unescaped paths in the log.
            var relativePath = Uri.UnescapeDataString(relativeUri.ToString());
            // Assumes serverPath begins with the configured root; with root "U/proj" and
            // serverPath "U/proj/db/a.sql" this yields "/db/a.sql", and a shorter serverPath makes
            // Substring throw.
            var serverPathWithoutRepoSvnPath = serverPath.Substring(filterPath.ToString().Length);

            try
            {
                // The callback runs once per log revision, newest first by default, and appends to
                // versionHistory as it goes.
                var success = _svnClient.Log(serverWorkspaceUri, new SvnLogArgs(),
                    (sender, args) =>
                    {
                        // Find the first changed file that lies under the requested path
                        var pathChange =
                            args.ChangedPaths.Where(
                                a => a.NodeKind == SvnNodeKind.File && a.Path.EndsWith(relativePath)).FirstOrDefault();
                        // Revisions that touched only directories or other files add nothing.
                        if (pathChange == null)
                            return; // No matching files in commit...

                        // Only the first matching change of a revision is used, so a revision adds
                        // at most one entry.
                        var item = new VersionedItem
                        {
                            Revision = args.Revision,
                            UserName = args.Author,
                            CheckinDateTime = args.Time,
                            ChangeType = ConvertChangeAction(pathChange.Action),
                            RemotePath = serverPathWithoutRepoSvnPath,
                            Comments = args.LogMessage
                        };

                        versionHistory.Add(item);
                    });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to complete the SVN Log operation for the server directory: {0}", serverPath);
            }

            return versionHistory;
        }

        /// <summary>
        /// Maps a SharpSvn change action to the same localized texts used for working-copy status,
        /// so history and status share vocabulary; any action not listed falls to the "unknown"
        /// text.
        /// </summary>
        private static string ConvertChangeAction(SvnChangeAction action)
        {
            if (action == SvnChangeAction.Add)
                return StringTableManager.Manager.GetString("VcsDescriptionNewKey");
            if (action == SvnChangeAction.Modify)
                return StringTableManager.Manager.GetString("VcsDescriptionEditKey");
            if (action == SvnChangeAction.Delete)
                return StringTableManager.Manager.GetString("VcsDescriptionDeleteKey");
            if (action == SvnChangeAction.Replace)
                return StringTableManager.Manager.GetString("VcsDescriptionReplaceKey");
            if (action == SvnChangeAction.None)
                return StringTableManager.Manager.GetString("VcsDescriptionChangeKey");
            return StringTableManager.Manager.GetString("VcsDescriptionUnknownKey");
        }

        /*
         * Perform SVN Revert then Svn Update
         */
        public bool GetLatestForServerPath(string serverPath, bool recursive = true)
        {
            // serverPath is treated here as a path relative to the local workspace, not as a URL.
            var path = Path.Combine(LocalWorkspacePath, serverPath);

            // Revert and update act on the whole working copy that contains the path, not on the
            // path alone.
            var root = _svnClient.GetWorkingCopyRoot(path);

            if (null != root)
            {
                // Non-recursive mode limits revert and update to files directly in the root
                // folder.
                var revertArgs = recursive
                    ? new SvnRevertArgs {Depth = SvnDepth.Infinity}
                    : new SvnRevertArgs {Depth = SvnDepth.Files};

                // Reverting first discards local edits, so the update cannot produce conflicts
                // with them.
                _svnClient.Revert(root, revertArgs);

                // AllowObstructions lets the update proceed when unversioned local files sit where
                // versioned ones arrive.
                var updateArgs = recursive
                    ? new SvnUpdateArgs {AllowObstructions = true, Depth = SvnDepth.Infinity}
                    : new SvnUpdateArgs {AllowObstructions = true, Depth = SvnDepth.Files};

                SvnUpdateResult result;
                _svnClient.Update(root, updateArgs, out result);

                // True only when the update reports a revision; a path outside any working copy
                // returns false without touching anything.
                if (null != result && result.HasRevision)
                    return true;
            }

            return false;
        }

        public string GetWorkItemDescription(string id)
        {
            throw new NotImplementedException();
        }

        public void AssociateSourceWithWorkItem(string id, string[] items)
        {
            throw new NotImplementedException();
        }

        public LinkItem[] GetLinkItems(string id, bool versionedItems, bool changeSets)
        {
            throw new NotImplementedException();
        }

        public bool IsServerPathValid(string path)
        {
            throw new NotImplementedException();
        }

        public void SetWorkItemAttachment(string id, string attachmentPath, string comment)
        {
            throw new NotImplementedException();
        }

        public string GetWorkItemAttachment(string id, string attachmentPath)
        {
            throw new NotImplementedException();
        }

        public void SetLinkItems(string id, LinkItem[] items)
        {
            throw new NotImplementedException();
        }

        public long DownloadVersion(string serverPath, string localPath)
        {
            // Version 0 means the head revision in the overload below.
            return DownloadVersion(serverPath, localPath, 0);
        }

        /// <summary>
        /// Inside a working copy the path is reverted and updated, and the actual revision reached
        /// is returned. Otherwise, or when the update does not report a revision, the file is
        /// exported from the server to a local file and the requested version is returned, which is
        /// 0 when head was asked for.
        /// </summary>
        public long DownloadVersion(string serverPath, string localPath, long version)
        {
            // Test for active workspace path and download to that location if this is indeed within a versioned folder.
            var root = _svnClient.GetWorkingCopyRoot(localPath);
            if (null != root)
            {
                var revertArgs = new SvnRevertArgs {Depth = SvnDepth.Infinity};
                // Unlike GetLatestForServerPath, only localPath itself is reverted and updated,
                // not the whole working copy root.
                _svnClient.Revert(localPath, revertArgs);

                SvnUpdateResult result;
                // Versions of 0 or less are mapped to head, e.g. 0 updates to the newest revision
                // and 57 to revision 57.
                var updateArgs = new SvnUpdateArgs {AllowObstructions = true, Revision = version > 0 ? new SvnRevision(version) : SvnRevision.Head};
                var success = _svnClient.Update(localPath, updateArgs, out result);
                if (success)
                {
                    if (null != result && result.HasRevision)
                        return result.Revision;
                }
            }

            // Builds "_svnUrl/_svnPath/serverPath" with exactly one slash between parts, trimming
            // a leading slash from each appended segment.
            var builder = new StringBuilder();
            builder.Append(_svnUrl);

            if (!string.IsNullOrWhiteSpace(_svnPath))
            {
                // The svnPath must be preceded with a forward slash; if its not there then add it.
                if (!builder.ToString().EndsWith("/")) builder.Append("/");

                if (_svnPath.StartsWith("/")) builder.Append(_svnPath.Substring(1));
                else builder.Append(_svnPath);
            }

            if (!builder.ToString().EndsWith("/")) builder.Append("/");
            if (serverPath.StartsWith("/")) builder.Append(serverPath.Substring(1));
            else builder.Append(serverPath);

            var uri = new Uri(builder.ToString());
            SvnTarget target;
            // Without a revision the target resolves to head.
            if (version > 0)
            {
                target = new SvnUriTarget(uri, version);
            }
            else
            {
                target = new SvnUriTarget(uri);
            }

            // Add quotes to svnVersionId so as not to alter other parts of the string with the same digits
            var finalPath = localPath.Replace("\"" + VersionControlCommandConstants.VersionLabel + "\"",
                Convert.ToString(version));
            // Ensures the target folder exists before the file is created.
            var dir = Directory.CreateDirectory(Path.GetDirectoryName(finalPath));
            // FileMode.Create truncates an existing file, so the export replaces it.
            using (var fstream = new FileStream(finalPath, FileMode.Create))
            {
                var downloaded = _svnClient.Write(target, fstream);
            }

            return version;
        }

        /// <summary>
        /// Discards local changes under localPath and updates it to head; returns the revision
        /// reached, or -1 when the update fails or reports no revision.
        /// </summary>
        public long GetLatestVersion(string localPath)
        {
            var revertArgs = new SvnRevertArgs {Depth = SvnDepth.Infinity};
            var success = _svnClient.Revert(localPath, revertArgs);

            SvnUpdateResult result;
            var updateArgs = new SvnUpdateArgs {AllowObstructions = true};
            success = _svnClient.Update(localPath, updateArgs, out result);
            if (success)
            {
                if (null != result && result.HasRevision)
                    return result.Revision;
            }

            return -1;
        }

        /// <summary>
        /// Commits the listed components in one revision, after first putting unversioned ones
        /// under version control. Paths are LocalWorkspacePath, optional basePath and each relative
        /// file name. Returns the new revision, or -1 when the commit yields no result. A failure
        /// that carries an inner exception is re-thrown with that inner message; one without an
        /// inner exception is swallowed and -1 is returned. workItem is not used.
        /// </summary>
        public long CheckInComponents(string basePath, List<IVersionedComponent> components, string comment, string workItem)
        {
            SvnCommitArgs commitArgs = new SvnCommitArgs();
            commitArgs.LogMessage = comment;
            // Throwing on error sends commit failures to the catch block below instead of a false
            // return value.
            commitArgs.ThrowOnError = true;
            commitArgs.ThrowOnCancel = true;

            // Add each component to the collection if its within the workspace folder
            List<string> files = new List<string>();
            List<string> addFilesInThisCommit = new List<string>();
            foreach (var component in components)
            {
                // The status text is compared with the localized "new" string that
                // GetVersionControlStatus assigns to unversioned files, so the two must come from
                // the same string table.
                if (component.VersionStatus == StringTableManager.Manager.GetString("VcsDescriptionNewKey"))
                {
                    // Files that are not yet under version control have to be added before they can be committed
                    if (!string.IsNullOrWhiteSpace(basePath))
                        addFilesInThisCommit.Add(Path.Combine(LocalWorkspacePath, basePath, component.RelativeFileName));
                    else
                        addFilesInThisCommit.Add(Path.Combine(LocalWorkspacePath, component.RelativeFileName));
                }

                // Every component goes into the commit list, including those just added.
                if (!string.IsNullOrWhiteSpace(basePath)) files.Add(Path.Combine(LocalWorkspacePath, basePath, component.RelativeFileName));
                else files.Add(Path.Combine(LocalWorkspacePath, component.RelativeFileName));
            }

            // Svn Add puts the new files (and their missing parent directories) under version control
            // so they are added to the repository in the same commit.
            if (addFilesInThisCommit.Count > 0)
            {
                // AddParents also adds missing parent folders, and Depth Files keeps the add from
                // recursing into folder contents.
                var addArgs = new SvnAddArgs { AddParents = true, Depth = SvnDepth.Files};
                foreach (var filename in addFilesInThisCommit)
                {
                    var addResult = _svnClient.Add(filename, addArgs);
                }
            }

            try
            {
                SvnCommitResult result;
                var commitSuccessful = _svnClient.Commit(files, commitArgs, out result);
                // A null result, as when there is nothing to commit, falls through to -1.
                if (null != result) return result.Revision;
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    // re-throw exception with specific detail from the inner exception
                    throw new Exception(ex.InnerException.Message, ex);
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the latest change per file path within a version range, limited to the workspace
        /// context's component path and uncloaked path elements and excluding cloaked ones.
        /// Requires _workspaceContext, and for the revision option a non-null endVersion. When
        /// several revisions touch the same file, only the highest one is kept.
        /// </summary>
        public List<VersionedItem> GetVersionedItems(Version startVersion, Version endVersion, IList<LinkItem> itemFilter)
        {
            var versionsToReturn = new Dictionary<string, VersionedItem>();

            SvnRevisionRange range = null;

            switch (startVersion.Option)
            {
                // Date ranges run to DateTime.MaxValue when no end version is given.
                case VersionOption.DATE:
                    var startDate = new SvnRevision(startVersion.DateTime);
                    var endDate = new SvnRevision(endVersion != null ? endVersion.DateTime : DateTime.MaxValue);
                    range = new SvnRevisionRange(startDate, endDate);
                    break;
                case VersionOption.LABEL:
                    // Labels have no revision mapping here, so the range is built from two "none"
                    // revisions.
                    range = new SvnRevisionRange(SvnRevision.None, SvnRevision.None);
                    break;
                case VersionOption.REVISION:
                    // Revisions below 1 are raised to 1, e.g. a start of 0 becomes revision 1.
                    var initialRevision = (startVersion.Revsion < 1)
                                                ? new SvnRevision(1)
                                                : new SvnRevision(startVersion.Revsion);
                    SvnRevision lastRevision;
                    // A disabled end version means "up to head".
                    if (!endVersion.IsEnabled)
                    {
                        lastRevision = new SvnRevision(SvnRevisionType.Head);
                    }
                    else
                    {
                        SvnInfoEventArgs info;
                        // The end is capped at the last changed revision of the configured root,
                        // e.g. a requested end of 500 with last change 320 gives the range 1 to
                        // 320.
                        _svnClient.GetInfo(GetConfiguredServerWorkspacePath(), out info);
                        var latestRevision = info.LastChangeRevision;
                        lastRevision = (endVersion.Revsion > latestRevision)
                                                ? new SvnRevision(latestRevision)
                                                : new SvnRevision(endVersion.Revsion);
                    }

                    range = new SvnRevisionRange(initialRevision, lastRevision);
                    break;
                default:
                    range = new SvnRevisionRange(new SvnRevision(), new SvnRevision());
                    break;
            }

            var logArgs = new SvnLogArgs
            {
                Range = range,
                Start = range.StartRevision,
                RetrieveChangedPaths = true,
                StrictNodeHistory = true
            };

            var uris = new List<Uri>();
            var inclusionFilter = new List<WildcardPattern>();
            var exclusionFilter = new List<WildcardPattern>();
            // The component path is always queried; uncloaked path elements add more URLs below.
            uris.Add(new Uri(GetConfiguredServerWorkspacePath(_workspaceContext.ComponentPath)));

            // Each pattern is built from _svnPath, a folder path and this suffix, with a slash
            // ensured after each of the first two parts; it is compared with the repository path
            // of each change after its leading slash is removed.
            const string wildCard = "/*";
            var builder = new StringBuilder();
            builder.Append(_svnPath);
            if (!builder.ToString().EndsWith("/"))
            {
                builder.Append("/");
            }

            builder.Append(_workspaceContext.ComponentPath);

            if (!builder.ToString().EndsWith("/"))
            {
                builder.Append("/");
            }

            builder.Append(wildCard);

            inclusionFilter.Add(new WildcardPattern(builder.ToString()));

            foreach (var path in _workspaceContext.PathElements)
            {
                // Uncloaked elements add both a URL to query and an inclusion pattern; cloaked
                // elements add only an exclusion pattern.
                if (!path.IsCloaked)
                {
                    uris.Add(new Uri(GetConfiguredServerWorkspacePath(path.Path)));
                    builder = new StringBuilder();
                    builder.Append(_svnPath);
                    if (!builder.ToString().EndsWith("/"))
                    {
                        builder.Append("/");
                    }

                    builder.Append(path.Path);

                    if (!builder.ToString().EndsWith("/"))
                    {
                        builder.Append("/");
                    }

                    builder.Append(wildCard);

                    inclusionFilter.Add(new WildcardPattern(builder.ToString()));
                }
                else
                {
                    builder = new StringBuilder();
                    builder.Append(_svnPath);
                    if (!builder.ToString().EndsWith("/"))
                    {
                        builder.Append("/");
                    }

                    builder.Append(path.Path);
                    if (!builder.ToString().EndsWith("/"))
                    {
                        builder.Append("/");
                    }

                    builder.Append(wildCard);

                    exclusionFilter.Add(new WildcardPattern(builder.ToString()));
                }
            }

            Collection<SvnLogEventArgs> argsList;
            // A single log call covers all gathered URLs.
            _svnClient.GetLog(uris, logArgs, out argsList);

            foreach (var args in argsList)
            {
                // Date ranges in Subversion can include the revision just before the start date,
                // so entries older than the start date are skipped here.
                if (startVersion.Option.Equals(VersionOption.DATE))
                    if (args.Time < startVersion.DateTime)
                        // skip this revision
                        continue;

                // Find the modified files
                foreach (
                    var change in
                        args.ChangedPaths.Where(a => a.NodeKind == SvnNodeKind.File && EldeTia.Core.Utils.FileUtils.FitsMask("*", a.Path)))
                {
                    // Log paths begin with a slash; it is dropped so paths match the patterns and
                    // serve as dictionary keys.
                    var strippedChangePath = change.Path.StartsWith("/") ? change.Path.Substring(1) : change.Path;
                    // Rule IN anything that matches an inclusion filter rule
                    var returnThisFile = false;
                    // A file must match at least one inclusion pattern to be considered.
                    foreach (var rule in inclusionFilter)
                    {
                        if (rule.IsMatch(strippedChangePath))
                        {
                            returnThisFile = true;
                            break;
                        }
                    }

                    if (returnThisFile)
                    {

                        // Now rule OUT anything in the exclusion list
                        foreach (var exclusionRule in exclusionFilter)
                        {
                            if (exclusionRule.IsMatch(strippedChangePath))
                            {
                                returnThisFile = false;
                                break;
                            }
                        }

                        // Dont return this file or revision since we encountered an exclusion
                        if (returnThisFile)
                        {
                            // Keeps only the newest revision per path: a later revision overwrites
                            // the stored one, an older one is ignored.
                            if (versionsToReturn.ContainsKey(strippedChangePath))
                            {
                                if (args.Revision > versionsToReturn[strippedChangePath].Revision)
                                {
                                    // Revisions are narrowed to int for VersionedItem; values
                                    // above int.MaxValue would throw OverflowException.
                                    versionsToReturn[strippedChangePath].Revision = Convert.ToInt32(args.Revision);
                                    versionsToReturn[strippedChangePath].CheckinDateTime = args.Time;
                                    versionsToReturn[strippedChangePath].UserName = args.Author;
                                    versionsToReturn[strippedChangePath].Comments = args.LogMessage;
                                }
                            }
                            else
                            {
                                var vi = new VersionedItem
                                {
                                    Revision = Convert.ToInt32(args.Revision),
                                    RemotePath = strippedChangePath,
                                    CheckinDateTime = args.Time,
                                    UserName = args.Author,
                                    Comments = args.LogMessage
                                };
                                versionsToReturn.Add(strippedChangePath, vi);
                            }
                        }
                    }
                }
            }

            return versionsToReturn.Values.ToList();
        }

        public bool SupportsWorkItems
        {
            get { return false; }
        }

        /// <summary>
        /// Looks up a path relative to _svnUrl itself, without _svnPath, and returns its revision
        /// and last change time. An empty path or a repository I/O error gives revision -1 with no
        /// time; other exceptions propagate.
        /// </summary>
        public RevisionDetail GetRevisionDetail(string path)
        {
            if (path == string.Empty)
                return new RevisionDetail(path, -1, null);
            try
            {
                var target = new SvnUriTarget(_svnUrl + "/" + path);
                SvnInfoEventArgs args;
                var success = _svnClient.GetInfo(target, out args);
                return new RevisionDetail(path, Convert.ToInt32(args.Revision), args.LastChangeTime);
            }
            catch (SvnRepositoryIOException ex)
            {
                return new RevisionDetail(path, -1, null);
            }
        }

        public List<RevisionDetail> GetRevisionDetails(string[] paths, Version version)
        {
            var list = new List<RevisionDetail>();
            // Paths are looked up one at a time; version is not used.
            foreach (var item in paths)
                list.Add(GetRevisionDetail(item));
            return list;
        }

        /// <summary>
        /// Joins _svnUrl and _svnPath with one slash, e.g. "U" and "/proj" give "U/proj"; an empty
        /// or blank _svnPath returns _svnUrl unchanged.
        /// </summary>
        private string GetConfiguredServerWorkspacePath()
        {
            var builder = new StringBuilder();
            builder.Append(_svnUrl);

            if (!string.IsNullOrWhiteSpace(_svnPath))
            {
                // The svnPath must be preceded with a forward slash; if its not there then add it.
                if (!builder.ToString().EndsWith("/")) builder.Append("/");

                if (_svnPath.StartsWith("/")) builder.Append(_svnPath.Substring(1));
                else builder.Append(_svnPath);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Appends serverPath to the configured root with a separating slash; serverPath is not
        /// trimmed, so its own leading slash would remain.
        /// </summary>
        private string GetConfiguredServerWorkspacePath(string serverPath)
        {
            // repository url
            var builder = new StringBuilder();
            builder.Append(GetConfiguredServerWorkspacePath());
            if (!builder.ToString().EndsWith("/")) builder.Append("/");
            builder.Append(serverPath);

            return builder.ToString();
        }


        /// <summary>
        /// Reaches the configured root URL; returns false only for a repository I/O error with a
        /// non-empty message, and other exception types propagate to the caller.
        /// </summary>
        public bool TestConnection()
        {
            string excpetionMessage = null;
            var uri = new SvnUriTarget(GetConfiguredServerWorkspacePath());
            try
            {
                SvnInfoEventArgs args;
                _svnClient.GetInfo(uri, out args);
            }
            catch (SvnRepositoryIOException ex)
            {
                excpetionMessage = ex.Message;
                if (!string.IsNullOrEmpty(excpetionMessage))
                    return false;
            }

            return true;
        }

        #region IVersionControlFacade Members

        public void Close()
        {
            //Nothing to do for Subversion
        }

        public string GetPath()
        {
            return _svnPath;
        }

        /// <summary>
        /// Checks that every item exists at its recorded revision and records the result on the
        /// item. Each item is checked even after a failure, and any exception, including a
        /// non-numeric VcsVersionId, marks that item INVALID. Returns true only when all items
        /// pass.
        /// </summary>
        public bool ValidateDeployItems(IList<IDeployItem> list)
        {
            var allValid = true;
            foreach (var item in list)
            {
                try
                {
                    SvnInfoEventArgs args1;
                    var target = new SvnUriTarget(GetConfiguredServerWorkspacePath(item.VcsPath), new SvnRevision(Convert.ToInt32(item.VcsVersionId)));
                    var success1 = _svnClient.GetInfo(target, out args1);
                    item.ValidStatus = ValidStatus.VALID;
                    // The last change time at that revision is stored for later display or
                    // comparison.
                    item.VcsModifiedTime = args1.LastChangeTime;
                }
                catch (Exception)
                {
                    item.ValidStatus = ValidStatus.INVALID;
                    allValid = false;
                }
            }

            return allValid;
        }

        /// <summary>
        /// Exports one item to its workspace path and returns a new DeployItem describing it. A
        /// null VcsVersionId exports head; otherwise the given revision. Any failure is wrapped in
        /// an ApplicationException naming the repository path.
        /// </summary>
        public IDeployItem GetItem(IDeployItem item)
        {
            DeployItem deployItem = null;

            FileInfo fileInfo = new FileInfo(item.WksPath);

            // Creates the target folder first so opening the file cannot fail on a missing folder.
            if (!fileInfo.Directory.Exists) fileInfo.Directory.Create();

            try
            {
                // Content goes straight to BaseStream as raw bytes, so the writer's code page does
                // not change the exported file.
                using (StreamWriter stream = new StreamWriter(new FileStream(item.WksPath, FileMode.Create, FileAccess.Write), Encoding.GetEncoding(1252)))
                {
                    if (item.VcsVersionId != null)
                    {
                        int versionId = Convert.ToInt32(item.VcsVersionId);
                        deployItem = new DeployItem(item.VcsVersionId, item.VcsPath);
                        var result = _svnClient.Write(new SvnUriTarget(GetConfiguredServerWorkspacePath(item.VcsPath), new SvnRevision(Convert.ToInt32(item.VcsVersionId))), stream.BaseStream);
                    }
                    else
                    {
                        deployItem = new DeployItem(null, item.VcsPath);
                        var result = _svnClient.Write(new SvnUriTarget(GetConfiguredServerWorkspacePath(item.VcsPath)), stream.BaseStream);
                    }
                    deployItem.WksPath = item.WksPath;
                    deployItem.Category = item.Category;
                    deployItem.Name = item.Name;
                    deployItem.ValidStatus = ValidStatus.VALID;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("An error occured while trying to download " + (item.VcsPath == null ? "" : item.VcsPath) + "\n" + ex.Message);
            }

            return deployItem;
        }

        /// <summary>
        /// Concatenates the content of every item, each at its recorded revision, into one file,
        /// writing the delimiter on its own line after each item when one is given. On failure the
        /// partial file is deleted and an ApplicationException names the item being exported.
        /// </summary>
        public void CreateScript(IList<IDeployItem> list, string filepath, string delimiter)
        {
            string currentFile = null;

            try
            {
                using (StreamWriter stream = new StreamWriter(new FileStream(filepath, FileMode.Create, FileAccess.Write), Encoding.GetEncoding(1252)))
                {
                    foreach (var item in list)
                    {
                        int versionId = Convert.ToInt32(item.VcsVersionId);
                        currentFile = item.VcsPath;
                        // Raw bytes go to the underlying stream, bypassing the writer's buffer.
                        var result = _svnClient.Write(new SvnUriTarget(GetConfiguredServerWorkspacePath(item.VcsPath), new SvnRevision(Convert.ToInt32(item.VcsVersionId))), stream.BaseStream);
                        stream.Flush();
                        if (delimiter != null)
                        {
                            stream.WriteLine();
                            // The delimiter text is buffered by the writer, so the Flush below
                            // must run before the next raw write or the text would land after the
                            // next item's content.
                            stream.WriteLine(delimiter);
                            stream.WriteLine();
                            stream.Flush();
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                try
                {
                    // Cleanup errors are swallowed so the original failure is what gets reported.
                    if (File.Exists(filepath)) File.Delete(filepath);
                }
                catch (Exception)
                { }

                throw new ApplicationException("An error occured while trying to download " + (currentFile == null ? "" : currentFile) + "\n" + ex.Message);
            }
        }

        public IList<IDeployItem> ApplyLabelCheck(IList<IDeployItem> list, string labelName)
        {
            // Returns an empty list whatever the input, so callers see no label problems.
            return new List<IDeployItem>();
        }

        public bool IsLabelCreated(string label)
        {
            // Building the URL throws InvalidOperationException when SvnLabelPath is unset, and
            // that happens before the try, so it reaches the caller.
            var path = GetConfiguredSvnLabelPath(label);

            var uri = new SvnUriTarget(path);
            try
            {
                SvnInfoEventArgs args;
                var success = _svnClient.GetInfo(uri, out args);
            }
            catch (SvnRepositoryIOException ex)
            {
                // A repository I/O error is taken to mean the label path does not exist; other
                // exceptions propagate.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds "_svnUrl/SvnLabelPath/labelName" with single slashes, e.g. SvnLabelPath "tags"
        /// and label "R1" give _svnUrl followed by "/tags/R1"; a null label yields the label folder
        /// URL ending in a slash.
        /// </summary>
        private string GetConfiguredSvnLabelPath(string labelName)
        {
            // labelURL
            if (SvnLabelPath == null)
            {
                throw new InvalidOperationException("The configuration file does not contain a property value for SvnLabelPath");
            }
            var builder = new StringBuilder(_svnUrl);
            if (!SvnLabelPath.StartsWith("/")) builder.Append('/');
            builder.Append(SvnLabelPath);
            // The trimmed copy is used only for the slash check; the builder keeps any surrounding
            // whitespace.
            var labelUrl = builder.ToString().Trim();
            if (!labelUrl.EndsWith("/")) builder.Append("/");
            if (labelName != null)
            {
                if (labelName.StartsWith("/")) builder.Append(labelName.Substring(1));
                else builder.Append(labelName);
            }

            return builder.ToString();
        }
        #endregion
    }
}
