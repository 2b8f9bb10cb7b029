/*
 * Runs a four-step release wizard (work item, commit or check-in, deployment file, push) against
 * the current Git or TFVC session. Initialize creates one sub-view-model per step, then loads the
 * work-item step in the background using a branch key. The navigation commands move CurrentStep
 * through the fixed AllSteps order, and TransitionToStepAsync prepares whichever step is entered.
 * Moving forward runs gates first: a validated work item is required before Commit, uncommitted
 * changes trigger a prompt (with optional auto-commit) before DeploymentFile, and unsaved edits
 * trigger a save prompt before Push. Commit records built when DeploymentFile is entered are
 * cached and later handed, with the saved flag, to the push step.
 */
using System.Reactive.Linq;
using EldeTia.Azure;
using EldeTia.Client.Contracts.Models;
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
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System.Reactive;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Tab view model; Title, TabIconKey, IsBusy, BusyMessage and the
/// BeginBusyOperation/EndBusyOperation pair used around step loading are not declared here and come
/// from the base class.
/// </summary>
public class ReleaseWorkflowViewModel : TabControlViewModelBase
{
  private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

  // ReSharper disable InconsistentNaming
  private readonly IVersionControlSessionService _versionControlSessionService;
  private readonly ILiteDbService _liteDbService;
  private readonly IRecentlyUsedTasksService _recentlyUsedTasksService;
  private readonly IFolderPatternService _folderPatternService;
  /// <summary>
  /// Optional services. When they are null, TaskLabel falls back to "Task" and the sub-steps
  /// receive no activity session.
  /// </summary>
  private readonly IActivityService? _activityService;
  private readonly IActiveTaskService? _activeTaskService;
  private readonly IViewModelFactory _viewModelFactory;
  private readonly IEventAggregatorService _eventAggregatorService;
  private readonly IWorkflowSettingsService _workflowSettingsService;
  private readonly ISelectionStateService _selectionStateService;
  // ReSharper restore InconsistentNaming

  //--- Wizard step state ---

  private WizardStep _currentStep = WizardStep.WorkItem;
  /// <summary>
  /// Set only when leaving DeploymentFile through GoForwardAsync and passed to the push step.
  /// SkipStepAsync leaves it unchanged, so it keeps whatever value an earlier pass gave it.
  /// </summary>
  private bool _deploymentFileSaved;

  /// <summary>
  /// The member order matches AllSteps, which is the array navigation actually uses.
  /// </summary>
  public enum WizardStep
  {
    WorkItem,
    Commit,
    DeploymentFile,
    Push
  }

  /// <summary>
  /// Navigation moves by index into this array, so its order defines the wizard order. GoBack and
  /// GoForwardAsync return early on the first and last entries before indexing at minus one or plus
  /// one.
  /// </summary>
  private static readonly WizardStep[] AllSteps =
  [
    WizardStep.WorkItem,
    WizardStep.Commit,
    WizardStep.DeploymentFile,
    WizardStep.Push
  ];

  // ReSharper disable once MemberCanBePrivate.Global
  public WizardStep CurrentStep
  {
    get => _currentStep;
    set
    {
      // RaiseAndSetIfChanged notifies only on a real change, but the two derived flags are raised
      // every time so bindings re-read them.
      _ = this.RaiseAndSetIfChanged(ref _currentStep, value);
      this.RaisePropertyChanged(nameof(CanGoBack));
      this.RaisePropertyChanged(nameof(CanGoForward));
    }
  }

  /// <summary>
  /// Mirror the can-execute observables built in the constructor, so the view can read the same
  /// rules as plain properties.
  /// </summary>
  public bool CanGoBack => CurrentStep != WizardStep.WorkItem;

  // ReSharper disable once MemberCanBePrivate.Global
  public bool CanGoForward => CurrentStep != WizardStep.Push;

  private bool _isGitMode;

  /// <summary>
  /// Derived from the session type during Initialize. CommitStep and PushStep copy it when they are
  /// created, so a later change here only refreshes the two labels.
  /// </summary>
  public bool IsGitMode
  {
    get => _isGitMode;
    internal set
    {
      _ = this.RaiseAndSetIfChanged(ref _isGitMode, value);
      this.RaisePropertyChanged(nameof(CommitLabel));
      this.RaisePropertyChanged(nameof(PushLabel));
    }
  }

