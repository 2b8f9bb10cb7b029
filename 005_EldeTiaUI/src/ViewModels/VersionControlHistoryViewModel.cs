/*
 * Shows the version-control history of one file and lets the user compare, restore or apply a
 * chosen version. The file is either a deployment item's server path or a workspace-relative path,
 * depending on which public constructor was used. Both public constructors chain to a private one
 * that checks the services and picks up the current session; the two commands exist only when a
 * session is found. InitializeAsync fills VersionedItemCollection from the session's history.
 * Compare writes versions into a scratch folder and starts the external compare tool. Replace
 * overwrites the workspace file. ApplySelectedItem writes the chosen commit back onto the
 * deployment proxy and closes the view.
 */
namespace EldeTia.UI.ViewModels
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Catel.Collections;
    using Catel.Data;
    using Catel.Logging;
    using Catel.MVVM;
    using Catel.Services;
    using Catel.Threading;

    using EldeTia.Foundation.Deployment.Model;
    using EldeTia.Foundation.VersionControl;
    using EldeTia.Foundation.VersionControl.Interfaces;
    using EldeTia.Git.Extensions;
    using EldeTia.UI.Models;
    using EldeTia.UI.Services.Interfaces;

    using DeploymentItem = EldeTia.Foundation.Deployment.Model.DeploymentItem;

    public sealed class VersionControlHistoryViewModel : ViewModelBase
    {
        /// <summary>
        ///     Logger
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(VersionControlHistoryViewModel));

        public static readonly PropertyData DeploymentProxyProperty = RegisterProperty(nameof(DeploymentProxy), typeof(DynamicProxy<DeploymentItem>));

        public static readonly PropertyData VersionedItemCollectionProperty = RegisterProperty(nameof(VersionedItemCollection), typeof(FastObservableCollection<VcsItem>));

        public static readonly PropertyData RelativePathProperty = RegisterProperty(nameof(RelativePath), typeof(string));

        public static readonly PropertyData ServerPathProperty = RegisterProperty(nameof(ServerPath), typeof(string));

        public static readonly PropertyData DisplayServerVersionProperty = RegisterProperty(nameof(DisplayServerVersion), typeof(string));

        public static readonly PropertyData ServerVersionProperty = RegisterProperty(nameof(ServerVersion), typeof(string));

        private readonly IPleaseWaitService _pleaseWaitService;
        private readonly IVersionControlSession _vcSession;
        private readonly IMessageService _messageService;
        private readonly IProcessService _processService;
        private readonly ISettingsService _settingsService;
        private readonly IWorkspaceService _workspaceService;

        private readonly string _tempCompareDirectory;

        #region Constructors

        /// <summary>
        /// Entry point for a deployment item: the item's path and version become ServerPath and
        /// ServerVersion, and InitializeAsync later loads history for that server path.
        /// </summary>
        public VersionControlHistoryViewModel(DynamicProxy<DeploymentItem> deployment,
                                              IVersionControlSessionService versionControlSessionService,
                                              IPleaseWaitService pleaseWaitService,
                                              IMessageService messageService,
                                              IProcessService processService,
                                              ISettingsService settingsService,
                                              IWorkspaceService workspaceService)
            : this(versionControlSessionService, pleaseWaitService, messageService, processService, settingsService, workspaceService)
        {
            DeploymentProxy = deployment;
            ServerPath = deployment.ProxiedObject.Path;
            ServerVersion = deployment.ProxiedObject.Version;

            // This check reads CurrentVersionControlSession straight from the service, while the
            // private constructor goes through VersionControlSessionModel. For Git, a 40-character
            // commit id is shortened to its first 8 characters for display. A blank version leaves
            // DisplayServerVersion null. Other systems show the version unchanged.
            if (versionControlSessionService?.CurrentVersionControlSession != null && versionControlSessionService.CurrentVersionControlSession.VersionControlSystem.IsGitRepository())
            {
                if (!string.IsNullOrWhiteSpace(deployment.ProxiedObject.Version))
                {
                    DisplayServerVersion = deployment.ProxiedObject.Version.Substring(0, 8);
                }
            }
            else
            {
                DisplayServerVersion = deployment.ProxiedObject.Version;
            }
        }

        public VersionControlHistoryViewModel(string relativePath,
                                              IVersionControlSessionService versionControlSessionService,
                                              IPleaseWaitService pleaseWaitService,
                                              IMessageService messageService,
                                              IProcessService processService,
                                              ISettingsService settingsService,
                                              IWorkspaceService workspaceService)
            : this(versionControlSessionService, pleaseWaitService, messageService, processService, settingsService, workspaceService)
        {
            Argument.IsNotNull(nameof(relativePath), relativePath);
            // Backslashes become forward slashes, e.g. src\app\Main.cs becomes src/app/Main.cs,
            // before the path is used for history, replace and compare.
            RelativePath = relativePath.Replace("\\", "/");
        }

        /// <summary>
        /// Both public constructors run this first. When no session model or no current session
        /// exists, _vcSession, _tempCompareDirectory and both commands stay unset.
        /// </summary>
        private VersionControlHistoryViewModel(IVersionControlSessionService versionControlSessionService,
                                               IPleaseWaitService pleaseWaitService,
                                               IMessageService messageService,
                                               IProcessService processService,
                                               ISettingsService settingsService,
                                               IWorkspaceService workspaceService)
        {
            Argument.IsNotNull(nameof(versionControlSessionService), versionControlSessionService);
            Argument.IsNotNull(nameof(pleaseWaitService), pleaseWaitService);
            Argument.IsNotNull(nameof(messageService), messageService);
            Argument.IsNotNull(nameof(processService), processService);
            Argument.IsNotNull(nameof(settingsService), settingsService);
            Argument.IsNotNull(nameof(workspaceService), workspaceService);

            _pleaseWaitService = pleaseWaitService;
            _messageService = messageService;
            _processService = processService;
            _settingsService = settingsService;
            _workspaceService = workspaceService;

            Title = "View History";
            VersionedItemCollection = new FastObservableCollection<VcsItem>();

            if (versionControlSessionService.VersionControlSessionModel != null)
            {
                _vcSession = versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;

                if (_vcSession != null)
                {
                    // The lower-cased text of the version control system becomes the first folder
                    // under the working directory in which WriteVersion places fetched versions.
                    _tempCompareDirectory = _vcSession
                                            .VersionControlSystem
                                            .ToString()
                                            .ToLowerInvariant();
                }
                else
                {
                    Log.Error("No Version Control Session");

                    return;
                }

                CompareVersionCommand = new TaskCommand(CompareSelectedVersion, CompareVersionCanExecute);
                ReplaceVersionCommand = new TaskCommand(ReplaceSelectedVersion, ReplaceVersionCanExecute);
            }
        }

        #endregion Constructors

        #region Properties

        public DynamicProxy<DeploymentItem> DeploymentProxy
        {
            get => GetValue<DynamicProxy<DeploymentItem>>(DeploymentProxyProperty);
            private set => SetValue(DeploymentProxyProperty, value);
        }

        public FastObservableCollection<VcsItem> VersionedItemCollection
        {
            get => GetValue<FastObservableCollection<VcsItem>>(VersionedItemCollectionProperty);
            set => SetValue(VersionedItemCollectionProperty, value);
        }

        /// <summary>
        /// Kept in a plain field rather than a registered property. The setter makes both commands
        /// re-check CanExecute, so the buttons follow the selection.
        /// </summary>
        private VcsItem _selectedVersion;

        public VcsItem SelectedVersion
        {
            get => _selectedVersion;

            set
            {
                _selectedVersion = value;
                CompareVersionCommand.RaiseCanExecuteChanged();
                ReplaceVersionCommand.RaiseCanExecuteChanged();
            }
        }

        public string RelativePath
        {
            get => GetValue<string>(RelativePathProperty);
            set => SetValue(RelativePathProperty, value);
        }

        public string ServerPath
        {
            get => GetValue<string>(ServerPathProperty);
            set => SetValue(ServerPathProperty, value);
        }

        public string DisplayServerVersion
        {
            get => GetValue<string>(DisplayServerVersionProperty);
            set => SetValue(DisplayServerVersionProperty, value);
        }

        public string ServerVersion
        {
            get => GetValue<string>(ServerVersionProperty);
            set => SetValue(ServerVersionProperty, value);
        }

        public TaskCommand CompareVersionCommand { get; private set; }

        public TaskCommand ReplaceVersionCommand { get; private set; }

        #endregion Properties

        protected override async Task InitializeAsync()
        {
            // The busy indicator is popped in finally, so it clears even if loading history
            // throws.
            _pleaseWaitService.Push(string.Empty);

            try
            {
                // RelativePath wins when both are set; in practice only one is set, depending on
                // the constructor used.
                if (RelativePath != null)
                {
                    await LoadHistoryForPath(RelativePath);
                }
                else if (ServerPath != null)
                {
                    await LoadHistoryForPath(ServerPath);
                }
            }
            finally
            {
                _pleaseWaitService.Pop();
            }
        }

        #region Compare

        private bool CompareVersionCanExecute()
        {
            // Compare needs both a selected version and the application setting that allows the
            // external compare tool.
            return SelectedVersion != null && _settingsService.ApplicationSettings.ExternalCompareToolCanOpen;
        }

        private async Task CompareSelectedVersion()
        {
            try
            {
                _pleaseWaitService.Push(string.Empty);

                var wvm = _workspaceService.WorkspaceModel?.CurrentWorkspaceViewModel;

                var relativePath = RelativePath;
                string sourceFile = null;

                string compareFile;

                // version history is for server object
                if (!string.IsNullOrWhiteSpace(ServerPath))
                {
                    relativePath = _vcSession.GetRelativePathFromRemotePath(ServerPath);

                    // fetch server file
                    sourceFile = await WriteVersion(relativePath, DisplayServerVersion);

                    // fetch selected version
                    compareFile = await WriteVersion(relativePath, SelectedVersion.CommitShortId);
                }
                else
                {
                    // version history is for local object

                    // use the local workspace file 
                    if (wvm != null)
                    {
                        // For a local item, the left side is the live workspace file under
                        // DirectoryName, compared against the selected commit fetched by its full
                        // CommitId.
                        sourceFile = System.IO.Path.Combine(wvm.DirectoryName, RelativePath);
                    }

                    // fetch selected version
                    compareFile = await WriteVersion(relativePath, SelectedVersion.CommitId);
                }

                // WriteVersion returns an empty string when there is no workspace, so nothing is
                // compared. The tool starts only when both files exist on disk.
                if (!string.IsNullOrEmpty(sourceFile) && !string.IsNullOrEmpty(compareFile))
                {
                    var file1Info = new System.IO.FileInfo(sourceFile);
                    if (file1Info.Exists)
                    {
                        var file2Info = new System.IO.FileInfo(compareFile);
                        if (file2Info.Exists)
                        {
                            Compare(file1Info.FullName, file2Info.FullName);
                        }
                    }
                }

                // Pop runs only on success; the catch calls Hide instead so the indicator does not
                // stay up.
                _pleaseWaitService.Pop();
            }
            catch (Exception ex)
            {
                _pleaseWaitService.Hide();
                
                Log.Error(ex, "CompareSelectedVersion Failed");
            }
        }

        /// <summary>
        /// Returns the path the version was written to, or an empty string when no workspace view
        /// model is open.
        /// </summary>
        private async Task<string> WriteVersion(string relativePath, string version)
        {
            var wvm = _workspaceService.WorkspaceModel?.CurrentWorkspaceViewModel;
            if (wvm == null)
            {
                return string.Empty;
            }

            // Layout is WorkingDirectory / scratch folder / version / relative path. Path.Combine
            // drops earlier segments if relativePath is rooted, so it must stay relative.
            var tgtFilePath = System.IO.Path.Combine(wvm.WorkingDirectory
                                                   , _tempCompareDirectory
                                                   , version
                                                   , relativePath);

            await _vcSession.WriteVersionControlEntry(version
                                                    , relativePath
                                                    , tgtFilePath
                                                    , CancellationToken.None);

            return tgtFilePath;
        }
        /// <summary>
        /// Missing files are reported through the message service, whose call is not awaited, and
        /// the method returns without starting the tool.
        /// </summary>
        private void Compare(string fileName1, string fileName2)
        {
            // Perform file comparison
            if (!System.IO.File.Exists(fileName1))
            {
                _messageService.ShowErrorAsync("Cannot find file: " + fileName1, "File Not Found");
                return;
            }

            if (!System.IO.File.Exists(fileName2))
            {
                _messageService.ShowErrorAsync("Cannot find file: " + fileName2, "File Not Found");
                return;
            }

            // The configured arguments are a format string in which {0} receives the first file
            // and {1} the second. For example, "{0} {1}" yields both full paths separated by a
            // space. An index above 1 makes string.Format throw FormatException.
            var arguments = _settingsService.ApplicationSettings.ExternalCompareToolArguments;
            var processContext = new ProcessContext
                                 {
                                         UseShellExecute = true
                                       , FileName = _settingsService.ApplicationSettings.ExternalCompareToolPath
                                       , Arguments = string.Format(arguments, fileName1, fileName2)
                                 };
            _processService.StartProcess(processContext, null);
        }

        #endregion Compare

        #region Replace

        private bool ReplaceVersionCanExecute()
        {
            // Replace needs a RelativePath, so it is only available when the view was opened for a
            // local workspace path.
            return SelectedVersion != null && !string.IsNullOrWhiteSpace(RelativePath);
        }

        private async Task ReplaceSelectedVersion()
        {
            // Reads the field once so the item checked and the item used in the message and write
            // stay the same.
            var vi = _selectedVersion;
            var wvm = _workspaceService.WorkspaceModel?.CurrentWorkspaceViewModel;

            if (vi == null || wvm == null) return;

            var m = new System.Text.StringBuilder();
            m.Append("Are you sure you want to replace the current file: '" + vi.Path + "' ");
            m.Append("with the version from commit '" + vi.CommitShortId + "'?");

            var res = await _messageService.ShowAsync(m.ToString(), "Replace File", MessageButton.YesNo, MessageImage.Question);
            if (res == MessageResult.Yes)
            {
                try
                {
                    _pleaseWaitService.Push(string.Empty);
                    // The selected commit's content is written over the workspace file at
                    // DirectoryName/RelativePath, after the user answered Yes.
                    await _vcSession.WriteVersionControlEntry(vi.CommitId
                                                            , RelativePath
                                                            , System.IO.Path.Combine(wvm.DirectoryName, RelativePath)
                                                            , CancellationToken.None);
                    _pleaseWaitService.Pop();
                }
                catch (Exception ex)
                {
                    _pleaseWaitService.Hide();
                    
                    Log.Error(ex, "CompareSelectedVersion Failed");
                }
            }
        }

        #endregion Replace

        #region Apply

        public void ApplySelectedItem()
        {
            if (DeploymentProxy != null && SelectedVersion != null)
            {
                var commitId = SelectedVersion.CommitId;
                var checkinDateTime = SelectedVersion.CheckinDateTime;
                // Finds the newest history entry checked in after the selected one, comparing in
                // UTC. With entries at 10:00, 11:00 and 12:00 and 10:00 selected, this picks the
                // 12:00 entry; selecting 12:00 gives none.
                var latestItem = VersionedItemCollection
                                        .Where(x => x.CheckinDateTime.ToUniversalTime() > SelectedVersion.CheckinDateTime.ToUniversalTime())
                                        .OrderByDescending(d => d.CheckinDateTime)
                                        .FirstOrDefault();

                // Members are set by name through the dynamic proxy, so these strings must match
                // the DeploymentItem member names.
                DeploymentProxy.SetMember("Version", commitId);
                DeploymentProxy.SetMember("CheckinDateTime", checkinDateTime);

                if (latestItem != null)
                {
                    DeploymentProxy.SetMember("LatestVersion", latestItem.CommitId);
                    DeploymentProxy.SetMember("IsLatestVersion", false);
                    DeploymentProxy.SetMember("LatestChangeDate", latestItem.CheckinDateTime);
                }
                else
                {
                    // With nothing newer, the selected version is the latest, and LatestChangeDate
                    // is reset to DateTime.MinValue.
                    DeploymentProxy.SetMember("IsLatestVersion", true);
                    DeploymentProxy.SetMember("LatestChangeDate", DateTime.MinValue);
                }

                // Closes this view model with a null result once the proxy has been updated.
                TaskHelper.RunAndWaitAsync(async () => await CloseViewModelAsync(null));
            }
        }

        #endregion Apply

        #region History

        private async Task LoadHistoryForPath(string relativePath)
        {
            if (!string.IsNullOrWhiteSpace(relativePath))
            {
                // Adds made inside this using block are batched, so bound views are notified once
                // when the block ends rather than once per history item. A blank path loads
                // nothing.
                using (VersionedItemCollection.SuspendChangeNotifications())
                {
                    await foreach (var item in _vcSession.GetHistory(relativePath, CancellationToken.None))
                    {
                        VersionedItemCollection.Add(item);
                    }
                }
            }
        }

        #endregion History
    }
}
