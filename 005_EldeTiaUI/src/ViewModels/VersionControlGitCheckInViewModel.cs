/*
 * Drives a commit dialog for a Git working copy. It lists the staged changes, lets the user
 * unstage some of them, and collects a commit message and a task id. It then commits, and can also
 * push. The constructor reads the workspace and task-tracking settings, and InitializeAsync loads
 * the staged entries. The commit commands check the task id first, then go through Catel's
 * save-and-close path, which runs SaveAsync. SaveAsync records the task as recently used, commits
 * and stores the link between the commit and its task. When a push was asked for, it also
 * associates the commit with the task tracker and pushes, soft-resetting the commit if that step
 * fails. Callers read the outcome from MessageResult: Yes for commit and push, OK for commit only,
 * Cancel for cancel.
 */
using EldeTia.Foundation.VersionControl.Interfaces;
using Catel;
using Catel.Data;
using Catel.MVVM;
using Catel.Services;
using Catel.Threading;
using EldeTia.Git;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Catel.Collections;
using EldeTia.Foundation.TaskTracking;
using Catel.Logging;
using EldeTia.Data.Model;
using EldeTia.Foundation.VersionControl;
using EldeTia.UI.Services.Interfaces;

namespace EldeTia.UI.ViewModels
{
    public sealed class VersionControlGitCheckInViewModel
        : ViewModelBase
    {
        #region Constants
        /// <summary>
        /// The log.
        /// </summary>
        private static readonly Catel.Logging.ILog Log = Catel.Logging.LogManager.GetLogger(typeof(VersionControlGitCheckInViewModel));
        #endregion

        #region Fields
        private readonly IVersionControlSessionService _versionControlSessionService;
        private readonly ITaskTrackingSessionService _taskTrackingSessionService;
        private readonly IMessageService _messageService;
        private readonly IPleaseWaitService _pleaseWaitService;
        private readonly IRecentlyUsedTasksService _recentlyUsedTasksService;
        private readonly IWorkspaceService _workspaceService;
        /// <summary>
        /// Dialog outcome, exposed through MessageResult. CommitAsync sets Yes when a push was
        /// requested and OK otherwise, and cancel sets Cancel. SaveAsync checks for Yes to decide
        /// whether to push.
        /// </summary>
        private MessageResult _result;

        /// <summary>
        /// Task ids whose description FindTask fetched without error in this dialog. ValidateFields
        /// accepts an id found here or in RecentTasks.
        /// </summary>
        private readonly List<string> _validatedTasks = new List<string>();
        /// <summary>
        /// Read from the workspace context in the constructor. It stays false if that lookup
        /// throws, which turns off the required-task checks in CommitAsync and ValidateFields.
        /// </summary>
        private readonly bool _requireTaskId;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="VersionControlGitCheckInViewModel" /> class.
        /// </summary>
        public VersionControlGitCheckInViewModel(IVersionControlSessionService versionControlSessionService, ITaskTrackingSessionService taskTrackingSessionService, IMessageService messageService, IPleaseWaitService pleaseWaitService, IRecentlyUsedTasksService recentlyUsedTasksService, IWorkspaceService workspaceService)
        {
            Argument.IsNotNull("versionControlSessionService", versionControlSessionService);
            Argument.IsNotNull("taskTrackingSessionService", taskTrackingSessionService);
            Argument.IsNotNull("messageService", messageService);
            Argument.IsNotNull("pleaseWaitService", pleaseWaitService);
            Argument.IsNotNull("recentlyUsedTasksService", recentlyUsedTasksService);
            Argument.IsNotNull("workspaceService", workspaceService);

            // CanCheckIn and UpdateItems both read this collection, so it must exist before
            // InitializeAsync runs or any command checks whether it can execute.
            ItemCollection = new FastObservableCollection<VersionControlStatusEntry>();

            // Holds whatever the view puts in its multi-selection. Only the
            // VersionControlStatusEntry items in it are unstaged.
            SelectedStagedEntries = new Collection<object>();

            _versionControlSessionService = versionControlSessionService;
            _taskTrackingSessionService = taskTrackingSessionService;
            _messageService = messageService;
            _pleaseWaitService = pleaseWaitService;
            _recentlyUsedTasksService = recentlyUsedTasksService;
            _workspaceService = workspaceService;

            try
            {
                // Any exception along this chain of lookups, such as a missing current workspace,
                // is swallowed and leaves _requireTaskId false.
                _requireTaskId = workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.WorkspaceContext.RequireTaskIdOnCommit;
            }
            catch (Exception)
            {

            }

            // TaskIdRegex is only set when a tracking session exists and supplies a non-blank
            // pattern; otherwise it stays null.
            if (_taskTrackingSessionService.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null && !string.IsNullOrWhiteSpace(_taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskIdRegEx))
            {
                TaskIdRegex = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskIdRegEx;
            }

            #region Commands
            // Both commit commands share CanCheckIn. They differ only in the push flag passed to
            // CommitAsync, which ends up in _result.
            CommitCommand = new TaskCommand(() => CommitAsync(), CanCheckIn);
            CommitAndPushCommand = new TaskCommand(() => CommitAsync(true), CanCheckIn);
            UnstageSelectedStagedCommand = new TaskCommand(UnstageSelectedStagedAsync, CanUnstageSelectedStaged);

            CancelCommand = new Command(OnCancelExecuteAsync);
            #endregion
            
            RecentTasks = new ObservableCollection<string>();
            Title = "Commit";
            #region Add recent tasks
            // Seeds the list with the keys of the service's recently used items. FindTask and
            // SaveAsync later keep this list in step with the service.
            foreach (var item in _recentlyUsedTasksService.Items)
            {
                RecentTasks.Add(item.Key);

            }
            #endregion

            FindTaskCommand = new TaskCommand(FindTask);

            // Without a current tracking session, SupportsTasks and CanSearchTasks stay false.
            // ValidateFields then never demands a task id, and SaveAsync records the id itself.
            if (_taskTrackingSessionService.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null)
            {
                SupportsTasks = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.CanAssociateCommit;
                // Searching also requires that commits can be associated at all.
                CanSearchTasks = SupportsTasks && taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.CanSearchTasks;
                TaskTrackingLabel = taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskTrackingLabel;
            }

            // Fallback label, used in validation messages, log text and dialog titles.
            if (string.IsNullOrWhiteSpace(TaskTrackingLabel))
            {
                TaskTrackingLabel = "Task Id";
            }
        }

        /// <summary>
        /// Initializes the view model and loads the staged changes.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            // The staged entries are loaded before the base initialization runs.
            await UpdateItems();
            await base.InitializeAsync();
        }
        /// <summary>
        /// Unstages the currently selected staged changes.
        /// </summary>
        public async Task UnstageSelectedStagedAsync()
        {
            // Unstaging only happens for Git sessions. For any other session nothing is unstaged,
            // but the list is still refreshed below.
            if (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession is GitVersionControlSession vcs)
            {
                var entries = SelectedStagedEntries.OfType<VersionControlStatusEntry>().ToArray();
                // A selection that is empty, or holds no status entries, skips the call.
                if (entries.Length != 0)
                {
                    await vcs.UnStage(entries);
                }
            }

            // Reloads from the repository so the list shows only what is still staged after the
            // unstage.
            await UpdateItems();
        }