  //--- Committed commit records (cached for pipeline + deployment file) ---

  private List<CommitRecord> _outgoingCommitRecords = [];

  /// <summary>
  /// TFVC wording is used for any session that is not a Git session.
  /// </summary>
  public string CommitLabel => IsGitMode ? "Commit" : "Check In";

  public string PushLabel => "Finalize";

  // ReSharper disable once MemberCanBePrivate.Global
  public string TaskLabel => _activityService?.ActivitySession?.TaskTrackingLabel ?? "Task";

  //--- Convenience properties for template ---

  // ReSharper disable once MemberCanBePrivate.Global
  public string AssignedWorkItemId => WorkItemStep?.WorkItemId ?? string.Empty;

  // ReSharper disable once MemberCanBePrivate.Global
  public string AssignedWorkItemDescription => WorkItemStep?.WorkItemDescription ?? string.Empty;

  // ReSharper disable once UnusedMember.Global
  public bool HasAssignedWorkItem => WorkItemStep?.IsAssigned ?? false;

  //--- Sub-step view models ---

  private WorkItemSubViewModel? _workItemStep;
  /// <summary>
  /// All four sub-steps stay null until Initialize runs. Each one is created once and kept for the
  /// whole life of the tab.
  /// </summary>
  private CommitSubViewModel? _commitStep;
  private DeploymentFileSubViewModel? _deploymentFileStep;
  private PushSubViewModel? _pushStep;

  public WorkItemSubViewModel? WorkItemStep
  {
    get => _workItemStep;
    private set => this.RaiseAndSetIfChanged(ref _workItemStep, value);
  }

  public CommitSubViewModel? CommitStep
  {
    get => _commitStep;
    private set => this.RaiseAndSetIfChanged(ref _commitStep, value);
  }

  public DeploymentFileSubViewModel? DeploymentFileStep
  {
    get => _deploymentFileStep;
    private set => this.RaiseAndSetIfChanged(ref _deploymentFileStep, value);
  }

  public PushSubViewModel? PushStep
  {
    get => _pushStep;
    private set => this.RaiseAndSetIfChanged(ref _pushStep, value);
  }

  //--- Commands ---

  public ReactiveCommand<Unit, Unit> GoBackCommand { get; }
  /// <summary>
  /// Can-execute for Back and Forward is driven by CurrentStep. The handlers still check the step
  /// themselves before indexing.
  /// </summary>
  public ReactiveCommand<Unit, Unit> GoForwardCommand { get; }
  // ReSharper disable once UnusedAutoPropertyAccessor.Global
  public ReactiveCommand<Unit, Unit> SkipStepCommand { get; }

  /// <summary>
  /// The two trailing services are optional. Every other dependency is checked for null before any
  /// field is assigned.
  /// </summary>
  public ReleaseWorkflowViewModel(
      IVersionControlSessionService versionControlSessionService,
      ILiteDbService liteDbService,
      IRecentlyUsedTasksService recentlyUsedTasksService,
      IFolderPatternService folderPatternService,
      IViewModelFactory viewModelFactory,
      IEventAggregatorService eventAggregatorService,
      IWorkflowSettingsService workflowSettingsService,
      ISelectionStateService selectionStateService,
      IActivityService? activityService = null,
      IActiveTaskService? activeTaskService = null)
  {
    ArgumentNullException.ThrowIfNull(versionControlSessionService);
    ArgumentNullException.ThrowIfNull(liteDbService);
    ArgumentNullException.ThrowIfNull(recentlyUsedTasksService);
    ArgumentNullException.ThrowIfNull(folderPatternService);
    ArgumentNullException.ThrowIfNull(viewModelFactory);
    ArgumentNullException.ThrowIfNull(eventAggregatorService);
    ArgumentNullException.ThrowIfNull(workflowSettingsService);
    ArgumentNullException.ThrowIfNull(selectionStateService);

    _versionControlSessionService = versionControlSessionService;
    _liteDbService = liteDbService;
    _recentlyUsedTasksService = recentlyUsedTasksService;
    _folderPatternService = folderPatternService;
    _viewModelFactory = viewModelFactory;
    _eventAggregatorService = eventAggregatorService;
    _workflowSettingsService = workflowSettingsService;
    _selectionStateService = selectionStateService;
    _activityService = activityService;
    _activeTaskService = activeTaskService;

    // Use the Deployment icon — this is the release/deployment workflow view.
    TabIconKey = "Deployment";

    Title = "Release Workflow";

    // WhenAnyValue emits the current value on subscribe, so the commands are correctly enabled on
    // the WorkItem step before any navigation happens.
    var canGoBack = this.WhenAnyValue(x => x.CurrentStep).Select(step => step != WizardStep.WorkItem);
    var canGoForward = this.WhenAnyValue(x => x.CurrentStep).Select(step => step != WizardStep.Push);

    GoBackCommand = ReactiveCommand.Create(GoBack, canGoBack);
    GoForwardCommand = ReactiveCommand.CreateFromTask(GoForwardAsync, canGoForward);

    // Skipping is allowed only on DeploymentFile, which makes Push the only possible target.
    var canSkipStep = this.WhenAnyValue(x => x.CurrentStep)
        .Select(step => step == WizardStep.DeploymentFile);
    SkipStepCommand = ReactiveCommand.CreateFromTask(SkipStepAsync, canSkipStep);
  }

