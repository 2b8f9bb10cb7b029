/*
 * Runs version-control operations against a Subversion repository through a single SharpSvn
 * SvnClient created in the constructor. That client holds the session credentials and is shared by
 * every method. Remote URLs are built by joining _serverUrl and the optional _serverPath
 * (GetFullServerUrl) and then appending an item path (ConvertFullUrlPathtoFileUri); label URLs use
 * _svnLabelPath instead of _serverPath. Working-copy operations (status, revert and update, add
 * and commit) act on local paths, and setting LocalWorkspacePath derives ServerWorkspacePath from
 * the working copy. GetVersionedItems reads WorkspaceContext, so that context must be assigned
 * before the call, and several interface members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Reflection;
using System.Text;
using Catel.Logging;
using EldeTia.Core.Utils;
using EldeTia.Foundation;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Foundation.Workspace;
using SharpSvn;
using SharpSvn.Implementation;
using DeployItem = EldeTia.Foundation.Database.DeployItem;

namespace EldeTia.Subversion
{
    /// <summary>
    /// Every remote and working-copy call goes through the one _client field, so credentials set in
    /// the constructor apply to all operations of the session.
    /// </summary>
    public class SvnVersionControlSession : IVersionControlSession
    {
        #region Members

        /// <summary>
        /// Repository base URL; every remote URL built by this class starts with it.
        /// </summary>
        private readonly string _serverUrl;
        /// <summary>
        /// Optional sub-path inside the repository. A leading slash is dropped when it is joined
        /// into URLs, and it also prefixes the wildcard patterns in GetVersionedItems.
        /// </summary>
        private readonly string _serverPath;
        /// <summary>
        /// Kept so that ConnectionString can rebuild the full connection string, user name and
        /// password included.
        /// </summary>
        private readonly NetworkCredential _credentials;
        private readonly SvnClient _client;
        /// <summary>
        /// Null until assigned; GetLabelFullPath throws InvalidOperationException while it is null,
        /// so IsLabelCreated only works on a label session.
        /// </summary>
        private string _svnLabelPath;
        private string _localWorkspacePath;
        /// <summary>
        /// GetVersionedItems reads ComponentPath and PathElements from this context, so it must be
        /// set before that call.
        /// </summary>
        private WorkspaceContext _workspaceContext;
        /// <summary>
        /// Starts empty and is overwritten whenever LocalWorkspacePath changes.
        /// </summary>
        private string _serverWorkspacePath = string.Empty;
        private static readonly ILog Log = LogManager.GetCurrentClassLogger();

        #endregion

        #region Constructors

        /// <summary>
        /// Splits the parsed connection string into URL, path and credentials and hands them to the
        /// four-argument constructor.
        /// </summary>
        public SvnVersionControlSession(SvnConnectionString connectionString) :
            this(connectionString.ServerUrl, connectionString.ServerPath, connectionString.Username, connectionString.Password)
        {
        }

        public SvnVersionControlSession(string svnUrl, string svnPath, string username, string password)
        {
            _serverUrl = svnUrl;
            _serverPath = svnPath;
            _credentials = new NetworkCredential(username, password);
            _client = new SvnClient();
            // Installed as default credentials so later calls authenticate without passing
            // credentials per call.
            _client.Authentication.DefaultCredentials = _credentials;
        }

        #endregion

        #region IVersionControlSession Members

        public string VersionIdTitle
        {
            get { return "Rev"; }
        }

        public bool ValidateDeployItems(List<DeploymentItem> list)
        {
            throw new NotSupportedException();
        }

        public string ConnectionSummary
        {
            get { return string.Format("Server Url: {0}", _serverUrl); }
        }

        /// <summary>
        /// Gets or sets the server workspace path.
        /// </summary>
        /// <value>The server workspace path.</value>
        public string ServerWorkspacePath
        {
            get { return _serverWorkspacePath; }
            set { _serverWorkspacePath = value; }
        }

        /// <summary>
        /// Gets the connection string.
        /// </summary>
        /// <value>The connection string.</value>
        public string ConnectionString
        {
            // Rebuilt on every read with standard authentication and the stored user name and
            // password.
            get { return new SvnConnectionString(_serverUrl, _serverPath, Authentication.StandardAuthentication, _credentials.UserName, _credentials.Password).ConnectionString; }
        }

        /// <summary>
        /// Gets the svn label path if its a label session.
        /// </summary>
        /// <value>The name of the label.</value>
        public string SvnLabelPath
        {
            get { return _svnLabelPath; }
            set { _svnLabelPath = value; }
        }

        /// <summary>
        /// Gets the type of controller this session is for.
        /// </summary>
        public VersionControlSystem VersionControlSystem
        {
            get { return VersionControlSystem.Subversion; }
        }

        /// <summary>
        /// Gets or sets the local workspace path.
        /// </summary>
        public string LocalWorkspacePath
        {
            get { return _localWorkspacePath; }
            set
            {
                // Recomputes the server path only when the value changes, which avoids a repeated
                // working-copy lookup for the same path.
                if (_localWorkspacePath == null || !_localWorkspacePath.Equals(value))
                {
                    _localWorkspacePath = value;

                    DeterminateServerWorkspaceFromLocal(_localWorkspacePath);
                }
            }
        }

        public WorkspaceContext WorkspaceContext
        {
            get { return _workspaceContext; }
            set { _workspaceContext = value; }
        }

        /// <summary>
        /// Determinates the server workspace from local path.
        /// </summary>
        /// <param name="path">The local path.</param>
        private void DeterminateServerWorkspaceFromLocal(string path)
        {
            // GetUriFromWorkingCopy yields the repository URL of the working copy at path, or null
            // when path is not inside one; the null case resets the server path to empty so no
            // stale value remains.
            var workingCopyUri = _client.GetUriFromWorkingCopy(path);
            if (workingCopyUri != null)
                _serverWorkspacePath = workingCopyUri.ToString();
            else
                _serverWorkspacePath = string.Empty;
        }

        /// <summary>
        /// Retrieves the version control status.
        /// </summary>
        /// <param name="itemList">The items whose status is retrieved.</param>
        public void GetVersionControlStatus(List<IVersionedItem> itemList)
        {
            var localPathToTempFileMapping = new Dictionary<string, string>();

            try
            {
                // Groups items by parent directory so that one status call covers each directory,
                // not each file; for example C:\ws\db\a.sql and C:\ws\db\b.sql share the key
                // C:\ws\db.
                var localPathToVersionedItemMapping = new Dictionary<string, List<KeyValuePair<string, IVersionedItem>>>();
                foreach (var item in itemList)
                {
                    var itemFileInfo = new FileInfo(item.LocalFilePath);
                    var directory = itemFileInfo.Directory;
                    // Directory is null only for a root path; such items are skipped and keep
                    // their previous VersionStatus.
                    if (directory != null)
                    {
                        List<KeyValuePair<string, IVersionedItem>> subItemList;
                        if (localPathToVersionedItemMapping.TryGetValue(directory.FullName, out subItemList))
                        {
                            subItemList.Add(new KeyValuePair<string, IVersionedItem>(itemFileInfo.FullName, item));
                        }
                        else
                        {
                            subItemList = new List<KeyValuePair<string, IVersionedItem>>();
                            subItemList.Add(new KeyValuePair<string, IVersionedItem>(itemFileInfo.FullName, item));
                            localPathToVersionedItemMapping.Add(directory.FullName, subItemList);
                        }
                    }
                }

                foreach (var key in localPathToVersionedItemMapping.Keys)
                {
                    // With RetrieveAllEntries false, entries with nothing to report are left out
                    // of statusEvents, and RetrieveRemoteStatus adds out-of-date information from
                    // the server.
                    var args = new SvnStatusArgs {RetrieveAllEntries = false, RetrieveRemoteStatus = true};
                    var statusEvents = new Collection<SvnStatusEventArgs>();
                    var response = _client.GetStatus(key, args, out statusEvents);

                    List<KeyValuePair<string, IVersionedItem>> subItemList;
                    if (localPathToVersionedItemMapping.TryGetValue(key, out subItemList))
                    {
                        foreach (var item in subItemList)
                        {
                            var item1 = item;
                            // The event path is compared exactly with FileInfo.FullName; an item
                            // with no matching event falls to the else branch and is marked Not
                            // Checked-out.
                            var status = statusEvents.FirstOrDefault(cc => cc.Path.Equals(item1.Key));

                            if (status != null)
                            {
                                // The checks run in this order: missing on disk first, then
                                // conflicted, modified, unversioned and out of date. A file that
                                // is missing but versioned, or present, versioned, unmodified and
                                // current, keeps its existing VersionStatus.
                                if (!File.Exists(item.Key))
                                {
                                    if (!status.Versioned)
                                        item.Value.VersionStatus = "Not Checked-out";
                                }
                                else if (status.Conflicted)
                                {
                                    item.Value.VersionStatus = "Conflicted";
                                }
                                else if (status.Modified)
                                {
                                    item.Value.VersionStatus = "Modified";
                                }
                                else if (!status.Versioned)
                                {
                                    item.Value.VersionStatus = "Not Versioned";
                                }
                                else if (status.IsRemoteUpdated)
                                {
                                    item.Value.VersionStatus = "Out of Date";
                                }
                            }
                            else
                            {
                                item.Value.VersionStatus = "Not Checked-out";
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure is logged and swallowed. Items handled before the failure keep their
                // new status and the rest keep their old one.
                Log.Error(exception);
            }
        }

        public void ApplyVersionControlStatus(List<IVersionedItem> components)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Gets the server Item for local item. See <see cref="EldeTia.Foundation.VersionControl.IVersionControlSession.GetServerItemForLocalItem"/> to view
        /// the interface documentation.
        /// </summary>
        /// <param name="localPath">The path to convert into a server path.</param>
        public string GetServerItemForLocalItem(string localPath)
        {
            // Returns the absolute repository URL of the working-copy item, or null when localPath
            // is not inside a working copy.
            var workingCopyUri = _client.GetUriFromWorkingCopy(localPath);
            if (workingCopyUri == null)
                return null;
            return workingCopyUri.AbsoluteUri;
        }

        public List<VersionedItem> GetHistory(string serverPath)
        {
            // Retrieve the version history for the input file.
            var versionedItems = new List<VersionedItem>();

            // serverPath must be an absolute URI; this line and the prefix work below run outside
            // the try, so a malformed or too-short path throws to the caller.
            var uri = new Uri(serverPath);

            var repositoryFullPath = new StringBuilder();
            repositoryFullPath.Append(_serverUrl);
            if (!string.IsNullOrWhiteSpace(_serverPath))
            {
                if (!repositoryFullPath.ToString().EndsWith("/"))
                    repositoryFullPath.Append("/");
                if (_serverPath.StartsWith("/"))
                    repositoryFullPath.Append(_serverPath.Substring(1));
                else
                    repositoryFullPath.Append(_serverPath);
            }

            var relativeUri = _client.GetRepositoryRoot(uri).MakeRelativeUri(uri);
            var repositoryRelativePath = Uri.UnescapeDataString(relativeUri.ToString());
            var fullPath = serverPath.Substring(repositoryFullPath.ToString().Length);

            try
            {
                // The callback runs once per log entry and adds one VersionedItem per revision in
                // which a changed file path ends with the relative path, taking the change type
                // from the first such path.
                _client.Log(uri, new SvnLogArgs(), (sender, args) =>
                {
                    var jsu = args.ChangedPaths.Where(cc => cc.NodeKind == SvnNodeKind.File && cc.Path.EndsWith(repositoryRelativePath)).FirstOrDefault();
                    if (jsu != null)
                    {
                        versionedItems.Add(new VersionedItem()
                        {
                            Revision = args.Revision,
                            UserName = args.Author,
                            CheckinDateTime = args.Time,
                            ChangeType = ParseAction(jsu.Action),
                            RemotePath = fullPath,
                            Comments = args.LogMessage
                        });
                    }
                });
            }
            catch (Exception exception)
            {
                // On failure the entries collected so far are still returned.
                Log.Error(exception, "Unable to retrieve the history of '{0}'", serverPath);
            }

            return versionedItems;
        }

        /// <summary>
        /// Turns a change action into the text stored in ChangeType; any action not listed maps to
        /// Unknown.
        /// </summary>
        private static string ParseAction(SvnChangeAction state)
        {
            if (state == SvnChangeAction.Add)
                return "Not Versioned";
            if (state == SvnChangeAction.Modify)
                return "Modified";
            if (state == SvnChangeAction.Delete)
                return "Deleted";
            if (state == SvnChangeAction.Replace)
                return "Replaced";
            if (state == SvnChangeAction.None)
                return "No Status";
            return "Unknown";
        }

        public bool GetLatestForServerPath(string serverPath, bool recursive = true)
        {
            // serverPath is treated as relative to LocalWorkspacePath; if serverPath is rooted,
            // Path.Combine returns it unchanged.
            var localPath = Path.Combine(LocalWorkspacePath, serverPath);
            // Revert and update act on the working-copy root, so they cover the whole working copy
            // containing localPath, not only that path; a null root returns false without touching
            // anything.
            var wcRoot = _client.GetWorkingCopyRoot(localPath);

            if (wcRoot != null)
            {
                // Revert the local changes in the working copy
                var revertArgs = recursive == false ? new SvnRevertArgs { Depth = SvnDepth.Files } : new SvnRevertArgs { Depth = SvnDepth.Infinity };
                // Reverting first discards local edits so that the update brings in HEAD content
                // without merging into changed files; the non-recursive form uses Files depth,
                // covering only files directly in the root.
                _client.Revert(wcRoot, revertArgs);

                // Update the working copy(s) to the HEAD revision
                SvnUpdateResult result;
                // AllowObstructions lets the update proceed where unversioned files already occupy
                // paths the update adds.
                var args = recursive == false ? new SvnUpdateArgs { AllowObstructions = true, Depth = SvnDepth.Files } : new SvnUpdateArgs { AllowObstructions = true, Depth = SvnDepth.Infinity };
                _client.Update(wcRoot, args, out result);
                // Success is reported only when the update result carries a revision.
                if (result != null && result.HasRevision)
                    return true;
            }
            return false;
        }

        public string GetWorkItemDescription(string id)
        {
            throw new NotSupportedException();
        }

        public void AssociateSourceWithWorkItem(string id, string[] items)
        {
            throw new NotSupportedException();
        }

        public LinkItem[] GetLinkItems(string id, bool versionedItems, bool changeSets)
        {
            throw new NotSupportedException();
        }

        public bool IsServerPathValid(string path)
        {
            throw new NotSupportedException();
        }

        public void SetWorkItemAttachment(string id, string attachmentPath, string comment)
        {
            throw new NotSupportedException();
        }

        public string GetWorkItemAttachment(string id, string attachmentPath)
        {
            throw new NotSupportedException();
        }

        public void SetLinkItems(string id, LinkItem[] items)
        {
            throw new NotSupportedException();
        }

        public long DownloadVersion(string serverPath, string localPath)
        {
            // Passing version 0 makes the overload below fetch HEAD.
            return DownloadVersion(serverPath, localPath, 0);
        }

        public long DownloadVersion(string serverPath, string localPath, long version)
        {
            // Check if a working copy exists and if so revert it
            var wcRoot = _client.GetWorkingCopyRoot(localPath);
            // When localPath is in a working copy, it is reverted and updated to the requested
            // revision, or to HEAD when version is 0 or less, and the revision reached is
            // returned.
            if (wcRoot != null)
            {
                // Revert the local changes in the working copy by undoing everything in one recursive operation
                var revertArgs = new SvnRevertArgs { Depth = SvnDepth.Infinity };
                // Unlike GetLatestForServerPath, this reverts and updates localPath itself rather
                // than the working-copy root.
                _client.Revert(localPath, revertArgs);

                // Update the working copy(s) to the requested revision
                SvnUpdateResult result;
                var updateArgs = new SvnUpdateArgs { AllowObstructions = true, Revision = version > 0 ? new SvnRevision(version) : SvnRevision.Head };
                if (_client.Update(localPath, updateArgs, out result) == true)
                {
                    var svnInfoArgs = new SvnInfoArgs { Depth = SvnDepth.Files };
                    if (result != null && result.HasRevision)
                        return result.Revision;
                }
            }

            var builder = new StringBuilder();
            builder.Append(_serverUrl);
            if (!string.IsNullOrWhiteSpace(_serverPath))
            {
                if (!builder.ToString().EndsWith("/"))
                    builder.Append("/");
                if (_serverPath.StartsWith("/"))
                    builder.Append(_serverPath.Substring(1));
                else
                    builder.Append(_serverPath);
            }

            //If the rest of the server path doesn't have a leading "/" add one
            if (!builder.ToString().EndsWith("/"))
                builder.Append("/");

            if (serverPath.StartsWith("/"))
                builder.Append(serverPath.Substring(1));
            else
                builder.Append(serverPath);

            var remoteFileUri = new Uri(builder.ToString());

            SvnTarget target;
            // A positive version pins the target to that revision; otherwise the target carries no
            // explicit revision.
            if (version > 0)
                target = new SvnUriTarget(remoteFileUri, version);
            else
                target = new SvnUriTarget(remoteFileUri);

            // The output path replaces the text step1.txt in localPath with the version number;
            // for example C:\t\step1.txt and version 12 give C:\t\12. Without that text, the file
            // is written to localPath itself.
            var workingTempFilePath = localPath.Replace(@"step1.txt", Convert.ToString(version));

            // Missing parent folders are created; FileMode.Create then overwrites any existing
            // file.
            var directory = Directory.CreateDirectory(Path.GetDirectoryName(workingTempFilePath));
            using (var stream = new FileStream(workingTempFilePath, FileMode.Create))
            {
                var b = _client.Write(target, stream);
            }

            // Returns the requested version, so a HEAD fetch through this branch returns 0, not
            // the actual revision.
            return version;
        }

        public long GetLatestVersion(string localPath)
        {
            // Revert the local changes in the working copy
            var revertArgs = new SvnRevertArgs { Depth = SvnDepth.Infinity };
            // Reverts localPath recursively before updating, so local edits are discarded.
            _client.Revert(localPath, revertArgs);

            // Update the working copy(s) to the HEAD revision
            SvnUpdateResult result;
            // No revision is set, so the update goes to HEAD; -1 is returned when the update fails
            // or reports no revision.
            var updateArgs = new SvnUpdateArgs { AllowObstructions = true };
            if (_client.Update(localPath, updateArgs, out result) == true)
            {
                var svnInfoArgs = new SvnInfoArgs { Depth = SvnDepth.Files };
                if (result != null && result.HasRevision)
                    return result.Revision;
            }

            return -1;
        }

        /// <summary>
        /// Checks in components. See <see cref="EldeTia.Foundation.VersionControl.IVersionControlSession.CheckInComponents"/> to view
        /// the interface documentation.
        /// </summary>
        public long CheckInComponents(string basePath, List<IVersionedItem> components, string comment, string workItem)
        {
            // ThrowOnError makes commit failures raise exceptions, which the catch below handles.
            var args = new SvnCommitArgs { LogMessage = comment, ThrowOnError = true, ThrowOnCancel = true };

            var paths = new List<string>();
            var newPaths = new List<string>();
            // Every component is committed, and only those whose VersionStatus is Not Versioned
            // are first scheduled for addition. The path used is LocalFilePath whether or not
            // basePath is given.
            foreach (var item in components)
            {
                if(item.VersionStatus == "Not Versioned")
                {
                    if (!string.IsNullOrWhiteSpace(basePath))
                        newPaths.Add(item.LocalFilePath);
                    else
                        newPaths.Add(item.LocalFilePath);
                }

                if (!string.IsNullOrWhiteSpace(basePath))
                    paths.Add(item.LocalFilePath);
                else
                    paths.Add(item.LocalFilePath);
            }

            if (newPaths.Count > 0)
            {
                // AddParents also schedules unversioned parent folders, and Files depth adds the
                // file without descending further; failures here are outside the try and reach the
                // caller.
                var svnAddArgs = new SvnAddArgs { AddParents = true, Depth = SvnDepth.Files };
                foreach (var newPath in newPaths)
                {
                    var b = _client.Add(newPath, svnAddArgs);
                }
            }

            try
            {
                SvnCommitResult result;
                // All paths go into one commit whose new revision is returned; a null result, such
                // as when nothing changed, gives -1.
                _client.Commit(paths, args, out result);
                if (result != null)
                    return result.Revision;
            }
            catch (Exception ex)
            {
                // An exception with an inner exception is rethrown carrying the inner message and
                // wrapping the original; one without is swallowed and the method returns -1.
                if (ex.InnerException != null)
                    throw new Exception(ex.InnerException.Message, ex);
            }

            return -1;
        }

        /// <summary>
        /// Builds a revision range from startVersion and reads the log of the component path and
        /// uncloaked path elements. It keeps files matching an include pattern and no exclude
        /// pattern, and returns one entry per path at its newest revision in the log.
        /// </summary>
        public List<VersionedItem> GetVersionedItems(Foundation.VersionControl.Version startVersion, Foundation.VersionControl.Version endVersion, IList<LinkItem> itemFilter)
        {
            var versionedItemDictionary = new Dictionary<string, VersionedItem>();
            SvnRevisionRange range = null;

            switch (startVersion.Option)
            {
                case VersionOption.DateTime:
                    // A missing endVersion leaves the range open up to DateTime.MaxValue.
                    range = new SvnRevisionRange(new SvnRevision(startVersion.DateTime), new SvnRevision(endVersion != null ? endVersion.DateTime : DateTime.MaxValue));
                    break;
                case VersionOption.Latest:
                    range = new SvnRevisionRange(new SvnRevision(SvnRevisionType.None), new SvnRevision(SvnRevisionType.None));
                    break;
                case VersionOption.RevisionId:
                    // Start revisions below 1 are clamped to 1, so 0 becomes revision 1.
                    var start = startVersion.Revsion < 1 ? new SvnRevision(1) : new SvnRevision(startVersion.Revsion);
                    SvnRevision end;
                    // endVersion must be non-null here. When it is disabled, the range runs to
                    // HEAD; otherwise the end is capped at the session URL's last changed
                    // revision, so an end of 500 with a last change at 420 becomes 420.
                    if (!endVersion.IsEnabled)
                    {
                        end = new SvnRevision(SvnRevisionType.Head);
                    }
                    else
                    {
                        SvnInfoEventArgs serverInfo;
                        _client.GetInfo(GetFullServerUrl(), out serverInfo);
                        var lastChangeRevision = serverInfo.LastChangeRevision;
                        end = endVersion.Revsion > lastChangeRevision ? new SvnRevision(lastChangeRevision) : new SvnRevision(endVersion.Revsion);
                    }
                    range = new SvnRevisionRange(start, end);
                    break;
                default:
                    range = new SvnRevisionRange(new SvnRevision { }, new SvnRevision { });
                    break;
            }

            // RetrieveChangedPaths is needed because the filtering below reads ChangedPaths, and
            // StrictNodeHistory keeps the log from following copies.
            var svnLogArgs = new SvnLogArgs
            {
                Range = range,
                Start = range.StartRevision,
                RetrieveChangedPaths = true,
                StrictNodeHistory = true
            };

            var startPaths = new List<Uri>();

            var includeFilters = new List<WildcardPattern>();
            var excludeFilters = new List<WildcardPattern>();

            // Log starting points are full URLs built from the component path and, below, from
            // each uncloaked path element.
            startPaths.Add(new Uri(ConvertFullUrlPathtoFileUri(_workspaceContext.ComponentPath)));

            var pathBuilder = new StringBuilder();
            pathBuilder.Append(_serverPath);
            if (!pathBuilder.ToString().EndsWith("/")) pathBuilder.Append("/");
            pathBuilder.Append(_workspaceContext.ComponentPath);
            if (!pathBuilder.ToString().EndsWith("/")) pathBuilder.Append("/");
            pathBuilder.Append("*");
            includeFilters.Add(new WildcardPattern(pathBuilder.ToString()));
            // Cloaked elements are not logged and become exclude patterns, so a file under a
            // cloaked folder inside an included folder is dropped.
            foreach (var pathElement in _workspaceContext.PathElements)
            {
                if (!pathElement.IsCloaked)
                {
                    startPaths.Add(new Uri(ConvertFullUrlPathtoFileUri(pathElement.Path)));

                    pathBuilder = new StringBuilder();
                    pathBuilder.Append(_serverPath);
                    if (!pathBuilder.ToString().EndsWith("/")) pathBuilder.Append("/");
                    pathBuilder.Append(pathElement.Path);
                    if (!pathBuilder.ToString().EndsWith("/")) pathBuilder.Append("/");
                    pathBuilder.Append("*");
                    includeFilters.Add(new WildcardPattern(pathBuilder.ToString()));
                }
                else
                {
                    pathBuilder = new StringBuilder();
                    pathBuilder.Append(_serverPath);
                    if (!pathBuilder.ToString().EndsWith("/")) pathBuilder.Append("/");
                    pathBuilder.Append(pathElement.Path);
                    if (!pathBuilder.ToString().EndsWith("/")) pathBuilder.Append("/");
                    pathBuilder.Append("*");
                    excludeFilters.Add(new WildcardPattern(pathBuilder.ToString()));
                }
            }

            // One log call covers all starting paths together.
            _client.GetLog(startPaths, svnLogArgs, out var results);
            foreach (var element in results)
            {
                if (startVersion.Option.Equals(VersionOption.DateTime))
                {
                    // Besides the range, entries older than the start date are skipped explicitly.
                    if (element.Time < startVersion.DateTime)
                        continue;
                }

                // Only file nodes whose paths fit the mask *.* are considered.
                foreach (var jsu in element.ChangedPaths.Where(cc => cc.NodeKind == SvnNodeKind.File && FileUtils.FitsMask("*.*", cc.Path)))
                {
                    var fileDeleted = jsu.Path;
                    // The leading slash is removed so changed paths have the same form as the
                    // patterns built above.
                    if (jsu.Path.StartsWith("/"))
                        fileDeleted = jsu.Path.Substring(1);

                    // found works inversely: it becomes false when an include pattern matches,
                    // turns true again when an exclude pattern matches, and the path is recorded
                    // only when it ends false.
                    var found = true;
                    foreach (var wildcardPattern in includeFilters)
                    {
                        if (wildcardPattern.IsMatch(fileDeleted))
                        {
                            found = false;
                            break;
                        }
                    }

                    if (!found)
                    {
                        foreach (var wildcardPattern in excludeFilters)
                        {
                            if (wildcardPattern.IsMatch(fileDeleted))
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            // Each path keeps only its newest revision; revisions 10 and 14 for
                            // the same path leave revision 14 with its time, author and message.
                            if (versionedItemDictionary.ContainsKey(fileDeleted))
                            {
                                if (element.Revision > versionedItemDictionary[fileDeleted].Revision)
                                {
                                    versionedItemDictionary[fileDeleted].Revision = Convert.ToInt32(element.Revision);
                                    versionedItemDictionary[fileDeleted].CheckinDateTime = element.Time;
                                    versionedItemDictionary[fileDeleted].UserName = element.Author;
                                    versionedItemDictionary[fileDeleted].Comments = element.LogMessage;
                                }
                            }
                            else
                            {
                                var verItem = new VersionedItem()
                                {
                                    Revision = Convert.ToInt32(element.Revision),
                                    RemotePath = fileDeleted,
                                    CheckinDateTime = element.Time,
                                    UserName = element.Author,
                                    Comments = element.LogMessage
                                };

                                versionedItemDictionary.Add(fileDeleted, verItem);
                            }
                        }
                    }
                }
            }

            return versionedItemDictionary.Values.ToList();
        }

        public bool SupportsWorkItems { get { return false; } }

        #region Revision Methods

        public RevisionDetail GetRevisionDetail(string path)
        {
            // An empty path returns revision -1 with no date, without contacting the server.
            if (path == string.Empty)
            {
                return new RevisionDetail(path, -1, null);
            }
            try
            {
                // The URL is _serverUrl and path alone, without _serverPath.
                var target = new SvnUriTarget(new Uri(_serverUrl + "/" + path));

                var result = _client.GetInfo(target, out var info);

                // Only SvnRepositoryIOException maps to revision -1; other exceptions reach the
                // caller.
                return new RevisionDetail(path, Convert.ToInt32(info.Revision), info.LastChangeTime);
            }
            catch (SvnRepositoryIOException)
            {
                return new RevisionDetail(path, -1, null);
            }
        }

        public List<RevisionDetail> GetRevisionDetails(string[] paths, EldeTia.Foundation.VersionControl.Version version)
        {
            var details = new List<RevisionDetail>();
            // One server call per path, with results in the same order as paths.
            foreach (var s in paths)
            {
                details.Add(GetRevisionDetail(s));
            }
            return details;
        }

        #endregion

        #endregion

        #region VersionControlSession Members

        private string GetFullServerUrl()
        {
            var builder = new StringBuilder();
            builder.Append(_serverUrl);
            if (!string.IsNullOrWhiteSpace(_serverPath))
            {
                if (!builder.ToString().EndsWith("/"))
                    builder.Append("/");
                if (_serverPath.StartsWith("/"))
                    builder.Append(_serverPath.Substring(1));
                else
                    builder.Append(_serverPath);
            }
            return builder.ToString();
        }

        private string ConvertFullUrlPathtoFileUri(string remoteFullUrlPath)
        {
            var builder = new StringBuilder();
            builder.Append(GetFullServerUrl());

            //If the rest of the server path doesn't have a leading "/" add one
            if (!builder.ToString().EndsWith("/"))
                builder.Append("/");

            builder.Append(remoteFullUrlPath);

            return builder.ToString();
        }

        /// <summary>
        /// Tests if the connection to the repository is configured properly.
        /// </summary>
        /// <returns>true if it's valid, or false otherwise</returns>
        public bool TestConnection()
        {
            // Success means GetInfo on the full server URL returned without an exception.
            var resultUri = new SvnUriTarget(GetFullServerUrl());

            try
            {
                var b = _client.GetInfo(resultUri, out var info);
            }
            catch (SvnRepositoryIOException svnex)
            {
                // Only an SvnRepositoryIOException with a non-empty message yields false; other
                // exceptions propagate to the caller.
                if (!string.IsNullOrEmpty(svnex.Message))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Nothing is released here; the SvnClient stays alive.
        /// </summary>
        public void Close()
        { }

        public string GetPath()
        {
            return _serverPath;
        }

        public bool ValidateDeployItems(IList<IDeployItem> list)
        {
            var returnVal = true;
            // Each item is checked at its own VcsVersionId revision. A failure marks it NotFound
            // and makes the result false, but the loop continues so every item gets a status.
            foreach (var item in list)
            {
                try
                {
                    var target = new SvnUriTarget(ConvertFullUrlPathtoFileUri(item.VcsPath), new SvnRevision(Convert.ToInt32(item.VcsVersionId)));
                    var b = _client.GetInfo(target, out var info);
                    item.ValidStatus = ValidStatus.Found;
                    // A found item also takes the repository's last change time.
                    item.VcsModifiedTime = info.LastChangeTime;
                }
                catch (Exception)
                {
                    item.ValidStatus = ValidStatus.NotFound;
                    returnVal = false;
                }
            }
            return returnVal;
        }

        /// <summary>
        /// Retrieves the most current version for the specified item
        /// </summary>
        /// <param name="item">The item.</param>
        public IDeployItem GetItem(IDeployItem item)
        {
            DeployItem deployItem = null;

            // The parent folder of WksPath is created first so the FileStream below can open the
            // file.
            var wfPath = new FileInfo(item.WksPath);
            if (!wfPath.Directory.Exists)
            {
                wfPath.Directory.Create();
            }

            try
            {
                // The target file is created or truncated before fetching. Content is written as
                // raw bytes to BaseStream, so the 1252 encoding of the writer does not change it.
                using (StreamWriter sw = new StreamWriter(new FileStream(item.WksPath, FileMode.Create, FileAccess.Write), Encoding.GetEncoding(1252)))
                {
                    // A null VcsVersionId fetches the latest content; otherwise the numeric
                    // revision is fetched.
                    if (item.VcsVersionId == null)
                    {
                        deployItem = new DeployItem(null, item.VcsPath);
                        var b = _client.Write(new SvnUriTarget(ConvertFullUrlPathtoFileUri(item.VcsPath)), sw.BaseStream);
                    }
                    else
                    {
                        // Converting first means a non-numeric id throws before any content is
                        // written; the catch below wraps it.
                        Convert.ToInt32(item.VcsVersionId);

                        deployItem = new DeployItem(item.VcsVersionId, item.VcsPath);
                        var b = _client.Write(new SvnUriTarget(ConvertFullUrlPathtoFileUri(item.VcsPath), new SvnRevision(Convert.ToInt32(item.VcsVersionId))), sw.BaseStream);

                    }

                    deployItem.WksPath = item.WksPath;
                    deployItem.Category = item.Category;
                    deployItem.Name = item.Name;
                    deployItem.ValidStatus = ValidStatus.Found;
                }
            }
            catch (Exception ex)
            {
                // All errors become an ApplicationException naming VcsPath, with only the original
                // message text carried over.
                throw new ApplicationException("Unable to write file " + (item.VcsPath == null ? "" : item.VcsPath) + " - " + ex.Message);
            }
            // The returned item is a new DeployItem copied from the input; the input item is not
            // modified.
            return deployItem;
        }

        /// <summary>
        /// Creates a script containing the current version of each of the supplied DeployItems.
        /// Optionally a delimiter can be placed between each one.
        /// </summary>
        /// <param name="list">The list of DeployItems</param>
        /// <param name="filepath">The path to write the output file to.</param>
        /// <param name="delimiter">The delimiter to place between each item. If null is supplied then it is not included.</param>
        public void CreateScript(IList<IDeployItem> list, string filepath, string delimiter)
        {
            // Remembers the path in progress so the error message can name it.
            string currentlyWorkingOn = null;
            try
            {
                using (var sw = new StreamWriter(new FileStream(filepath, FileMode.Create, FileAccess.Write), Encoding.GetEncoding(1252)))
                {
                    foreach (var item in list)
                    {
                        Convert.ToInt32(item.VcsVersionId);
                        currentlyWorkingOn = item.VcsPath;
                        // Each item's bytes go straight to BaseStream, so the writer is flushed
                        // after every raw write and every delimiter. That keeps buffered delimiter
                        // text from landing out of order with the next item's content.
                        var b = _client.Write(new SvnUriTarget(ConvertFullUrlPathtoFileUri(item.VcsPath),
                                                               new SvnRevision(
                                                                   Convert.ToInt32(item.VcsVersionId))), sw.BaseStream);
                        sw.Flush();

                        // The delimiter follows every item, the last one included, between blank
                        // lines; items A and B with delimiter GO give A, blank, GO, blank, B,
                        // blank, GO, blank.
                        if (delimiter != null)
                        {
                            sw.WriteLine();
                            sw.WriteLine(delimiter);
                            sw.WriteLine();
                            sw.Flush();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the partial output file is deleted, and any error while deleting is
                // ignored so that the original error is still reported.
                try
                {
                    if (File.Exists(filepath))
                    {
                        File.Delete(filepath);
                    }
                }
                catch (Exception)
                {
                }
                throw new ApplicationException("Unable to write file " + (currentlyWorkingOn == null ? "" : currentlyWorkingOn) + " - " + ex.Message);
            }
        }

        private string GetUriCacheFullPath(string urlPath)
        {
            // The folder is LocalApplicationData, then the product name from the
            // AssemblyProductAttribute, then UriCache and urlPath; only the product folder is
            // created here.
            var assembly = Assembly.GetExecutingAssembly();
            var attributes = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            AssemblyProductAttribute productAttribute = null;
            if (attributes.Length > 0)
            {
                productAttribute = attributes[0] as AssemblyProductAttribute;
            }
            var localApplicationFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), productAttribute.Product);
            var localApplicationFolderInfo = Directory.CreateDirectory(localApplicationFolder);

            return Path.Combine(localApplicationFolder.ToString(), "UriCache", urlPath);
        }

        public IList<IDeployItem> ApplyLabelCheck(IList<IDeployItem> list, string labelName)
        {
            // Returns an empty list whatever the input.
            return new List<IDeployItem>();
        }

        public bool IsLabelCreated(string label)
        {
            // GetLabelFullPath runs outside the try, so its InvalidOperationException on a
            // non-label session reaches the caller.
            var resultUri = new SvnUriTarget(GetLabelFullPath(label));

            try
            {
                var b = _client.GetInfo(resultUri, out var info);
            }
            catch (SvnRepositoryIOException)
            {
                // A repository IO error is read as the label not existing; any successful GetInfo
                // means it exists.
                return false;
            }

            return true;
        }

        private string GetLabelFullPath(string label)
        {
            if (_svnLabelPath == null)
                throw new InvalidOperationException("This is not a label Session");

            var builder = new StringBuilder(_serverUrl);

            if (!_svnLabelPath.StartsWith("/"))
                builder.Append('/');

            builder.Append(_svnLabelPath);

            // Trim is used only for the check; the built URL itself is not trimmed.
            if (!builder.ToString().Trim().EndsWith("/"))
                builder.Append('/');


            if (label != null)
            {
                if (label.StartsWith("/"))
                    builder.Append(label.Substring(1));
                else
                    builder.Append(label);
            }

            return builder.ToString();
        }

        #endregion
    }
}
