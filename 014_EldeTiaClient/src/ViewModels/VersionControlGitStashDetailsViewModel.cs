/*
 * View model for a stash dialog tab that works on the current Git session: it lists the session's
 * stashes, creates a stash from pending changes, and applies, deletes, clears or opens a stash in
 * a files window. Each action is a ReactiveCommand bound to a private async method, and its
 * enabled state follows SelectedStash, CanCreateStash or the number of listed stashes. Each action
 * first checks that the current session is a valid GitVersionControlSession and returns quietly if
 * it is not. Initialize must run before the commands are useful, because it fills StashedItems and
 * sets CanCreateStash. Apply, clear and cancel raise CloseRequested so the host can close, while
 * create and delete reload the list in place.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Logging;
using EldeTia.Git;
using EldeTia.VersionControl.Interfaces;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public sealed class VersionControlGitStashDetailsViewModel : TabControlViewModelBase
{
    private static readonly ILogger _log = LogManager.GetCurrentClassLogger();
    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly IWorkspaceService _workspaceService;
    /// <summary>
    /// Backing field for the selected stash; while it is null, the Apply, Delete and View commands
    /// are disabled.
    /// </summary>
    private GitStashedItem? _selectedStash;
    private string _stashComment = string.Empty;
    /// <summary>
    /// Stays false until CheckCanCreateStashAsync finds at least one pending change, so creating a
    /// stash is disabled until a refresh has run.
    /// </summary>
    private bool _canCreateStash;

    public VersionControlGitStashDetailsViewModel(
        IVersionControlSessionService versionControlSessionService,
        IWorkspaceService workspaceService)
    {
        ArgumentNullException.ThrowIfNull(versionControlSessionService);
        ArgumentNullException.ThrowIfNull(workspaceService);

        _versionControlSessionService = versionControlSessionService;
        _workspaceService = workspaceService;
        Title = "Stash";

        // Create is enabled only through CanCreateStash, which is reset after every refresh,
        // including the refresh that follows a successful stash.
        this.CreateStashCommand = ReactiveCommand.CreateFromTask(async () => await CreateStashAsync(),
            this.WhenAnyValue(x => x.CanCreateStash));
        
        this.ApplyStashCommand = ReactiveCommand.CreateFromTask(async () => await ApplyStashAsync(),
            this.WhenAnyValue(x => x.SelectedStash).Select(stash => stash != null));
        
        this.DeleteStashCommand = ReactiveCommand.CreateFromTask(async () => await DeleteStashAsync(),
            this.WhenAnyValue(x => x.SelectedStash).Select(stash => stash != null));
        
        // The observable tracks StashedItems.Count, which changes as a refresh clears and refills
        // the collection, so Clear All is enabled only while at least one stash is listed.
        this.ClearAllStashesCommand = ReactiveCommand.CreateFromTask(async () => await ClearAllStashesAsync(),
            this.WhenAnyValue(x => x.StashedItems.Count).Select(count => count > 0));
        
        this.ViewStashCommand = ReactiveCommand.CreateFromTask(async () => await ViewStashAsync(),
            this.WhenAnyValue(x => x.SelectedStash).Select(stash => stash != null));

        // Cancel and Refresh take no canExecute observable, so they are always enabled.
        this.CancelCommand = ReactiveCommand.CreateFromTask(async () => await CancelAsync());

        this.RefreshCommand = ReactiveCommand.CreateFromTask(async () => await RefreshAsync());
    }

    /// <summary>
    /// Always the same collection instance, emptied and refilled by RefreshAsync rather than
    /// reassigned, so bindings and the Count observable stay attached.
    /// </summary>
    public ObservableCollection<GitStashedItem> StashedItems { get; } = [];

    public GitStashedItem? SelectedStash
    {
        get => _selectedStash;
        set => this.RaiseAndSetIfChanged(ref _selectedStash, value);
    }

    public string StashComment
    {
        get => _stashComment;
        set => this.RaiseAndSetIfChanged(ref _stashComment, value);
    }

    public bool CanCreateStash
    {
        get => _canCreateStash;
        set => this.RaiseAndSetIfChanged(ref _canCreateStash, value);
    }

    public ReactiveCommand<Unit, Unit> CreateStashCommand { get; }
    public ReactiveCommand<Unit, Unit> ApplyStashCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteStashCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearAllStashesCommand { get; }
    public ReactiveCommand<Unit, Unit> ViewStashCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }

    /// <summary>
    /// Raised after a successful apply, after a successful clear, and by Cancel; create and delete
    /// do not raise it.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Runs the base initialization first, then loads the stash list and the create-stash state.
    /// </summary>
    public override async Task Initialize()
    {
        await base.Initialize();
        await this.RefreshAsync();
    }

    /// <summary>
    /// Sets CanCreateStash by checking whether the session reports any pending change. An invalid
    /// session, a timeout, cancellation or any other failure all leave it false.
    /// </summary>
    private async Task CheckCanCreateStashAsync()
    {
        try
        {
            if (this._versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession
                {
                    IsValid: true
                } gitSession)
            {
                this.CanCreateStash = false;
                return;
            }

            // A separate 15-second timeout used only for this probe; if it fires, the resulting
            // OperationCanceledException is caught below and the result is false.
            using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var hasChanges = false;
            await foreach (var _ in gitSession.GetPendingChanges(probeCts.Token).WithCancellation(probeCts.Token))
            {
                hasChanges = true;
                // Only the existence of one change matters, so the enumeration stops at the first
                // item instead of walking every pending change.
                break;
            }

            this.CanCreateStash = hasChanges;
        }
        catch (OperationCanceledException)
        {
            this.CanCreateStash = false;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to check for pending changes");
            this.CanCreateStash = false;
        }
    }

    /// <summary>
    /// Reloads StashedItems inside a busy operation whose token cancels the listing, then rechecks
    /// CanCreateStash. If the session is not valid, it returns early and the list is left as it
    /// was.
    /// </summary>
    private async Task RefreshAsync()
    {
        var ct = this.BeginBusyOperation("Loading stashes...");
        try
        {
            if (this._versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession
                {
                    IsValid: true
                } gitSession)
            {
                _log.LogWarning("No valid Git session available");
                return;
            }

            // The list is emptied before enumeration, so a cancellation or error partway through
            // leaves only the items read so far.
            this.StashedItems.Clear();

            await foreach (var item in gitSession.ListStashedItems(ct).WithCancellation(ct))
            {
                this.StashedItems.Add(item);
            }

            // The pending-changes probe runs only after the list has loaded without error, so a
            // failed listing leaves CanCreateStash unchanged.
            _log.LogInformation("Loaded {Count} stashed items", this.StashedItems.Count);

            // Check for pending changes (other than stashed items)
            await this.CheckCanCreateStashAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is only logged; whatever part of the list was already loaded stays
            // visible.
            _log.LogInformation("Refresh stashes cancelled by user");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to load stashed items");
        }
        finally
        {
            // Runs on every path, including the early return for an invalid session.
            this.EndBusyOperation();
        }
    }

    /// <summary>
    /// Stashes the pending changes with the entered comment, then reloads the list and shows a
    /// confirmation. The busy state is ended before the refresh, which starts its own busy
    /// operation, and the finally block calls EndBusyOperation again on every path.
    /// </summary>
    private async Task CreateStashAsync()
    {
        var ct = this.BeginBusyOperation("Creating stash...");
        try
        {
            if (this._versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession
                {
                    IsValid: true
                } gitSession)
            {
                return;
            }

            // A null, empty or whitespace-only comment is replaced by the fixed default text; for
            // example, "   " becomes "Stashed by EldeTia".
            var comment = string.IsNullOrWhiteSpace(this.StashComment)
                ? "Stashed by EldeTia"
                : this.StashComment;
            await gitSession.Stash(comment, ct);

            _log.LogInformation("Created stash with comment: {Comment}", comment);

            // The comment is cleared only after a successful stash; on failure the exception skips
            // this line, so the text is kept for a retry.
            this.StashComment = string.Empty;

            // Stop showing in-progress UI and rehydrate list before showing the
            // modal so the user sees confirmation as soon as the dialog appears.
            this.EndBusyOperation();
            await this.RefreshAsync();

            var successBox = MessageBoxHelper.GetInformationMessageBox(
                "Stash Created",
                "Successfully stashed all uncommitted changes.");
            // The box is shown after the refresh, so the updated list is visible behind it.
            await successBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("CreateStash cancelled by user");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to create stash");
            // Failures are reported to the user with the exception message, while cancellation
            // above is only logged.
            var dialog = VersionControlErrorDialog.FromErrorMessage("Create Stash Failed", ex.Message);
            await dialog.ShowDialog(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            this.EndBusyOperation();
        }
    }

    /// <summary>
    /// Asks for confirmation before any busy state starts, so the dialog is never shown while the
    /// view is busy. Only the Git call runs inside the busy operation. After a success it shows a
    /// message and closes the dialog instead of refreshing the list.
    /// </summary>
    private async Task ApplyStashAsync()
    {
        if (this.SelectedStash is null)
        {
            return;
        }

        try
        {
            if (this._versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession
                {
                    IsValid: true
                } gitSession)
            {
                return;
            }

            var confirmDialog = ConfirmationDialog.Create(
                "Apply Stash",
                $"Are you sure you want to apply stash '{this.SelectedStash.Name}'?\n\nThis will restore the stashed changes and remove the stash from the stash list.",
                "Apply",
                null,
                ConfirmationType.Question);

            await confirmDialog.ShowDialog(WindowHelper.Instance.MainWindow);

            // A declined confirmation returns with no change and no busy state to undo.
            if (!confirmDialog.Result)
            {
                return;
            }

            var ct = this.BeginBusyOperation("Applying stash...");
            try
            {
                // The selected stash is read here and again for the log and success text, so all
                // three use the current selection.
                await gitSession.ApplyStash(this.SelectedStash, ct);
                _log.LogInformation("Applied stash {StashId}", this.SelectedStash.RefId);
            }
            finally
            {
                this.EndBusyOperation();
            }

            var successBox = MessageBoxHelper.GetInformationMessageBox(
                "Stash Applied",
                $"Successfully applied stash '{this.SelectedStash.Name}'.");
            // The dialog is closed only after the user dismisses the success message.
            await successBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);

            // Close the dialog
            this.CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("ApplyStash cancelled by user");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to apply stash");
            var dialog = VersionControlErrorDialog.FromErrorMessage("Apply Stash Failed", ex.Message);
            await dialog.ShowDialog(WindowHelper.Instance.MainWindow);
        }
    }

    /// <summary>
    /// Same confirm-then-busy pattern as apply, but after a successful delete it reloads the list
    /// and keeps the dialog open.
    /// </summary>
    private async Task DeleteStashAsync()
    {
        if (this.SelectedStash is null)
        {
            return;
        }

        try
        {
            if (this._versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession
                {
                    IsValid: true
                } gitSession)
            {
                return;
            }

            var deleteConfirmDialog = ConfirmationDialog.Create(
                "Delete Stash",
                $"Are you sure you want to delete stash '{this.SelectedStash.Name}'?",
                "Delete",
                "This action cannot be undone.",
                ConfirmationType.Delete);

            await deleteConfirmDialog.ShowDialog(WindowHelper.Instance.MainWindow);

            if (!deleteConfirmDialog.Result)
            {
                return;
            }

            var ct = this.BeginBusyOperation("Deleting stash...");
            try
            {
                await gitSession.DeleteStash(this.SelectedStash, ct);
                _log.LogInformation("Deleted stash {StashId}", this.SelectedStash.RefId);
            }
            finally
            {
                this.EndBusyOperation();
            }

            // The reload comes after the inner finally has ended the delete's busy operation,
            // since RefreshAsync opens its own.
            await this.RefreshAsync();
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("DeleteStash cancelled by user");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to delete stash");
            var dialog = VersionControlErrorDialog.FromErrorMessage("Delete Stash Failed", ex.Message);
            await dialog.ShowDialog(WindowHelper.Instance.MainWindow);
        }
    }

    /// <summary>
    /// Clears every stash in the session after confirmation, shows a success message, then raises
    /// CloseRequested. The count in the prompt comes from the currently loaded StashedItems.
    /// </summary>
    private async Task ClearAllStashesAsync()
    {
        try
        {
            if (this._versionControlSessionService?.CurrentVersionControlSession is not GitVersionControlSession
                {
                    IsValid: true
                } gitSession)
            {
                return;
            }

            var clearConfirmDialog = ConfirmationDialog.Create(
                "Clear All Stashes",
                $"Are you sure you want to delete ALL {this.StashedItems.Count} stash(es)?",
                "Clear All",
                "This action cannot be undone.",
                ConfirmationType.Delete);

            await clearConfirmDialog.ShowDialog(WindowHelper.Instance.MainWindow);

            if (!clearConfirmDialog.Result)
            {
                return;
            }

            var ct = this.BeginBusyOperation("Clearing all stashes...");
            try
            {
                await gitSession.ClearStash(ct);
                _log.LogInformation("Cleared all stashes");
            }
            finally
            {
                this.EndBusyOperation();
            }

            var successBox = MessageBoxHelper.GetInformationMessageBox(
                "Stashes Cleared",
                "Successfully cleared all stashes.");
            await successBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);

            // Close the dialog
            this.CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("ClearAllStashes cancelled by user");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to clear stashes");
            var dialog = VersionControlErrorDialog.FromErrorMessage("Clear Stashes Failed", ex.Message);
            await dialog.ShowDialog(WindowHelper.Instance.MainWindow);
        }
    }

    /// <summary>
    /// Opens the selected stash in a modal files window. It builds the files view model from the
    /// same services and the selected stash and initializes it before the window is created. No
    /// busy operation is used, and every exception, including cancellation, ends in a generic error
    /// box.
    /// </summary>
    private async Task ViewStashAsync()
    {
        if (this.SelectedStash is null)
        {
            return;
        }

        try
        {
            if (this._versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession
                {
                    IsValid: true
                } gitSession)
            {
                return;
            }

            var stashFilesViewModel = new VersionControlGitStashFilesViewModel(
                this._versionControlSessionService,
                this._workspaceService,
                this.SelectedStash);

            // The files view model is initialized before its window is created.
            await stashFilesViewModel.Initialize();

            var stashFilesWindow = new VersionControlGitStashFilesWindow(stashFilesViewModel);
            await stashFilesWindow.ShowDialog(WindowHelper.Instance.MainWindow);

            // This log entry is written only after the modal window has closed.
            _log.LogInformation("Viewed stash files for {StashId}", this.SelectedStash.RefId);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to view stash files");
            var errorBox = MessageBoxHelper.GetErrorMessageBox(
                "Error",
                $"Failed to view stash files:\n\n{ex.Message}");
            await errorBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task so it can back a task-based
    /// ReactiveCommand.
    /// </summary>
    private Task CancelAsync()
    {
        // Close the dialog without performing any action
        this.CloseRequested?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}
