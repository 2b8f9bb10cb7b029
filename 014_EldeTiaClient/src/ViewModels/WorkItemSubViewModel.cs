using System.Collections.ObjectModel;
using System.Reactive;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model.LiteDB;
using EldeTia.VersionControl.Interfaces;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Sub-viewmodel for Task ID resolution.
/// Uses TaskTrackingMixin for provider-aware task lookup.
/// </summary>
public class WorkItemSubViewModel : ViewModelBase
{
    /// <summary>
    /// Static, so one logger is shared by all instances, separate from the per-instance logger in
    /// the base class.
    /// </summary>
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    private readonly ILiteDbService _liteDbService;
    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly IActiveTaskService? _activeTaskService;
    private readonly TaskTrackingMixin _taskTracking;

    private string _branchOrWorkspaceKey = string.Empty;
    private string _workItemId = string.Empty;
    private string _workItemDescription = string.Empty;
    private bool _isTfvc;
    private bool _isFindingTask;
    private bool _isAutoDetected;
    private bool _isAssigned;
    private bool _associateBranch;
    private ObservableCollection<RecentlyUsedItem> _recentTasks = [];
    private RecentlyUsedItem? _selectedRecentTask;

    // ─────────────────────────────────────────────────────────────
    // PROPERTIES
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// The Task ID (e.g. ADO work item number, Jira issue key).
    /// </summary>
    public string WorkItemId
    {
        get => _workItemId;
        set
        {
            var previousValue = _workItemId;
            this.RaiseAndSetIfChanged(ref _workItemId, value);
            // Any change to the ID after a lookup or assignment invalidates it: the description
            // belongs to the old ID and is cleared. A value equal to the current one keeps the
            // assignment.
            if (!string.Equals(previousValue, value, StringComparison.Ordinal) && IsAssigned)
            {
                IsAssigned = false;
                WorkItemDescription = string.Empty;
            }
        }
    }

    /// <summary>
    /// The resolved task description (e.g. ADO work item title, Jira issue summary).
    /// </summary>
    public string WorkItemDescription
    {
        get => _workItemDescription;
        set => this.RaiseAndSetIfChanged(ref _workItemDescription, value);
    }

    /// <summary>
    /// Whether the Task ID section is visible at all (false when no activity session).
    /// </summary>
    public bool IsVisible { get; }

    /// <summary>
    /// Whether a task lookup is currently in progress.
    /// </summary>
    public bool IsFindingTask
    {
        get => _isFindingTask;
        set => this.RaiseAndSetIfChanged(ref _isFindingTask, value);
    }

    /// <summary>
    /// Whether the current Task ID was auto-detected.
    /// </summary>
    public bool IsAutoDetected
    {
        get => _isAutoDetected;
        set => this.RaiseAndSetIfChanged(ref _isAutoDetected, value);
    }

    /// <summary>
    /// Whether the Task ID has been validated/assigned.
    /// </summary>
    public bool IsAssigned
    {
        get => _isAssigned;
        set => this.RaiseAndSetIfChanged(ref _isAssigned, value);
    }

    /// <summary>
    /// Whether to associate this Task ID with the current branch (for persistence).
    /// </summary>
    public bool AssociateBranch
    {
        get => _associateBranch;
        set => this.RaiseAndSetIfChanged(ref _associateBranch, value);
    }

    /// <summary>
    /// Recently used tasks for the dropdown selector.
    /// </summary>
    public ObservableCollection<RecentlyUsedItem> RecentTasks
    {
        get => _recentTasks;
        set => this.RaiseAndSetIfChanged(ref _recentTasks, value);
    }

