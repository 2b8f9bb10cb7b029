using Microsoft.Extensions.Logging;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Git;
using EldeTia.Repository.LiteDB;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// ViewModel for Git check-in view (Commit/Commit and Push) with staged files.
/// </summary>
public class VersionControlGitCheckInViewModel : ViewModelBase
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly IWorkspaceService _workspaceService;
    private readonly ILiteDbService _repositoryService;
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly TaskTrackingMixin _taskTracking;

    private string _comment = string.Empty;
    private string _taskId = string.Empty;
    private string _taskDescription = string.Empty;
    private bool _showCommitAndPush = true;
    private ObservableCollection<Contracts.Models.RecentlyUsedItem> _recentTasks = new();
    private Contracts.Models.RecentlyUsedItem? _selectedRecentTask;
    private ObservableCollection<VersionControlStatusEntry> _stagedEntries = new();
    private VersionControlStatusEntry? _selectedStagedEntry;
    private DialogResult _dialogResult;
    private bool _isFindingTask;

    /// <summary>
    /// Gets the selected staged entries in the UI list.
    /// </summary>
    public ObservableCollection<object> SelectedStagedEntries { get; } = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="VersionControlGitCheckInViewModel"/> class.
    /// </summary>
    public VersionControlGitCheckInViewModel(
        IVersionControlSessionService versionControlSessionService,
        IWorkspaceService workspaceService,
        ILiteDbService repositoryService,
        IRecentlyUsedTasksService recentlyUsedTasksService,
        IEventAggregatorService eventAggregatorService,
        IActiveTaskService activeTaskService,
        IActivityService activityService)
    {
        ArgumentNullException.ThrowIfNull(versionControlSessionService);
        ArgumentNullException.ThrowIfNull(workspaceService);
        ArgumentNullException.ThrowIfNull(repositoryService);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);
        ArgumentNullException.ThrowIfNull(activeTaskService);
        ArgumentNullException.ThrowIfNull(activityService);

        _versionControlSessionService = versionControlSessionService;
        _workspaceService = workspaceService;
        _repositoryService = repositoryService;
        _eventAggregatorService = eventAggregatorService;
        // The literal "Task ID" is passed to the tracker along with the activity session and the
        // recent-task store.
        _taskTracking = new TaskTrackingMixin(activityService.ActivitySession, recentlyUsedTasksService, "Task ID",
            (versionControlSessionService.CurrentVersionControlSession as GitVersionControlSession)?.GitUrl ?? string.Empty);

        var currentTaskId = activeTaskService.CurrentTaskId;
        // The active task is copied into the backing field before validation rules exist, so a
        // non-blank active task satisfies a required Task ID from the start. A blank or whitespace
        // task ID is ignored and the field stays empty.
        if (!string.IsNullOrWhiteSpace(currentTaskId))
            _taskId = currentTaskId;
        // This is read once per dialog instance. Changing the workspace setting while the dialog
        // is open does not add or remove the Task ID rule.
        RequireTaskId = _workspaceService.Current?.WorkspaceConfiguration?.RequireTaskIdOnCommit ?? false;
        // The recent tasks are loaded into the collection instance that exists now. Replacing
        // RecentTasks later gives the setter a new instance that this call never filled.
        _taskTracking.LoadRecentTasks(RecentTasks);

        this.ValidationRule(
            vm => vm.Comment,
            comment => !string.IsNullOrWhiteSpace(comment),
            "Commit message is required.");

        if (RequireTaskId)
        {
            this.ValidationRule(
                vm => vm.TaskId,
                taskId => !string.IsNullOrWhiteSpace(taskId),
                "Task ID is required for this workspace.");
        }

        // IsValid reflects only the rules registered above, so every validation rule must be added
        // before this line. The Task ID rule exists only when the workspace required it at
        // construction time.
        var canCommit = this.IsValid();
        CommitCommand = ReactiveCommand.CreateFromTask(CommitAsync, canCommit);
        CommitAndPushCommand = ReactiveCommand.CreateFromTask(CommitAndPushAsync, canCommit);
        var canUnstage = this.WhenAnyValue(x => x.SelectedStagedEntry).Select(entry => entry is not null);
        // CanExecute tracks only SelectedStagedEntry, so the command is disabled while that
        // property is null even if SelectedStagedEntries has items.
        UnstageSelectedStagedCommand = ReactiveCommand.CreateFromTask(UnstageSelectedStagedAsync, canUnstage);

        FindTaskCommand = ReactiveCommand.CreateFromTask(FindTaskAsync);
        CancelFindTaskCommand = ReactiveCommand.Create(CancelFindTask);
        CancelCommand = ReactiveCommand.CreateFromTask(CancelAsync);

        var canShowDiff = this.WhenAnyValue(x => x.SelectedStagedEntry).Select(entry => entry is not null);
        ShowDiffCommand = ReactiveCommand.CreateFromTask(ShowDiffAsync, canShowDiff);
    }

    /// <summary>
    /// Gets or sets the commit message.
    /// </summary>
    public string Comment
    {
        get => _comment;
        set => this.RaiseAndSetIfChanged(ref _comment, value);
    }

    /// <summary>
    /// Gets or sets the task ID to associate with the commit.
    /// </summary>
    public string TaskId
    {
        get => _taskId;
        set => this.RaiseAndSetIfChanged(ref _taskId, value);
    }

    /// <summary>
    /// Gets or sets the task description.
    /// </summary>
    public string TaskDescription
    {
        get => _taskDescription;
        set => this.RaiseAndSetIfChanged(ref _taskDescription, value);
    }

    /// <summary>
    /// Gets the regex pattern for valid task IDs.
    /// </summary>
    public string TaskIdRegex => _taskTracking.TaskIdRegex;

    /// <summary>
    /// Gets the label for the task tracking system.
    /// </summary>
    public string TaskTrackingLabel => _taskTracking.TaskTrackingLabel;

    /// <summary>
    /// Gets whether task tracking is supported.
    /// </summary>
    public bool SupportsTasks => _taskTracking.SupportsTasks;

    /// <summary>
    /// Gets whether task searching is available.
    /// </summary>
    public bool CanSearchTasks => _taskTracking.CanSearchTasks;

    /// <summary>
    /// Gets whether task-to-commit association is supported.
    /// </summary>
    public bool CanAssociateCommit => _taskTracking.CanAssociateCommit;

    /// <summary>
    /// Gets a value indicating whether task ID is required for commit.
    /// </summary>
    public bool RequireTaskId { get; }

    /// <summary>
    /// Gets or sets a value indicating whether to show the Commit and Push button.
    /// </summary>
    public bool ShowCommitAndPush
    {
        get => _showCommitAndPush;
        set => this.RaiseAndSetIfChanged(ref _showCommitAndPush, value);
    }

    /// <summary>
    /// Gets or sets the collection of recent tasks.
    /// </summary>
    public ObservableCollection<Contracts.Models.RecentlyUsedItem> RecentTasks
    {
        get => _recentTasks;
        set => this.RaiseAndSetIfChanged(ref _recentTasks, value);
    }

    /// <summary>
    /// Gets or sets the selected recent task.
    /// </summary>
    public Contracts.Models.RecentlyUsedItem? SelectedRecentTask
    {
        get => _selectedRecentTask;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedRecentTask, value);
            // Clearing the selection (null) leaves TaskId and TaskDescription as they are. Picking
            // an item overwrites both.
            if (value is not null)
            {
                TaskId = value.Key;
                TaskDescription = value.Value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the staged entries to check in.
    /// </summary>
    public ObservableCollection<VersionControlStatusEntry> StagedEntries
    {
        get => _stagedEntries;
        set => this.RaiseAndSetIfChanged(ref _stagedEntries, value);
    }

    /// <summary>
    /// Gets or sets the selected staged entry.
    /// </summary>
    public VersionControlStatusEntry? SelectedStagedEntry
    {
        get => _selectedStagedEntry;
        set => this.RaiseAndSetIfChanged(ref _selectedStagedEntry, value);
    }

    /// <summary>
    /// Gets the dialog result.
    /// </summary>
    public DialogResult DialogResult
    {
        get => _dialogResult;
        set => this.RaiseAndSetIfChanged(ref _dialogResult, value);
    }

    /// <summary>
    /// Gets whether to push after commit.
    /// </summary>
    public bool ShouldPush { get; private set; }

    /// <summary>
    /// Gets or sets a value indicating whether the view model is currently finding task details.
    /// </summary>
    public bool IsFindingTask
    {
        get => _isFindingTask;
        set => this.RaiseAndSetIfChanged(ref _isFindingTask, value);
    }

    /// <summary>
    /// Gets the command to commit changes.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CommitCommand { get; }

    /// <summary>
    /// Gets the command to commit and push changes.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CommitAndPushCommand { get; }

    /// <summary>
    /// Gets the command to unstage the selected staged file.
    /// </summary>
    public ReactiveCommand<Unit, Unit> UnstageSelectedStagedCommand { get; }

    /// <summary>
    /// Gets the command to find task details by task ID.
    /// </summary>
    public ReactiveCommand<Unit, Unit> FindTaskCommand { get; }

    /// <summary>
    /// Gets the command to cancel the Find Task operation.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CancelFindTaskCommand { get; }

    /// <summary>
    /// Gets the command to cancel the dialog.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    /// <summary>
    /// Gets the command to show the diff for the selected staged file.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ShowDiffCommand { get; }

    /// <summary>
    /// Initializes the view model and loads staged entries.
    /// </summary>
    public override async Task Initialize()
    {
        await base.Initialize();

        var cancellationToken = BeginBusyOperation("Loading staged changes...");

        try
        {
            Log.LogInformation("VersionControlGitCheckInViewModel.Initialize - Starting on thread: {ThreadId}", Environment.CurrentManagedThreadId);
            // If no session exists or it is not a Git session, the list stays as it was and only a
            // warning is logged.
            if (_versionControlSessionService.CurrentVersionControlSession is GitVersionControlSession versionControlSession)
            {
                Log.LogInformation("Git session found, loading pending changes");
                var stagedFiles = new List<VersionControlStatusEntry>();
                // The token goes to the producer and to WithCancellation, so cancelling stops
                // enumeration on both sides and ends in the OperationCanceledException handler.
                await foreach (var item in versionControlSession.GetPendingChanges(cancellationToken).WithCancellation(cancellationToken))
                {
                    // Only staged items are kept. Unstaged and untracked changes from the same
                    // enumeration never reach the list.
                    if (item.IsStaged)
                    {
                        stagedFiles.Add(item);
                        Log.LogDebug("Found staged entry: {FilePath}, Status: {Status}", item.FilePath, item.FileStatus);
                    }
                }
                Log.LogInformation("Loaded {Count} staged entries for commit", stagedFiles.Count);

                // Update collection on UI thread
                if (Dispatcher.UIThread.CheckAccess())
                {
                    // Already on UI thread, update directly
                    StagedEntries.Clear();
                    foreach (var item in stagedFiles)
                    {
                        StagedEntries.Add(item);
                    }
                    Log.LogInformation("StagedEntries collection updated with {CollectionCount} items (already on UI thread)", StagedEntries.Count);
                }
                else
                {
                    // Not on UI thread, invoke to UI thread
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        StagedEntries.Clear();
                        foreach (var item in stagedFiles)
                        {
                            StagedEntries.Add(item);
                        }
                        Log.LogInformation("StagedEntries collection updated with {CollectionCount} items (invoked on UI thread)", StagedEntries.Count);
                    }, DispatcherPriority.Normal);
                }
            }
            else
            {
                Log.LogWarning("Git session not available or not valid");
            }
        }
        catch (OperationCanceledException)
        {
            // After cancellation or an error, StagedEntries is left untouched, because the
            // collection is replaced only after enumeration has finished.
            Log.LogInformation("Initialize cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to load staged entries");
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Commits the staged changes.
    /// </summary>
    private async Task CommitAsync()
    {
        // ShouldPush is set before the commit runs, so it holds the last button pressed even when
        // the commit fails or is cancelled.
        ShouldPush = false;
        await PerformCommitAsync();
    }

    /// <summary>
    /// Commits the staged changes and marks for push.
    /// </summary>
    private async Task CommitAndPushAsync()
    {
        ShouldPush = true;
        await PerformCommitAsync();
    }

    /// <summary>
    /// Performs the commit operation.
    /// </summary>
    private async Task PerformCommitAsync()
    {
        // Without a Git session nothing happens: no busy state, no dialog result and no message.
        if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession versionControlSession)
        {
            Log.LogWarning("No Git version control session available");
            return;
        }

        var cancellationToken = BeginBusyOperation("Committing...");

        try
        {
            var commitSha = await versionControlSession.Commit(Comment, cancellationToken);
            Log.LogInformation("Committed with SHA: {CommitSha}", commitSha);

            // Save task ID to commit if provided
            if (!string.IsNullOrWhiteSpace(TaskId) && !string.IsNullOrWhiteSpace(commitSha))
            {
                try
                {
                    var commitTask = new Repository.Model.LiteDB.CommitTask(commitSha, TaskId);
                    _repositoryService.UpsertCommitTask(commitTask);
                    // Recent tasks are refreshed only after the commit-to-task link has been
                    // stored without an exception.
                    UpdateRecentTasks();
                }
                catch (Exception ex)
                {
                    Log.LogWarning(ex, "Failed to save task ID for commit");
                }
            }

            // DialogResult becomes OK before the success message is shown, so it is already set
            // when the window closes after that message.
            DialogResult = DialogResult.OK;

            // End busy indicator before showing dialog
            EndBusyOperation();

            // Show success message
            var shortSha = commitSha.Length > 7 ? commitSha[..7] : commitSha;
            var successMessage = $"Commit {shortSha} created successfully";
            if (!string.IsNullOrWhiteSpace(TaskId))
            {
                successMessage += $"\n\nTask ID: {TaskId}";
            }

            // Show dialog and wait for it to be closed
            var messageBoxWindow = MessageBoxHelper.GetInformationMessageBox("Commit Successful", successMessage);
            await messageBoxWindow.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            Log.LogInformation("Commit success dialog shown and closed for {CommitSha}", shortSha);

            // Now close the VersionControlGitCheckInView dialog window
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    // The window is matched by reference on its DataContext, so only the window
                    // bound to this instance closes, even if several check-in dialogs are open.
                    var checkInWindow = desktop.Windows.OfType<VersionControlGitCheckInView>()
                        .FirstOrDefault(w => w.DataContext == this);
                    if (checkInWindow is not null)
                    {
                        Log.LogInformation("Closing check-in dialog window");
                        checkInWindow.Close();
                    }
                    else
                    {
                        Log.LogWarning("Could not find check-in dialog window to close");
                    }
                }
            });
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("Commit cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to commit");
            var errorDialog = VersionControlErrorDialog.FromErrorMessage("Commit Failed", ex.Message);
            await errorDialog.ShowDialog(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Unstages the selected staged file.
    /// </summary>
    private async Task UnstageSelectedStagedAsync()
    {
        try
        {
            if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession versionControlSession)
            {
                return;
            }

            // IsBusy is set directly rather than through BeginBusyOperation, so unstaging gets no
            // cancellation token and cannot be cancelled from the busy indicator.
            IsBusy = true;
            // Multi-selection in the list takes precedence. The single SelectedStagedEntry is used
            // only when nothing in SelectedStagedEntries is a status entry.
            var itemsToUnstage = SelectedStagedEntries.OfType<VersionControlStatusEntry>().ToArray();
            if (itemsToUnstage.Length == 0 && SelectedStagedEntry is not null)
            {
                itemsToUnstage = new[] { SelectedStagedEntry };
            }

            if (itemsToUnstage.Length is 0)
            {
                return;
            }

            // Entries are removed from the list only after UnStage returns. If it throws, the list
            // keeps every item and an error dialog is shown.
            await versionControlSession.UnStage(itemsToUnstage.Select(e => e.FilePath));
            foreach (var item in itemsToUnstage)
            {
                // Remove matches the same instances that were loaded into StagedEntries, because
                // the selection comes from that collection.
                StagedEntries.Remove(item);
            }
            Log.LogInformation("Unstaged {Count} files", itemsToUnstage.Length);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to unstage items");
            var errorDialog = VersionControlErrorDialog.FromErrorMessage("Unstage Failed", ex.Message);
            await errorDialog.ShowDialog(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Finds the task description by task ID from the version control system.
    /// </summary>
    private async Task FindTaskAsync()
    {
        // The callback lets the tracker switch IsFindingTask on and off while the lookup runs, and
        // CancelFindTask resets it to false.
        var taskDescription = await _taskTracking.FindTaskAsync(
            TaskId,
            cancelling => IsFindingTask = cancelling);

        // A null result keeps the description the user already has rather than clearing it.
        if (taskDescription is not null)
        {
            TaskDescription = taskDescription;
        }

        // Recent tasks are updated even when the lookup found nothing, using the current TaskId
        // and whatever TaskDescription holds.
        _taskTracking.UpdateRecentTasks(TaskId, TaskDescription, RecentTasks);
    }

    /// <summary>
    /// Cancels the Find Task operation.
    /// </summary>
    private void CancelFindTask()
    {
        _taskTracking.CancelFind();
        IsFindingTask = false;
    }

    /// <summary>
    /// Updates the recent tasks list with the current task.
    /// </summary>
    private void UpdateRecentTasks()
    {
        _taskTracking.UpdateRecentTasks(TaskId, TaskDescription, RecentTasks);
    }

    /// <summary>
    /// Cancels the dialog.
    /// </summary>
    private async Task CancelAsync()
    {
        // The result is set before the window closes, so anything reading it after the close sees
        // Cancel.
        DialogResult = DialogResult.Cancel;

        // Close the VersionControlGitCheckInView dialog window
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var checkInWindow = desktop.Windows.OfType<VersionControlGitCheckInView>()
                    .FirstOrDefault(w => w.DataContext == this);
                // If no matching window is found, nothing is closed and nothing is logged.
                checkInWindow?.Close();
            }
        });
    }

    /// <summary>
    /// Shows the diff for the selected staged file.
    /// </summary>
    private async Task ShowDiffAsync()
    {
        // This mirrors the command's CanExecute and also guards direct calls.
        if (SelectedStagedEntry is null)
        {
            return;
        }

        var cancellationToken = BeginBusyOperation("Loading diff...");

        try
        {
            // Returning here still runs the finally block, so the busy state started above is
            // ended.
            if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession versionControlSession)
            {
                return;
            }

            Log.LogInformation("Showing diff for staged file: {FilePath}", SelectedStagedEntry.FilePath);

            // Get diff for the staged file comparing HEAD with index
            var diff = await versionControlSession.Diff("HEAD", new[] { SelectedStagedEntry.FilePath }, cancellationToken);

            // An empty or whitespace-only diff is treated as no change and opens no tab.
            if (string.IsNullOrWhiteSpace(diff))
            {
                Log.LogInformation("No differences found for: {FilePath}", SelectedStagedEntry.FilePath);

                // Show a message if there's no diff
                var infoBox = MessageBoxHelper.GetInformationMessageBox(
                    "No Changes",
                    $"No differences found for:\n\n{SelectedStagedEntry.FilePath}");
                await infoBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            // Create title for the tab
            var title = Path.GetFileName(SelectedStagedEntry.FilePath) + ".diff";

            // Create and open the diff view model
            var diffViewModel = new VersionControlDiffViewModel(diff, title);

            // The event is published on the calling thread, so subscribers that open the tab run
            // synchronously inside this command.
            _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(diffViewModel));

            Log.LogInformation("Opened diff tab for {FilePath}", SelectedStagedEntry.FilePath);
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("ShowDiff cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to show diff for staged file");

            // Show error dialog
            var errorBox = MessageBoxHelper.GetErrorMessageBox(
                "Error",
                $"Failed to show diff:\n\n{ex.Message}");
            await errorBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }
}
