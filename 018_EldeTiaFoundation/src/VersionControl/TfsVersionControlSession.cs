/*
 * Wraps a TFS project collection's version control and work item services behind
 * IVersionControlSession. The server connection is built on first use from the URL and collection
 * name, then cached and reused. Setting LocalWorkspacePath looks up a workspace on this machine
 * that maps that folder, and stores both the workspace and its server path. Most workspace-based
 * methods need that lookup to have run first: when no workspace was found, they log a warning and
 * return -1, false, null or an empty result. Status, get-latest, download and check-in work
 * through the workspace; history, revision and versioned-item queries go straight to the server;
 * work item methods read and rewrite links and attachments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.VersionControl.Common;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Proxy;
using System.IO;
using Catel.Logging;
using EldeTia.Core.Exceptions;
using EldeTia.Core.Utils;
using EldeTia.Foundation;
using EldeTia.Foundation.VersionControl;
using System.Windows.Threading;
using Catel.Windows.Threading;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Foundation.Workspace;
using Microsoft.VisualStudio.Services.Common;

namespace EldeTia.Foundation.VersionControl
{
    public class TfsVersionControlSession : IVersionControlSession
    {
        private String _TfsUrl;
        private String _CollectionName;
        /// <summary>
        /// Cached server connection. Only the _CurrentVersionControlServer getter assigns it, on
        /// first access; nothing here clears it, and Close leaves it as it is.
        /// </summary>
        private VersionControlServer _ServerRef;

        /// <summary>
        /// The workspace that maps LocalWorkspacePath, set by UpdateWorkspaceInformation. Null
        /// means no mapping workspace was found, which most methods check before they use it.
        /// </summary>
        private Microsoft.TeamFoundation.VersionControl.Client.Workspace _Workspace;

        private String _localWorkspacePath;

        /// <summary>
        /// Server path that matches LocalWorkspacePath, such as a "$/..." folder. Paths relative to
        /// the workspace are joined to it to build server item specs, and it is the scope for label
        /// and history queries in GetVersionedItems.
        /// </summary>
        private String _serverWorkspacePath = string.Empty;

        private WorkspaceContext _WorkspaceContext;

        /// <summary>
        /// Only stores the URL and collection. No connection is made until a member first reads
        /// _CurrentVersionControlServer.
        /// </summary>
        public TfsVersionControlSession(TfsConnectionString connectionString)
        {
            _TfsUrl = connectionString.ServerUrl;
            _CollectionName = connectionString.CollectionName;
        }
        /// <summary>
        /// Only stores the arguments; the connection is deferred. Without a collection name the
        /// session targets "DefaultCollection".
        /// </summary>
        public TfsVersionControlSession(String tfsUrl, String collectionName = "DefaultCollection")
        {
            _TfsUrl = tfsUrl;
            _CollectionName = collectionName;
        }



        private static readonly ILog Log = LogManager.GetCurrentClassLogger();


        public String LocalWorkspacePath
        {
            get { return _localWorkspacePath; }
            set
            {
                // On the first set the field is null, so the workspace lookup always runs. After
                // that it runs only when the new value differs by case-sensitive string
                // comparison, so setting the same path again does not query the server.
                if (_localWorkspacePath == null || (!_localWorkspacePath.Equals(value)))
                {
                    _localWorkspacePath = value;
                    try
                    {
                       // Queues the lookup on the current dispatcher and blocks until it
                       // completes, so _Workspace and _serverWorkspacePath are already updated
                       // when the setter returns. A failure is logged and not rethrown, so the
                       // caller cannot tell from the setter whether a workspace was found.
                       Catel.Windows.Threading.DispatcherHelper.CurrentDispatcher.BeginInvoke(()=>this.UpdateWorkspaceInformation(_localWorkspacePath)).Wait();
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Error in UpdateWorkspaceInformation");
                    }
                }
            }
        }

        /// <summary>
        /// Assigning this overrides the server path that UpdateWorkspaceInformation derived.
        /// GetVersionControlStatus reads it through this property, so an inconsistent value makes
        /// every item there resolve as "Add".
        /// </summary>
        public String ServerWorkspacePath
        {
            get { return _serverWorkspacePath; }
            set { _serverWorkspacePath = value; }
        }

        public string VersionIdTitle
        {
            get
            {
                return "Changeset";
            }
        }

        public WorkspaceContext WorkspaceContext
        {
            get { return _WorkspaceContext; }
            set { _WorkspaceContext = value; }
        }

        public string ConnectionSummary
        {
            // Produces "TFS url=" followed by the URL, two colons and the collection name, for
            // display only.
            get { return string.Format("TFS url={0}::{1}", _TfsUrl, _CollectionName); }
        }

        public VersionControlSystem VersionControlSystem
        {
            get { return VersionControlSystem.TFS; }
        }

        public String ConnectionString
        {
            // Builds a new TfsConnectionString on each read, so the string always reflects the
            // current URL and collection.
            get
            {
                TfsConnectionString cs = new TfsConnectionString(_TfsUrl, _CollectionName);
                return cs.ConnectionString;
            }
        }

        /// <summary>
        /// Lazy accessor. Each use after the first returns the same VersionControlServer instance;
        /// a failure while connecting propagates to the caller on every access until a connection
        /// succeeds.
        /// </summary>
        private VersionControlServer _CurrentVersionControlServer
        {
            get
            {
                if (_ServerRef == null)
                {
                    _ServerRef = GetServer(_TfsUrl, _CollectionName);
                }
                return _ServerRef;
            }
        }

        /// <summary>
        /// Finds the workspace for localPath in two tries. First it queries the workspaces of the
        /// authenticated user on this machine; if there are none, it queries every owner's
        /// workspaces on this machine. Null for the workspace name means any name.
        /// </summary>
        private void UpdateWorkspaceInformation(String localPath)
        {
            try
            {
                String machineName = System.Environment.MachineName;
                Microsoft.TeamFoundation.VersionControl.Client.Workspace[] ws = _CurrentVersionControlServer.QueryWorkspaces(null, _CurrentVersionControlServer.AuthorizedUser, machineName);
                if (ws.Length == 0)
                {
                    ws = _CurrentVersionControlServer.QueryWorkspaces(null, null, machineName);
                }

                // The first workspace that maps the path wins, and the loop stops there. Each
                // workspace that does not map it clears both fields, so after a full pass without
                // a match _Workspace is null and the server path is empty. If the query returned
                // no workspaces at all, the loop does not run and both fields keep their earlier
                // values.
                foreach (Microsoft.TeamFoundation.VersionControl.Client.Workspace w in ws)
                {
                    // A null or blank result means this workspace has no mapping that covers
                    // localPath.
                    String serverPath = w.TryGetServerItemForLocalItem(localPath);
                    if (!String.IsNullOrWhiteSpace(serverPath))
                    {
                        _Workspace = w;
                        _serverWorkspacePath = serverPath;
                        break;
                    }
                    else
                    {
                        _Workspace = null;
                        _serverWorkspacePath = string.Empty;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while initialize TFS");
            }
        }

        public bool IsServerPathValid(string path)
        {
            // Asks the cached workspace whether the server path falls under one of its mappings. A
            // workspace must have been found first.
            return _Workspace.IsServerPathMapped(path);
        }



        public long GetLatestVersion(string localPath)
        {
            // Passes the same path as the download target. Because it usually starts with
            // LocalWorkspacePath, DownloadVersion takes the workspace Get branch and the
            // workspace's record of local versions is updated.
            return GetLatestVersion(localPath, localPath);
        }

        /// <summary>
        /// Throws away any pending change on the item, then gets the latest version into fileName.
        /// Returns the changeset id from DownloadVersion, -1 when no workspace is set or the Get
        /// fails, and 0 when an exception was caught during download.
        /// </summary>
        public long GetLatestVersion(string localPath, String fileName)
        {
            if (_Workspace == null)
            {
                Log.Warning("Workspace is not initialized or Workspace, {0}, is not exists.", LocalWorkspacePath);
                return -1;
            }

            String serverItem = _Workspace.TryGetServerItemForLocalItem(localPath);
            ItemSpec itemSpec = new ItemSpec(serverItem, RecursionType.None);
            // Looks only at this one item, with no recursion. An undo reverts local edits, so
            // uncommitted changes to the file are lost before the get.
            PendingChange[] pendingChanges = _Workspace.GetPendingChanges(new[] { itemSpec }, false);
            if (pendingChanges.Length > 0)
            {
                _Workspace.Undo(pendingChanges);
            }
            return DownloadVersion(serverItem, fileName, 0);
        }

        /// <summary>
        /// Entries in itemList are paths relative to the workspace root. The result maps each entry
        /// to one status, checked in this order: "Has Confict", "Has PendingChange", "Update
        /// Required" or "Up to Date", and "Add" for items with no non-deleted file on the server. A
        /// repeated entry in itemList makes dictionary.Add throw.
        /// </summary>
        public Dictionary<string, string> GetVersionControlStatus(List<string> itemList)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            if (_Workspace == null)
            {
                Log.Warning("Workspace is not initialized or Workspace, {0}, is not exists.", LocalWorkspacePath);
                return dictionary;
            }

            // Conflicts are keyed by local path and compared case-insensitively, so they match
            // itemPath values built from LocalWorkspacePath whatever the case of the drive or
            // folder names.
            Dictionary<string, Conflict> conflicts = new Dictionary<string, Conflict>(StringComparer.OrdinalIgnoreCase);
            Conflict[] myConflicts = _Workspace.QueryConflictsNoSorting(itemList.Select(i => Path.Combine(LocalWorkspacePath, i)).ToArray(), false);
            foreach (Conflict conflict in myConflicts)
            {
                conflicts.TryAdd(conflict.LocalPath, conflict);
            }

            List<ItemSpec> serverItemspec = new List<ItemSpec>();
            List<ItemSpec> localItemspec = new List<ItemSpec>();

            foreach (String item in itemList)
            {
                // The same relative item yields both a server spec and a local spec. Server specs
                // drive the latest-version and pending-change queries; local specs drive the query
                // for the version this workspace has.
                serverItemspec.Add(new ItemSpec(Path.Combine(ServerWorkspacePath, item), RecursionType.None));
                localItemspec.Add(new ItemSpec(Path.Combine(LocalWorkspacePath, item), RecursionType.None));
            }

            // Keys come from LocalVersion.Item, a local path, so they can be looked up with
            // itemPath in the loop below.
            LocalVersion[][] lvs = _Workspace.GetLocalVersions(localItemspec.ToArray(), false);
            Dictionary<String, LocalVersion> localVersiones = new Dictionary<String, LocalVersion>(StringComparer.OrdinalIgnoreCase);
            foreach (LocalVersion[] versions in lvs)
            {
                foreach (LocalVersion v in versions)
                {
                    String lpath = v.Item;
                    localVersiones.TryAdd(lpath, v);
                }
            }
            Dictionary<String, Item> versiones = new Dictionary<String, Item>(StringComparer.OrdinalIgnoreCase);
            // Only non-deleted files at the latest version come back. Folders and deleted items
            // are missing from versiones and therefore fall through to "Add".
            ItemSet[] versionFromServers = _CurrentVersionControlServer.GetItems(serverItemspec.ToArray(), VersionSpec.Latest, DeletedState.NonDeleted, ItemType.File, GetItemsOptions.None);
            foreach (ItemSet versionFromServer in versionFromServers)
            {
                foreach (Item item in versionFromServer.Items)
                {
                    var spath = item.ServerItem;
                    versiones.TryAdd(spath, item);
                }
            }

            Dictionary<String, PendingChange> pendingChangesDictionary = new Dictionary<string, PendingChange>(StringComparer.OrdinalIgnoreCase);
            // Pending changes are queried by server spec but keyed by their local item, because
            // the lookup in the loop below uses the local itemPath.
            PendingChange[] pendingChangesArr = _Workspace.GetPendingChanges(serverItemspec.ToArray(), false);
            foreach (PendingChange pendingChange in pendingChangesArr)
            {
                var serverItem = pendingChange.LocalItem;
                pendingChangesDictionary.TryAdd(serverItem, pendingChange);
            }

            foreach (string path in itemList)
            {
                Conflict myConflict;
                PendingChange myPendingChange;
                Item item;
                var itemPath = Path.Combine(LocalWorkspacePath, path);
                var serverItemPath = Path.Combine(ServerWorkspacePath, path);
                // Path.Combine joins with a backslash, but server item paths use forward slashes.
                // For example, server path "$/P" and item "a\b.obj" become "$/P\a\b.obj", then
                // "$/P/a/b.obj", which matches the ServerItem keys in versiones.
                serverItemPath = serverItemPath.Replace('\\', '/');
                if (conflicts.TryGetValue(itemPath, out myConflict))
                {
                    dictionary.Add(path, "Has Confict");
                }
                else if (pendingChangesDictionary.TryGetValue(itemPath, out myPendingChange))
                {
                    // A pending change takes precedence over any version comparison, so an edited
                    // file reports this even when the server has a newer changeset.
                    dictionary.Add(path, "Has PendingChange");
                }
                else if (versiones.TryGetValue(serverItemPath, out item))
                {
                    LocalVersion localVer;
                    if (localVersiones.TryGetValue(itemPath, out localVer) )
                    {
                        // Compares changeset numbers. For example, server changeset 120 against
                        // local 115 gives "Update Required", and local 120 gives "Up to Date".
                        if (item.ChangesetId > localVer.Version)
                        {
                            dictionary.Add(path, "Update Required");
                        }
                        else
                        {
                            dictionary.Add(path, "Up to Date");
                        }
                    }
                    else
                    {
                        // The file exists on the server but this workspace has no local version
                        // recorded, and it is still reported as up to date.
                        dictionary.Add(path, "Up to Date");
                    }
                }
                else
                {
                    // CheckInComponents compares VersionStatus with this exact literal to decide
                    // which files to pend as adds.
                    dictionary.Add(path, "Add");
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Gets the server path into the workspace, including all children unless recursive is
        /// false. GetAll with Overwrite downloads even items the workspace already considers
        /// current and replaces writable local files. Returns false if any item fails, the call
        /// throws, or no workspace is set.
        /// </summary>
        public bool GetLatestForServerPath(string serverPath, bool recursive = true)
        {
            if (_Workspace == null)
            {
                Log.Warning("Workspace is not initialized or Workspace, {0}, is not exists.", LocalWorkspacePath);
                return false;
            }

            try
            {
                RecursionType recursionAll = RecursionType.Full;
                if (!recursive) recursionAll = RecursionType.None;

                GetRequest request = new GetRequest(new ItemSpec(serverPath, recursionAll), VersionSpec.Latest);

                GetStatus status = _Workspace.Get(request, GetOptions.GetAll | GetOptions.Overwrite);
                if (status.NumFailures > 0)
                    return false;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error occured while get TFS data. serverPath : {0}", serverPath);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks in the listed components as one changeset and returns its id. The result is 0
        /// when nothing is pending on those paths, -1 when no workspace is set, and check-in errors
        /// propagate. Each file's local path is the workspace root, then basePath if one is given,
        /// then the component's relative file name.
        /// </summary>
        public long CheckInComponents(String basePath, List<IVersionedComponent> components, String comment, String workItem)
        {
            if (_Workspace == null)
            {
                Log.Warning("Workspace is not initialized or Workspace, {0}, is not exists.", LocalWorkspacePath);
                return -1;
            }

            // Refreshes this workstation's cached workspace information for the workspace owner,
            // so that the local paths passed to PendAdd and GetPendingChanges below resolve to
            // this workspace.
            Microsoft.TeamFoundation.VersionControl.Client.Workstation.Current.EnsureUpdateWorkspaceInfoCache(_CurrentVersionControlServer, _Workspace.OwnerName);

            List<ItemSpec> itemSpec = new List<ItemSpec>();

            List<String> newFiles = new List<String>();

            foreach (IVersionedComponent component in components)
            {
                // Only components whose status string is exactly "Add", as GetVersionControlStatus
                // produces, are pended as new files. All other components must already carry
                // pending edits or deletes for anything to be checked in.
                if (component.VersionStatus == "Add")
                {
                    if (!String.IsNullOrWhiteSpace(basePath))
                    {
                        newFiles.Add(Path.Combine(_localWorkspacePath, basePath, component.RelativeFileName));
                    }
                    else
                    {
                        newFiles.Add(Path.Combine(_localWorkspacePath, component.RelativeFileName));
                    }
                }

                if (!String.IsNullOrWhiteSpace(basePath))
                {
                    itemSpec.Add(new ItemSpec(Path.Combine(LocalWorkspacePath, basePath, component.RelativeFileName), RecursionType.None));
                }
                else
                {
                    itemSpec.Add(new ItemSpec(Path.Combine(LocalWorkspacePath, component.RelativeFileName), RecursionType.None));
                }
            }

            if (newFiles.Count > 0)
            {
                // The pend is non-recursive. The number of files pended is not checked, so a file
                // that could not be pended is simply missing from the pending changes gathered
                // next.
                int pend = _Workspace.PendAdd(newFiles.ToArray(), false);
            }
            // Gathers pending changes on every listed path, both the adds just pended and any
            // existing edits or deletes.
            PendingChange[] pendingChanges = _Workspace.GetPendingChanges(itemSpec.ToArray());

            WorkItemCheckinInfo[] workItemInfo = null;
            // A work item is associated only when the text parses as an integer. Non-numeric text,
            // null or blank means the check-in goes ahead with no work item.
            if (!String.IsNullOrWhiteSpace(workItem))
            {
                int wi;
                if (Int32.TryParse(workItem, out wi))
                {
                    WorkItemStore wiStore = _CurrentVersionControlServer.TeamProjectCollection.GetService<WorkItemStore>();
                    WorkItem wiInfo = wiStore.GetWorkItem(wi);
                    workItemInfo = new WorkItemCheckinInfo[] { new WorkItemCheckinInfo(wiInfo, WorkItemCheckinAction.Associate) };
                }
            }
            if (pendingChanges.Length > 0)
            {
                // Passes an override with an empty comment and no policy failures. The returned
                // value is the new changeset number.
                return _Workspace.CheckIn(pendingChanges, comment, null, workItemInfo, new PolicyOverrideInfo(string.Empty, null));
            }
            Log.Warning("There are no pending changes to checkin, Workspace : {0}", LocalWorkspacePath);
            return 0;
        }

        /// <summary>
        /// Returns the server path mapped to localPath, or null when no workspace is set or the
        /// path is not mapped. The non-Try lookup throws ItemNotMappedException for unmapped items,
        /// which is caught here and logged.
        /// </summary>
        public string GetServerItemForLocalItem(string localPath)
        {
            if (_Workspace == null)
            {
                Log.Warning("Workspace is not initialized or Workspace, {0}, is not exists.", LocalWorkspacePath);
                return null;
            }

            try
            {
                return _Workspace.GetServerItemForLocalItem(localPath);
            }
            catch (ItemNotMappedException e)
            {
                Log.Error(e, "Item is not mapped.");
            }

            return null;
        }


        /// <summary>
        /// Returns one VersionedItem for each change in each changeset of the full history of
        /// serverPath, from the first version to the latest, with changes included. Recursion is
        /// off, so each changeset normally adds one entry. On an error the entries gathered so far
        /// are returned after logging.
        /// </summary>
        public List<VersionedItem> GetHistory(string serverPath)
        {
            List<VersionedItem> myList = new List<VersionedItem>();
            try
            {
                VersionSpec versionSpecTo = VersionSpec.Latest;

                var changesets = _CurrentVersionControlServer.QueryHistory(serverPath, VersionSpec.Latest, 0, RecursionType.None, null, null, versionSpecTo, Int32.MaxValue, true, true, false);

                foreach (Changeset changeset in changesets)
                {
                    foreach (Change change in changeset.Changes)
                    {
                        VersionedItem item = new VersionedItem
                        {
                            Revision = changeset.ChangesetId,
                            UserName = changeset.CommitterDisplayName,
                            CheckinDateTime = changeset.CreationDate,
                            ChangeType = GetChangeType(change.ChangeType),
                            RemotePath = change.Item.ServerItem,
                            Comments = changeset.Comment,
                        };
                        myList.Add(item);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while get History of {0}", serverPath);
            }
            return myList;
        }

        public string GetWorkItemDescription(String id)
        {
            try
            {
                // A null id gives an empty title. Non-numeric text makes Convert.ToInt32 throw,
                // and that error is wrapped, like any server failure, in the application exception
                // below.
                if (id != null)
                {
                    int workItemId = Convert.ToInt32(id);
                    WorkItemStore wiStore = _CurrentVersionControlServer.TeamProjectCollection.GetService<WorkItemStore>();
                    WorkItem wiInfo = wiStore.GetWorkItem(workItemId);
                    return wiInfo.Title;
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
                throw Log.ErrorAndCreateException<EldeTia.Core.Exceptions.ApplicationException>(e, "Error Occured while GetWorkItemDescription : {0}", id);
            }
        }

        /// <summary>
        /// Collects the .obj server paths linked to a work item. versionedItems adds directly
        /// linked versioned items; changeSets adds every .obj change in each linked changeset. Each
        /// entry carries the link's comment. With both flags set, the same path can appear twice. A
        /// null id gives an empty array.
        /// </summary>
        public LinkItem[] GetLinkItems(String id, bool versionedItems, bool changeSets)
        {
            List<LinkItem> items = new List<LinkItem>();
            try
            {
                if (id != null)
                {
                    int workItemId = Convert.ToInt32(id);
                    WorkItemStore wiStore = _CurrentVersionControlServer.TeamProjectCollection.GetService<WorkItemStore>();
                    WorkItem wiInfo = wiStore.GetWorkItem(workItemId);
                    if (versionedItems)
                    {
                        RegisteredLinkType versionLinkType = wiStore.RegisteredLinkTypes[ArtifactLinkIds.VersionedItem];
                        if (versionLinkType == null)
                        {
                            // This throw is inside the try, so the outer catch wraps it again in
                            // EldeTia's ApplicationException. Callers never see this
                            // System.ApplicationException type directly.
                            throw Log.ErrorAndCreateException<System.ApplicationException>("Cannot find a registered verison-control link type. Check to make sure that the link type has been registered.");
                        }
                        foreach (Object obj in wiInfo.Links)
                        {
                            ExternalLink link = obj as ExternalLink;
                            if (link != null)
                            {
                                if (versionLinkType.Equals(link.ArtifactLinkType))
                                {
                                    Item item = _CurrentVersionControlServer.ArtifactProvider.GetVersionedItem(new Uri(link.LinkedArtifactUri));
                                    // Only items whose server path ends in ".obj", ignoring case,
                                    // are kept. Other versioned-item links are skipped without
                                    // notice.
                                    if (item != null && !String.IsNullOrWhiteSpace(item.ServerItem) && item.ServerItem.EndsWith(".obj", StringComparison.OrdinalIgnoreCase))
                                    {
                                        LinkItem linkItem = new LinkItem
                                        {
                                            Path = item.ServerItem,
                                            Comment = link.Comment
                                        };
                                        items.Add(linkItem);
                                    }
                                }
                            }
                        }
                    }
                    if (changeSets)
                    {
                        RegisteredLinkType changeSetLinkType = wiStore.RegisteredLinkTypes[ArtifactLinkIds.Changeset];
                        if (changeSetLinkType == null)
                        {
                            throw Log.ErrorAndCreateException<System.ApplicationException>("Cannot find a registered verison-control link type. Check to make sure that the link type has been registered.");
                        }
                        foreach (Object obj in wiInfo.Links)
                        {
                            ExternalLink link = obj as ExternalLink;
                            if (link != null)
                            {
                                if (changeSetLinkType.Equals(link.ArtifactLinkType))
                                {
                                    // Resolves the linked changeset artifact URI to a changeset
                                    // with its changes, so each changed .obj file can be listed
                                    // separately.
                                    Changeset changeSet = _CurrentVersionControlServer.ArtifactProvider.GetChangeset(new Uri(link.LinkedArtifactUri));
                                    if (changeSet != null && changeSet.Changes != null)
                                    {
                                        foreach (Change change in changeSet.Changes)
                                        {
                                            if (change.Item != null && change.Item.ServerItem != null && change.Item.ServerItem.EndsWith(".obj", StringComparison.OrdinalIgnoreCase))
                                            {
                                                LinkItem linkItem = new LinkItem
                                                {
                                                    Path = change.Item.ServerItem,
                                                    Comment = link.Comment
                                                };
                                                items.Add(linkItem);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw Log.ErrorAndCreateException<EldeTia.Core.Exceptions.ApplicationException>(e, "Error Occured while GetLinkItems for {0}", id);
            }
            return items.ToArray();
        }

        /// <summary>
        /// Replaces all versioned-item links of the work item with links to the latest version of
        /// each given path, and copies each item's comment onto its link. The work item is saved
        /// once at the end. With an empty items array no links are removed, though the work item is
        /// still saved. A null id does nothing.
        /// </summary>
        public void SetLinkItems(String id, LinkItem[] items)
        {
            try
            {
                if (id != null)
                {
                    int workItemId = Convert.ToInt32(id);
                    WorkItemStore wiStore = _CurrentVersionControlServer.TeamProjectCollection.GetService<WorkItemStore>();
                    RegisteredLinkType versionLinkType = wiStore.RegisteredLinkTypes[ArtifactLinkIds.VersionedItem];
                    if (versionLinkType == null)
                    {
                        throw Log.ErrorAndCreateException<System.ApplicationException>("Cannot find a registered verison-control link type. Check to make sure that the link type has been registered.");
                    }
                    WorkItem wiInfo = wiStore.GetWorkItem(workItemId);
                    List<ExternalLink> existingLinks = new List<ExternalLink>();
                    // Only external links of the versioned-item type are gathered. Changeset links
                    // and other link types are never removed.
                    foreach (object linkObject in (wiInfo.Links))
                    {
                        object candidate = linkObject;
                        ExternalLink link = candidate as ExternalLink;
                        if (link != null)
                        {
                            if (versionLinkType.Equals(link.ArtifactLinkType))
                            {
                                existingLinks.Add(link);
                            }
                        }
                    }
                    foreach (LinkItem linkItem in items)
                    {
                        // The item is looked up at the latest version including deleted states,
                        // and its latest-version artifact URI becomes the link target, so links
                        // always point at the newest version and not at a fixed changeset.
                        Item item = _CurrentVersionControlServer.GetItem(linkItem.Path, VersionSpec.Latest, DeletedState.Any, true);
                        ExternalLink newLink = new ExternalLink(versionLinkType, item.ArtifactUriLatestItemVersion.AbsoluteUri);
                        newLink.Comment = linkItem.Comment;
                        int existingIndex = existingLinks.IndexOf(newLink);
                        if (existingIndex > -1)
                        {
                            ExternalLink existing = existingLinks[existingIndex];
                            wiInfo.Links.Remove(existing);
                            bool remove = existingLinks.Remove(existing);
                        }
                        // Removes every remaining versioned-item link from the work item, so only
                        // links created in this loop survive the save. A path that cannot be
                        // resolved throws before the save, and the work item is left unsaved.
                        foreach (var link in existingLinks)
                        {
                            wiInfo.Links.Remove(link);
                        }
                        int add = wiInfo.Links.Add(newLink);
                    }
                    wiInfo.Save();
                }
            }
            catch (Exception e)
            {
                throw Log.ErrorAndCreateException<EldeTia.Core.Exceptions.ApplicationException>(e, "Error Occured while SetLinkItems for {0}", id);
            }

        }

        /// <summary>
        /// Downloads the first attachment whose name equals the file-name part of attachmentPath
        /// and returns the local path the work item server wrote it to. The name comparison is
        /// case-sensitive. Returns null when id is null or no attachment matches.
        /// </summary>
        public String GetWorkItemAttachment(String id, String attachmentPath)
        {
            try
            {
                if (id != null)
                {
                    int workItemId = Convert.ToInt32(id);
                    WorkItemStore wiStore = _CurrentVersionControlServer.TeamProjectCollection.GetService<WorkItemStore>();
                    WorkItemServer wiServer = _CurrentVersionControlServer.TeamProjectCollection.GetService<WorkItemServer>();
                    WorkItem wiInfo = wiStore.GetWorkItem(workItemId);
                    // Copies the attachments into a list before the loop, the same pattern
                    // SetWorkItemAttachment uses.
                    List<Attachment> attachments = wiInfo.Attachments.Cast<Attachment>().ToList();
                    foreach (var link in attachments)
                    {
                        if (link.Name.Equals(Path.GetFileName(attachmentPath)))
                        {
                            using (WebClient client = new WebClient())
                            {
                                string llinkPath = wiServer.DownloadFile(link.Id);
                                return llinkPath;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw Log.ErrorAndCreateException<EldeTia.Core.Exceptions.ApplicationException>(e, "Error Occured while GetWorkItemAttachment for {0}", id);
            }
            return null;
        }

        /// <summary>
        /// Replaces any attachment with the same file name, compared case-sensitively, with the
        /// file at attachmentPath and its comment, then saves. Iterating the copied list lets
        /// Remove change wiInfo.Attachments during the loop without breaking it. A null id does
        /// nothing.
        /// </summary>
        public void SetWorkItemAttachment(String id, String attachmentPath, String comment)
        {
            try
            {
                if (id != null)
                {
                    int workItemId = Convert.ToInt32(id);
                    WorkItemStore wiStore = _CurrentVersionControlServer.TeamProjectCollection.GetService<WorkItemStore>();
                    WorkItem wiInfo = wiStore.GetWorkItem(workItemId);
                    List<Attachment> attachments = wiInfo.Attachments.Cast<Attachment>().ToList();
                    foreach (var link in attachments)
                    {
                        if (link.Name.Equals(Path.GetFileName(attachmentPath)))
                        {
                            wiInfo.Attachments.Remove(link);
                        }
                    }
                    int attachmentLink = wiInfo.Attachments.Add(new Attachment(attachmentPath, comment));
                    wiInfo.Save();
                }
            }
            catch (Exception e)
            {
                throw Log.ErrorAndCreateException<EldeTia.Core.Exceptions.ApplicationException>(e, "Error Occured while SetWorkItemAttachment for {0}", id);
            }

        }

        /// <summary>
        /// Version 0 means the latest version.
        /// </summary>
        public long DownloadVersion(string serverPath, string localPath)
        {
            return DownloadVersion(serverPath, localPath, 0);
        }

        /// <summary>
        /// Returns the changeset id that was downloaded. It returns -1 when the workspace Get
        /// reports failures and 0 when any exception is caught. A version of 0 selects the latest
        /// version; a value outside the Int32 range makes Convert throw, which also gives 0.
        /// </summary>
        public long DownloadVersion(string serverPath, string localPath, long version)
        {
            try
            {
                VersionSpec version2;
                if (version == 0)
                {
                    version2 = VersionSpec.Latest;
                }
                else
                {
                    version2 = new ChangesetVersionSpec(Convert.ToInt32(version));
                }
                int ver = -1;
                // Targets under the workspace root, matched by case-insensitive prefix, go through
                // a workspace Get so the workspace records the new local version. Any other target
                // is written straight to disk with no workspace bookkeeping. A null
                // LocalWorkspacePath makes StartsWith throw, which yields 0.
                if (localPath.StartsWith(LocalWorkspacePath, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Debug("Trying to Download Serverpath({0}) via Workspace Client, Local : {1}", serverPath, localPath);
                    ItemSpec itemspec = new ItemSpec(serverPath, RecursionType.None);
                    GetRequest request = new GetRequest(itemspec, version2);
                    // The Get fetches serverPath into its mapped local location, not into
                    // localPath. localPath here only selects this branch.
                    GetStatus status = _Workspace.Get(request, GetOptions.GetAll | GetOptions.Overwrite);
                    foreach (Failure failure in status.GetFailures())
                    {
                        Log.Error(failure.GetFormattedMessage());
                    }
                    if (status.NumFailures > 0)
                    {
                        ver = -1;
                        return ver;
                    }
                    // When the latest version was requested, the actual changeset id is read back
                    // from the workspace item. The loop examines only the first item set, and an
                    // empty set gives 0 through FirstOrDefault.
                    if (version < 1)
                    {
                        WorkspaceItemSet[] wiset = _Workspace.GetItems(new ItemSpec[] { itemspec }, DeletedState.NonDeleted, ItemType.File, false, GetItemsOptions.None);
                        for (int i = 0; i < wiset.Length; i++)
                        {
                            WorkspaceItemSet wis = wiset[i];
                            ver = wis.Items.Select(wi => wi.ChangesetId).FirstOrDefault();
                            break;
                        }
                    }
                    else
                    {
                        ver = Convert.ToInt32(version);
                    }
                }
                else
                {
                    Item item = _CurrentVersionControlServer.GetItem(serverPath, version2, DeletedState.Any, true);
                    Log.Debug("Trying to Download Serverpath({0})", serverPath);
                    // "$$VERSION$$" in the target path is replaced by the changeset number. For
                    // example, "out\a_$$VERSION$$.obj" at changeset 42 becomes "out\a_42.obj".
                    String localFilePath = localPath.Replace("$$VERSION$$", Convert.ToString(item.ChangesetId));
                    item.DownloadFile(localFilePath);
                    ver = item.ChangesetId;
                }


                return ver;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error occurs while download. Vesion : {0} , Server Path : {1}", version, serverPath);
            }
            return 0;
        }

        /// <summary>
        /// Flags are tested in a fixed order and the first match wins. For example, Add|Edit gives
        /// "Add" and Edit|Rename gives "Edit". A value with none of the listed flags, such as
        /// Encoding alone, gives the fallback string.
        /// </summary>
        private static string GetChangeType(ChangeType type)
        {
            var types = type;
            if ((types & ChangeType.Add) == ChangeType.Add)
                return "Add";
            if ((types & ChangeType.Edit) == ChangeType.Edit)
                return "Edit";
            if ((types & ChangeType.Delete) == ChangeType.Delete)
                return "Delete";
            if ((types & ChangeType.Merge) == ChangeType.Merge)
                return "Merge";
            if ((types & ChangeType.Rename) == ChangeType.Rename)
                return "Rename";
            if ((types & ChangeType.Rollback) == ChangeType.Rollback)
                return "Rollback";
            if ((types & ChangeType.Branch) == ChangeType.Branch)
                return "Branch";
            if ((types & ChangeType.Undelete) == ChangeType.Undelete)
                return "UnDelete";
            if ((types & ChangeType.Lock) == ChangeType.Lock)
                return "Lock";
            return "Unkonwn";
        }

        /// <summary>
        /// Returns the latest changeset and check-in date for path. When the item is missing or the
        /// lookup throws, it returns revision -1 with a null date.
        /// </summary>
        public RevisionDetail GetRevisionDetail(string path)
        {
            try
            {
                var item = _CurrentVersionControlServer.GetItem(path, VersionSpec.Latest);
                if (item == null)
                {
                    return new RevisionDetail(path, -1, null);
                }
                return new RevisionDetail(path, item.ChangesetId, item.CheckinDate);
            }
            catch (Exception)
            {
                return new RevisionDetail(path, -1, null);
            }
        }

        /// <summary>
        /// With a changeset, date or label version, returns one entry for each input path, in
        /// order, with -1 for paths that have no matching history. Otherwise, including when
        /// version is null, it returns latest-version entries only for the paths that exist as
        /// files, keyed by the server path the server reports. Errors are logged and the entries
        /// gathered so far are returned.
        /// </summary>
        public List<RevisionDetail> GetRevisionDetails(string[] paths, Version version)
        {
            List<RevisionDetail> revisions = new List<RevisionDetail>();

            try
            {
                ItemSet[] itemSets;

                if (version != null)
                {
                    VersionOption option;
                    option = VersionOption.CHANGESET;
                    if (option.Equals(version.Option))
                    {
                        VersionSpec versionSpecFrom = new ChangesetVersionSpec(1);
                        // The range runs from changeset 1 up to the requested revision. Only one
                        // changeset is requested, and it is the one recorded for this path.
                        VersionSpec versionSpecTo = new ChangesetVersionSpec(version.Revsion);
                        foreach (String path in paths)
                        {
                            bool changesetFound = false;
                            var changesets = _CurrentVersionControlServer.QueryHistory(path, VersionSpec.Latest, 0, RecursionType.None, null, versionSpecFrom, versionSpecTo, 1, true, false, false);

                            foreach (Changeset changeset in changesets)
                            {
                                changesetFound = true;
                                revisions.Add(new RevisionDetail(path, changeset.ChangesetId, changeset.CreationDate));
                                break;
                            }
                            if (!changesetFound)
                                revisions.Add(new RevisionDetail(path, -1, null));
                        }
                        return revisions;
                    }
                    option = VersionOption.DATE;
                    if (option.Equals(version.Option))
                    {
                        // Only an upper bound is given, the date, with no lower bound. The single
                        // changeset returned is the one recorded for the path up to that date.
                        VersionSpec versionSpec = new DateVersionSpec(version.DateTime);
                        foreach (String path in paths)
                        {
                            bool changesetFound = false;
                            var changesets = _CurrentVersionControlServer.QueryHistory(path, VersionSpec.Latest, 0, RecursionType.None, null, null, versionSpec, 1, true, false, false);

                            foreach (Changeset changeset in changesets)
                            {
                                changesetFound = true;
                                revisions.Add(new RevisionDetail(path, changeset.ChangesetId, changeset.CreationDate));
                                break;
                            }
                            if (!changesetFound)
                                revisions.Add(new RevisionDetail(path, -1, null));
                        }
                        return revisions;
                    }
                    option = VersionOption.LABEL;
                    if (option.Equals(version.Option))
                    {
                        // Uses the label as both bounds, so the changeset found is the one for the
                        // labeled version of the path.
                        VersionSpec versionSpec = new LabelVersionSpec(version.Label);
                        foreach (String path in paths)
                        {
                            bool changesetFound = false;
                            var changesets = _CurrentVersionControlServer.QueryHistory(path, VersionSpec.Latest, 0, RecursionType.None, null, versionSpec, versionSpec, 1, true, false, false);

                            foreach (Changeset changeset in changesets)
                            {
                                changesetFound = true;
                                revisions.Add(new RevisionDetail(path, changeset.ChangesetId, changeset.CreationDate));
                                break;
                            }
                            if (!changesetFound)
                                revisions.Add(new RevisionDetail(path, -1, null));
                        }
                        return revisions;
                    }

                }
                // Fallback when no option branch returned. GetItemsOptions.IncludeSourceRenames is
                // passed, and only non-deleted files at the latest version are included.
                itemSets = _CurrentVersionControlServer.GetItems(paths.Select(r => new ItemSpec(r, RecursionType.None)).ToArray(), VersionSpec.Latest, DeletedState.NonDeleted, ItemType.File, GetItemsOptions.IncludeSourceRenames);

                revisions.AddRange(itemSets.SelectMany(itemSet => itemSet.Items, (itemSet, v) => new RevisionDetail(v.ServerItem, v.ChangesetId, v.CheckinDate)));

            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            return revisions;
        }

        /// <summary>
        /// Builds the set of .obj files touched in a version range, a label, or a work item's
        /// links. Each server path appears once, with its highest changeset. startVersion must not
        /// be null. endVersion bounds date and changeset ranges only when it is non-null and
        /// enabled; otherwise the range runs to the latest version.
        /// </summary>
        public List<VersionedItem> GetVersionedItems(Version startVersion, Version endVersion, IList<LinkItem> itemFilter)
        {
            Dictionary<String, VersionedItem> versionedItemMap = new Dictionary<string, VersionedItem>();

            VersionSpec versionSpecFrom = null;
            VersionSpec versionSpecTo = VersionSpec.Latest;
            bool isLabel = false;
            bool isWorkItem = false;

            switch (startVersion.Option)
            {
                case VersionOption.DATE:
                    versionSpecFrom = new DateVersionSpec(startVersion.DateTime);
                    if (endVersion != null && endVersion.IsEnabled)
                    {
                        versionSpecTo = new DateVersionSpec(endVersion.DateTime);
                    }
                    break;
                case VersionOption.LABEL:
                    isLabel = true;
                    break;
                case VersionOption.CHANGESET:
                    // A start changeset below 1 is clamped to 1 on the caller's object itself. For
                    // example, Revsion 0 becomes 1 and stays 1 after the call.
                    if (startVersion.Revsion < 1)
                        startVersion.Revsion = 1;
                    versionSpecFrom = new ChangesetVersionSpec(startVersion.Revsion);
                    if (endVersion != null && endVersion.IsEnabled)
                    {
                        versionSpecTo = new ChangesetVersionSpec(endVersion.Revsion);
                    }
                    break;
                case VersionOption.WORKITEM:
                    isWorkItem = true;
                    break;
                default:
                    // An unrecognized option queries history from the latest version to the latest
                    // version, so only the newest change under the workspace path is collected.
                    versionSpecFrom = VersionSpec.Latest;
                    break;
            }

            if (isLabel)
            {
                // Looks for labels with this name under the workspace server path, with items
                // included. Only the first label returned is used, and a missing label yields an
                // empty result.
                var labels = _CurrentVersionControlServer.QueryLabels(startVersion.Label, _serverWorkspacePath, null, true);
                if (labels.Length > 0)
                {
                    foreach (var item in labels[0].Items)
                    {
                        AddToVersionedItemMap(versionedItemMap, item);
                    }
                }
            }
            else if (isWorkItem)
            {
                WorkItemStore wiStore = _CurrentVersionControlServer.TeamProjectCollection.GetService<WorkItemStore>();
                // In recursive mode the work item's direct child links are queried instead of the
                // work item itself. Children in the Closed, Removed or Completed state are
                // excluded, and the parent's own links are not read.
                if (startVersion.Recursive)
                {
                    StringBuilder qry = new StringBuilder();
                    qry.Append("select [System.Id], [System.WorkItemType],  [System.Title],  [System.DateCreated]  ");
                    // The work item id is an int, so concatenating it into the query text yields a
                    // plain number.
                    qry.Append("from WorkItemLinks where   [Source].[System.Id] = " + startVersion.WorkItem + "  ");
                    qry.Append("and ([System.Links.LinkType] NOT = '') and ([Target].[System.WorkItemType] <> '')  ");
                    qry.Append("and ([System.Links.LinkType] = 'Child') and (not [Target].[System.State] in ('Closed',  'Removed',  'Completed')) ");
                    qry.Append("mode (MustContain) ");
                    Dictionary<String, int> dictionary = new Dictionary<string, int>();
                    // The work item id is written into the query text itself, so the link query
                    // covers only the child links of that work item; this entry is not referenced.
                    dictionary.Add("@WI-ID", startVersion.WorkItem);
                    Query query = new Query(wiStore, qry.ToString(), dictionary);
                    WorkItemLinkInfo[] linkInfo = query.RunLinkQuery();
                    List<int> finditems = new List<int>();
                    foreach (WorkItemLinkInfo linkGetInfo in linkInfo)
                    {
                        // A child can appear in more than one link row, so finditems makes sure
                        // each target work item is loaded and processed only once.
                        if (!finditems.Contains(linkGetInfo.TargetId))
                        {
                            finditems.Add(linkGetInfo.TargetId);
                            WorkItem workItem = wiStore.GetWorkItem(linkGetInfo.TargetId);
                            ProcessWorkItem(startVersion, wiStore, workItem, versionedItemMap);

                        }
                    }
                }
                else
                {
                    WorkItem workItem = wiStore.GetWorkItem(startVersion.WorkItem);
                    ProcessWorkItem(startVersion, wiStore, workItem, versionedItemMap);
                }
            }
            else
            {
                // Full-recursion history under the workspace server path, with changes included
                // and sorted oldest first. AddToVersionedItemMap keeps the highest changeset
                // anyway, so the order does not change the result.
                var changesets = _CurrentVersionControlServer.QueryHistory(_serverWorkspacePath, VersionSpec.Latest, 0, RecursionType.Full, null, versionSpecFrom, versionSpecTo, Int32.MaxValue, true, false, false, true);
                foreach (Changeset cs in changesets)
                {
                    foreach (var change in cs.Changes)
                    {
                        AddToVersionedItemMap(versionedItemMap, change.Item);
                    }
                }
            }

            List<VersionedItem> filter = null;
            if (itemFilter != null && itemFilter.Count > 0)
            {
                filter = new List<VersionedItem>();
                foreach (LinkItem linkItem in itemFilter)
                {
                    // Builds a suffix from the category and name. For example, "Forms" and "Main"
                    // give "Forms/Main.obj", which matches a key such as "$/P/src/Forms/Main.obj".
                    // The match is case-sensitive, only the first matching entry is taken, and
                    // names with no match are dropped from the result.
                    String s = linkItem.Category + "/" + linkItem.Name + ".obj";
                    VersionedItem item = versionedItemMap.Where(r => r.Key.EndsWith(s)).Select(r => r.Value).FirstOrDefault();
                    if (item != null)
                        filter.Add(item);
                }
            }
            else
            {
                // Without a filter, every collected item is returned, in the dictionary's
                // enumeration order.
                filter = versionedItemMap.Values.ToList();
            }

            return filter;
        }

        /// <summary>
        /// Adds a work item's linked .obj files to the map. ASSOCIATED_ITEM walks the linked
        /// changesets and adds each .obj change; VERSION_ITEM adds directly linked versioned items.
        /// Any other association adds nothing.
        /// </summary>
        private void ProcessWorkItem(Version v, WorkItemStore wiStore, WorkItem workItem, Dictionary<string, VersionedItem> itemMap)
        {
            WorkItemAssociation wiAssociation;
            wiAssociation = WorkItemAssociation.ASSOCIATED_ITEM;
            if (wiAssociation.Equals(v.WorkItemAssociation))
            {
                RegisteredLinkType versionLinkType = wiStore.RegisteredLinkTypes[ArtifactLinkIds.Changeset];
                if (versionLinkType == null)
                {
                    throw Log.ErrorAndCreateException<System.ApplicationException>("Cannot find a registered verison-control link type. Check to make sure that the link type has been registered.");
                }
                foreach (Object obj in workItem.Links)
                {
                    ExternalLink link = obj as ExternalLink;
                    if (link != null)
                    {
                        if (versionLinkType.Equals(link.ArtifactLinkType))
                        {
                            Changeset changeSet = _CurrentVersionControlServer.ArtifactProvider.GetChangeset(new Uri(link.LinkedArtifactUri));
                            if (changeSet != null && changeSet.Changes != null)
                            {
                                foreach (Change change in changeSet.Changes)
                                {
                                    if (change.Item != null && change.Item.ServerItem != null && change.Item.ServerItem.EndsWith(".obj", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddToVersionedItemMap(itemMap, change.Item);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                wiAssociation = WorkItemAssociation.VERSION_ITEM;
                if (wiAssociation.Equals(v.WorkItemAssociation))
                {
                    RegisteredLinkType versionLinkType = wiStore.RegisteredLinkTypes[ArtifactLinkIds.VersionedItem];
                    if (versionLinkType == null)
                    {
                        throw Log.ErrorAndCreateException<System.ApplicationException>("Cannot find a registered verison-control link type. Check to make sure that the link type has been registered.");
                    }
                    foreach (Object obj in workItem.Links)
                    {
                        ExternalLink link = obj as ExternalLink;
                        if (link != null)
                        {
                            if (versionLinkType.Equals(link.ArtifactLinkType))
                            {
                                Item item = _CurrentVersionControlServer.ArtifactProvider.GetVersionedItem(new Uri(link.LinkedArtifactUri));
                                if (item != null && !String.IsNullOrWhiteSpace(item.ServerItem) && item.ServerItem.EndsWith(".obj", StringComparison.OrdinalIgnoreCase))
                                {
                                    AddToVersionedItemMap(itemMap, item);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only files that pass FileUtils.FitsMask("*.obj") are considered, and deleted or
        /// destroyed versions are skipped. Per server path, the entry with the highest changeset is
        /// kept. For example, an entry at 100 followed by 105 is raised to 105 with 105's check-in
        /// date, while a later 90 is ignored. Keys are compared case-sensitively.
        /// </summary>
        private static void AddToVersionedItemMap(Dictionary<string, VersionedItem> itemMap, Item item)
        {
            if (ItemType.File.Equals(item.ItemType) && FileUtils.FitsMask("*.obj", item.ServerItem))
            {
                if (item.DeletionId > 0 || item.IsContentDestroyed)
                {
                    return;
                }
                if (itemMap.ContainsKey(item.ServerItem))
                {
                    if (item.ChangesetId > itemMap[item.ServerItem].Revision)
                    {
                        itemMap[item.ServerItem].Revision = item.ChangesetId;
                        itemMap[item.ServerItem].CheckinDateTime = item.CheckinDate;
                    }
                }
                else
                {
                    VersionedItem versionedItem = new VersionedItem
                    {
                        Revision = item.ChangesetId,
                        RemotePath = item.ServerItem,
                        CheckinDateTime = item.CheckinDate
                    };
                    itemMap.Add(item.ServerItem, versionedItem);
                }
            }
        }

        /// <summary>
        /// Builds a separate server reference each time and never fills the cached one. Success
        /// means GetServer returned without throwing; a failure is rethrown as a work item tracking
        /// ConnectionException, not returned as false.
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                VersionControlServer server = GetServer(_TfsUrl, _CollectionName);
                Log.Info(string.Format("TFS URL IS VALID, SUCCESSFULLY CONNECTED TO TFS SERVER. TFS URL = {0}, TFS COLLECTION NAME = {1} ", _TfsUrl, _CollectionName));
                return true;
            }
            catch (Exception e)
            {
                throw Log.ErrorAndCreateException<Microsoft.TeamFoundation.WorkItemTracking.Client.ConnectionException>(e, "CANNOT CONNECT TO TFS. TFS URL = {0}, TFS COLLECTION NAME = {1} ", _TfsUrl, _CollectionName);
            }
        }

        public bool SupportsWorkItems
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Releases nothing, so the cached server and workspace stay in use if the object is used
        /// again.
        /// </summary>
        public void Close()
        { }

        private static VersionControlServer GetServer(String url, String dbName)
        {
            // The collection URI is the server URL, a slash, and the collection name. For example,
            // a URL ending in "/tfs" with "DefaultCollection" gives ".../tfs/DefaultCollection". A
            // URL that already ends in a slash yields a double slash.
            Uri uri = new Uri(url + "/" + dbName);
            TfsTeamProjectCollection tpc = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(uri);
            // Returns the VersionControlServer service of that project collection. Work item
            // services are later taken from the same collection through TeamProjectCollection.
            return (VersionControlServer)tpc.GetService(typeof(VersionControlServer));
        }

        /// <summary>
        /// Checks that each deployment item exists, not deleted, at its stated changeset. Found
        /// items are marked VALID and given their check-in date; missing items, and items whose
        /// version is non-numeric, are marked INVALID. Every item is checked even after a failure.
        /// Returns true only if all items are valid, and true for an empty list.
        /// </summary>
        public bool ValidateDeployItems(List<DeploymentItem> list)
        {
            var vc = _CurrentVersionControlServer;
            bool alldone = true;
            foreach (DeploymentItem deploymentItem in list)
            {
                try
                {
                    int versionNumber = Convert.ToInt32(deploymentItem.Version);
                    Item item = vc.GetItem(deploymentItem.Path, new ChangesetVersionSpec(versionNumber), DeletedState.NonDeleted, false);
                    if (item != null)
                    {
                        deploymentItem.ValidStatus = ValidStatus.VALID;
                        deploymentItem.CheckinDateTime = item.CheckinDate;
                    }
                    else
                    {
                        deploymentItem.ValidStatus = ValidStatus.INVALID;
                        alldone = false;
                    }
                }
                catch (Exception)
                {
                    deploymentItem.ValidStatus = ValidStatus.INVALID;
                    alldone = false;
                }
            }
            return alldone;
        }
    }
}
