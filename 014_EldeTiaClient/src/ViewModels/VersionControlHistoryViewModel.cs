/*
 * Shows the version history of one file path through whichever version control session is active,
 * and lets the user act on the selected entry. The constructor normalizes the path and wires four
 * commands that need a selection, plus a close command. Initialize fills HistoryItems by streaming
 * entries from the session. Compare opens either a unified diff as a modal child of the history
 * window, or a side-by-side view built from a temp copy of the old version and the workspace copy.
 * Replace either hands the entry to the OnReplaceVersion callback or overwrites the local file,
 * pending a TFS edit first.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using EldeTia.Azure;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Logging;
using EldeTia.Git;
using EldeTia.VersionControl.Interfaces;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using VcsItem = EldeTia.VersionControl.VersionControl.VcsItem;
using IVersionControlSession = EldeTia.VersionControl.VersionControl.IVersionControlSession;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// ViewModel for version control history that shows all changes for an item.
/// </summary>
public class VersionControlHistoryViewModel : ViewModelBase
{
    /// <summary>
    /// One logger is shared by every instance of this view model.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The current session is read from this service at the start of each operation rather than
    /// cached, so every action uses whichever session is active when it runs.
    /// </summary>
    private readonly IVersionControlSessionService _versionControlSessionService;
    /// <summary>
    /// Supplies the project directory used to turn the relative path into a disk path; Current is
    /// null-checked before any operation that calls RequireCurrent.
    /// </summary>
    private readonly IWorkspaceService _workspaceService;

    /// <summary>
    /// Collection of history items (versions/commits).
    /// </summary>
    public ObservableCollection<VcsItem> HistoryItems { get; } = [];

    /// <summary>
    /// The relative path of the item being viewed.
    /// </summary>
    private readonly string _relativePath;

    /// <summary>
    /// Currently selected history item.
    /// </summary>
    private VcsItem? _selectedItem;
    /// <summary>
    /// This value drives whether the four selection-based commands can execute;
    /// RaiseAndSetIfChanged notifies only when the reference actually changes.
    /// </summary>
    public VcsItem? SelectedItem
    {
        get => _selectedItem;
        set => this.RaiseAndSetIfChanged(ref _selectedItem, value);
    }

    /// <summary>
    /// Display path for the header.
    /// </summary>
    private string _displayPath = string.Empty;
    /// <summary>
    /// Set once in the constructor to the normalized path so the header shows forward slashes.
    /// </summary>
    public string DisplayPath
    {
        get => _displayPath;
        set => this.RaiseAndSetIfChanged(ref _displayPath, value);
    }

    // Commands
    public ReactiveCommand<Unit, Unit> CompareVersionCommand { get; }
    public ReactiveCommand<Unit, Unit> CompareSideBySideCommand { get; }
    public ReactiveCommand<Unit, Unit> ReplaceVersionCommand { get; }
    public ReactiveCommand<Unit, Unit> ViewCommitCommand { get; }
    /// <summary>
    /// CloseCommand is created without a canExecute observable, so it stays available with or
    /// without a selection.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    /// <summary>
    /// Optional callback to replace the Deployment Item for this version.
    /// If set, this will be called instead of the default "Replace File" behavior.
    /// The VcsItem's CommitId contains the selected version to deploy.
    /// </summary>
    public Func<VcsItem, Task>? OnReplaceVersion { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="VersionControlHistoryViewModel"/> class.
    /// </summary>
    /// <param name="relativePath">The relative path of the item to show history for.</param>
    /// <param name="versionControlSessionService">The version control session service.</param>
    /// <param name="workspaceService">The workspace service.</param>
    public VersionControlHistoryViewModel(
        string relativePath,
        IVersionControlSessionService versionControlSessionService,
        IWorkspaceService workspaceService)
    {
        // All three arguments are required; a null throws ArgumentNullException before any field
        // is assigned.
        ArgumentNullException.ThrowIfNull(relativePath);
        ArgumentNullException.ThrowIfNull(versionControlSessionService);
        ArgumentNullException.ThrowIfNull(workspaceService);

        // Backslashes become forward slashes, e.g. "src\\a.cs" becomes "src/a.cs". This single
        // form is what GetHistory, Diff, WriteVersionControlEntry and the "$/" server-path checks
        // all receive.
        _relativePath = relativePath.Replace("\\", "/");
        _versionControlSessionService = versionControlSessionService;
        _workspaceService = workspaceService;

        Title = "View History";
        DisplayPath = _relativePath;

        // Command availability based on selection
        var canExecuteWhenSelected = this.WhenAnyValue(x => x.SelectedItem)
            .Select(item => item != null);

        // Each command is disabled while SelectedItem is null, and ReactiveCommand also blocks
        // re-entry while that command's task is still running.
        CompareVersionCommand = ReactiveCommand.CreateFromTask(CompareVersionAsync, canExecuteWhenSelected);
        CompareSideBySideCommand = ReactiveCommand.CreateFromTask(CompareSideBySideAsync, canExecuteWhenSelected);
        ReplaceVersionCommand = ReactiveCommand.CreateFromTask(ReplaceVersionAsync, canExecuteWhenSelected);
        ViewCommitCommand = ReactiveCommand.CreateFromTask(ViewCommitAsync, canExecuteWhenSelected);
        CloseCommand = ReactiveCommand.CreateFromTask(CloseAsync);
    }

    /// <inheritdoc />
    public override async Task Initialize()
    {
        // Base initialization runs first; a caller awaiting Initialize gets back either a
        // populated list, an empty list, or an error dialog already shown.
        await base.Initialize();
        await LoadHistoryAsync();
    }

    /// <summary>
    /// Resolves the local disk path for the current relative path using the active VCS session.
    /// For TFS sessions, server paths ($/) are converted using the workspace mappings.
    /// For local paths (e.g. Git), the relative path is combined with the project directory.
    /// </summary>
    private string ResolveLocalPath(IVersionControlSession vcSession)
    {
        // Only a TFS session given a "$/" server path uses the workspace mappings. Git, any other
        // session, or a TFS session given a relative path falls through to Path.Combine with the
        // project directory.
        if (vcSession is TfsVersionControlSession tfs && _relativePath.StartsWith("$/"))
            return tfs.GetLocalItemForRemoteItem(_relativePath);

        // Local path - combine with project directory
        return Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, _relativePath);
    }

    /// <summary>
    /// Resolves the TFS server path ($/) for the current relative path.
    /// If the path is already a server path, it is returned as-is.
    /// </summary>
    private string ResolveTfsServerPath(TfsVersionControlSession tfs)
    {
        // A server path passes through unchanged. Otherwise the local path is built the same way
        // as in ResolveLocalPath and then mapped back to a server path by the TFS session.
        if (_relativePath.StartsWith("$/"))
            return _relativePath;

        return tfs.GetRemoteItemForLocalItem(
            Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, _relativePath));
    }

    private async Task LoadHistoryAsync()
    {
        // The returned token is passed both to GetHistory and to WithCancellation, so cancelling
        // the busy operation ends enumeration through the OperationCanceledException branch.
        var ct = BeginBusyOperation("Loading history...");

        try
        {
            // The collection is bound to the view, so it is cleared on the UI thread; a reload
            // therefore starts from an empty list.
            await Dispatcher.UIThread.InvokeAsync(() => HistoryItems.Clear());

            var vcSession = _versionControlSessionService.CurrentVersionControlSession;
            // Without a session the list stays empty, and the finally block still ends the busy
            // state.
            if (vcSession == null)
            {
                Log.LogWarning("No version control session available");
                return;
            }

            // Use the version control session's GetHistory method
            // This works with both Git and TFS
            var items = new System.Collections.Generic.List<VcsItem>();
            // Entries are buffered in a plain list off the UI thread and then added in a single
            // dispatcher call, instead of one UI dispatch per entry.
            await foreach (var item in vcSession.GetHistory(_relativePath, ct).WithCancellation(ct))
            {
                items.Add(item);
            }

            // Populate ObservableCollection on UI thread
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var item in items)
                {
                    HistoryItems.Add(item);
                }
            });

            // The count is read after the UI-thread population has finished, so it matches what
            // the view shows.
            Log.LogInformation("Loaded {Count} history items for {Path}", HistoryItems.Count, _relativePath);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged only, with no dialog.
            Log.LogInformation("LoadHistory cancelled by user");
            // Silent handling on user cancellation
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to load history for {Path}", _relativePath);

            // Any other failure is logged and shown as a modal error over the main window.
            var messageBox = MessageBoxHelper.GetErrorMessageBox(
                "Error Loading History",
                $"Failed to load history:\n\n{ex.Message}");

            await messageBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            // Runs on every exit path, including the early return when no session exists.
            EndBusyOperation();
        }
    }

    private async Task CompareVersionAsync()
    {
        // Returns before starting a busy operation when nothing is selected.
        if (SelectedItem == null) return;

        var ct = BeginBusyOperation("Loading diff...");

        try
        {
            var vcSession = _versionControlSessionService.CurrentVersionControlSession;
            if (vcSession == null)
            {
                Log.LogWarning("No version control session available for diff");
                return;
            }

            // Get diff for this version
            string diffText;
            // Git diffs the selected commit restricted to this one path. For TFS the CommitId must
            // parse as an integer changeset: "1234" becomes 1234, while "abc" logs a warning and
            // returns with no dialog.
            if (vcSession is GitVersionControlSession git)
            {
                diffText = await git.Diff(
                    SelectedItem.CommitId,
                    new[] { _relativePath },
                    ct);
            }
            else if (vcSession is TfsVersionControlSession tfs)
            {
                // TFS session - use DiffChangesetFileAsync
                if (!int.TryParse(SelectedItem.CommitId, out var changesetId))
                {
                    Log.LogWarning("Invalid TFS changeset ID: {CommitId}", SelectedItem.CommitId);
                    return;
                }
                // DiffChangesetFileAsync takes a server path, so a relative path is first mapped
                // through the workspace.
                var serverPath = ResolveTfsServerPath(tfs);
                diffText = await tfs.DiffChangesetFileAsync(serverPath, changesetId, ct);
            }
            else
            {
                Log.LogWarning("Unsupported VCS type for diff");
                return;
            }

            // Empty or whitespace-only diff text produces an information box and no diff window.
            if (string.IsNullOrWhiteSpace(diffText))
            {
                var infoBox = MessageBoxHelper.GetInformationMessageBox(
                    "No Changes",
                    $"No differences found for version {SelectedItem.CommitShortId}.");
                await infoBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            // Create diff viewer
            var title = $"{Path.GetFileName(_relativePath)} ({SelectedItem.CommitShortId})";
            // The title combines the file name with the short commit id, e.g. "src/a.cs" becomes
            // "a.cs (" + CommitShortId + ")".
            var viewModel = new VersionControlDiffViewModel(diffText, title);

            var diffWindow = new VersionControlDiffWindow
            {
                DataContext = viewModel
            };

            // Show diff as child of the history window to prevent parent from closing prematurely
            var historyWindow = GetHistoryWindow();
            // The diff is modal to the history window. When no open history window has this view
            // model as its DataContext, the main window is used as the owner instead.
            if (historyWindow != null)
                await diffWindow.ShowDialog(historyWindow);
            else
                await diffWindow.ShowDialog(WindowHelper.Instance.MainWindow);

            // Because ShowDialog is awaited, this entry is logged only after the diff window
            // closes.
            Log.LogInformation("Showed diff for {Path} at version {CommitId}",
                _relativePath, SelectedItem.CommitShortId);
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("CompareVersion cancelled by user");
            // Silent handling on user cancellation (no dialog shown)
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to compare version");

            var messageBox = MessageBoxHelper.GetErrorMessageBox(
                "Error",
                $"Failed to compare version:\n\n{ex.Message}");

            await messageBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    private async Task CompareSideBySideAsync()
    {
        if (SelectedItem == null) return;

        var ct = BeginBusyOperation("Loading versions for comparison...");

        try
        {
            var vcSession = _versionControlSessionService.CurrentVersionControlSession;
            if (vcSession == null)
            {
                Log.LogWarning("No version control session available");
                return;
            }

            // This check matters because ResolveLocalPath uses RequireCurrent.
            if (_workspaceService.Current == null)
            {
                Log.LogWarning("No workspace available");
                return;
            }

            // Write old version (selected commit) to temp file
            var oldTempPath = Path.Combine(
                Path.GetTempPath(),
                $"eldetia_diff_{Guid.NewGuid():N}.tmp");

            // The inner try/finally removes the temp file on every outcome: success, the
            // no-changes return, and exceptions, which then reach the outer catch blocks.
            try
            {
                // The old version is written to a unique temp path, named with a GUID in "N"
                // format (32 hex digits, no dashes), and then read back as text.
                await vcSession.WriteVersionControlEntry(
                    SelectedItem.CommitId,
                    _relativePath,
                    oldTempPath,
                    ct);

                var oldContent = await File.ReadAllTextAsync(oldTempPath, ct);

                // Read current version from workspace
                var currentPath = ResolveLocalPath(vcSession);

                var newContent = string.Empty;
                // A missing workspace file counts as empty content. The old content is then
                // compared against an empty right side, and rightFilePath is passed as null.
                var fileExists = File.Exists(currentPath);

                if (fileExists)
                {
                    newContent = await File.ReadAllTextAsync(currentPath, ct);
                }

                // Check if there's any difference
                if (oldContent == newContent)
                {
                    // The comparison uses ordinal string equality, so any difference in whitespace
                    // or line endings counts as a change and opens the viewer.
                    var noChangesBox = MessageBoxHelper.GetInformationMessageBox(
                        "No Changes",
                        $"No differences found between commit {SelectedItem.CommitShortId} and current version.");
                    await noChangesBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                    return;
                }

                // Create side-by-side diff viewer
                var fileName = Path.GetFileName(_relativePath);
                var fromTitle = $"{fileName} ({SelectedItem.CommitShortId})";
                var toTitle = $"{fileName} (Current)";

                // The left file path is null because the temp file is deleted in the finally
                // block. The right path is given only when the workspace file exists.
                var viewModel = new SideBySideDiffViewModel(
                    oldContent,
                    newContent,
                    fromTitle,
                    toTitle,
                    leftFilePath: null,
                    rightFilePath: fileExists ? currentPath : null);

                // The view model receives both texts as strings. Deleting the temp file right
                // after Show returns therefore does not touch the open window.
                var diffWindow = new SideBySideDiffWindow
                {
                    DataContext = viewModel
                };

                // Use Show() so comparison window is independent of parent
                // User can continue working in history window or open multiple comparisons
                diffWindow.Show();

                Log.LogInformation("Showed side-by-side diff for {Path} at commit {CommitId}",
                    _relativePath, SelectedItem.CommitShortId);
            }
            finally
            {
                // Clean up temp file
                if (File.Exists(oldTempPath))
                {
                    try
                    {
                        // Deletion errors are swallowed so that a cleanup failure cannot replace
                        // the comparison's own result or exception.
                        File.Delete(oldTempPath);
                    }
                    catch
                    {
                        // Ignore deletion failures
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("CompareSideBySide cancelled by user");
            // Silent handling on user cancellation (no dialog shown)
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to compare side-by-side");

            var messageBox = MessageBoxHelper.GetErrorMessageBox(
                "Error",
                $"Failed to compare version:\n\n{ex.Message}");

            await messageBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            // Ends the busy state for the outer block, including the no-session and no-workspace
            // returns.
            EndBusyOperation();
        }
    }

    private async Task ReplaceVersionAsync()
    {
        // Returns with no dialog when nothing is selected.
        if (SelectedItem == null) return;

        // If a callback is set (Deployment Item context), use it to update the deployment item
        if (OnReplaceVersion != null)
        {
            // In the callback path the user gets a Question-style confirmation with no extra
            // warning text, since no local file is overwritten here.
            var updateConfirm = ConfirmationDialog.Create(
                "Update Version",
                $"Update the deployment item to version {SelectedItem.CommitShortId}?\n\n{_relativePath}",
                "Update",
                null,
                ConfirmationType.Question);

            await updateConfirm.ShowDialog(WindowHelper.Instance.MainWindow);

            // A declined dialog leaves Result false, and nothing changes.
            if (!updateConfirm.Result)
                return;

            // IsBusy is set directly, so no cancellation token exists for the callback. This
            // branch is outside the method's try/catch, so an exception from the callback
            // propagates to the command after IsBusy is reset.
            IsBusy = true;
            try
            {
                await OnReplaceVersion(SelectedItem);
            }
            finally
            {
                IsBusy = false;
            }

            Log.LogInformation(
                "Updated deployment item version for {Path} to {CommitId}",
                _relativePath, SelectedItem.CommitShortId);

            // The success box appears only after the callback's task has completed.
            var successBox = MessageBoxHelper.GetInformationMessageBox(
                "Success",
                $"Deployment item updated to version {SelectedItem.CommitShortId}");

            await successBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        // Default behavior: Replace local file with selected version
        try
        {
            // The default path warns that the workspace file will be overwritten, before any busy
            // state or session access.
            var confirmDialog = ConfirmationDialog.Create(
                "Replace File",
                $"Replace the current workspace file with the version from changeset {SelectedItem.CommitShortId}?\n\n{_relativePath}",
                "Replace",
                "The current file will be overwritten.",
                ConfirmationType.Warning);

            await confirmDialog.ShowDialog(WindowHelper.Instance.MainWindow);

            if (!confirmDialog.Result)
                return;

            // The busy state starts only after confirmation, so the confirmation dialog is never
            // shown while busy.
            var ct = BeginBusyOperation("Replacing file...");

            try
            {
                var vcSession = _versionControlSessionService.CurrentVersionControlSession;
                if (vcSession == null)
                {
                    Log.LogWarning("No version control session available");
                    return;
                }

                if (_workspaceService.Current == null)
                {
                    Log.LogWarning("No workspace available");
                    return;
                }

                // Resolve paths
                var localPath = ResolveLocalPath(vcSession);

                // TFS requires files to be pended before they can be modified
                if (vcSession is TfsVersionControlSession tfsSession)
                {
                    var pendRequests = new[]
                    {
                        new TfsVersionControlSession.PendChangeRequest(localPath, "edit")
                    };

                    // The edit is pended on the resolved local path before
                    // WriteVersionControlEntry overwrites that same path; Git sessions skip this
                    // step.
                    await tfsSession.PendChanges(pendRequests, ct);
                }

                // Write the selected version to the local file
                await vcSession.WriteVersionControlEntry(
                    SelectedItem.CommitId,
                    _relativePath,
                    localPath,
                    ct);

                // The selected version has now been written over the local file at localPath.
                Log.LogInformation("Replaced {Path} with version from commit {CommitId}",
                    _relativePath, SelectedItem.CommitShortId);

                // Must end busy state BEFORE showing dialog, otherwise DoneIcon covers the window
                EndBusyOperation();
                // The success box is shown only after the busy state has ended, as the comment
                // above requires.
                var successBox = MessageBoxHelper.GetInformationMessageBox(
                    "Success",
                    $"File replaced with version from commit {SelectedItem.CommitShortId}");

                await successBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }
            finally
            {
                // Covers the early returns and any exception from pending or writing. On the
                // success path EndBusyOperation runs a second time, after the dialog.
                EndBusyOperation();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from PendChanges or WriteVersionControlEntry is logged only.
            Log.LogInformation("ReplaceVersion cancelled by user");
            // Silent handling on user cancellation (no dialog shown)
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to replace version");

            var messageBox = MessageBoxHelper.GetErrorMessageBox(
                "Error",
                $"Failed to replace version:\n\n{ex.Message}");

            await messageBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
    }

    private async Task ViewCommitAsync()
    {
        if (SelectedItem == null)
            return;

        try
        {
            // IsBusy is set before the session check, and the finally block resets it on every
            // path, including the no-session return.
            IsBusy = true;

            var vcSession = _versionControlSessionService.CurrentVersionControlSession;
            if (vcSession == null)
            {
                Log.LogWarning("No version control session available");
                return;
            }

            // The details view model is initialized before its window exists, so its loading runs
            // while this view shows the busy state.
            var commitDetailsViewModel = new VersionControlCommitDetailsViewModel(
                SelectedItem,
                _versionControlSessionService);

            await commitDetailsViewModel.Initialize();

            var commitWindow = new VersionControlCommitDetailsWindow
            {
                DataContext = commitDetailsViewModel
            };

            // Like the diff window, the details window is modal to the history window when it can
            // be found, and to the main window otherwise.
            var historyWindow = GetHistoryWindow();
            if (historyWindow != null)
                await commitWindow.ShowDialog(historyWindow);
            else
                await commitWindow.ShowDialog(WindowHelper.Instance.MainWindow);

            // Logged after the details window closes.
            Log.LogInformation("Showed commit details for {CommitId}", SelectedItem.CommitShortId);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to view commit");

            var messageBox = MessageBoxHelper.GetErrorMessageBox(
                "Error",
                $"Failed to view commit:\n\n{ex.Message}");

            await messageBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Gets the history window associated with this view model, used to parent dialogs.
    /// </summary>
    private VersionControlHistoryView? GetHistoryWindow()
    {
        // Outside a classic desktop lifetime this returns null. The window is matched by
        // DataContext reference, so each history window resolves only to its own view model.
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        return lifetime?.Windows
            .OfType<VersionControlHistoryView>()
            .FirstOrDefault(w => w.DataContext == this);
    }

    private async Task CloseAsync()
    {
        // The lookup and close run on the UI thread; if no matching window is found, nothing
        // happens.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var window = GetHistoryWindow();
            window?.Close();
        });
    }
}