  /// <summary>
  /// The order matters: settings are loaded, the mode is fixed, and then the sub-steps are built.
  /// Only after that does the wizard reset to WorkItem and start the background load.
  /// </summary>
  public override async Task Initialize()
  {
    await base.Initialize();

    // Settings are loaded before DeploymentFileSubViewModel receives this service and before Push
    // resolves paths, labels and pipeline values from it.
    _workflowSettingsService.Load();

    var session = _versionControlSessionService.CurrentVersionControlSession;

    // Any other session type, including a null session, is treated as TFVC.
    IsGitMode = session is GitVersionControlSession;

    // Create sub-step view models
    WorkItemStep = new WorkItemSubViewModel(
        _liteDbService,
        _versionControlSessionService,
        _recentlyUsedTasksService,
        _activityService?.ActivitySession,
        _activeTaskService);

    // Whenever any of the three work-item values changes, this re-raises the three forwarding
    // properties. The returned subscription is discarded.
    _ = WorkItemStep.WhenAnyValue(
            x => x.IsAssigned,
            x => x.WorkItemId,
            x => x.WorkItemDescription)
      .Subscribe(
        _ =>
        {
          this.RaisePropertyChanged(nameof(HasAssignedWorkItem));
          this.RaisePropertyChanged(nameof(AssignedWorkItemId));
          this.RaisePropertyChanged(nameof(AssignedWorkItemDescription));
        });

    // CommitStep and PushStep each get their own copy of the mode flag through an object
    // initializer.
    CommitStep = new CommitSubViewModel(_viewModelFactory, _versionControlSessionService, _eventAggregatorService)
    {
      IsGitMode = IsGitMode
    };

    DeploymentFileStep = new DeploymentFileSubViewModel(_viewModelFactory, _workflowSettingsService);

    PushStep = new PushSubViewModel(_versionControlSessionService)
    {
      IsGitMode = IsGitMode
    };

    // Clear any stale navigation/selection left over from other views for properties and ribbon.
    _selectionStateService.UpdateSelection(default, default);

    // Calling Initialize again sends the wizard back to the first step.
    CurrentStep = WizardStep.WorkItem;

    // Deliberately not awaited: Initialize returns before the work-item step finishes loading.
    // Errors are caught and logged inside the called method.
    _ = InitializeWorkItemStepAsync(session);
  }

  /// <summary>
  /// Builds a branch key and passes it to WorkItemStep. In Git mode the key is the current branch
  /// name, for example "main"; in TFVC mode it is the session's local workspace path. Any failure
  /// leaves the key empty, and the work-item step is still initialized.
  /// </summary>
  private async Task InitializeWorkItemStepAsync(IVersionControlSession? session)
  {
    try
    {
      var branchKey = string.Empty;
      try
      {
        if (IsGitMode)
        {
          if (session is GitVersionControlSession gitSession)
          {
            // If the branch lookup takes longer than 15 seconds, the token cancels it. The
            // resulting exception lands in the catch below and leaves the key empty.
            using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var branch = await gitSession.GetCurrentBranch(probeCts.Token);
            branchKey = branch?.BranchName ?? string.Empty;
          }
        }
        if (!IsGitMode)
        {
          branchKey = session?.LocalWorkspacePath ?? string.Empty;
        }
      }
      catch (Exception ex)
      {
        Log.LogWarning(ex, "Failed to determine branch key");
        // Leave branchKey empty.
      }

      // The null-forgiving operator relies on Initialize having set WorkItemStep before starting
      // this task.
      await WorkItemStep!.InitializeAsync(branchKey, isTfvc: !IsGitMode);

      Log.LogInformation("Release Workflow initialized. VCS={Mode}, BranchKey='{Key}'",
        IsGitMode ? "Git" : "TFVC", branchKey);
    }
    catch (Exception ex)
    {
      Log.LogError(ex, "Failed to initialize work item step");
    }
  }

