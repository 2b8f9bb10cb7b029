/*
 * A Catel view model for a TFS check-in dialog. On initialization it fills ItemCollection with the
 * staged pending changes of the current TFS session and pre-checks the entries that match the
 * versioned items it was opened for. CommitCommand is enabled only while a comment is entered and
 * at least one entry is checked. Running it looks up the task if needed, validates the task id,
 * sets MessageResult to OK and saves. Saving records the task in the recent-task lists and commits
 * the checked entries through TaskHelper.RunAndWaitAsync. The view model subscribes to the event
 * aggregator in its constructor, rebuilds the list on each VersionControlEvent and unsubscribes
 * when closed.
 */
namespace EldeTia.UI.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Catel;
    using Catel.Collections;
    using Catel.Data;
    using Catel.Logging;
    using Catel.MVVM;
    using Catel.Services;
    using Catel.Threading;
    using Core.EventAggregator;
    using Core.Services.Interfaces;
    using Foundation.TaskTracking;
    using Foundation.VersionControl;
    using Foundation.VersionControl.Interfaces;
    using Models;
    using Services.Interfaces;
    using TeamFoundation;
    using Wpf.Core.Models;

    /// <summary>
    /// Implements IHandle&lt;VersionControlEvent&gt; so that the event aggregator can deliver
    /// version-control events to Handle once the constructor has subscribed this instance.
    /// </summary>
    public sealed class VersionControlTfsCheckInViewModel : ViewModelBase
        , IHandle<VersionControlEvent>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(VersionControlTfsCheckInViewModel));

        public static readonly PropertyData CheckUncheckAllProperty = RegisterProperty(nameof(CheckUncheckAll)
                                                                                     , typeof(bool)
                                                                                     , null);

        public static readonly PropertyData TaskIdProperty = RegisterProperty(nameof(TaskId)
                                                                            , typeof(string)
                                                                            , null);

        public static readonly PropertyData CommentProperty = RegisterProperty(nameof(Comment)
                                                                             , typeof(string)
                                                                             , null);

        /// <summary>
        /// Each entry is wrapped in a DynamicProxy so that IsSelected can be set by name through
        /// SetProperty, and so that its PropertyChanged event can drive CommitCommand.
        /// </summary>
        public static readonly PropertyData ItemCollectionProperty = RegisterProperty(nameof(ItemCollection)
                                                                                    , typeof(FastObservableCollection<DynamicProxy<VersionControlStatusEntry>>)
                                                                                    , null);

        public static readonly PropertyData TaskDescriptionProperty = RegisterProperty(nameof(TaskDescription)
                                                                                     , typeof(string)
                                                                                     , null);

        public static readonly PropertyData RecentTasksProperty = RegisterProperty(nameof(RecentTasks)
                                                                                 , typeof(ObservableCollection<string>)
                                                                                 , null);

        public static readonly PropertyData SelectedStagedEntryProperty = RegisterProperty(nameof(SelectedStagedEntry)
                                                                                         , typeof(DynamicProxy<VersionControlStatusEntry>)
                                                                                         , null);

        private readonly List<string> _validatedTasks = new List<string>();

        /// <summary>
        /// The items the dialog was opened for; may be null, in which case UpdateItems pre-checks
        /// nothing.
        /// </summary>
        private readonly List<IVersionedItem> _contextVersionedItems;

        private readonly ITaskTrackingSessionService _taskTrackingSessionService;

        private readonly IMessageService _messageService;

        private readonly IEventAggregatorService _eventAggregatorService;

        private readonly IPleaseWaitService _pleaseWaitService;

        private readonly IRecentlyUsedTasksService _recentlyUsedTasksService;

        /// <summary>
        /// Stays at its default until CommitAsync sets OK or OnCancelExecuteAsync sets Cancel;
        /// callers read it through MessageResult.
        /// </summary>
        private MessageResult _result;

        private readonly IVersionControlSessionService _versionControlSessionService;

        private readonly IWorkspaceService _workspaceService;

        /// <summary>
        /// Read once in the constructor; it stays false if that lookup fails, and then
        /// ValidateFields adds no task-id errors.
        /// </summary>
        private readonly bool _requireTaskId;

        public VersionControlTfsCheckInViewModel(List<IVersionedItem> versionedItems
                                               , IVersionControlSessionService versionControlSessionService
                                               , ITaskTrackingSessionService taskTrackingSessionService
                                               , IMessageService messageService
                                               , IPleaseWaitService pleaseWaitService
                                               , IRecentlyUsedTasksService recentlyUsedTasksService
                                               , IWorkspaceService workspaceService
                                               , IEventAggregatorService eventAggregatorService)
        {
            // versionedItems is deliberately not checked, because a null list is handled in
            // UpdateItems.
            Argument.IsNotNull(nameof(versionControlSessionService), versionControlSessionService);
            Argument.IsNotNull(nameof(taskTrackingSessionService), taskTrackingSessionService);
            Argument.IsNotNull(nameof(messageService), messageService);
            Argument.IsNotNull(nameof(pleaseWaitService), pleaseWaitService);
            Argument.IsNotNull(nameof(recentlyUsedTasksService), recentlyUsedTasksService);
            Argument.IsNotNull(nameof(workspaceService), workspaceService);
            Argument.IsNotNull(nameof(eventAggregatorService), eventAggregatorService);

            ItemCollection = new FastObservableCollection<DynamicProxy<VersionControlStatusEntry>>();
            SelectedStagedEntries = new Collection<object>();

            _contextVersionedItems = versionedItems;
            _versionControlSessionService = versionControlSessionService;
            _taskTrackingSessionService = taskTrackingSessionService;
            _messageService = messageService;
            _pleaseWaitService = pleaseWaitService;
            _recentlyUsedTasksService = recentlyUsedTasksService;
            _workspaceService = workspaceService;
            _eventAggregatorService = eventAggregatorService;

            // Any exception along the workspace property chain is swallowed, so a missing
            // workspace or context simply means no task id is required.
            try
            {
                _requireTaskId = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.WorkspaceContext.RequireTaskIdOnCommit;
            }
            catch (Exception)
            {
            }

            // TaskIdRegex is a get-only property, so it can be set only here; it stays null when
            // there is no session or the pattern is blank.
            if (_taskTrackingSessionService.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null
                && !string.IsNullOrWhiteSpace(_taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskIdRegEx))
            {
                TaskIdRegex = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskIdRegEx;
            }

            // CanCheckIn is re-evaluated when Comment changes and when any entry raises
            // PropertyChanged (see UpdateItems).
            CommitCommand = new TaskCommand(async () => await CommitAsync(), CanCheckIn);

            CancelCommand = new Command(OnCancelExecuteAsync);

            RecentTasks = new ObservableCollection<string>();

            Title = "Commit";

            // Seeds the dropdown with the keys of the recently used items, in the order the
            // service returns them.
            foreach (var task in _recentlyUsedTasksService.Items)
            {
                RecentTasks.Add(task.Key);
            }

            FindTaskCommand = new TaskCommand(FindTask);

            // Without a task tracking session, SupportsTasks and CanSearchTasks stay false and the
            // label falls back to "Task Id".
            if (_taskTrackingSessionService.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null)
            {
                SupportsTasks = true;
                CanSearchTasks = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.CanSearchTasks;
                TaskTrackingLabel = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskTrackingLabel;
            }

            if (string.IsNullOrWhiteSpace(TaskTrackingLabel))
            {
                TaskTrackingLabel = "Task Id";
            }

            // Paired with the Unsubscribe in OnClosedAsync, so events reach this instance only
            // while the dialog is open.
            _eventAggregatorService.Subscribe(this);
        }

        public string TaskTrackingLabel { get; }

        public string TaskIdRegex { get; }

        public bool SupportsTasks { get; }

        public bool CanSearchTasks { get; }

        public MessageResult MessageResult => _result;

        public ICatelCommand FindTaskCommand { get; }

        public ICatelCommand CancelCommand { get; }

        public ICatelCommand CommitCommand { get; }

        /// <summary>
        /// Setting the value overwrites IsSelected on every entry, so any selection made entry by
        /// entry is lost.
        /// </summary>
        public bool CheckUncheckAll
        {
            get { return GetValue<bool>(CheckUncheckAllProperty); }
            set
            {
                SetValue(CheckUncheckAllProperty, value);

                using (ItemCollection.SuspendChangeNotifications())
                {
                    foreach (var item in ItemCollection)
                    {
                        item.SetProperty("IsSelected", value);
                    }
                }
            }
        }

        /// <summary>
        /// When the id is non-empty, the setter looks up its description among the recently used
        /// items by an exact, case-sensitive key match. An unknown id, or one stored without a
        /// description, clears TaskDescription. Clearing the id itself leaves the previous
        /// description in place.
        /// </summary>
        public string TaskId
        {
            get { return GetValue<string>(TaskIdProperty); }
            set
            {
                SetValue(TaskIdProperty, value);

                if (!string.IsNullOrEmpty(TaskId))
                {
                    var task = _recentlyUsedTasksService.Items.FirstOrDefault(i => i.Key.Equals(value));
                    if (task?.Value != null)
                    {
                        TaskDescription = task.Value;
                    }
                    else
                    {
                        // An empty description is what later makes CommitAsync call FindTask when
                        // a task id is required.
                        TaskDescription = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// CanCheckIn depends on Comment, so every edit refreshes whether Commit is enabled.
        /// </summary>
        public string Comment
        {
            get { return GetValue<string>(CommentProperty); }
            set
            {
                SetValue(CommentProperty, value);

                CommitCommand.RaiseCanExecuteChanged();
            }
        }

        public FastObservableCollection<DynamicProxy<VersionControlStatusEntry>> ItemCollection
        {
            get { return GetValue<FastObservableCollection<DynamicProxy<VersionControlStatusEntry>>>(ItemCollectionProperty); }
            set { SetValue(ItemCollectionProperty, value); }
        }

        public string TaskDescription
        {
            get { return GetValue<string>(TaskDescriptionProperty); }
            set { SetValue(TaskDescriptionProperty, value); }
        }

        public ObservableCollection<string> RecentTasks
        {
            get { return GetValue<ObservableCollection<string>>(RecentTasksProperty); }
            set { SetValue(RecentTasksProperty, value); }
        }

        public Collection<object> SelectedStagedEntries { get; set; }

        public DynamicProxy<VersionControlStatusEntry> SelectedStagedEntry
        {
            get { return GetValue<DynamicProxy<VersionControlStatusEntry>>(SelectedStagedEntryProperty); }
            set { SetValue(SelectedStagedEntryProperty, value); }
        }

        /// <summary>
        /// Loads the entries, then checks all of them if none was pre-checked. For example, opened
        /// with no versioned items, every staged change is checked. Opened for one staged file,
        /// only that file is checked.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            UpdateItems();

            if (!ItemCollection.Any(a => a.ProxiedObject.IsSelected))
            {
                CheckUncheckAll = true;
            }

            await base.InitializeAsync();
        }

        /// <summary>
        /// Acts only when the current session is a TfsVersionControlSession; otherwise the list is
        /// left as it is. The list is cleared and rebuilt from new entries whose selection comes
        /// only from the context items, so a rebuild discards checks the user made by hand.
        /// </summary>
        private void UpdateItems()
        {
            if (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession is TfsVersionControlSession tfsVersionControlSession)
            {
                var pendingChanges = tfsVersionControlSession.GetPendingChanges();

                using (ItemCollection.SuspendChangeNotifications())
                {
                    ItemCollection.Clear();

                    foreach (var pendingChange in pendingChanges)
                    {
                        // Only staged pending changes are offered for commit; all other changes
                        // are skipped.
                        if (pendingChange.IsStaged)
                        {
                            var item = new DynamicProxy<VersionControlStatusEntry>(new VersionControlStatusEntry(pendingChange.FilePath) { FileStatus = pendingChange.FileStatus });
                            // Checking or unchecking an entry raises PropertyChanged, which
                            // re-evaluates whether Commit is enabled.
                            item.PropertyChanged += (a, b) => { CommitCommand.RaiseCanExecuteChanged(); };
                            // A pure suffix match on the path. For example, a VersionControlPath
                            // of "$/P/src/a.cs" pre-checks a pending change whose FilePath is
                            // "src/a.cs".
                            if (_contextVersionedItems != null && _contextVersionedItems.Any(a => a.VersionControlPath.EndsWith(pendingChange.FilePath)))
                            {
                                item.ProxiedObject.IsSelected = true;
                            }

                            ItemCollection.Add(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only with a non-whitespace comment and at least one checked entry; a blank comment
        /// disables Commit whatever is checked.
        /// </summary>
        private bool CanCheckIn()
        {
            if (!string.IsNullOrWhiteSpace(Comment))
            {
                return ItemCollection.Any(w => w.ProxiedObject.IsSelected);
            }

            return false;
        }

        /// <summary>
        /// When a task id is required and one is entered but has no known description, FindTask
        /// runs first. Unless that lookup throws, it adds the id to RecentTasks so that
        /// ValidateFields accepts it. Validation errors stop here and leave the dialog open.
        /// Otherwise the result is set to OK before Catel's save-and-close runs SaveAsync.
        /// </summary>
        private async Task CommitAsync()
        {
            if (_requireTaskId
             && !string.IsNullOrWhiteSpace(TaskId)
             && string.IsNullOrWhiteSpace(TaskDescription))
            {
                await FindTask();
            }

            Validate(true);

            if (HasErrors)
            {
                return;
            }

            _result = MessageResult.OK;

            await this.SaveAndCloseViewModelAsync();
        }

        /// <summary>
        /// Declared async void because Command takes a plain action. The result is set to Cancel
        /// before closing so that the caller can read it afterwards.
        /// </summary>
        private async void OnCancelExecuteAsync()
        {
            _result = MessageResult.Cancel;

            await CloseViewModelAsync(true);
        }

        /// <summary>
        /// Clearing and unsubscribing here stops later VersionControlEvents from rebuilding the
        /// list of a closed dialog.
        /// </summary>
        protected override async Task OnClosedAsync(bool? result)
        {
            ItemCollection.Clear();

            _eventAggregatorService.Unsubscribe(this);

            await base.OnClosedAsync(result);
        }

        /// <summary>
        /// Returns true without doing anything when there is no session or no current workspace.
        /// When tasks cannot be searched, the entered id is recorded here, because FindTask has not
        /// already stored it.
        /// </summary>
        protected override async Task<bool> SaveAsync()
        {
            var vcs = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
            var workspace = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;

            if (vcs is not null && workspace is not null)
            {
                if (!CanSearchTasks)
                {
                    try
                    {
                        // RecentlyUsedItem receives an empty string rather than a null
                        // description.
                        TaskDescription ??= string.Empty;

                        _recentlyUsedTasksService.AddItem(new RecentlyUsedItem(TaskId, TaskDescription, DateTime.Now));

                        if (!RecentTasks.Contains(TaskId))
                        {
                            RecentTasks.Add(TaskId);
                        }

                        // Iterates over a copy because removing items from the
                        // ObservableCollection while enumerating it would throw. Any id the
                        // service no longer holds is dropped, which keeps the dropdown in line
                        // with the service.
                        foreach (var item in RecentTasks.ToList())
                        {
                            if (!_recentlyUsedTasksService.Items.Any(i => i.Key.Equals(item)))
                            {
                                RecentTasks.Remove(item);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure to update the recent-task lists is only logged and does not
                        // stop the commit.
                        Log.Warning(ex, "Failed to update recently used " + TaskTrackingLabel + "s.");
                    }
                }

                // Both values are written inside the lambda and read only after RunAndWaitAsync
                // has completed.
                var commitId = string.Empty;
                var error = string.Empty;

                var items = ItemCollection.Where(w => w.ProxiedObject.IsSelected).Select(s => s.ProxiedObject).ToList();

                if (items.Count > 0)
                {
                    // Push shows the busy indicator; Pop runs on both the success and error paths,
                    // and finally always calls Hide. For a session that is not a
                    // TfsVersionControlSession, commitId stays empty and neither message is shown.
                    await TaskHelper.RunAndWaitAsync([
                        () =>
                        {
                            try
                            {
                                _pleaseWaitService.Push();

                                if (vcs is TfsVersionControlSession tfsVersionControlSession)
                                {
                                    commitId = tfsVersionControlSession.Commit(items, Comment, TaskId);
                                }

                                _pleaseWaitService.Pop();
                            }
                            catch (Exception ex)
                            {
                                _pleaseWaitService.Pop();
                                Log.Error(ex);
                                // Flatten turns the exception into the text shown in the error
                                // dialog after the background work finishes.
                                error = ex.Flatten();
                            }
                            finally
                            {
                                _pleaseWaitService.Hide();
                            }
                        }
                    ]);
                }
                
                // SaveAsync still returns true after a failed commit, so the dialog closes with
                // MessageResult already set to OK.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    await _messageService.ShowErrorAsync(error, "Commit Error");
                }

                // A non-empty changeset id is the only sign of success, and the id is included in
                // the message.
                if (!string.IsNullOrWhiteSpace(commitId))
                {
                    var sb = new StringBuilder();
                    sb.Append("Committed ChangeSet '" + commitId + "'");
                    sb.Append(Environment.NewLine);
                    sb.Append("Commits have been pushed to the remote repository.");

                    await _messageService.ShowInformationAsync(sb.ToString(), "Commit Successful");

                    _pleaseWaitService.Hide();
                }
            }

            return true;
        }

        /// <summary>
        /// Skipped entirely while HideValidationResults is set. A required id that is blank gives
        /// "&lt;label&gt; is required". Otherwise the id must appear in _validatedTasks or
        /// RecentTasks: with the label "Work Item" and id "123" in neither, the error is "Invalid
        /// Work Item". TaskIdRegex is not checked here.
        /// </summary>
        protected override void ValidateFields(List<IFieldValidationResult> validationResults)
        {
            if (HideValidationResults) return;

            if (_requireTaskId)
            {
                if (string.IsNullOrWhiteSpace(TaskId))
                {
                    validationResults.Add(FieldValidationResult.CreateError(TaskIdProperty, TaskTrackingLabel + " is required"));
                }
                else if (!_validatedTasks.Contains(TaskId) && !RecentTasks.Contains(TaskId))
                {
                    validationResults.Add(FieldValidationResult.CreateError(TaskIdProperty, "Invalid " + TaskTrackingLabel));
                }
            }
        }

        /// <summary>
        /// Does nothing for a blank id. Returning early when there is no session still passes
        /// through finally, which calls Hide. The description comes from the session and is then
        /// recorded, and RecentTasks is synced just as in SaveAsync. Any exception is shown with
        /// the task tracking label in the title.
        /// </summary>
        private async Task FindTask()
        {
            if (string.IsNullOrWhiteSpace(TaskId))
            {
                return;
            }

            try
            {
                _pleaseWaitService.Push();

                var taskTrackingSession = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession;

                if (taskTrackingSession == null)
                {
                    return;
                }

                // Whatever the session returns becomes the description, even an empty one; the id
                // is recorded and added to RecentTasks regardless.
                TaskDescription = await taskTrackingSession.GetTaskDescription(TaskId);

                _recentlyUsedTasksService.AddItem(new RecentlyUsedItem(TaskId, TaskDescription, DateTime.Now));
                if (!RecentTasks.Contains(TaskId))
                {
                    RecentTasks.Add(TaskId);
                }

                foreach (var item in RecentTasks.ToList())
                {
                    if (!_recentlyUsedTasksService.Items.Any(i => i.Key.Equals(item)))
                    {
                        RecentTasks.Remove(item);
                    }
                }
            }
            catch (Exception ex)
            {
                _pleaseWaitService.Pop();

                await _messageService.ShowErrorAsync(ex.Flatten(), "Find " + TaskTrackingLabel);
            }
            finally
            {
                _pleaseWaitService.Hide();
            }
        }

        /// <summary>
        /// Every VersionControlEvent triggers a full rebuild, whatever its content, so selections
        /// return to the pre-checked context items.
        /// </summary>
        public void Handle(VersionControlEvent message)
        {
            UpdateItems();
        }
    }
}