    /// <summary>
    /// The selected recent task. Setting this populates WorkItemId and WorkItemDescription.
    /// </summary>
    public RecentlyUsedItem? SelectedRecentTask
    {
        get => _selectedRecentTask;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedRecentTask, value);
            // Null, such as when the list selection is cleared, changes nothing else. The
            // IsAssigned reset triggered by the WorkItemId setter is overridden straight after by
            // setting IsAssigned to true.
            if (value is not null)
            {
                WorkItemId = value.Key;
                WorkItemDescription = value.Value;
                IsAssigned = true;
                PersistBranchAssociation();
            }
        }
    }

    /// <summary>
    /// Provider-specific label for the Task ID field (e.g. "Work Item ID", "Card ID").
    /// </summary>
    public string TaskTrackingLabel => _taskTracking.TaskTrackingLabel;

    /// <summary>
    /// Provider-specific regex for task ID validation.
    /// </summary>
    public string TaskIdRegex => _taskTracking.TaskIdRegex;

    /// <summary>
    /// Commit action label: "Commit" for Git, "Check In" for TFVC.
    /// </summary>
    public string CommitActionLabel => _isTfvc ? "Check In" : "Commit";

    /// <summary>
    /// Finalize action label: "Push" for Git, "Finalize" for TFVC.
    /// </summary>
    public string FinalizeActionLabel => _isTfvc ? "Finalize" : "Push";

    /// <summary>
    /// Whether the current provider is Git.
    /// </summary>
    public bool IsGitMode => !_isTfvc;

    // ─────────────────────────────────────────────────────────────
    // COMMANDS
    // ─────────────────────────────────────────────────────────────

    public ReactiveCommand<Unit, Unit> FindTaskCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelFindTaskCommand { get; }
    public ReactiveCommand<Unit, Unit> AssignCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearCommand { get; }

    // ─────────────────────────────────────────────────────────────
    // CONSTRUCTOR
    // ─────────────────────────────────────────────────────────────

    public WorkItemSubViewModel(
        ILiteDbService liteDbService,
        IVersionControlSessionService versionControlSessionService,
        IRecentlyUsedTasksService recentlyUsedTasksService,
        IActivitySession? activitySession = null,
        IActiveTaskService? activeTaskService = null)
    {
        ArgumentNullException.ThrowIfNull(liteDbService);
        ArgumentNullException.ThrowIfNull(versionControlSessionService);

        _liteDbService = liteDbService;
        _versionControlSessionService = versionControlSessionService;
        _activeTaskService = activeTaskService;
        // The "Task ID" text is passed to the mixin; TaskTrackingLabel and TaskIdRegex are both
        // read from it.
        _taskTracking = new TaskTrackingMixin(activitySession, recentlyUsedTasksService, "Task ID");

        // Without an activity session the section is hidden, and InitializeAsync skips checking
        // the ID with the tracker.
        IsVisible = activitySession is not null;

        // Fills the existing collection instance, which is already in place before any binding.
        _taskTracking.LoadRecentTasks(RecentTasks);

        // FindTask command
        FindTaskCommand = ReactiveCommand.CreateFromTask(FindTaskAsync);

        // CancelFindTask command
        CancelFindTaskCommand = ReactiveCommand.Create(CancelFindTask);

        // Assign command
        AssignCommand = ReactiveCommand.CreateFromTask(AssignAsync);

        // Clear command
        ClearCommand = ReactiveCommand.CreateFromTask(ClearAsync);
    }

    // ─────────────────────────────────────────────────────────────
    // PUBLIC METHODS
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Initializes the Task ID from the active task service, or from persisted associations
    /// and provider-specific auto-detection.
    /// </summary>
    public async Task InitializeAsync(string branchOrWorkspaceKey, bool isTfvc)
    {
        _branchOrWorkspaceKey = branchOrWorkspaceKey;
        _isTfvc = isTfvc;
        this.RaisePropertyChanged(nameof(CommitActionLabel));
        this.RaisePropertyChanged(nameof(FinalizeActionLabel));
        this.RaisePropertyChanged(nameof(IsGitMode));

        string? resolvedWorkItemId;
        bool resolvedAutoDetected;

        if (_activeTaskService is not null)
        {
            // With an active task service, it alone decides the ID; the stored link and branch
            // name are not consulted.
            await _activeTaskService.RefreshAsync();
            resolvedWorkItemId = _activeTaskService.CurrentTaskId;
            // An ID counts as auto-detected only when one exists and the service says it was not
            // assigned explicitly.
            resolvedAutoDetected = !string.IsNullOrEmpty(resolvedWorkItemId) && !_activeTaskService.IsExplicitAssignment;
        }
        else
        {
            // Priority 1: Check for existing persisted association
            string? persistedWorkItemId = null;
            try
            {
                var existing = _liteDbService.GetBranchAssociation(branchOrWorkspaceKey);
                if (existing is not null)
                {
                    persistedWorkItemId = existing.WorkItemId;
                    Log.LogInformation("Loaded persisted branch association for '{Key}': {WorkItemId}",
                        branchOrWorkspaceKey, persistedWorkItemId);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(ex, "Failed to load branch association for '{Key}'", branchOrWorkspaceKey);
            }

            // Priority 2: Auto-detect task ID from branch name (Git-specific)
            string? autoDetectedId = null;
            if (!isTfvc)
            {
                // Only Git branch names are parsed; a TFVC workspace key never yields an ID this
                // way.
                autoDetectedId = Common.Utils.BranchNameParser.ExtractWorkItemReference(branchOrWorkspaceKey, _taskTracking.TaskIdRegex);
                if (autoDetectedId is not null)
                {
                    Log.LogInformation("Auto-detected work item reference '{Reference}' from branch '{Branch}'",
                        autoDetectedId, branchOrWorkspaceKey);
                }
            }

            // Mutual exclusivity: auto-detected overrides persisted
            if (!string.IsNullOrWhiteSpace(autoDetectedId))
            {
                resolvedWorkItemId = autoDetectedId;
                resolvedAutoDetected = true;
            }
            else
            {
                resolvedWorkItemId = persistedWorkItemId;
                resolvedAutoDetected = false;
            }
        }

        if (!string.IsNullOrWhiteSpace(resolvedWorkItemId))
        {
            // Written to the field directly because going through the setter while IsAssigned is
            // true would clear it and the description.
            _workItemId = resolvedWorkItemId;
            this.RaisePropertyChanged(nameof(WorkItemId));
            IsAutoDetected = resolvedAutoDetected;
            // An ID that was resolved here is treated as linked, so persisting after validation is
            // not blocked in Git mode.
            AssociateBranch = true;
        }

        // If we have a task ID, find and validate it
        if (!string.IsNullOrWhiteSpace(WorkItemId) && IsVisible && _taskTracking.SupportsTasks)
        {
            try
            {
                // An exception is logged and otherwise ignored; the resolved ID stays in place
                // without a description and unassigned.
                var description = await _taskTracking.FindTaskAsync(WorkItemId, v => IsFindingTask = v);
                if (description is not null)
                {
                    WorkItemDescription = description;
                    IsAssigned = true;
                    PersistBranchAssociation();
                    _taskTracking.UpdateRecentTasks(WorkItemId, WorkItemDescription, RecentTasks);
                    Log.LogInformation("Validated work item '{WorkItemId}': {Description}", WorkItemId, description);
                }
                else
                {
                    Log.LogWarning("Work item '{WorkItemId}' could not be validated", WorkItemId);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(ex, "Failed to validate work item '{WorkItemId}'", WorkItemId);
            }
        }
    }

    // ─────────────────────────────────────────────────────────────
    // PRIVATE METHODS
    // ─────────────────────────────────────────────────────────────

    private async Task FindTaskAsync()
    {
        // Not wrapped in a try block, so a lookup failure reaches the command's ThrownExceptions.
        // A null result leaves the state unchanged.
        var description = await _taskTracking.FindTaskAsync(WorkItemId, v => IsFindingTask = v);
        if (description is not null)
        {
            WorkItemDescription = description;
            IsAssigned = true;
            PersistBranchAssociation();
            _taskTracking.UpdateRecentTasks(WorkItemId, WorkItemDescription, RecentTasks);
        }
    }

    private void CancelFindTask()
    {
        _taskTracking.CancelFind();
        IsFindingTask = false;
    }

    private Task AssignAsync()
    {
        if (string.IsNullOrWhiteSpace(WorkItemId))
        {
            return Task.CompletedTask;
        }

        // Assigning does not ask the tracker; the description can still be empty and gets stored
        // in the recent list that way.
        IsAssigned = true;
        PersistBranchAssociation();
        _taskTracking.UpdateRecentTasks(WorkItemId, WorkItemDescription, RecentTasks);
        Log.LogInformation("Work item '{WorkItemId}' assigned", WorkItemId);
        return Task.CompletedTask;
    }

    private void PersistBranchAssociation()
    {
        // With an empty ID or key there is nothing to link, so nothing is written.
        if (string.IsNullOrWhiteSpace(WorkItemId) || string.IsNullOrWhiteSpace(_branchOrWorkspaceKey))
        {
            return;
        }

        // In Git mode only persist when AssociateBranch is checked; TFVC always persists
        if (!_isTfvc && !AssociateBranch)
        {
            return;
        }

        if (_activeTaskService is not null)
        {
            // Fire-and-forget: the task is not awaited, so errors from the service are not seen
            // here.
            _ = _activeTaskService.AssignAsync(WorkItemId);
            return;
        }

        // Fallback: store in LiteDB (branch key is the unique key)
        try
        {
            // Upsert on the branch key leaves at most one link per branch; the UTC time records
            // when it was last assigned.
            _liteDbService.UpsertBranchAssociation(new BranchAssociation
            {
                BranchKey = _branchOrWorkspaceKey,
                WorkItemId = WorkItemId,
                AssignedAt = DateTime.UtcNow,
            });
            Log.LogDebug("Persisted association: '{Key}' → '{WorkItemId}'",
                _branchOrWorkspaceKey, WorkItemId);
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Failed to persist branch association");
        }
    }

    private async Task ClearAsync()
    {
        // With no key there is nothing to delete, so the fields are left as they are too.
        if (string.IsNullOrWhiteSpace(_branchOrWorkspaceKey))
        {
            return;
        }

        if (_activeTaskService is not null)
        {
            await _activeTaskService.ClearAsync();
        }
        else
        {
            try
            {
                _liteDbService.DeleteBranchAssociation(_branchOrWorkspaceKey);
                Log.LogInformation("Deleted branch association for '{Key}'", _branchOrWorkspaceKey);
            }
            catch (Exception ex)
            {
                Log.LogWarning(ex, "Failed to delete branch association for '{Key}'", _branchOrWorkspaceKey);
            }
        }

        // Runs even when deleting the stored link failed, so the screen can show no ID while the
        // store still has one.
        WorkItemId = string.Empty;
        WorkItemDescription = string.Empty;
        IsAutoDetected = false;
        IsAssigned = false;
        AssociateBranch = false;
    }

    /// <summary>
    /// Attempts to find the work item description for the current WorkItemId.
    /// First checks the cache (Recent Tasks), then queries the provider.
    /// </summary>
    private async Task ResolveWorkItemDescriptionAsync()
    {
        // First check if we have it cached in Recent Tasks
        var cachedTask = RecentTasks.FirstOrDefault(t =>
            string.Equals(t.Key, WorkItemId, StringComparison.OrdinalIgnoreCase));
        if (cachedTask is not null && !string.IsNullOrWhiteSpace(cachedTask.Value))
        {
            WorkItemDescription = cachedTask.Value;
            Log.LogDebug("Loaded cached description for '{WorkItemId}'", WorkItemId);
        }

        // Also try provider-specific lookup
        try
        {
            // A no-op busy callback, so this lookup never shows the finding indicator.
            var description = await _taskTracking.FindTaskAsync(WorkItemId, _ => { });
            if (description is not null)
            {
                WorkItemDescription = description;
            }
        }
        catch (Exception ex)
        {
            // A cached description is kept when the lookup fails; the fallback text is used only
            // when nothing is shown yet.
            if (string.IsNullOrWhiteSpace(WorkItemDescription))
            {
                WorkItemDescription = "Failed to resolve";
            }
            Log.LogWarning(ex, "Failed to resolve work item description for '{WorkItemId}'", WorkItemId);
        }
    }
}