  /// <summary>
  /// Only changes CurrentStep. No gate or sub-step initialization runs, so going back from Push to
  /// DeploymentFile shows that step's earlier state without reloading it.
  /// </summary>
  private void GoBack()
  {
    if (CurrentStep == WizardStep.WorkItem)
      return;

    var currentIndex = Array.IndexOf(AllSteps, CurrentStep);

    CurrentStep = AllSteps[currentIndex - 1];
    Log.LogInformation("Navigated back to {Step}", CurrentStep);
  }

  /// <summary>
  /// Goes straight to Push without the save prompt and without updating _deploymentFileSaved.
  /// </summary>
  private async Task SkipStepAsync()
  {
    // Skip command just bypasses DeploymentFile step (moves straight to Push).
    if (CurrentStep != WizardStep.DeploymentFile)
      return;

    var currentIndex = Array.IndexOf(AllSteps, CurrentStep);
    var targetStep = AllSteps[currentIndex + 1];
    await TransitionToStepAsync(targetStep);
  }

  /// <summary>
  /// Gates are checked in order for the step being left. Any gate that returns early leaves
  /// CurrentStep unchanged; if all pass, the step advances by one.
  /// </summary>
  private async Task GoForwardAsync()
  {
    if (CurrentStep == WizardStep.Push)
      return;

    // If leaving WorkItem step, require a work item and validate it if not already done
    if (CurrentStep == WizardStep.WorkItem && WorkItemStep != null)
    {
      // Blocks when no work item is assigned and no ID has been typed.
      if (!WorkItemStep.IsAssigned && string.IsNullOrWhiteSpace(WorkItemStep.WorkItemId))
      {
        Log.LogWarning("Cannot proceed: no work item assigned");
        return;
      }

      // An ID has been typed but not yet resolved. FindTaskCommand is run once, and IsAssigned is
      // checked again afterwards.
      if (!WorkItemStep.IsAssigned && !string.IsNullOrWhiteSpace(WorkItemStep.WorkItemId))
      {
        // Simple single-step verify
        await WorkItemStep.FindTaskCommand.Execute();
        if (!WorkItemStep.IsAssigned)
        {
          Log.LogWarning("Work item '{WorkItemId}' could not be validated", WorkItemStep.WorkItemId);
          return;
        }
      }
    }

    // ── Uncommitted changes pre-flight ────────────────────────────────
    // Before crossing the Check-In → Deployment File boundary, re-count
    // the working tree so that uncommitted changes are surfaced to the
    // user instead of being silently left out of the release.
    //
    // Only fires when the user is actually leaving the Check-In step.
    if (CurrentStep == WizardStep.Commit && CommitStep?.PendingChangesViewModel is not null)
    {
      var hadUncommitted = false;
      var unstagedCount = 0;
      var stagedCount = 0;
      var committedCount = 0;
      var affectedPaths = new List<string>();

      // In Git mode the prompt appears only before the first commit. For example, 2 unstaged, 0
      // staged and 1 committed gives no prompt, while 2 unstaged and 0 committed does.
      if (CommitStep.PendingChangesViewModel is VersionControlGitOutgoingViewModel gitVm)
      {
        unstagedCount = gitVm.UnstagedEntries.Count;
        stagedCount = gitVm.StagedEntries.Count;
        committedCount = gitVm.CommittedEntries.Count;

        // Prompt ONLY if there are uncommitted changes AND no committed entries yet.
        hadUncommitted = (unstagedCount > 0 || stagedCount > 0) && committedCount == 0;

        if (hadUncommitted)
        {
          affectedPaths.AddRange(gitVm.StagedEntries.Select(e => e.FilePath));
          affectedPaths.AddRange(gitVm.UnstagedEntries.Select(e => e.FilePath));
        }
      }
      else if (CommitStep.PendingChangesViewModel is VersionControlTfsPendingChangesViewModel tfsVm)
      {
        // TFVC has no committed list here, so any staged or unstaged entry triggers the prompt.
        unstagedCount = tfsVm.UnstagedEntries.Count;
        stagedCount = tfsVm.StagedEntries.Count;
        hadUncommitted = unstagedCount > 0 || stagedCount > 0;

        if (hadUncommitted)
        {
          affectedPaths.AddRange(tfsVm.StagedEntries.Select(e => e.FilePath));
          affectedPaths.AddRange(tfsVm.UnstagedEntries.Select(e => e.FilePath));
        }
      }

      if (hadUncommitted)
      {
        var prompt = new ReleaseUncommittedPromptDialog(
            stagedCount,
            unstagedCount,
            affectedPaths);

        // The dialog is modal on the main window, so Result is read only after the user closes it.
        await prompt.ShowDialog(WindowHelper.Instance.MainWindow);

        switch (prompt.Result)
        {
          case ReleaseUncommittedPromptResult.Cancel:
            Log.LogInformation("User cancelled navigation due to uncommitted changes");
            return;

          case ReleaseUncommittedPromptResult.AutoCommit:
            {
              Log.LogInformation(
                  "Auto-committing {Staged} staged + {Unstaged} unstaged changes before proceeding to Deployment File",
                  stagedCount, unstagedCount);

              // The token from the busy operation is passed to AutoCommitAsync. EndBusyOperation
              // runs in the finally before the transition, because TransitionToStepAsync starts
              // its own busy operation.
              var ct = BeginBusyOperation("Auto-committing changes...");
              try
              {
                var committed = await AutoCommitAsync(ct);
                // A false result covers cancellation, unsupported session types and errors that
                // were already shown to the user. In each case the wizard stays on Check-In.
                if (!committed)
                {
                  Log.LogWarning("Auto-commit failed; staying on Check-In step");
                  return;
                }
              }
              finally
              {
                EndBusyOperation();
              }

              break;
            }

          case ReleaseUncommittedPromptResult.Continue:
            Log.LogInformation("User chose to continue without committing");
            // Falls through to TransitionToStepAsync.
            break;
        }
      }
    }

    // If leaving DeploymentFile, check for unsaved deployment file changes
    if (CurrentStep == WizardStep.DeploymentFile && DeploymentFileStep != null)
    {
      // The flag is true only when the save was accepted and nothing is still dirty. A refused
      // save keeps the wizard on DeploymentFile.
      if (DeploymentFileStep.HasUnsavedChanges)
      {
        try
        {
          // Sets IsBusy directly instead of using BeginBusyOperation, so no cancellation token is
          // involved in the save prompt.
          IsBusy = true;
          BusyMessage = "Saving deployment file...";
          var saved = await DeploymentFileStep.PromptSaveIfDirtyAsync();
          _deploymentFileSaved = saved && !DeploymentFileStep.HasUnsavedChanges;
          if (!saved)
          {
            return;
          }
        }
        finally
        {
          IsBusy = false;
        }
      }
      else
      {
        // No unsaved changes — the deployment file counts as saved when it holds items.
        _deploymentFileSaved = DeploymentFileStep.DeploymentViewModel is not null
                               && DeploymentFileStep.ItemCount > 0;
      }
    }

    // The gates above have already returned on Push, so currentIdx + 1 is always within AllSteps.
    var currentIdx = Array.IndexOf(AllSteps, CurrentStep);
    var targetStep = AllSteps[currentIdx + 1];
    await TransitionToStepAsync(targetStep);
  }

