/*
 * Runs a dialog that lists pending TFS changes, lets the user tick which files to check in, and
 * collects a comment and work item ids before checking those files in. Initialize loads the
 * entries from the current TfsVersionControlSession and subscribes to each row's PropertyChanged.
 * Row toggles then recompute the tri-state header checkbox, and setting the header pushes its
 * value back to every row; the shared _suppressHeaderSync flag stops these two paths from feeding
 * each other. CheckInCommand is gated by validation rules, and a check-in runs under a progress
 * dialog, then shows a result box, sets DialogResult and publishes a commit event. Task lookup and
 * the recent-task list are delegated to TaskTrackingMixin.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using EldeTia.Azure;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.ViewModels;
using EldeTia.Foundation;
using EldeTia.VersionControl;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using FluentResults;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// ViewModel for the TFS Check-In dialog.
/// Shows all pending changes with checkboxes for user selection.
/// When PreSelectedFilePaths is set, only those files are initially checked.
/// </summary>
public class VersionControlTfsCheckInViewModel : ViewModelBase
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IRecentlyUsedTasksService _recentlyUsedTasksService;
    private readonly IEventAggregatorService _eventAggregatorService;
    /// <summary>
    /// Built in the constructor with the label "Work Item". TaskTrackingLabel, SupportsTasks and
    /// CanSearchTasks are read from it, and task lookup, cancelling a lookup and recent-task
    /// updates all go through it.
    /// </summary>
    private readonly TaskTrackingMixin _taskTracking;

    private string _comment = string.Empty;
    private string _taskId = string.Empty;
    private string _taskDescription = string.Empty;
    private ObservableCollection<RecentlyUsedItem> _recentTasks = new();
    private RecentlyUsedItem? _selectedRecentTask;
    private VersionControlStatusEntry? _selectedStagedEntry;
    /// <summary>
    /// True while this view model itself is writing the header or the row selections. Both the
    /// CheckUncheckAll setter and OnStagedEntryPropertyChanged test it, and every write to it is
    /// reset in a finally block so an exception cannot leave it stuck at true.
    /// </summary>
    private bool _suppressHeaderSync;

    public ObservableCollection<VersionControlStatusEntry> StagedEntries { get; } = new();

    public ObservableCollection<object> SelectedStagedEntries { get; } = new();

    /// <summary>
    /// Starts as true, which matches the default of every row selected when no preselection is
    /// given. UpdateHeaderState corrects it once the rows are loaded.
    /// </summary>
    private bool? _checkUncheckAll = true;
    private bool _hasPolicyViolations;
    private bool _isFindingTask;
    private DialogResult _dialogResult = DialogResult.None;

    public string Comment
    {
        get => _comment;
        set => this.RaiseAndSetIfChanged(ref _comment, value);
    }

    public string TaskId
    {
        get => _taskId;
        set => this.RaiseAndSetIfChanged(ref _taskId, value);
    }

    public string TaskDescription
    {
        get => _taskDescription;
        set => this.RaiseAndSetIfChanged(ref _taskDescription, value);
    }

    public string TaskTrackingLabel => _taskTracking.TaskTrackingLabel;
    public bool SupportsTasks => _taskTracking.SupportsTasks;
    public bool CanSearchTasks => _taskTracking.CanSearchTasks;
    /// <summary>
    /// Read once in the constructor. It decides whether the TaskId validation rule is added and
    /// whether PerformCheckInAsync looks up a missing task description on its own.
    /// </summary>
    public bool RequireTaskId { get; }

    public ObservableCollection<RecentlyUsedItem> RecentTasks
    {
        get => _recentTasks;
        set => this.RaiseAndSetIfChanged(ref _recentTasks, value);
    }

    public RecentlyUsedItem? SelectedRecentTask
    {
        get => _selectedRecentTask;
        set
        {
            // Picking an item copies its Key into TaskId and its Value into TaskDescription.
            // Setting null clears the selection but leaves the typed task text as it was.
            this.RaiseAndSetIfChanged(ref _selectedRecentTask, value);
            if (value != null)
            {
                TaskId = value.Key;
                TaskDescription = value.Value;
            }
        }
    }

    public VersionControlStatusEntry? SelectedStagedEntry
    {
        get => _selectedStagedEntry;
        set => this.RaiseAndSetIfChanged(ref _selectedStagedEntry, value);
    }

    public bool? CheckUncheckAll
    {
        get => _checkUncheckAll;
        set
        {
            // Returns early on an unchanged value, because otherwise the propagation loop below
            // would run again even though RaiseAndSetIfChanged raises nothing.
            if (_checkUncheckAll == value) return;
            this.RaiseAndSetIfChanged(ref _checkUncheckAll, value);

            // When the header checkbox is set to true or false, propagate to all rows.
            // When it becomes null (indeterminate) we don't do anything — this only happens
            // as a result of our own UpdateHeaderState() call, which sets _suppressHeaderSync first.
            if (value.HasValue && !_suppressHeaderSync)
            {
                // Without this flag, each row's IsSelected change inside the loop would call
                // UpdateHeaderState and rewrite the header partway through. For example, with
                // three unchecked rows set to true, the header would briefly become null (mixed)
                // after the first row.
                _suppressHeaderSync = true;
                try
                {
                    foreach (var entry in StagedEntries)
                        entry.IsSelected = value.Value;
                }
                finally
                {
                    _suppressHeaderSync = false;
                }
            }
        }
    }

    /// <summary>
    /// Attached to every entry in LoadStagedEntriesAsync. Any property change other than IsSelected
    /// is ignored.
    /// </summary>
    private void OnStagedEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(VersionControlStatusEntry.IsSelected)) return;

        // Guard against recursion: UpdateHeaderState → CheckUncheckAll setter →
        // (if true/false) propagate to all rows → IsSelected fired again → UpdateHeaderState → …
        if (_suppressHeaderSync) return;

        UpdateHeaderState();
    }

    /// <summary>
    /// Recalculates the header checkbox state from the current row selections.
    /// All selected → true, none selected → false, mixed → null (indeterminate).
    /// Only raises PropertyChanged when the value actually changes.
    /// </summary>
    private void UpdateHeaderState()
    {
        if (StagedEntries.Count == 0)
        {
            // Empty list — leave as false without going through the normal setter
            // (which would trigger propagation back to the empty collection)
            _suppressHeaderSync = true;
            try
            {
                CheckUncheckAll = false;
            }
            finally
            {
                _suppressHeaderSync = false;
            }
            return;
        }

        // Example: with 5 entries, 0 selected gives false, 5 gives true, and 2 gives null. The
        // Count == 0 case is handled above, so the "all selected" arm never matches an empty list.
        var selected = StagedEntries.Count(e => e.IsSelected);
        bool? newValue = selected switch
        {
            0 => false,
            _ when selected == StagedEntries.Count => true,
            _ => null
        };

        // The flag keeps a true or false result from being written back to the rows, which already
        // hold that state; only the header value changes.
        _suppressHeaderSync = true;
        try
        {
            CheckUncheckAll = newValue;
        }
        finally
        {
            _suppressHeaderSync = false;
        }
    }

    /// <summary>
    /// Read only while entries are built in LoadStagedEntriesAsync, so it must be set before
    /// Initialize. Null or an empty set selects every entry. Otherwise each path from the session
    /// is matched with the set's own comparer.
    /// </summary>
    public IReadOnlySet<string>? PreSelectedFilePaths { get; set; }

    public ObservableCollection<string> PolicyViolations { get; } = new();

    public bool HasPolicyViolations
    {
        get => _hasPolicyViolations;
        set => this.RaiseAndSetIfChanged(ref _hasPolicyViolations, value);
    }

    public bool IsFindingTask
    {
        get => _isFindingTask;
        set => this.RaiseAndSetIfChanged(ref _isFindingTask, value);
    }

    public DialogResult DialogResult
    {
        get => _dialogResult;
        set => this.RaiseAndSetIfChanged(ref _dialogResult, value);
    }

    public ReactiveCommand<Unit, Unit> CheckInCommand { get; }
    public ReactiveCommand<Unit, Unit> FindTaskCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelFindTaskCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowDiffCommand { get; }
    private readonly IVisualizerService _visualizerService;

    public VersionControlTfsCheckInViewModel(
        IVersionControlSessionService versionControlSessionService,
        IWorkspaceService workspaceService,
        IRecentlyUsedTasksService recentlyUsedTasksService,
        IEventAggregatorService eventAggregatorService,
        IActiveTaskService activeTaskService,
        IActivityService activityService,
        IVisualizerService visualizerService)
    {
        ArgumentNullException.ThrowIfNull(versionControlSessionService);
        ArgumentNullException.ThrowIfNull(workspaceService);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);
        ArgumentNullException.ThrowIfNull(activeTaskService);
        ArgumentNullException.ThrowIfNull(activityService);
        ArgumentNullException.ThrowIfNull(recentlyUsedTasksService);
        ArgumentNullException.ThrowIfNull(visualizerService);

        _versionControlSessionService = versionControlSessionService;
        _workspaceService = workspaceService;
        _recentlyUsedTasksService = recentlyUsedTasksService;
        _eventAggregatorService = eventAggregatorService;
        _visualizerService = visualizerService;
        Title = "TFS Check-In";

        // The mixin receives the activity session and the recent-tasks service, so task search and
        // history do not pass through this view model.
        _taskTracking = new TaskTrackingMixin(activityService.ActivitySession, recentlyUsedTasksService, "Work Item");

        // Pre-populate with the current task if available
        var current = activeTaskService.CurrentTaskId;
        // A whitespace-only current task id is ignored. The backing field is written directly, so
        // no change notification is raised during construction.
        if (!string.IsNullOrWhiteSpace(current))
            _taskId = current;

        // Initialize
        RequireTaskId = _workspaceService.Current?.WorkspaceConfiguration?.RequireTaskIdOnCommit ?? false;
        // Fills the existing RecentTasks collection in place instead of replacing it.
        _taskTracking.LoadRecentTasks(RecentTasks);

        // Validation: Comment is required
        this.ValidationRule(
            vm => vm.Comment,
            comment => !string.IsNullOrWhiteSpace(comment),
            "Check-in comment is required.");

        // Validation: Task number required when workspace requires it
        if (RequireTaskId)
        {
            // Added only when RequireTaskId is true, so an empty TaskId is valid otherwise. The
            // message takes its wording from the mixin's label.
            this.ValidationRule(
                vm => vm.TaskId,
                taskId => !string.IsNullOrWhiteSpace(taskId),
                $"{TaskTrackingLabel} is required for this workspace.");
        }

        // Check-In command - enabled only when validation passes
        var isValid = this.IsValid();
        // IsValid() emits whenever the validation state changes, so the command enables and
        // disables as Comment and TaskId are edited.
        CheckInCommand = ReactiveCommand.CreateFromTask(PerformCheckInAsync, isValid);

        // Find Task command - async operation, stays enabled so user can cancel
        FindTaskCommand = ReactiveCommand.CreateFromTask(FindTaskAsync);

        // Cancel Find Task command - immediately cancels the operation
        CancelFindTaskCommand = ReactiveCommand.Create(CancelFindTask);

        // Cancel command - immediately cancels the dialog
        CancelCommand = ReactiveCommand.CreateFromTask(CancelAsync);

        // Show Diff command - enabled only when a staged entry is selected
        var canShowDiff = this.WhenAnyValue(
            x => x.SelectedStagedEntry,
            e => e is not null && e.FileStatus != EldeTia.VersionControl.VersionControl.VersionControlFileStatus.Added);

        // The command is disabled when no row is selected or when the selected file has Added
        // status.
        ShowDiffCommand = ReactiveCommand.CreateFromTask(ShowDiffAsync, canShowDiff);
    }

    public override async Task Initialize()
    {
        await base.Initialize();
        // Entries load only after the base initialization has finished.
        await LoadStagedEntriesAsync();
    }

    private async Task LoadStagedEntriesAsync()
    {
        // The returned token cancels the enumeration below. EndBusyOperation in finally pairs with
        // this call on every path, including the early return for a session that is not TFS.
        var cancellationToken = BeginBusyOperation("Loading pending changes...");

        try
        {
            // When the session is not TFS, StagedEntries is left untouched, which means it stays
            // empty on the first load.
            if (_versionControlSessionService.CurrentVersionControlSession is not TfsVersionControlSession tfs)
                return;

            var entries = new List<VersionControlStatusEntry>();
            // Only entries whose status falls outside the workdir-side set below are kept, so
            // anything the session reports as pended (Staged*) appears here, while changes only
            // found on disk (Add, Edit, Delete) never do.
            await foreach (var (filePath, status) in tfs.GetFileStatus([], cancellationToken).WithCancellation(cancellationToken))
            {
                // Only pending (index-side) changes are listed
                if (status is not (VersionControlFileStatus.Nonexistent
                    or VersionControlFileStatus.Unaltered
                    or VersionControlFileStatus.Untracked
                    or VersionControlFileStatus.Modified
                    or VersionControlFileStatus.Missing
                    or VersionControlFileStatus.TypeChangeInWorkdir
                    or VersionControlFileStatus.RenamedInWorkdir
                    or VersionControlFileStatus.Unreadable
                    or VersionControlFileStatus.Ignored
                    or VersionControlFileStatus.Add
                    or VersionControlFileStatus.Edit
                    or VersionControlFileStatus.Delete))
                {
                    // IsSelected is set in the initializer, before the handler is attached, so
                    // building the list raises no header updates. Example: PreSelectedFilePaths
                    // {a} with pending a and b checks a, leaves b unchecked, and the header ends
                    // up null.
                    entries.Add(new VersionControlStatusEntry(filePath)
                    {
                        FileStatus = status,
                        IsStaged = true,
                        IsSelected = PreSelectedFilePaths is null || PreSelectedFilePaths.Count == 0
                                        || PreSelectedFilePaths.Contains(filePath)
                    });
                }
            }

            // All collection and header changes are marshalled to the Avalonia UI thread, after
            // every entry has already been gathered off the list.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Unsubscribe from old items before clearing so the handler doesn't
                // fire against a stale headerState during the bulk update
                foreach (var oldEntry in StagedEntries)
                    oldEntry.PropertyChanged -= OnStagedEntryPropertyChanged;

                // Clearing before adding means a reload replaces the list instead of appending to
                // it.
                StagedEntries.Clear();

                foreach (var entry in entries)
                {
                    // The handler is attached before each entry is added, so every row in
                    // StagedEntries is subscribed.
                    entry.PropertyChanged += OnStagedEntryPropertyChanged;
                    StagedEntries.Add(entry);
                }

                // Initialise the header state now that selections are settled
                UpdateHeaderState();
            });
        }
        catch (OperationCanceledException)
        {
            // If cancellation happens before the UI-thread update, the previously shown list stays
            // unchanged.
            Log.LogInformation("LoadStagedEntries cancelled by user");
        }
        catch (Exception ex)
        {
            // Other failures are only logged; no message box is shown, and the list keeps its
            // earlier contents.
            Log.LogError(ex, "Failed to load staged entries");
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Returns silently when the current session is not TFS. Otherwise it validates the selection,
    /// shows a progress dialog around the TFS call, reports the outcome, and on success sets
    /// DialogResult to OK and publishes a commit event.
    /// </summary>
    private async Task PerformCheckInAsync()
    {
        var session = _versionControlSessionService.CurrentVersionControlSession;
        if (session is not TfsVersionControlSession tfs)
            return;

        // Get selected items - use IsSelected as source of truth
        var selectedItems = StagedEntries.Where(e => e.IsSelected).ToList();

        if (selectedItems.Count == 0)
        {
            await MessageBoxHelper.GetWarningMessageBox(
                "No Files Selected",
                "Please select at least one file to check in.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        // Auto-find task description if user typed an ID but never clicked Find
        if (RequireTaskId && !string.IsNullOrWhiteSpace(TaskId) && string.IsNullOrWhiteSpace(TaskDescription))
        {
            // Runs only when a task id is required. The lookup also records the task in the recent
            // list.
            await FindTaskAsync();
        }

        // Show progress dialog
        var progress = new ProgressViewModel("Checking in")
        {
            IsIndeterminate = true,
            Status = $"Checking in {selectedItems.Count} file(s)..."
        };
        // This single anonymous task is completed in the finally block below, on success, failure
        // and cancellation alike.
        progress.AddAnonymousTask(1);

        // Kept unawaited until TaskCompleted has run, so the check-in proceeds while the dialog is
        // visible.
        var dialogTask = _visualizerService.ShowDialog(progress);

        int? changesetId = null;
        List<string>? checkedInFilePaths = null;
        Exception? checkInException = null;
        var cancelled = false;

        try
        {
            // Parse task IDs
            var taskWorkItems = Array.Empty<int>();
            if (!string.IsNullOrWhiteSpace(TaskId))
            {
                // Example: "12, abc, 0,7" yields [12, 7], since non-numeric and non-positive parts
                // are dropped. Text with no valid ids therefore sends an empty array instead of
                // failing.
                taskWorkItems = TaskId.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(s => int.TryParse(s.Trim(), out var id) ? id : -1)
                    .Where(id => id > 0)
                    .ToArray();
            }

            var selectedFilePaths = selectedItems.Select(e => e.FilePath).ToList();

            // Pass the progress dialog's token so its cancel button reaches the TFS check-in.
            var result = await tfs.CheckIn(
                Comment,
                taskWorkItems,
                selectedFilePaths,
                progress.CancellationToken);

            // Kept for the success message and for the published event's description.
            changesetId = result;
            checkedInFilePaths = selectedFilePaths;

            // Update recently used tasks
            if (!string.IsNullOrWhiteSpace(TaskId))
            {
                // Recent tasks are updated only after a successful check-in.
                UpdateRecentTasks();
            }
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("TFS Check-in cancelled by user");
            // Marks the run as cancelled so that no result box appears afterwards and DialogResult
            // is left unchanged.
            cancelled = true;
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Check-in failed");
            // The exception is kept so it can be reported after the progress dialog has closed,
            // not on top of it.
            checkInException = ex;
        }
        finally
        {
            // Runs on the UI thread and completes the progress task on every path.
            await Dispatcher.UIThread.InvokeAsync(() => progress.TaskCompleted());
        }

        // Let the progress dialog fully close before showing result message boxes
        await dialogTask;

        // Handle cancelled case silently - user already knows they cancelled
        if (cancelled)
            return;

        // On failure an error box is shown and DialogResult stays unchanged.
        if (checkInException is not null)
        {
            await MessageBoxHelper.GetErrorMessageBox(
                "Check-In Failed",
                $"Failed to check in:\n\n{checkInException.Message}")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        await MessageBoxHelper.GetInformationMessageBox(
            "Check-In Successful",
            $"Committed Changeset '{changesetId}'.\n\n" +
            $"Changes have been pushed to the server.")
            .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);

        // Set only after the user dismisses the success box. The published event carries the
        // changeset and the exact paths that were sent.
        DialogResult = DialogResult.OK;
        _eventAggregatorService.PublishOnCurrentThread(
            new VersionControlEvent(
                VersionControlEventType.Commit,
                $"Changeset {changesetId}",
                checkedInFilePaths ?? new List<string>()));
    }

    private async Task FindTaskAsync()
    {
        // The mixin switches IsFindingTask through the callback. A null description keeps the
        // current TaskDescription text.
        var description = await _taskTracking.FindTaskAsync(TaskId, v => IsFindingTask = v);
        if (description != null)
            TaskDescription = description;

        // Runs even when the lookup returns null, recording whatever id and description are
        // present at that point.
        _taskTracking.UpdateRecentTasks(TaskId, TaskDescription, RecentTasks);
    }

    private void CancelFindTask()
    {
        // IsFindingTask is cleared here as well as by the mixin.
        _taskTracking.CancelFind();
        IsFindingTask = false;
    }

    private void UpdateRecentTasks()
    {
        _taskTracking.UpdateRecentTasks(TaskId, TaskDescription, RecentTasks);
    }

    private Task CancelAsync()
    {
        // Only sets DialogResult; no session call is made.
        DialogResult = DialogResult.Cancel;
        return Task.CompletedTask;
    }

    private async Task ShowDiffAsync()
    {
        // The entry is captured at the start so that selection changes during the await do not
        // affect which file is diffed.
        var entry = SelectedStagedEntry;
        if (entry is null) return;

        // The busy operation supplies the token used to cancel the diff.
        var diffToken = BeginBusyOperation("Loading diff...");

        try
        {
            if (_versionControlSessionService.CurrentVersionControlSession is not TfsVersionControlSession tfs)
                return;

            // staged: true asks for the diff of the pending change rather than the workdir change.
            var diff = await tfs.Diff(entry.FilePath, staged: true, cancellationToken: diffToken);

            // An empty or whitespace diff shows an information box instead of opening an empty
            // tab.
            if (string.IsNullOrWhiteSpace(diff))
            {
                await MessageBoxHelper.GetInformationMessageBox(
                    "No Changes",
                    $"No differences found for:\n\n{entry.FilePath}")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            // The tab is named after the file path with ".diff" appended and is opened through the
            // event aggregator.
            var diffVm = new VersionControlDiffViewModel(diff, entry.FilePath + ".diff");
            _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(diffVm));
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("ShowDiff cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to show diff");
            // Unlike cancellation, which is only logged, other failures are also shown to the
            // user.
            await MessageBoxHelper.GetErrorMessageBox(
                "Error",
                $"Failed to show diff:\n\n{ex.Message}")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            // Pairs with BeginBusyOperation above, including the early returns.
            EndBusyOperation();
        }
    }
}
