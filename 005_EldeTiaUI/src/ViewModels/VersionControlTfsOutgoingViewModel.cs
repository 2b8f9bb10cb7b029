/*
 * Shows the pending changes of the current TFS version control session as two lists, staged and
 * unstaged, and offers commands to stage, unstage, check in, diff, change a commit's task id and
 * look up work items. UpdateItems is the only place that rebuilds the two lists: it asks the
 * session for pending changes and sorts each one by its IsStaged flag. It runs once in
 * InitializeAsync, again on every event of a FileSystemWatcher over the workspace directory, and
 * on every VersionControlEvent from the event aggregator. The stage and unstage commands run on
 * the thread pool and turn the watcher off until they finish. Nearly every Can method also
 * requires a current task tracking session, and CloseAsync undoes the watcher and subscription set
 * up by InitializeAsync and the constructor.
 */
namespace EldeTia.UI.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;

    using Catel;
    using Catel.Collections;
    using Catel.Data;
    using Catel.IoC;
    using Catel.Logging;
    using Catel.MVVM;
    using Catel.Services;
    using Catel.Windows.Threading;

    using EldeTia.Core.EventAggregator;
    using EldeTia.Core.Services.Interfaces;
    using EldeTia.Foundation;
    using EldeTia.Foundation.TaskTracking;
    using EldeTia.Foundation.VersionControl;
    using EldeTia.Foundation.VersionControl.Interfaces;
    using EldeTia.Git;
    using EldeTia.Git.Extensions;
    using EldeTia.TeamFoundation;
    using EldeTia.UI.Models;
    using EldeTia.UI.Services.Base;
    using EldeTia.UI.Services.Interfaces;
    using EldeTia.UI.ViewModels.Base;
    using EldeTia.UI.ViewModels.Interfaces;
    using EldeTia.Wpf.Core.Helpers;
    using EldeTia.Wpf.Core.Models;

    using DispatcherHelper = EldeTia.Wpf.Core.Helpers.DispatcherHelper;

    /// <summary>
    /// A document view model for the outgoing changes view; implementing
    /// IHandle&lt;VersionControlEvent&gt; lets the Subscribe call in the constructor route
    /// published events to Handle.
    /// </summary>
    public sealed class VersionControlTfsOutgoingViewModel : DocumentViewModel,
                                                              IVersionControlOutgoingViewModel,
                                                              IHandle<VersionControlEvent>
    {
        private static readonly Catel.Logging.ILog Log = LogManager.GetLogger(typeof(VersionControlTfsOutgoingViewModel));

        /// <summary>
        /// Loaded once for the type from a pack URI inside the application's resources and shared
        /// by all instances through IconSource.
        /// </summary>
        private static readonly ImageSource ImageSource = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/32/VcsPush.png"));

        private readonly IRecentlyUsedTasksService _recentlyUsedTasksService;

        private readonly IPleaseWaitService _pleaseWaitService;

        private readonly IVersionControlSessionService _versionControlSessionService;

        private readonly ITaskTrackingSessionService _taskTrackingSessionService;

        private readonly WorkspaceViewModel _workspaceViewModel;

        private readonly IMessageService _messageService;

        private readonly IUIVisualizerService _uiVisualizerService;

        private readonly IViewModelFactory _viewModelFactory;

        private readonly IEventAggregatorService _eventAggregatorService;

        /// <summary>
        /// Null until InitializeAsync reaches its creation, and it stays null if an exception is
        /// thrown before that; the null checks in the command bodies and CloseAsync cover that
        /// case.
        /// </summary>
        private FileSystemWatcher _fileSystemWatcher;

        /// <summary>
        /// Serializes UpdateItems, which can be entered at the same time from watcher threads, the
        /// event aggregator and InitializeAsync, so two rebuilds never clear and refill the lists
        /// together.
        /// </summary>
        private readonly object _updateItemsLock = new object();

        /// <summary>
        /// Each TaskCommand pairs an async body with a Can method, both wired up in the
        /// constructor.
        /// </summary>
        public TaskCommand StageSelectedUnstagedCommand { get; }

        public TaskCommand StageAllUnstagedCommand { get; }

        public TaskCommand UnstageSelectedStagedCommand { get; }

        public TaskCommand UnstageAllStagedCommand { get; }

        public TaskCommand CommitAllStagedCommand { get; }

        public TaskCommand ChangeSelectedCommitTaskIdCommand { get; }

        public TaskCommand ShowStagedDiffCommand { get; }

        public Command FindWorkItemCommand { get; private set; }

        /// <summary>
        /// Set only by InitializeAsync, which makes it true when the current version control system
        /// is a Git repository; nothing here sets it back to false.
        /// </summary>
        public static readonly PropertyData ShowTaskIdProperty = RegisterProperty("ShowTaskId", typeof(bool), null, null, true);
        public bool ShowTaskId
        {
            get { return GetValue<bool>(ShowTaskIdProperty); }
            set { SetValue(ShowTaskIdProperty, value, true); }
        }

        /// <summary>
        /// A change to this property re-evaluates StageSelectedUnstagedCommand through
        /// OnPropertyChanged.
        /// </summary>
        public static readonly PropertyData SelectedUnstagedEntryProperty =
            RegisterProperty("SelectedUnstagedEntry", typeof(VersionControlStatusEntry), null, null, true);

        public VersionControlStatusEntry SelectedUnstagedEntry
        {
            get { return GetValue<VersionControlStatusEntry>(SelectedUnstagedEntryProperty); }
            set { SetValue(SelectedUnstagedEntryProperty, value, true); }
        }

        public static readonly PropertyData UnstagedEntriesProperty =
            RegisterProperty("UnstagedEntries", typeof(FastObservableCollection<VersionControlStatusEntry>), null, null, true);

        public FastObservableCollection<VersionControlStatusEntry> UnstagedEntries
        {
            get { return GetValue<FastObservableCollection<VersionControlStatusEntry>>(UnstagedEntriesProperty); }
            set { SetValue(UnstagedEntriesProperty, value, true); }
        }

        /// <summary>
        /// Holds plain objects, so the staging code filters it with OfType and skips anything that
        /// is not a VersionControlStatusEntry.
        /// </summary>
        public static readonly PropertyData SelectedUnstagedEntriesProperty =
            RegisterProperty("SelectedUnstagedEntries", typeof(Collection<object>), null, null, true);

        public Collection<object> SelectedUnstagedEntries
        {
            get { return GetValue<Collection<object>>(SelectedUnstagedEntriesProperty); }
            set { SetValue(SelectedUnstagedEntriesProperty, value, true); }
        }

        public static readonly PropertyData SelectedStagedEntryProperty =
            RegisterProperty("SelectedStagedEntry", typeof(VersionControlStatusEntry), null, null, true);

        public VersionControlStatusEntry SelectedStagedEntry
        {
            get { return GetValue<VersionControlStatusEntry>(SelectedStagedEntryProperty); }
            set { SetValue(SelectedStagedEntryProperty, value, true); }
        }

        public static readonly PropertyData StagedEntriesProperty =
            RegisterProperty("StagedEntries", typeof(FastObservableCollection<VersionControlStatusEntry>), null, null, true);

        public FastObservableCollection<VersionControlStatusEntry> StagedEntries
        {
            get { return GetValue<FastObservableCollection<VersionControlStatusEntry>>(StagedEntriesProperty); }
            set { SetValue(StagedEntriesProperty, value, true); }
        }

        public static readonly PropertyData SelectedCommittedEntryProperty =
            RegisterProperty("SelectedCommittedEntry", typeof(VersionControlCommitEntry), null, null, true);

        public VersionControlCommitEntry SelectedCommittedEntry
        {
            get { return GetValue<VersionControlCommitEntry>(SelectedCommittedEntryProperty); }
            set { SetValue(SelectedCommittedEntryProperty, value, true); }
        }

        /// <summary>
        /// A plain auto-property, unlike its unstaged counterpart, so assigning a new collection
        /// raises no property change and reaches no OnPropertyChanged logic.
        /// </summary>
        public Collection<object> SelectedStagedEntries { get; set; }

        /// <summary>
        /// Registered with a default of true.
        /// </summary>
        public static readonly PropertyData SupportsWorkItemsItemProperty =
            RegisterProperty<bool>("SupportsWorkItems", typeof(bool), true, null, true);

        public bool SupportsWorkItems
        {
            get { return GetValue<bool>(SupportsWorkItemsItemProperty); }
            set { SetValue(SupportsWorkItemsItemProperty, value, true); }
        }

        public static readonly PropertyData CommittedEntriesProperty =
            RegisterProperty("CommittedEntries", typeof(FastObservableCollection<VersionControlCommitEntry>), null, null, true);

        public FastObservableCollection<VersionControlCommitEntry> CommittedEntries
        {
            get { return GetValue<FastObservableCollection<VersionControlCommitEntry>>(CommittedEntriesProperty); }
            set { SetValue(CommittedEntriesProperty, value, true); }
        }

        /// <summary>
        /// Derived from the recently used tasks whenever WorkItem is set and when FindWorkItem
        /// runs.
        /// </summary>
        public static readonly PropertyData WorkItemDescriptionProperty =
            RegisterProperty("WorkItemDescription", typeof(string), null, null, true);

        public string WorkItemDescription
        {
            get { return GetValue<string>(WorkItemDescriptionProperty); }
            set { SetValue(WorkItemDescriptionProperty, value, true); }
        }

        /// <summary>
        /// Seeded in the constructor with the keys of the recently used tasks, and kept in line
        /// with that service by FindWorkItem.
        /// </summary>
        public static readonly PropertyData RecentWorkItemsProperty =
            RegisterProperty("RecentWorkItems", typeof(ObservableCollection<string>), null, null, true);

        public ObservableCollection<string> RecentWorkItems
        {
            get { return GetValue<ObservableCollection<string>>(RecentWorkItemsProperty); }
            set { SetValue(RecentWorkItemsProperty, value, true); }
        }

        public static readonly PropertyData SelectedLogOutputProperty =
            RegisterProperty("SelectedLogOutput", typeof(ICSharpCode.AvalonEdit.Document.TextDocument), null, null, true);

        public ICSharpCode.AvalonEdit.Document.TextDocument SelectedLogOutput
        {
            get { return GetValue<ICSharpCode.AvalonEdit.Document.TextDocument>(SelectedLogOutputProperty); }
            set { SetValue(SelectedLogOutputProperty, value, true); }
        }

        public static readonly PropertyData WorkItemProperty =
            RegisterProperty("WorkItem", typeof(string), null, null, true);

        /// <summary>
        /// Setting it also refreshes WorkItemDescription from the recently used tasks.
        /// </summary>
        public string WorkItem
        {
            get { return GetValue<string>(WorkItemProperty); }
            set
            {
                // WorkItem here still reads the old value, so the test is true only when emptiness
                // flips: "" to "123" or "123" to null passes, while "12" to "123" does not.
                if (!string.IsNullOrEmpty(WorkItem) && string.IsNullOrEmpty(value) ||
                    (string.IsNullOrEmpty(WorkItem) && !string.IsNullOrEmpty(value)))
                {
                    // if both are not empty then no need to update the can execute as it will still be true
                    // if workItem is empty and new value is empty then there is no change to the value and the button should not be enabled
                    // if workItem is not empty and new value is not empty then there is no change to the value and the button is already enabled
                    RaiseCanExecuteChanged();
                }

                // Stored before the lookup, so WorkItem on the next line already returns the new
                // value.
                SetValue(WorkItemProperty, value, true);

                if (!string.IsNullOrEmpty(WorkItem))
                {
                    // Matches the new value against the keys of the service's items: with a recent
                    // item ("123", "Fix login"), setting "123" gives the description "Fix login",
                    // while an unknown key or a null description gives an empty string.
                    var recentWorkItem = _recentlyUsedTasksService.Items
                                                                  .FirstOrDefault(i => i.Key.Equals(value));

                    if (recentWorkItem != null && recentWorkItem.Value != null)
                    {
                        WorkItemDescription = recentWorkItem.Value;
                    }
                    else
                    {
                        WorkItemDescription = string.Empty;
                    }
                }
                else
                {
                    WorkItemDescription = string.Empty;
                }
            }
        }

        /// <summary>
        /// Checks and stores the services, creates empty collections and the commands, seeds
        /// RecentWorkItems and subscribes to the event aggregator; that subscription stays active
        /// until CloseAsync.
        /// </summary>
        public VersionControlTfsOutgoingViewModel(WorkspaceViewModel workspaceViewModel, ICommandManager commandManager, IMessageService messageService, IPleaseWaitService pleaseWaitService,
                                                  IVersionControlSessionService versionControlSessionService, ITaskTrackingSessionService taskTrackingSessionService, IUIVisualizerService uiVisualizerService,
                                                  IViewModelFactory viewModelFactory, IRecentlyUsedTasksService recentlyUsedTasksService, IEventAggregatorService eventAggregatorService)
            : base(commandManager, messageService)
        {
            // Catel's Argument.IsNotNull throws an ArgumentNullException naming the parameter when
            // it is null.
            Argument.IsNotNull(() => workspaceViewModel);
            Argument.IsNotNull(() => pleaseWaitService);
            Argument.IsNotNull(() => messageService);
            Argument.IsNotNull(() => versionControlSessionService);
            Argument.IsNotNull(() => taskTrackingSessionService);
            Argument.IsNotNull(() => uiVisualizerService);
            Argument.IsNotNull(() => viewModelFactory);
            Argument.IsNotNull(() => recentlyUsedTasksService);
            Argument.IsNotNull(() => eventAggregatorService);

            _pleaseWaitService = pleaseWaitService;
            _versionControlSessionService = versionControlSessionService;
            _taskTrackingSessionService = taskTrackingSessionService;
            _messageService = messageService;
            _eventAggregatorService = eventAggregatorService;
            _recentlyUsedTasksService = recentlyUsedTasksService;
            _uiVisualizerService = uiVisualizerService;
            _workspaceViewModel = workspaceViewModel;
            _viewModelFactory = viewModelFactory;

            IconSource = ImageSource;

            // The collections are created before the commands, so every Can method that reads
            // Count finds an empty collection instead of null.
            UnstagedEntries = new FastObservableCollection<VersionControlStatusEntry>();
            StagedEntries = new FastObservableCollection<VersionControlStatusEntry>();
            CommittedEntries = new FastObservableCollection<VersionControlCommitEntry>();
            // Both selection collections start empty, so the Count checks in
            // CanStageSelectedUnstaged and CanUnstageSelectedStaged return false until something
            // is selected.
            SelectedStagedEntries = new Collection<object>();
            SelectedUnstagedEntries = new Collection<object>();

            StageSelectedUnstagedCommand = new TaskCommand(StageSelectedUnstagedAsync, CanStageSelectedUnstaged);
            StageAllUnstagedCommand = new TaskCommand(StageAllUnstagedAsync, CanStageAllUnstaged);
            UnstageSelectedStagedCommand = new TaskCommand(UnstageSelectedStagedAsync, CanUnstageSelectedStaged);
            UnstageAllStagedCommand = new TaskCommand(UnstageAllStagedAsync, CanUnstageAllStaged);
            CommitAllStagedCommand = new TaskCommand(CommitAllStagedAsync, CanCommitAllStaged);
            ChangeSelectedCommitTaskIdCommand = new TaskCommand(ChangeSelectedCommitTaskIdAsync, CanChangeSelectedCommitTaskId);
            FindWorkItemCommand = new Command(FindWorkItem);
            ShowStagedDiffCommand = new TaskCommand(ShowStagedDiffAsync, CanShowStagedDiff);

            RecentWorkItems = new ObservableCollection<string>();

            // Copies only the keys, in the order the service yields them; descriptions are looked
            // up again later on demand.
            foreach (var recentWorkItem in _recentlyUsedTasksService.Items)
            {
                RecentWorkItems.Add(recentWorkItem.Key);
            }

            // From here on every published VersionControlEvent calls Handle, which rebuilds the
            // lists.
            _eventAggregatorService.Subscribe(this);

            Title = "Outgoing";
        }

        /// <summary>
        /// Sets the Git flag, fills the lists once and starts watching the workspace directory; a
        /// failure is logged and shown, and base initialization still runs.
        /// </summary>
        protected override Task InitializeAsync()
        {
            try
            {
                // The null-conditional chain leaves tvcs null when any link is missing, and the
                // Git check is then skipped.
                var tvcs = _versionControlSessionService?.VersionControlSessionModel?.CurrentVersionControlSession?.VersionControlSystem;

                if (tvcs != null && tvcs.Value.IsGitRepository())
                {
                    ShowTaskId = true;
                }

                // The first fill happens before the watcher starts, so the lists are populated
                // even if no file changes afterwards.
                UpdateItems();

                // Watches the workspace directory and all its subdirectories; every kind of event
                // calls UpdateItems on a watcher thread, which is why UpdateItems takes a lock.
                _fileSystemWatcher = new FileSystemWatcher();
                _fileSystemWatcher.Path = _workspaceViewModel.DirectoryName;
                _fileSystemWatcher.IncludeSubdirectories = true;
                // Writes, file names and directory names are watched, so creations, deletions and
                // renames raise events as well.
                _fileSystemWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName;
                _fileSystemWatcher.Created += (object sender, FileSystemEventArgs args) =>
                                              {
                                                  UpdateItems();
                                              };
                _fileSystemWatcher.Changed += (object sender, FileSystemEventArgs args) =>
                                              {
                                                  UpdateItems();
                                              };
                _fileSystemWatcher.Deleted += (object sender, FileSystemEventArgs args) =>
                                              {
                                                  UpdateItems();
                                              };
                _fileSystemWatcher.Renamed += (object sender, RenamedEventArgs args) =>
                                              {
                                                  UpdateItems();
                                              };
                // Turned on only after all four handlers are attached, so no event arrives before
                // a handler exists.
                _fileSystemWatcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                // ShowErrorAsync is not awaited, so the method goes on to base.InitializeAsync
                // while the message is shown.
                Log.Error(e);
                _messageService.ShowErrorAsync(e.Flatten(), "Data Access Error");
            }

            return base.InitializeAsync();
        }

        /// <summary>
        /// Only the single-selection properties re-evaluate their commands here; changes inside the
        /// selection collections raise nothing in this method.
        /// </summary>
        protected override void OnPropertyChanged(AdvancedPropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SelectedUnstagedEntry))
            {
                StageSelectedUnstagedCommand.RaiseCanExecuteChanged();
            }

            if (e.PropertyName == nameof(SelectedStagedEntry))
            {
                UnstageSelectedStagedCommand.RaiseCanExecuteChanged();
            }

            base.OnPropertyChanged(e);
        }

        /// <summary>
        /// Runs on a thread pool thread and stages the entries in SelectedUnstagedEntries through
        /// the TFS session, with a wait indicator shown meanwhile.
        /// </summary>
        public async Task StageSelectedUnstagedAsync()
        {
            await Task.Run(() =>
                           {
                               try
                               {
                                   // Push is balanced by a Pop on both the success path and the
                                   // catch path, and Hide in finally clears the indicator in
                                   // either case.
                                   _pleaseWaitService.Push();

                                   // The watcher stays off while Stage works, so file changes made
                                   // during the operation raise no watcher events; finally turns
                                   // it back on.
                                   if (_fileSystemWatcher != null)
                                   {
                                       _fileSystemWatcher.EnableRaisingEvents = false;
                                   }

                                   // The "as" cast yields null for any session that is not a
                                   // TfsVersionControlSession, and nothing is staged then.
                                   var versionControlSession = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession as TfsVersionControlSession;

                                   if (versionControlSession != null)
                                   {
                                       // ToArray takes a snapshot of the selection, so later
                                       // changes to the collection do not affect the call to
                                       // Stage.
                                       var entriesToProcess = SelectedUnstagedEntries.OfType<VersionControlStatusEntry>().ToArray();

                                       if (entriesToProcess.Length > 0)
                                       {
                                           // This method does not call UpdateItems, so the lists
                                           // change only when a later watcher event or
                                           // VersionControlEvent triggers a rebuild.
                                           versionControlSession.Stage(entriesToProcess);
                                       }
                                   }

                                   _pleaseWaitService.Pop();
                               }
                               catch (Exception exception)
                               {
                                   _pleaseWaitService.Pop();

                                   // Errors are logged only; no message is shown to the user.
                                   Log.Error(exception, "VersionControlTfsOutgoingViewModel StageSelectedUnstagedAsync Error");
                               }
                               finally
                               {
                                   _pleaseWaitService.Hide();

                                   if (_fileSystemWatcher != null)
                                   {
                                       _fileSystemWatcher.EnableRaisingEvents = true;
                                   }
                               }
                           });
        }

        /// <summary>
        /// Needs at least one unstaged entry and a current task tracking session.
        /// </summary>
        private bool CanStageAllUnstaged()
        {
            return UnstagedEntries.Count > 0 && _taskTrackingSessionService?.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null;
        }

        /// <summary>
        /// Same flow as StageSelectedUnstagedAsync, but it stages every entry in UnstagedEntries.
        /// </summary>
        public async Task StageAllUnstagedAsync()
        {
            await Task.Run(() =>
                           {
                               try
                               {
                                   _pleaseWaitService.Push();

                                   _fileSystemWatcher.EnableRaisingEvents = false;

                                   var versionControlSession = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession as TfsVersionControlSession;

                                   if (versionControlSession != null)
                                   {
                                       // A snapshot of the whole list at this moment, passed to
                                       // Stage in one call.
                                       var allUnstaged = UnstagedEntries.ToArray();

                                       if (allUnstaged.Length > 0)
                                       {
                                           versionControlSession.Stage(allUnstaged);
                                       }
                                   }

                                   _pleaseWaitService.Pop();
                               }
                               catch (Exception exception)
                               {
                                   _pleaseWaitService.Pop();

                                   Log.Error(exception, "VersionControlTfsOutgoingViewModel StageAllUnstagedAsync Error");
                               }
                               finally
                               {
                                   _pleaseWaitService.Hide();

                                   if (_fileSystemWatcher != null)
                                   {
                                       _fileSystemWatcher.EnableRaisingEvents = true;
                                   }
                               }
                           });
        }

        /// <summary>
        /// Either a single selected entry or a non-empty multi-selection enables the command,
        /// together with a current task tracking session.
        /// </summary>
        private bool CanStageSelectedUnstaged()
        {
            return (SelectedUnstagedEntry != null || SelectedUnstagedEntries.Count > 0) && _taskTrackingSessionService?.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null;
        }

        /// <summary>
        /// Mirrors StageSelectedUnstagedAsync, calling UnStage on the selected staged entries.
        /// </summary>
        public async Task UnstageSelectedStagedAsync()
        {
            await Task.Run(() =>
                           {
                               try
                               {
                                   _pleaseWaitService.Push();

                                   _fileSystemWatcher.EnableRaisingEvents = false;

                                   var versionControlSession = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession as TfsVersionControlSession;

                                   if (versionControlSession != null)
                                   {
                                       // OfType drops any selected object that is not a
                                       // VersionControlStatusEntry, and ToArray takes a snapshot.
                                       var entriesToProcess = SelectedStagedEntries.OfType<VersionControlStatusEntry>().ToArray();

                                       if (entriesToProcess.Length > 0)
                                       {
                                           versionControlSession.UnStage(entriesToProcess);
                                       }
                                   }

                                   _pleaseWaitService.Pop();
                               }
                               catch (Exception exception)
                               {
                                   _pleaseWaitService.Pop();

                                   Log.Error(exception, "VersionControlTfsOutgoingViewModel UnstageSelectedStagedAsync Error");
                               }
                               finally
                               {
                                   _pleaseWaitService.Hide();

                                   if (_fileSystemWatcher != null)
                                   {
                                       _fileSystemWatcher.EnableRaisingEvents = true;
                                   }
                               }
                           });
        }

        /// <summary>
        /// Needs at least one staged entry and a current task tracking session.
        /// </summary>
        private bool CanUnstageAllStaged()
        {
            return StagedEntries.Count > 0 && _taskTrackingSessionService?.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null;
        }

        /// <summary>
        /// Mirrors StageAllUnstagedAsync, calling UnStage on a snapshot of every staged entry.
        /// </summary>
        public async Task UnstageAllStagedAsync()
        {
            await Task.Run(() =>
                           {
                               try
                               {
                                   _pleaseWaitService.Push();

                                   _fileSystemWatcher.EnableRaisingEvents = false;

                                   var versionControlSession = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession as TfsVersionControlSession;

                                   if (versionControlSession != null)
                                   {
                                       var allStaged = StagedEntries.ToArray();

                                       if (allStaged.Length > 0)
                                       {
                                           versionControlSession.UnStage(allStaged);
                                       }
                                   }

                                   _pleaseWaitService.Pop();
                               }
                               catch (Exception exception)
                               {
                                   _pleaseWaitService.Pop();

                                   Log.Error(exception, "VersionControlTfsOutgoingViewModel UnstageAllStagedAsync Error");
                               }
                               finally
                               {
                                   _pleaseWaitService.Hide();

                                   if (_fileSystemWatcher != null)
                                   {
                                       _fileSystemWatcher.EnableRaisingEvents = true;
                                   }
                               }
                           });
        }

        /// <summary>
        /// Uses the same condition as CanUnstageAllStaged: staged entries exist and a task tracking
        /// session is current.
        /// </summary>
        private bool CanCommitAllStaged()
        {
            return StagedEntries.Count > 0 && _taskTrackingSessionService?.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null;
        }

        /// <summary>
        /// Opens the check-in dialog; the dialog view model receives an empty
        /// List&lt;IVersionedItem&gt; as its construction argument, and the staged entries are not
        /// passed from here.
        /// </summary>
        public async Task CommitAllStagedAsync()
        {
            try
            {
                var message = new List<IVersionedItem>();
                var viewModel = _viewModelFactory.CreateViewModel<VersionControlTfsCheckInViewModel>(message);
                await _uiVisualizerService.ShowDialogAsync(viewModel);
            }
            catch (Exception ex)
            {
                Log.Error(ex);

                // The error is shown through the dispatcher at Normal priority; awaiting
                // BeginInvoke waits until the action has run, but not for the ShowErrorAsync task
                // it starts.
                await DispatcherHelper.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => MessageService.ShowErrorAsync(ex)));
            }
        }

        /// <summary>
        /// Lets the user edit the task id of the selected commit in a dialog and writes it back
        /// when the dialog is confirmed.
        /// </summary>
        private async Task ChangeSelectedCommitTaskIdAsync()
        {
            try
            {
                var commit = SelectedCommittedEntry;

                // Returns quietly when no commit is selected or its id is null, empty or
                // whitespace.
                if (commit == null || string.IsNullOrWhiteSpace(commit.CommitId))
                {
                    return;
                }

                var viewModel = _viewModelFactory.CreateViewModel<VersionControlChangeTaskIdViewModel>(commit);

                var result = await _uiVisualizerService.ShowDialogAsync(viewModel);

                // Only a true dialog result applies the new id; any other result leaves the commit
                // unchanged.
                if (result.Value)
                {
                    commit.TaskId = viewModel.TaskId;

                    // The change is handed on only for a GitVersionControlSession, read from the
                    // service's CurrentVersionControlSession; for other sessions only the
                    // in-memory entry changes.
                    if (_versionControlSessionService.CurrentVersionControlSession is GitVersionControlSession session)
                    {
                        session.UpdateCommitEntry(commit);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);

                await DispatcherHelper.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => MessageService.ShowErrorAsync(ex)));
            }
        }

        private bool CanChangeSelectedCommitTaskId()
        {
            // Needs a selected commit and a current task tracking session.
            return SelectedCommittedEntry != null && _taskTrackingSessionService?.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null;
        }

        private bool CanUnstageSelectedStaged()
        {
            // Same pattern as CanStageSelectedUnstaged, applied to the staged selection.
            return (SelectedStagedEntry != null || SelectedStagedEntries.Count > 0) && _taskTrackingSessionService?.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null;
        }

        /// <summary>
        /// Returning false for every name keeps IsDirty unaffected by any property change on this
        /// document.
        /// </summary>
        protected override bool ShouldPropertyChangeUpdateIsDirty(string propertyName)
        {
            return false;
        }

        /// <summary>
        /// Needs a selected staged entry and a task tracking session, and excludes entries whose
        /// status is Added.
        /// </summary>
        private bool CanShowStagedDiff()
        {
            return SelectedStagedEntry != null && _taskTrackingSessionService?.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null &&
                   SelectedStagedEntry.FileStatus != VersionControlFileStatus.Added;
        }

        /// <summary>
        /// Asks the TFS session for the diff of the selected staged file and opens it as a document
        /// named after the file path.
        /// </summary>
        private async Task ShowStagedDiffAsync()
        {
            var entry = SelectedStagedEntry;

            // The selection is read once into a local variable, so a change during the awaits does
            // not swap the entry.
            if (entry == null)
            {
                return;
            }

            if (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession is TfsVersionControlSession versionControlSession)
            {
                string diff;

                try
                {
                    diff = await versionControlSession.Diff(entry.FilePath, true);

                    var diffDocument = new DiffDocument { Content = diff,Name = entry.FilePath };

                    // Opening the document goes through the dispatcher so the workspace is changed
                    // on the UI thread.
                    await DispatcherHelper.CurrentDispatcher.BeginInvoke(() => _workspaceViewModel.OpenDiffDocument(diffDocument));
                }
                catch (Exception ex)
                {
                    // Errors are shown to the user but not logged, unlike the other commands.
                    await DispatcherHelper.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => MessageService.ShowErrorAsync(ex)));
                }
            }
        }
        /// <summary>
        /// True when the selection is not empty, no selected entry is staged, and no FilePath
        /// equals ".tfignore" exactly; the comparison is ordinal on the whole path, so
        /// "src/.tfignore" still passes.
        /// </summary>
        private bool CanAddToIgnore()
        {
            return SelectedUnstagedEntries.Count > 0 && SelectedUnstagedEntries.OfType<VersionControlStatusEntry>().All(u => !u.IsStaged && !u.FilePath.Equals(".tfignore"));
        }

        /// <summary>
        /// Rebuilds both lists from the session's pending changes under the lock; when the current
        /// session is not a TfsVersionControlSession, the lists keep their old contents and no
        /// command is refreshed.
        /// </summary>
        private void UpdateItems()
        {
            lock (_updateItemsLock)
            if (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession is TfsVersionControlSession tfsVersionControlSession)
            {
                var pendingChanges = tfsVersionControlSession.GetPendingChanges(Array.Empty<string>());

                // With notifications suspended, each bound view gets the change once when its
                // using block ends instead of once per Clear and Add.
                using (UnstagedEntries.SuspendChangeNotifications())
                {
                    UnstagedEntries.Clear();

                    using (StagedEntries.SuspendChangeNotifications())
                    {
                        StagedEntries.Clear();

                        // Each pending change is copied into a new VersionControlStatusEntry and
                        // sorted by IsStaged: three pending changes with one staged give one
                        // staged and two unstaged entries.
                        foreach (var entry in pendingChanges)
                        {
                            if (entry.IsStaged)
                            {
                                StagedEntries.Add(new VersionControlStatusEntry(entry.FilePath)
                                                      {
                                                          FileStatus = entry.FileStatus,
                                                          IsStaged = entry.IsStaged,
                                                          ChangeKind = entry.ChangeKind
                                                      });
                            }
                            else
                            {
                                UnstagedEntries.Add(new VersionControlStatusEntry(entry.FilePath)
                                                        {
                                                            FileStatus = entry.FileStatus,
                                                            IsStaged = entry.IsStaged,
                                                            ChangeKind = entry.ChangeKind
                                                        });
                            }
                        }
                    }
                }

                // The Count values and selections may have changed, so these five commands
                // re-evaluate CanExecute.
                StageAllUnstagedCommand.RaiseCanExecuteChanged();
                UnstageAllStagedCommand.RaiseCanExecuteChanged();
                StageSelectedUnstagedCommand.RaiseCanExecuteChanged();
                UnstageSelectedStagedCommand.RaiseCanExecuteChanged();
                CommitAllStagedCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Fills WorkItemDescription for the current WorkItem from the recently used tasks; when no
        /// description is found and the session is TFS, it records the work item and brings
        /// RecentWorkItems in line with the service.
        /// </summary>
        private void FindWorkItem()
        {
            try
            {
                _pleaseWaitService.Push();

                // A null or whitespace WorkItem does nothing beyond the Push and Pop of the wait
                // indicator.
                if (!string.IsNullOrWhiteSpace(WorkItem))
                {
                    var recentWorkItem = _recentlyUsedTasksService.Items.FirstOrDefault(i => i.Key.Equals(WorkItem));

                    if (recentWorkItem != null && recentWorkItem.Value != null)
                    {
                        WorkItemDescription = recentWorkItem.Value;
                    }
                    else
                    {
                        WorkItemDescription = string.Empty;
                    }

                    // Only a work item without a known description goes on to be recorded.
                    if (string.IsNullOrWhiteSpace(WorkItemDescription))
                    {
                        try
                        {
                            var versionControlSession = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;

                            if (versionControlSession == null || !VersionControlSystem.Tfs.Equals(versionControlSession.VersionControlSystem))
                            {
                                // This return still runs the outer finally, so the Pop happens.
                                return;
                            }

                            // The item is recorded with the current time and its description,
                            // which is empty at this point.
                            _recentlyUsedTasksService.AddItem(new RecentlyUsedItem(WorkItem, WorkItemDescription, DateTime.Now));

                            if (!RecentWorkItems.Contains(WorkItem))
                            {
                                RecentWorkItems.Add(WorkItem);
                            }

                            // Works over a ToList copy because removing from an
                            // ObservableCollection while enumerating it throws
                            // InvalidOperationException; any key the service no longer has is
                            // removed.
                            foreach (var item in RecentWorkItems.ToList())
                            {
                                if (!_recentlyUsedTasksService.Items.Any(i => i.Key.Equals(item)))
                                {
                                    RecentWorkItems.Remove(item);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures in recording are shown as warnings and not awaited, while
                            // failures in the outer block are shown as errors.
                            _messageService.ShowWarningAsync(ex.Flatten(), "Find Work Item");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _messageService.ShowErrorAsync(ex.Flatten(), "Find Work Item");
            }
            finally
            {
                _pleaseWaitService.Pop();
            }
        }

        /// <summary>
        /// Stops and disposes the watcher and unsubscribes from the event aggregator; any exception
        /// is swallowed so base.CloseAsync always runs.
        /// </summary>
        protected override Task CloseAsync()
        {
            try
            {
                if (_fileSystemWatcher != null)
                {
                    // Events are turned off before Dispose, so no handler starts a new UpdateItems
                    // while the watcher is being torn down.
                    _fileSystemWatcher.EnableRaisingEvents = false;
                    _fileSystemWatcher.Dispose();
                }

                _eventAggregatorService.Unsubscribe(this);
            }
            catch (Exception)
            {
            }

            return base.CloseAsync();
        }

        private void RaiseCanExecuteChanged()
        {
        }

        /// <summary>
        /// Every VersionControlEvent, whatever it contains, triggers a full rebuild on the thread
        /// that published it.
        /// </summary>
        public void Handle(VersionControlEvent message)
        {
            UpdateItems();
        }
    }
}