  /// <summary>
  /// Auto-commits all uncommitted changes (staged + unstaged) using the focused work item
  /// as the commit message prefix. Stays in the release workflow for the subsequent
  /// staging folder creation step.
  /// </summary>
  private async Task<bool> AutoCommitAsync(CancellationToken ct)
  {
    var session = _versionControlSessionService.CurrentVersionControlSession;
    if (session is null)
    {
      Log.LogWarning("AutoCommitAsync: no VCS session available");
      return false;
    }

    var workItemId = WorkItemStep?.WorkItemId;
    var commitMessage = !string.IsNullOrWhiteSpace(workItemId)
        ? workItemId + ": Auto-commit before release"
        : "Auto-commit before release";

    try
    {
      // Both the session and the pending-changes view model must be Git types; a mixed pair falls
      // through to the unsupported branch.
      if (session is GitVersionControlSession git
          && CommitStep?.PendingChangesViewModel is VersionControlGitOutgoingViewModel gitOutgoing)
      {
        // Auto-commit: stage unstaged entries, then commit everything.
        var stagedPaths = gitOutgoing.StagedEntries.Select(e => e.FilePath).ToList();
        var unstagedPaths = gitOutgoing.UnstagedEntries.Select(e => e.FilePath).ToList();

        if (unstagedPaths.Count > 0)
        {
          // Unstaged files are staged first, so the single commit below includes them together
          // with the entries that were already staged.
          await git.Stage(unstagedPaths.ToArray(), ct);
        }

        var sha = await git.Commit(commitMessage, ct);

        // Track committed paths (union of staged + unstaged).
        var committedPaths = stagedPaths.Concat(unstagedPaths).Distinct().ToList();

        // Record the commit with the commit sub-step so later steps can see it.
        CommitStep?.RecordCommit(sha ?? "auto", commitMessage, committedPaths);

        Log.LogInformation("Auto-commit (Git) completed for {WorkItemId}: {Sha} ({Count} files)",
            workItemId ?? "no work item", sha, committedPaths.Count);
        return true;
      }

      if (session is TfsVersionControlSession tfs
          && CommitStep?.PendingChangesViewModel is VersionControlTfsPendingChangesViewModel tfsOutgoing)
      {
        // Auto-commit: pend the unstaged entries, then check in.
        var allEntries = tfsOutgoing.StagedEntries.Concat(tfsOutgoing.UnstagedEntries).ToList();

        // Pend only the unstaged (untracked/modified) entries — staged ones are already pended.
        var unstagedLocalPaths = tfsOutgoing.UnstagedEntries
            .Select(e => Path.Combine(tfs.LocalWorkspacePath, e.FilePath))
            .ToArray();

        if (unstagedLocalPaths.Length > 0)
        {
          await tfs.PendChanges(unstagedLocalPaths, ct);
        }

        var allLocalPaths = allEntries
            .Select(e => Path.Combine(tfs.LocalWorkspacePath, e.FilePath))
            .ToArray();

        // Passes only positive numeric IDs to the check-in. A non-numeric work item ID produces an
        // empty array.
        var workItemIds = ParseWorkItemIds(workItemId);
        var changesetId = await tfs.CheckIn(commitMessage, workItemIds, allLocalPaths, ct);

        // Record the changeset with the commit sub-step so later steps can see it.
        CommitStep?.RecordCommit(changesetId.ToString(), commitMessage, allLocalPaths.ToList());

        Log.LogInformation("Auto-commit (TFVC) completed for {WorkItemId}: changeset {ChangesetId} ({Count} files)",
            workItemId ?? "no work item", changesetId, allLocalPaths.Length);
        return true;
      }

      Log.LogWarning("AutoCommitAsync: VCS session type not supported");
      return false;
    }
    catch (OperationCanceledException)
    {
      Log.LogInformation("Auto-commit cancelled by user");
      return false;
    }
    catch (Exception ex)
    {
      Log.LogError(ex, "Auto-commit failed");
      var errorBox = MessageBoxHelper.GetErrorMessageBox(
          "Auto-Commit Failed",
          $"Failed to auto-commit changes:\n\n{ex.Message}");
      await errorBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
      return false;
    }
  }

