/*
 * Backs the branch management window. It loads local and remote branches from the Git session and
 * keeps unfiltered master lists alongside filtered copies for display. It exposes commands for
 * switching, merging, deleting, creating and fetching branches, and each command can run only when
 * the selected branch and the selected tab allow it, so only the active tab's action is enabled.
 * Successful operations end by reloading the lists through LoadBranchesAsync, which also rebuilds
 * the nested create-branch view model, and most of them publish a VersionControlStateEvent. Branch
 * switches run in a progress dialog that suppresses workspace file change notifications and offers
 * stash or force when checkout would overwrite local changes.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Git;
using EldeTia.VersionControl.VersionControl;
using EldeTia.VersionControl.VersionControl.Interfaces;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class ManageBranchesViewModel : ViewModelBase
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly GitVersionControlSession _gitSession;
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IVisualizerService _visualizerService;
    private readonly IWorkspaceFileChangeService _workspaceFileChangeService;
    private readonly IActiveTaskService _activeTaskService;
    /// <summary>
    /// Optional, and only forwarded to each new CreateBranchDialogViewModel; it is null when the
    /// caller omits it.
    /// </summary>
    private readonly string? _branchNameTemplate;

    /// <summary>
    /// Unfiltered, sorted lists rebuilt by LoadBranchesAsync; ApplyFilter copies from these into
    /// LocalBranches and RemoteBranches, so narrowing the filter never loses entries.
    /// </summary>
    private ObservableCollection<BranchItemModel> _allLocalBranches = [];
    private ObservableCollection<BranchItemModel> _allRemoteBranches = [];
    /// <summary>
    /// Branch objects as returned by the session; CreateBranchAsync looks up the chosen base branch
    /// here by exact name, and the create dialog receives the same list.
    /// </summary>
    private List<IVersionControlBranch> _allRawBranches = [];

    private ObservableCollection<BranchItemModel> _localBranches = [];
    public ObservableCollection<BranchItemModel> LocalBranches
    {
        get => _localBranches;
        // VisibleBranches is notified only while the local list is the one on screen, since
        // otherwise the visible list has not changed.
        private set
        {
            this.RaiseAndSetIfChanged(ref _localBranches, value);
            if (_isShowingLocalBranches)
                this.RaisePropertyChanged(nameof(VisibleBranches));
        }
    }

    private ObservableCollection<BranchItemModel> _remoteBranches = [];
    public ObservableCollection<BranchItemModel> RemoteBranches
    {
        get => _remoteBranches;
        // Mirrors the local setter: VisibleBranches is raised only when the remote list is the one
        // shown.
        private set
        {
            this.RaiseAndSetIfChanged(ref _remoteBranches, value);
            if (!_isShowingLocalBranches)
                this.RaisePropertyChanged(nameof(VisibleBranches));
        }
    }

    private string _filterText = string.Empty;
    public string FilterText
    {
        get => _filterText;
        // Changes reach ApplyFilter only through the 200 ms throttle set up in the constructor,
        // not directly from this setter.
        set => this.RaiseAndSetIfChanged(ref _filterText, value);
    }

    private BranchItemModel? _selectedBranch;
    public BranchItemModel? SelectedBranch
    {
        get => _selectedBranch;
        // Cleared by every ApplyFilter run, which disables the switch, merge and delete commands
        // until the user picks a branch again.
        set => this.RaiseAndSetIfChanged(ref _selectedBranch, value);
    }

    private string? _currentBranchName;
    public string? CurrentBranchName
    {
        get => _currentBranchName;
        private set => this.RaiseAndSetIfChanged(ref _currentBranchName, value);
    }

    private bool _isShowingLocalBranches = true;
    public bool IsShowingLocalBranches
    {
        get => _isShowingLocalBranches;
        // IsShowingRemoteBranches and VisibleBranches are both computed from this one field, so
        // both are raised along with it.
        set
        {
            this.RaiseAndSetIfChanged(ref _isShowingLocalBranches, value);
            this.RaisePropertyChanged(nameof(IsShowingRemoteBranches));
            this.RaisePropertyChanged(nameof(VisibleBranches));
        }
    }

    public bool IsShowingRemoteBranches
    {
        get => !_isShowingLocalBranches;
        set
        {
            // Only a true value acts: choosing the remote option flips the local flag, while
            // setting false is ignored and the local option must be set through
            // IsShowingLocalBranches.
            if (value) IsShowingLocalBranches = false;
        }
    }

    /// <summary>
    /// Returns the same collection instance as LocalBranches or RemoteBranches, so the setters
    /// above must raise this name whenever the visible one is replaced.
    /// </summary>
    public ObservableCollection<BranchItemModel> VisibleBranches =>
        _isShowingLocalBranches ? LocalBranches : RemoteBranches;

    // Tab indices
    private const int SwitchTabIndex = 0;
    private const int MergeTabIndex = 1;
    private const int DeleteTabIndex = 2;
    private const int NewBranchTabIndex = 3;

    private int _selectedTabIndex;
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            // All five derived tab flags are computed from the index, so each is raised here; the
            // command guards in the constructor watch SelectedTabIndex directly.
            this.RaiseAndSetIfChanged(ref _selectedTabIndex, value);
            this.RaisePropertyChanged(nameof(IsOnSwitchTab));
            this.RaisePropertyChanged(nameof(IsOnMergeTab));
            this.RaisePropertyChanged(nameof(IsOnDeleteTab));
            this.RaisePropertyChanged(nameof(IsOnNewBranchTab));
            this.RaisePropertyChanged(nameof(IsOnPickerTab));
        }
    }

    public bool IsOnSwitchTab => _selectedTabIndex == SwitchTabIndex;
    public bool IsOnMergeTab => _selectedTabIndex == MergeTabIndex;
    public bool IsOnDeleteTab => _selectedTabIndex == DeleteTabIndex;
    public bool IsOnNewBranchTab => _selectedTabIndex == NewBranchTabIndex;
    /// <summary>
    /// True on the switch, merge and delete tabs (indices 0 to 2), which share the branch picker
    /// list; index 3 gives false.
    /// </summary>
    public bool IsOnPickerTab => _selectedTabIndex != NewBranchTabIndex;

    private CreateBranchDialogViewModel? _createBranchViewModel;
    public CreateBranchDialogViewModel? CreateBranchViewModel
    {
        get => _createBranchViewModel;
        private set => this.RaiseAndSetIfChanged(ref _createBranchViewModel, value);
    }

    public ReactiveCommand<Unit, Unit> CreateBranchCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteBranchCommand { get; }
    public ReactiveCommand<Unit, Unit> CheckoutBranchCommand { get; }
    public ReactiveCommand<Unit, Unit> MergeBranchCommand { get; }
    public ReactiveCommand<Unit, Unit> FetchCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public ManageBranchesViewModel(
        GitVersionControlSession gitSession,
        IEventAggregatorService eventAggregatorService,
        IVisualizerService visualizerService,
        IWorkspaceFileChangeService workspaceFileChangeService,
        IActiveTaskService activeTaskService,
        string? branchNameTemplate = null)
    {
        // Each service is required; only the branch name template may be null.
        ArgumentNullException.ThrowIfNull(gitSession);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);
        ArgumentNullException.ThrowIfNull(visualizerService);
        ArgumentNullException.ThrowIfNull(workspaceFileChangeService);
        ArgumentNullException.ThrowIfNull(activeTaskService);

        _gitSession = gitSession;
        _eventAggregatorService = eventAggregatorService;
        _visualizerService = visualizerService;
        _workspaceFileChangeService = workspaceFileChangeService;
        _activeTaskService = activeTaskService;
        _branchNameTemplate = branchNameTemplate;

        Title = "Manage Branches";

        // Switching needs a non-current branch selected while the switch tab (index 0) is active;
        // the two guards below repeat the rule for the merge and delete tabs, so selecting a
        // branch on the delete tab enables only DeleteBranchCommand.
        var selectedBranchInactive = this.WhenAnyValue(
            x => x.SelectedBranch,
            x => x.SelectedTabIndex,
            (b, tab) => b != null && !b.IsCurrent && tab == SwitchTabIndex);

        var selectedBranchInactiveForMerge = this.WhenAnyValue(
            x => x.SelectedBranch,
            x => x.SelectedTabIndex,
            (b, tab) => b != null && !b.IsCurrent && tab == MergeTabIndex);

        var selectedBranchInactiveForDelete = this.WhenAnyValue(
            x => x.SelectedBranch,
            x => x.SelectedTabIndex,
            (b, tab) => b != null && !b.IsCurrent && tab == DeleteTabIndex);

        // Create is enabled only on the new-branch tab with a non-blank name and no validation
        // error. LoadBranchesAsync replaces CreateBranchViewModel, so each outer value is mapped
        // to an observable of that view model's own properties and Switch drops the previous one;
        // a replaced model cannot keep the command enabled. While it is null the result is false.
        var canCreateBranch = this
            .WhenAnyValue(x => x.SelectedTabIndex, x => x.CreateBranchViewModel,
                (tab, vm) => (tab, vm))
            .Select(t =>
            {
                if (t.vm != null)
                    return t.vm.WhenAnyValue(
                        v => v.BranchName,
                        v => v.HasValidationError,
                        (name, hasError) => t.tab == NewBranchTabIndex && !string.IsNullOrWhiteSpace(name) && !hasError);

                return Observable.Return(false);
            })
            .Switch();

        CreateBranchCommand = ReactiveCommand.CreateFromTask(CreateBranchAsync, canCreateBranch);
        DeleteBranchCommand = ReactiveCommand.CreateFromTask(DeleteBranchAsync, selectedBranchInactiveForDelete);
        CheckoutBranchCommand = ReactiveCommand.CreateFromTask(CheckoutBranchAsync, selectedBranchInactive);
        MergeBranchCommand = ReactiveCommand.CreateFromTask(MergeBranchAsync, selectedBranchInactiveForMerge);
        // Fetch and Close have no guard, so they stay available on every tab.
        FetchCommand = ReactiveCommand.CreateFromTask(FetchAsync);
        CloseCommand = ReactiveCommand.CreateFromTask(() => Close(true));

        // WhenAnyValue emits the current text at once, so ApplyFilter also runs about 200 ms after
        // construction. Throttle waits for typing to pause and emits on a timer thread, so
        // ObserveOn moves the call back to the UI scheduler before the bound collections are
        // replaced.
        this.WhenAnyValue(x => x.FilterText)
            .Throttle(TimeSpan.FromMilliseconds(200))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => ApplyFilter());
    }

    public override async Task Initialize()
    {
        // Branches are loaded before the base initialization runs, so the lists and
        // CreateBranchViewModel exist by the time it completes, unless loading failed.
        await LoadBranchesAsync();
        await base.Initialize();
    }

    /// <summary>
    /// Rebuilds every list from the session. Failures and cancellation are only logged, so on error
    /// the previous lists and create view model stay in place and no dialog is shown; callers that
    /// reload after an operation therefore never see a load error.
    /// </summary>
    public async Task LoadBranchesAsync()
    {
        var cancellationToken = BeginBusyOperation("Loading branches...");
        try
        {
            var currentBranch = await _gitSession.GetCurrentBranch(cancellationToken);
            // Null when no branch is checked out. Each BranchItemModel receives this name, and
            // MergeBranchAsync refuses to run while it is empty.
            CurrentBranchName = currentBranch?.BranchName;

            var allBranches = await _gitSession.GetBranches(true, true);
            _allRawBranches = allBranches.ToList();

            // Local branches sort by BranchName and remote ones by DisplayName, matching the
            // property each list shows.
            _allLocalBranches = new ObservableCollection<BranchItemModel>(
                allBranches
                    .Where(b => !b.IsRemote)
                    .Select(b => new BranchItemModel(b, CurrentBranchName))
                    .OrderBy(b => b.BranchName));

            _allRemoteBranches = new ObservableCollection<BranchItemModel>(
                allBranches
                    .Where(b => b.IsRemote)
                    .Select(b => new BranchItemModel(b, CurrentBranchName))
                    .OrderBy(b => b.DisplayName));

            // Re-applies the current filter text to the fresh lists, which also clears the
            // selection.
            ApplyFilter();

            // A new create view model is built on every load so its base-branch choices reflect
            // the fresh branch list; replacing it re-targets the canCreateBranch guard.
            CreateBranchViewModel = new CreateBranchDialogViewModel(_allRawBranches, CurrentBranchName, _branchNameTemplate, _activeTaskService.CurrentTaskId);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("LoadBranches cancelled by user");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load branches");
        }
        finally
        {
            EndBusyOperation();
        }
    }

    private void ApplyFilter()
    {
        // The filter is trimmed, so "  fix " searches for "fix" and whitespace-only text shows
        // everything.
        var filter = FilterText?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(filter))
        {
            LocalBranches = new ObservableCollection<BranchItemModel>(_allLocalBranches);
            RemoteBranches = new ObservableCollection<BranchItemModel>(_allRemoteBranches);
        }
        else
        {
            // Local entries match on BranchName only, case-insensitively, so "FIX" matches
            // "bugfix-12".
            LocalBranches = new ObservableCollection<BranchItemModel>(
                _allLocalBranches.Where(b =>
                    b.BranchName.Contains(filter, StringComparison.OrdinalIgnoreCase)));

            // Remote entries match on either BranchName or DisplayName, so text found in only one
            // of them still keeps the entry.
            RemoteBranches = new ObservableCollection<BranchItemModel>(
                _allRemoteBranches.Where(b =>
                    b.BranchName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    b.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)));
        }

        SelectedBranch = null;
    }

    private async Task CreateBranchAsync()
    {
        // The command guard is rechecked here; a missing view model, blank name or validation
        // error ends the call without any message.
        var vm = CreateBranchViewModel;
        if (vm == null) return;

        var branchName = vm.BranchName?.Trim();
        if (string.IsNullOrWhiteSpace(branchName) || vm.HasValidationError) return;

        // The base is found by exact, case-sensitive name; if the selection matches no loaded
        // branch, the method returns silently.
        var baseBranch = _allRawBranches
            .FirstOrDefault(b => b.BranchName == vm.SelectedBaseBranch);
        if (baseBranch == null) return;

        var checkout = vm.CheckoutAfterCreate;
        // A blank work item id becomes null so no task assignment is attempted; otherwise it is
        // trimmed before being linked to the new branch.
        var taskIdFromTemplate = string.IsNullOrWhiteSpace(vm.WorkItemId) ? null : vm.WorkItemId.Trim();

        try
        {
            // The busy operation covers only creation and task assignment; it ends before any
            // checkout because the switch shows its own progress dialog.
            var cancellationToken = BeginBusyOperation($"Creating branch '{branchName}'...");
            try
            {
                await _gitSession.CreateBranch(branchName, baseBranch, false, cancellationToken);

                if (!string.IsNullOrEmpty(taskIdFromTemplate))
                    await _activeTaskService.AssignToBranchAsync(branchName, taskIdFromTemplate);
            }
            finally
            {
                EndBusyOperation();
            }

            if (checkout)
            {
                // The checkout target is built as a local branch from the new name rather than
                // read back from the session.
                var newBranch = new VersionControlBranch(branchName, false);
                await SwitchToBranchHandlingConflictsAsync(newBranch);
            }

            // Runs even if the user declined the uncommitted-changes dialog, since the branch
            // itself was created; afterwards the view returns to the switch tab.
            _eventAggregatorService.PublishOnBackgroundThread(new VersionControlStateEvent(true));
            await LoadBranchesAsync();
            SelectedTabIndex = SwitchTabIndex;
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("CreateBranch cancelled by user");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create branch");
            // Errors from creation, assignment or checkout all surface in this one dialog with the
            // exception message.
            await VersionControlErrorDialog.FromErrorMessage("Create Branch Failed", ex.Message)
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
    }

    private async Task DeleteBranchAsync()
    {
        // Repeats the command guard so that a direct call cannot delete the checked-out branch.
        if (SelectedBranch == null || SelectedBranch.IsCurrent) return;
        var selectedBranch = SelectedBranch;

        try
        {
            // Remote deletion gets an extra warning line in the confirmation because it changes
            // the branch on the server.
            if (SelectedBranch.IsRemote)
            {
                var confirmDialog = ConfirmationDialog.Create(
                    "Delete Remote Branch",
                    $"Are you sure you want to delete the remote branch '{SelectedBranch.DisplayName}'?",
                    "Delete",
                    "This operation affects all collaborators and cannot be undone.",
                    ConfirmationType.Delete);

                await confirmDialog.ShowDialog(WindowHelper.Instance.MainWindow);
                if (!confirmDialog.Result) return;

                // Remote names are split at the first slash, so "origin/feature/login" becomes
                // remote "origin" and branch "feature/login"; a name with no slash is logged and
                // skipped without a dialog.
                var slashIndex = selectedBranch.BranchName.IndexOf('/');
                if (slashIndex < 0)
                {
                    _logger.LogError("Cannot parse remote name from branch '{BranchName}'", selectedBranch.BranchName);
                    return;
                }

                var remote = selectedBranch.BranchName[..slashIndex];
                var branchName = selectedBranch.BranchName[(slashIndex + 1)..];

                var cancellationToken = BeginBusyOperation($"Deleting remote branch '{selectedBranch.DisplayName}'...");
                try
                {
                    await _gitSession.DeleteRemoteBranch(remote, branchName, cancellationToken);
                }
                finally
                {
                    EndBusyOperation();
                }
            }
            else
            {
                var confirmDialog = ConfirmationDialog.Create(
                    "Delete Local Branch",
                    $"Are you sure you want to delete the local branch '{SelectedBranch.BranchName}'?",
                    "Delete",
                    null,
                    ConfirmationType.Delete);

                await confirmDialog.ShowDialog(WindowHelper.Instance.MainWindow);
                if (!confirmDialog.Result) return;

                // A local branch object is rebuilt from the name for the delete call.
                var branch = new VersionControlBranch(selectedBranch.BranchName, false);

                var cancellationToken = BeginBusyOperation($"Deleting branch '{selectedBranch.BranchName}'...");
                try
                {
                    await _gitSession.DeleteBranch(branch, cancellationToken);
                }
                finally
                {
                    EndBusyOperation();
                }

                // Only local deletions clear the task link for that branch name; this runs after
                // the busy operation ends, and only if deletion did not throw.
                await _activeTaskService.ClearForBranchAsync(selectedBranch.BranchName);
            }

            await LoadBranchesAsync();
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("DeleteBranch cancelled by user");
        }
        catch (Exception ex)
        {
            // The selection captured before the awaits is used here. The filter throttle clears
            // SelectedBranch on the UI thread, so a filter change made while a dialog is open would
            // leave it null at this point.
            _logger.LogError(ex, "Failed to delete branch '{BranchName}'", selectedBranch.BranchName);
            // A remote ref that is already gone is reported as a stale tracking reference with a
            // pointer to prune, instead of the generic failure dialog.
            if (selectedBranch.IsRemote && IsRemoteBranchNotFoundError(ex.Message))
            {
                await MessageBoxHelper.GetInformationMessageBox(
                        "Branch Not Found on Remote",
                        $"The remote branch '{selectedBranch.DisplayName}' no longer exists on the server.\n\n" +
                        "This is a stale remote-tracking reference. Use Version Control → Prune to clean up stale references.")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
            else
            {
                await VersionControlErrorDialog.FromErrorMessage("Delete Branch Failed", ex.Message)
                    .ShowDialog(WindowHelper.Instance.MainWindow);
            }
        }
    }

    private async Task MergeBranchAsync()
    {
        if (SelectedBranch == null || SelectedBranch.IsCurrent) return;
        var selectedBranch = SelectedBranch;

        // A merge targets the checked-out branch, so with no current branch the user is told to
        // check one out first and nothing else happens.
        if (string.IsNullOrEmpty(CurrentBranchName))
        {
            await MessageBoxHelper.GetInformationMessageBox(
                    "Merge Branch",
                    "No current branch is checked out. Check out a target branch first, then merge into it.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        // An unfinished merge is handed to the incoming-changes view and this window closes
        // instead of starting a second merge; this check runs before the try, so an exception from
        // it is not caught here.
        if (await _gitSession.HasMergePending())
        {
            _eventAggregatorService.PublishOnCurrentThread(new ShowIncomingEvent());
            await Close(true);
            return;
        }

        try
        {
            // Remote sources are shown by DisplayName and local ones by BranchName, in both the
            // dialog and the busy text.
            var sourceDisplay = SelectedBranch.IsRemote
                ? SelectedBranch.DisplayName
                : SelectedBranch.BranchName;

            var dialog = MergeBranchDialog.Create(sourceDisplay, CurrentBranchName);
            await dialog.ShowDialog(WindowHelper.Instance.MainWindow);

            if (!dialog.Confirmed) return;

            // The no-fast-forward choice from the dialog is passed straight to the merge.
            var noFastForward = dialog.NoFastForward;

            var sourceBranch = new VersionControlBranch(selectedBranch.BranchName, selectedBranch.IsRemote);
            var cancellationToken = BeginBusyOperation($"Merging '{sourceDisplay}' into '{CurrentBranchName}'...");
            VersionControlMergeResult result;
            try
            {
                result = await _gitSession.MergeBranch(sourceBranch, true, noFastForward, cancellationToken);
            }
            finally
            {
                EndBusyOperation();
            }

            // Published whether or not the merge conflicted, so other views refresh in both
            // outcomes.
            _eventAggregatorService.PublishOnBackgroundThread(new VersionControlStateEvent(true));

            // On a conflict the incoming view is requested and this window closes without
            // reloading; a clean merge shows a confirmation and then reloads.
            if (result.HasConflict)
            {
                _eventAggregatorService.PublishOnCurrentThread(new ShowIncomingEvent());
                await Close(true);
            }
            else
            {
                await MessageBoxHelper.GetInformationMessageBox(
                        "Merge Complete",
                        $"'{sourceDisplay}' was merged into '{CurrentBranchName}'.")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                await LoadBranchesAsync();
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("MergeBranch cancelled by user");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to merge branch '{BranchName}'", selectedBranch.BranchName);
            await VersionControlErrorDialog.FromErrorMessage("Merge Failed", ex.Message)
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
    }

    private async Task FetchAsync()
    {
        // This busy operation stays open while LoadBranchesAsync starts its own, since
        // EndBusyOperation here runs in finally after the reload.
        var cancellationToken = BeginBusyOperation("Fetching from remote...");
        try
        {
            await _gitSession.Fetch(cancellationToken);
            _eventAggregatorService.PublishOnBackgroundThread(new VersionControlStateEvent(true));
            await LoadBranchesAsync();
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Fetch cancelled by user");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fetch failed");
            await VersionControlErrorDialog.FromErrorMessage("Fetch Failed", ex.Message)
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    private async Task CheckoutBranchAsync()
    {
        if (SelectedBranch == null || SelectedBranch.IsCurrent) return;
        var selectedBranch = SelectedBranch;

        try
        {
            // The target keeps the selected entry's remote flag, so a remote entry is passed to
            // ChangeBranch as remote.
            var targetBranch = new VersionControlBranch(SelectedBranch.BranchName, SelectedBranch.IsRemote);
            await SwitchToBranchHandlingConflictsAsync(targetBranch);

            _eventAggregatorService.PublishOnBackgroundThread(new VersionControlStateEvent(true));
            await LoadBranchesAsync();
        }
        catch (Exception ex)
        {
            // A checkout conflict the user declined does not reach here, because
            // SwitchToBranchHandlingConflictsAsync returns false for it instead of throwing.
            _logger.LogError(ex, "Failed to checkout branch '{BranchName}'", selectedBranch.BranchName);
            await VersionControlErrorDialog.FromErrorMessage("Checkout Failed", ex.Message)
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
    }

    /// <summary>
    /// Tries a normal switch first and asks the user only when the failure message looks like a
    /// checkout conflict. "Stash" stashes then switches, "Force" switches with force, and any other
    /// result returns false with nothing changed. A failure in the retried switch, or any
    /// non-conflict error, propagates to the caller.
    /// </summary>
    private async Task<bool> SwitchToBranchHandlingConflictsAsync(IVersionControlBranch branch)
    {
        try
        {
            await SwitchBranchWithProgressAsync(branch);
            return true;
        }
        catch (Exception ex) when (IsCheckoutConflictError(ex))
        {
            var conflictDialog = new UncommittedChangesDialog(branch.BranchName, ex.Message);
            await conflictDialog.ShowDialog(WindowHelper.Instance.MainWindow);

            switch (conflictDialog.Result)
            {
                case "Stash":
                    await SwitchBranchWithProgressAsync(branch, force: false, stashMessage: $"Auto-stash before switching to {branch.BranchName}");
                    return true;
                case "Force":
                    await SwitchBranchWithProgressAsync(branch, force: true);
                    return true;
                default:
                    return false;
            }
        }
    }

    private Task SwitchBranchWithProgressAsync(
        IVersionControlBranch branch,
        bool force = false,
        string? stashMessage = null)
    {
        // The first status line names the step that runs first: "Stashing changes..." when a stash
        // message is given, otherwise the switch text.
        var status = string.IsNullOrEmpty(stashMessage)
            ? $"Switching to {branch.BranchName}..."
            : "Stashing changes...";

        return ProgressDialogHelper.RunWithProgressAsync(
            _visualizerService,
            "Switching Branch",
            status,
            async progress =>
            {
                // File change notifications are suppressed while stash and checkout rewrite the
                // working tree, and resumed in finally so an error or cancellation cannot leave
                // them off.
                _workspaceFileChangeService.Suppress();
                try
                {
                    if (!string.IsNullOrEmpty(stashMessage))
                    {
                        await _gitSession.Stash(stashMessage, progress.CancellationToken);
                        // The status is advanced after the stash so the dialog shows the checkout
                        // step.
                        progress.Status = $"Switching to {branch.BranchName}...";
                    }

                    await _gitSession.ChangeBranch(branch, progress.CancellationToken, force);
                }
                finally
                {
                    _workspaceFileChangeService.Resume();
                }
            });
    }

    /// <summary>
    /// Case-sensitive substring checks on the message; any text containing "conflict" also counts,
    /// which routes it to the uncommitted-changes dialog.
    /// </summary>
    private static bool IsCheckoutConflictError(Exception ex) =>
        ex.Message.Contains("overwritten by checkout") ||
        ex.Message.Contains("would be overwritten") ||
        ex.Message.Contains("conflict");

    /// <summary>
    /// Case-insensitive checks; "Unable to delete" alone is enough to treat the failure as a
    /// missing remote ref.
    /// </summary>
    private static bool IsRemoteBranchNotFoundError(string message) =>
        message.Contains("remote ref does not exist", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("unable to delete", StringComparison.OrdinalIgnoreCase);
}