        /// <summary>
        /// Updates the item collection.
        /// </summary>
        private async Task UpdateItems()
        {
            // For a non-Git session the collection is left as it was, not cleared.
            if (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession is GitVersionControlSession session)
            {
                // Change notifications are suspended while the list is cleared and refilled, so
                // the view is not told about each clear and add one by one.
                using (ItemCollection.SuspendChangeNotifications())
                {
                    ItemCollection.Clear();
                    await foreach (var item in session.GetPendingChanges(CancellationToken.None))
                    {
                        // Only entries marked staged are kept. An entry the list already contains,
                        // by its equality, is not added a second time.
                        if (item.IsStaged && !ItemCollection.Contains(item))
                        {
                            ItemCollection.Add(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether the unstage command can be executed.
        /// </summary>
        /// <returns><c>true</c> if this instance can unstage; otherwise, <c>false</c>.</returns>
        private bool CanUnstageSelectedStaged() => (SelectedStagedEntry != null || SelectedStagedEntries.Count > 0) && _versionControlSessionService?.VersionControlSessionModel?.CurrentVersionControlSession != null;

        /// <summary>
        /// Determines whether this instance [can check in].
        /// </summary>
        /// <returns><c>true</c> if this instance [can check in]; otherwise, <c>false</c>.</returns>
        private bool CanCheckIn() => !string.IsNullOrWhiteSpace(Comment) && ItemCollection.Any();




        /// <summary>
        /// Commits this instance.
        /// </summary>
        private async Task CommitAsync(bool push = false)
        {
            // Applies when a task id is required and one was typed but has no description yet, for
            // example an id typed by hand rather than picked from the recent list. FindTask looks
            // it up, which also marks it validated.
            if (_requireTaskId && !string.IsNullOrWhiteSpace(TaskId) && string.IsNullOrWhiteSpace(TaskDescription))
            {
                await FindTask();
            }

            // Forces ValidateFields to run now, so a missing or unknown task id blocks the commit
            // before anything is saved.
            Validate(true);

            if (HasErrors)
            {
                return;
            }

            // The push choice reaches SaveAsync through _result, since the save-and-close call
            // takes no arguments.
            _result = push ? MessageResult.Yes : MessageResult.OK;
            // Catel's save-and-close path runs SaveAsync.
            await this.SaveAndCloseViewModelAsync();
        }

        /// <summary>
        /// Called when the Cancel button has been clicked.
        /// </summary>
        private async void OnCancelExecuteAsync()
        {
            // Lets the code that opened the dialog tell a cancel apart from a commit through
            // MessageResult.
            _result = MessageResult.Cancel;
            await CloseViewModelAsync(true);
        }

        protected override async Task OnClosedAsync(bool? result)
        {
            // Drops the loaded entries once the dialog has closed.
            ItemCollection.Clear();
            await base.OnClosedAsync(result);
        }

        /// <summary>
        /// Saves the properties in the view model.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        protected override async Task<bool> SaveAsync()
        {
            // If either the version control session or the current workspace is missing, nothing
            // is committed and the method still returns true.
            var vcs = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
            var wvm = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;

            if (vcs != null && wvm != null)
            {
                #region Add recent tasks
                // When tasks can be searched, FindTask records the id as recently used. Otherwise
                // it is recorded here with whatever description is known.
                if (!CanSearchTasks)
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(TaskId))
                        {
                            // An unknown description is stored as an empty string.
                            TaskDescription ??= String.Empty;

                            _recentlyUsedTasksService.AddItem(new EldeTia.Wpf.Core.Models.RecentlyUsedItem(TaskId, TaskDescription, DateTime.Now));

                            if (!RecentTasks.Contains(TaskId))
                            {
                                RecentTasks.Add(TaskId);
                            }

                            // Works on a copy because RecentTasks changes inside the loop. It
                            // removes ids the service no longer holds, so RecentTasks matches the
                            // service's keys after AddItem.
                            var itemsToRemove = RecentTasks.ToList();
                            foreach (var item in itemsToRemove)
                            {
                                if (!_recentlyUsedTasksService.Items.Any(i => i.Key.Equals(item)))
                                {
                                    RecentTasks.Remove(item);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures in this bookkeeping are only logged and never stop the commit.
                        Log.Warning(e, "Failed to update recently used " + TaskTrackingLabel + "s.");
                    }
                }
                #endregion

                // The head sha is captured before committing so that a failed push can soft-reset
                // back to it. It stays empty if the head lookup throws.
                var currentCommitSha = string.Empty;
                var commitSha = string.Empty;
                // MaxValue is a sentinel meaning no commit time is known. The push step copies the
                // time only when it differs from MaxValue.
                var commitDateTime = DateTime.MaxValue;
                var pushed = false;
                var error = string.Empty;

                try
                {
                    // Pop runs only on success. On an exception, the finally block hides the wait
                    // indicator through ShowCounter instead.
                    _pleaseWaitService.Push();

                    if (vcs is GitVersionControlSession git)
                    {
                        try
                        {
                            currentCommitSha = await git.GetHeadCommit(CancellationToken.None);
                        }
                        catch (Exception)
                        {

                        }

                        // Non-Git sessions skip this block, leaving commitSha empty.
                        commitSha = await git.Commit(Comment, CancellationToken.None);
                        commitDateTime = DateTime.UtcNow;

                        // Stores the link between the new commit and the task id. The push step
                        // deletes this link once the commit has been associated and pushed.
                        _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.RepositoryService?.UpsertCommitTask(new CommitTask(commitSha, TaskId));

                        
                    }

                    _pleaseWaitService.Pop();
                }
                catch (Exception e)
                {
                    Log.Error(e);
                    // A non-blank error is the signal checked below. It makes the method return
                    // false before any push is attempted.
                    error = e.Flatten();
                }
                finally
                {
                    if (_pleaseWaitService.ShowCounter > 0)
                    {
                        _pleaseWaitService.Hide();
                    }
                }

                // Returning false reports the save as failed once the error has been shown.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    await _messageService.ShowErrorAsync(error, "Commit Error");
                    return false;
                }

                // Yes was set by the commit-and-push command.
                if (_result == MessageResult.Yes)
                {
                    await TaskHelper.RunAndWaitAsync(async () =>
                    {
                        try
                        {
                            _pleaseWaitService.Push();

                            if (vcs is GitVersionControlSession git)
                            {
                                // Describes the new commit for the task tracker, using the sha
                                // from the commit step together with the entered message and task
                                // id.
                                var commitEntry = new VersionControlCommitEntry(commitSha, git.VersionControlSystem)
                                    {
                                        Message = this.Comment,
                                        TaskId = this.TaskId
                                    };

                                if (commitDateTime != DateTime.MaxValue)
                                {
                                    commitEntry.CommitTime = commitDateTime;
                                }

                                var tts = _taskTrackingSessionService?.TaskTrackingSessionModel?.CurrentTaskTrackingSession;

                                if (tts != null)
                                {
                                    // Association happens before the push, so a failure here also
                                    // skips the push and triggers the soft reset below.
                                    await tts.AssociateCommit(commitEntry);
                                }

                                await git.Push(CancellationToken.None);
                                pushed = true;
                                // The stored commit-task link is removed only after a successful
                                // push.
                                _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.RepositoryService?.DeleteCommitTask(commitSha);

                            }

                            _pleaseWaitService.Pop();
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                // Undoes the local commit by soft-resetting to the head captured
                                // before it, but only when a commit sha exists. Errors from the
                                // reset are ignored, and the original error is the one reported.
                                if (vcs is GitVersionControlSession git &&
                                    !string.IsNullOrWhiteSpace(commitSha))
                                {
                                    await git.SoftReset(currentCommitSha);
                                }
                            }
                            catch (Exception)
                            {
                            }
                            Log.Error(e);
                            // This variable is set inside the lambda. RunAndWaitAsync waits for
                            // the lambda to finish, so the check below sees the value.
                            error = e.Flatten();
                        }
                        finally
                        {
                            if (_pleaseWaitService.ShowCounter > 0)
                            {
                                _pleaseWaitService.Hide();
                            }
                        }
                    });
                }

                if (!string.IsNullOrWhiteSpace(error))
                {
                    await _messageService.ShowErrorAsync(error, "Push Error");
                    return false;
                }

                var message = new StringBuilder();
                // Shows the first eight characters of the sha. A 40-character Git sha beginning
                // 3f9a2c1d yields "Committed '3f9a2c1d'".
                message.Append("Committed '" + commitSha.Substring(0, 8) + "'");
                if (pushed)
                {
                    message.Append(Environment.NewLine);
                    message.Append("Commits have been pushed to the remote repository.");
                }

                await _messageService.ShowInformationAsync(message.ToString(), "Commit Successful");

                // Hides any wait indicator still showing once the success message has been closed.
                _pleaseWaitService.Hide();
            }

            return true;
        }

        /// <summary>
        /// Called when the fields in the view model need to be validated.
        /// </summary>
        protected override void ValidateFields(List<IFieldValidationResult> validationResults)
        {
            // Nothing is reported while validation results are hidden.
            if (HideValidationResults)
            {
                return;
            }

            // Task ids are only checked when the tracker can associate commits and the workspace
            // requires an id.
            if (SupportsTasks && _requireTaskId)
            {
                if (string.IsNullOrWhiteSpace(TaskId))
                {
                    validationResults.Add(FieldValidationResult.CreateError(TaskIdProperty, TaskTrackingLabel + " is required"));
                    // Returns early so that a blank id yields only the "required" error.
                    return;
                }

                // An id passes if FindTask fetched it in this dialog or it appears in the recent
                // list. For example, with RecentTasks holding A-1 and A-2, typing A-3 without a
                // lookup gives "Invalid Task Id" under the default label.
                if (!_validatedTasks.Contains(TaskId) && !RecentTasks.Contains(TaskId))
                {
                    validationResults.Add(FieldValidationResult.CreateError(TaskIdProperty, "Invalid " + TaskTrackingLabel));
                }
            }
        }
        #endregion

        /// <summary>
        /// Gets the regex used for finding task ID's.
        /// </summary>
        public string TaskIdRegex { get; }

        /// <summary>
        /// Gets the task tracking system label.
        /// </summary>
        public string TaskTrackingLabel { get; }

        /// <summary>
        /// Gets the supports tasks.
        /// </summary>
        public bool SupportsTasks { get; }

        /// <summary>
        /// Gets a value indicating whether this instance can search tasks.
        /// </summary>
        public bool CanSearchTasks { get; }

        /// <summary>
        /// Gets the message result.
        /// </summary>
        /// <value>The message result.</value>
        public MessageResult MessageResult
        {
            get { return _result; }
        }

        /// <summary>
        /// Gets the find task command.
        /// </summary>
        /// <value>The find task command.</value>
        public ICatelCommand FindTaskCommand { get; }

        /// <summary>
        /// Gets the unstage the selected staged command.
        /// </summary>
        public ICatelCommand UnstageSelectedStagedCommand { get; }

        /// <summary>
        /// Gets the cancel command.
        /// </summary>
        /// <value>The cancel command.</value>
        public ICatelCommand CancelCommand { get; }

        /// <summary>
        /// Gets the check in command.
        /// </summary>
        /// <value>The check in command.</value>
        public ICatelCommand CommitCommand { get; }

        /// <summary>
        /// Gets the commit and push command.
        /// </summary>
        /// <value>The commit and push command.</value>
        public ICatelCommand CommitAndPushCommand { get; }

        #region Properties

        /// <summary>
        /// Register the TaskId property so it is known in the class.
        /// </summary>
        public static readonly PropertyData TaskIdProperty = RegisterProperty(nameof(TaskId), typeof(string), null, null, true, true);

        /// <summary>
        /// Gets or sets the ID of the task.
        /// </summary>
        public string TaskId
        {
            get { return GetValue<string>(TaskIdProperty); }
            set
            {
                // The value is stored first, so the check below reads the new id.
                SetValue(TaskIdProperty, value, true);
                // Clearing the id leaves TaskDescription unchanged.
                if (!string.IsNullOrEmpty(TaskId))
                {
                    var matchingItem = _recentlyUsedTasksService.Items.FirstOrDefault(i => i.Key.Equals(value));

                    // A recent item whose value is a string supplies the description. Any other
                    // match, or no match, clears it, which makes CommitAsync look the id up again
                    // when a task id is required.
                    if (matchingItem != null && matchingItem.Value is string item)
                    {
                        TaskDescription = item;
                    }
                    else
                    {
                        TaskDescription = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Register the Comment property so it is known in the class.
        /// </summary>
        public static readonly PropertyData CommentProperty = RegisterProperty(nameof(Comment), typeof(string), null, null, true, true);

        /// <summary>
        /// Gets or sets the comment.
        /// </summary>
        /// <value>The comment.</value>
        [SuppressMessage("ReSharper", "ExplicitCallerInfoArgument")]
        public string Comment
        {
            get { return GetValue<string>(CommentProperty); }
            set
            {
                SetValue(CommentProperty, value, true);
                // Both commit commands depend on Comment through CanCheckIn, so their enabled
                // state is refreshed on every change.
                CommitCommand.RaiseCanExecuteChanged();
                CommitAndPushCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Register the ItemCollection property so it is known in the class.
        /// </summary>
        public static readonly PropertyData ItemCollectionProperty = RegisterProperty(nameof(ItemCollection), typeof(FastObservableCollection<VersionControlStatusEntry>), null, null, true, true);

        /// <summary>
        /// Gets or sets the item collection.
        /// </summary>
        /// <value>The item collection.</value>
        [SuppressMessage("ReSharper", "ExplicitCallerInfoArgument")]
        public FastObservableCollection<VersionControlStatusEntry> ItemCollection
        {
            get { return GetValue<FastObservableCollection<VersionControlStatusEntry>>(ItemCollectionProperty); }
            set { SetValue(ItemCollectionProperty, value, true); }
        }

        /// <summary>
        /// Register the TaskDescription property so it is known in the class.
        /// </summary>
        public static readonly PropertyData TaskDescriptionProperty = RegisterProperty(nameof(TaskDescription), typeof(string), null, null, true, true);

        /// <summary>
        /// Gets or sets the Description of the task.
        /// </summary>
        public string TaskDescription
        {
            get { return GetValue<string>(TaskDescriptionProperty); }
            set { SetValue(TaskDescriptionProperty, value, true); }
        }

        /// <summary>
        /// Register the RecentTasks property so it is known in the class.
        /// </summary>
        public static readonly PropertyData RecentTasksProperty = RegisterProperty(nameof(RecentTasks), typeof(ObservableCollection<string>), null, null, true, true);

        /// <summary>
        /// Gets or sets the recent tasks.
        /// </summary>
        public ObservableCollection<string> RecentTasks
        {
            get { return GetValue<ObservableCollection<string>>(RecentTasksProperty); }
            set { SetValue(RecentTasksProperty, value, true); }
        }

        /// <summary>
        /// Gets the selected staged entries.
        /// </summary>
        /// <value>The selected staged entries.</value>
        public Collection<object> SelectedStagedEntries { get; set; }

        /// <summary>
        /// Register the SelectedStagedEntry property so it is known in the class.
        /// </summary>
        public static readonly PropertyData SelectedStagedEntryProperty = RegisterProperty(nameof(SelectedStagedEntry), typeof(VersionControlStatusEntry), null, null, true, true);

        /// <summary>
        /// Gets or sets the selected staged entry.
        /// </summary>
        public VersionControlStatusEntry SelectedStagedEntry
        {
            get { return GetValue<VersionControlStatusEntry>(SelectedStagedEntryProperty); }
            set { SetValue(SelectedStagedEntryProperty, value, true); }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Find and validate the entered task id.
        /// </summary>
        private async Task FindTask()
        {
            // A blank id returns before Push, but the outer finally still calls Hide.
            if (string.IsNullOrWhiteSpace(TaskId))
            {
                return;
            }

            try
            {
                try
                {
                    _pleaseWaitService.Push();
                    var tts = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession;

                    // Without a tracking session, the id is neither described nor marked
                    // validated.
                    if (tts == null)
                    {
                        return;
                    }

                    // If GetTaskDescription throws, the id is not added to _validatedTasks.
                    // ValidateFields then rejects it unless it is already in RecentTasks.
                    TaskDescription = await tts.GetTaskDescription(TaskId);

                    if (!_validatedTasks.Contains(TaskId))
                    {
                        _validatedTasks.Add(TaskId);
                    }

                    _recentlyUsedTasksService.AddItem(new EldeTia.Wpf.Core.Models.RecentlyUsedItem(TaskId, TaskDescription, DateTime.Now));

                    if (!RecentTasks.Contains(TaskId))
                    {
                        RecentTasks.Add(TaskId);
                    }

                    // Same pruning as in SaveAsync: drops ids the service no longer holds.
                    var itemsToRemove = RecentTasks.ToList();
                    foreach (var item in itemsToRemove)
                    {
                        if (!_recentlyUsedTasksService.Items.Any(i => i.Key.Equals(item)))
                        {
                            RecentTasks.Remove(item);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Pops the wait indicator before the error dialog is shown.
                    _pleaseWaitService.Pop();
                    await _messageService.ShowErrorAsync(e.Flatten(), "Find " + TaskTrackingLabel);
                }
            }
            finally
            {
                // Runs on every path, including the early returns.
                _pleaseWaitService.Hide();
            }
        }
        #endregion
    }


}