  /// <summary>
  /// Splits on commas and trims each part, then keeps positive integers only. For example, "101,
  /// 202,abc,-5,0" gives [101, 202], and null or blank input gives an empty array.
  /// </summary>
  private static int[] ParseWorkItemIds(string? workItemId)
  {
    if (string.IsNullOrWhiteSpace(workItemId))
    {
      return [];
    }

    return workItemId.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(s => int.TryParse(s, out var id) ? id : -1)
        .Where(id => id > 0)
        .ToArray();
  }

  /// <summary>
  /// Git: reads the committed changes from the session and resolves the meaningful paths of each
  /// commit; a failure for one commit gives it an empty path list. TFVC: re-reads each accumulated
  /// changeset. Other session types, and any non-cancellation failure, fall back to
  /// CommitStep.AccumulatedCommits.
  /// </summary>
  private async Task<List<CommitRecord>> BuildCommitRecordsFromOutgoingAsync(CancellationToken ct)
  {
    var records = new List<CommitRecord>();

    try
    {
      var session = _versionControlSessionService.CurrentVersionControlSession;
      if (session is GitVersionControlSession git)
      {
        await foreach (var commit in git.GetCommittedChanges(ct).WithCancellation(ct))
        {
          List<string> paths;
          try
          {
            paths = await git.GetMeaningfulChangedPathsForCommitAsync(commit.CommitId, ct);
          }
          catch (OperationCanceledException)
          {
            // Cancellation is rethrown so the whole build stops, and it reaches the cancellation
            // handler in TransitionToStepAsync instead of being counted as a per-commit failure.
            throw;
          }
          catch (Exception ex)
          {
            Log.LogWarning(ex, "Failed to resolve files for commit {Sha}", commit.ShortCommitId);
            paths = [];
          }

          records.Add(new CommitRecord(
              commit.CommitId,
              commit.ShortMessage,
              commit.CommitTime,
              paths));
          Log.LogInformation(
              "BuildCommitRecords: Commit {Sha} — {FileCount} files",
              commit.ShortCommitId, paths.Count);
        }
      }
      else if (session is TfsVersionControlSession tfs)
      {
        // TFVC path: enumerate changesets already captured by CommitSubViewModel
        // and pull each changeset's file list directly from TFVC.
        var commits = CommitStep?.AccumulatedCommits.ToList() ?? [];
        foreach (var commit in commits)
        {
          if (!int.TryParse(commit.Sha, out var changesetId))
          {
            // Staged commit message (not a numeric changeset id)
            records.Add(commit);
            continue;
          }

          try
          {
            var changes = await tfs.GetChangesetEntriesAsync(changesetId, ct);

            // Filter out pure deletes so only files that still exist in the
            // working tree are carried forward.
            var paths = changes
                .Where(e => e.ChangeKind != VersionControlChangeKind.Delete)
                .Select(e => e.FilePath)
                .Where(p => !string.IsNullOrEmpty(p))
                .ToList();

            // The re-read paths replace the captured ones, and the message and timestamp are kept
            // from the accumulated record.
            records.Add(new CommitRecord(commit.Sha, commit.Message, commit.Timestamp, paths));
            Log.LogInformation(
                "BuildCommitRecords (TFVC): Changeset {Cs} — {FileCount} files after filtering deletes",
                changesetId, paths.Count);
          }
          catch (OperationCanceledException)
          {
            throw;
          }
          catch (Exception ex)
          {
            Log.LogWarning(ex,
                "BuildCommitRecords (TFVC): failed to fetch entries for changeset {Cs}; using captured paths unfiltered",
                changesetId);
            // If the changeset cannot be read, the accumulated record is kept unchanged, so
            // deletes may still appear in its paths.
            records.Add(commit);
          }
        }
      }
      else
      {
        // Fallback: use the already-cached commit summaries from the commit sub-step
        return CommitStep?.AccumulatedCommits.ToList() ?? records;
      }

      Log.LogInformation("BuildCommitRecords: {Count} total commit records", records.Count);
    }
    catch (OperationCanceledException)
    {
      // Rethrown ahead of the general catch so cancellation never triggers the cached fallback.
      throw;
    }
    catch (Exception ex)
    {
      Log.LogError(ex, "Failed to build commit records from VCS");
      // Fallback to cached summaries
      return CommitStep?.AccumulatedCommits.ToList() ?? records;
    }

    return records;
  }

  /// <summary>
  /// CurrentStep is set before any loading, so an exception while preparing the step is logged and
  /// the wizard stays on the new step anyway. For example, if CommitStep.InitializeAsync throws,
  /// CurrentStep is still Commit.
  /// </summary>
  private async Task TransitionToStepAsync(WizardStep targetStep)
  {
    CurrentStep = targetStep;
    this.RaisePropertyChanged(nameof(AssignedWorkItemId));
    this.RaisePropertyChanged(nameof(AssignedWorkItemDescription));
    this.RaisePropertyChanged(nameof(HasAssignedWorkItem));

    Log.LogInformation("Transitioned to {Step}", targetStep);

    // Step-transition progress is shown through the shared busy overlay.
    var ct = BeginBusyOperation($"Loading {targetStep}...");

    try
    {
      switch (targetStep)
      {
        // The commit step's TaskId is refreshed from the work item on every entry, so going back
        // and changing the work item carries the new ID forward.
        case WizardStep.Commit:
          _selectionStateService.UpdateSelection(default, default);
          if (CommitStep != null && WorkItemStep != null)
          {
            CommitStep.TaskId = WorkItemStep.WorkItemId;
            await CommitStep.InitializeAsync();
          }

          break;

        case WizardStep.DeploymentFile:
          if (DeploymentFileStep != null)
          {
            // Rebuilt on every entry, so commits made since the last visit are included.
            _outgoingCommitRecords = await BuildCommitRecordsFromOutgoingAsync(ct);
            await DeploymentFileStep.InitializeAsync(
                WorkItemStep?.WorkItemId,
                _activityService?.ActivitySession,
                _outgoingCommitRecords);
          }
          break;

        // The deployment file path is set only in workspace storage mode with a work item ID, and
        // the label only when an ID exists. The pipeline branch comes from settings; if that is
        // blank in Git mode, the current branch is used, and a failed lookup leaves the settings
        // value in place.
        case WizardStep.Push:
          _selectionStateService.UpdateSelection(default, default);
          if (PushStep != null && CommitStep != null)
          {
            // Resolve deployment file path only for workspace-file storage mode.
            string? deployFilePath = null;
            var settings = _workflowSettingsService.Settings;
            if (settings.DeploymentFileStorage == DeploymentStorageMode.Workspace
                && !string.IsNullOrWhiteSpace(WorkItemStep?.WorkItemId))
            {
              deployFilePath = _workflowSettingsService.ResolveDeploymentFilePath(WorkItemStep.WorkItemId);
            }

            string? label = null;
            if (!string.IsNullOrWhiteSpace(WorkItemStep?.WorkItemId))
            {
              label = _workflowSettingsService.ResolveLabel(WorkItemStep.WorkItemId);
              Log.LogInformation(
                  "Resolved label for work item '{WorkItemId}': '{Label}' (LabelFormat='{Format}')",
                  WorkItemStep.WorkItemId, label ?? "(null)", _workflowSettingsService.Settings.LabelFormat);
            }

            // Resolve pipeline branch: user setting first, then current Git branch.
            var pipelineBranch = settings.PipelineBranch;
            if (string.IsNullOrWhiteSpace(pipelineBranch) && IsGitMode)
            {
              try
              {
                var gitSession = _versionControlSessionService.CurrentVersionControlSession as GitVersionControlSession;
                if (gitSession is not null)
                {
                  var branch = await gitSession.GetCurrentBranch(ct);
                  pipelineBranch = branch?.BranchName;
                }
              }
              catch (Exception ex)
              {
                Log.LogWarning(ex, "Failed to resolve current branch for pipeline trigger");
              }
            }

            // Falls back to the accumulated commits when the cached records are empty, for example
            // if DeploymentFile was never entered.
            PushStep.SetContext(
                _outgoingCommitRecords.Count > 0 ? _outgoingCommitRecords : CommitStep.AccumulatedCommits.ToList(),
                DeploymentFileStep?.DeploymentFileName,
                DeploymentFileStep?.ItemCount ?? 0,
                WorkItemStep?.WorkItemId,
                deploymentFilePath: deployFilePath,
                labelToApply: label,
                deploymentFileSaved: _deploymentFileSaved,
                pipelineName: _workflowSettingsService.Settings.PipelineName,
                pipelineBranch: pipelineBranch,
                activitySession: _activityService?.ActivitySession);

            // When the push step asks to close, a CloseTabEvent carrying this view model is
            // published on the current thread.
            PushStep.CloseRequested += (_, _) => _eventAggregatorService.PublishOnCurrentThread(new CloseTabEvent(this));
          }
          break;
      }
    }
    catch (OperationCanceledException)
    {
      Log.LogInformation("Step transition to {Step} cancelled by user", targetStep);
    }
    catch (Exception ex)
    {
      Log.LogError(ex, "Failed to initialize step {Step}", targetStep);
    }
    finally
    {
      EndBusyOperation();
    }
  }

  /// <summary>
  /// The commit step's event subscription is dropped before the base close runs.
  /// </summary>
  public override async Task Close(bool interaction = true)
  {
    // The commit step subscribed to commit events when it was shown.
    CommitStep?.Unsubscribe();
    await base.Close(interaction);
  }
}
