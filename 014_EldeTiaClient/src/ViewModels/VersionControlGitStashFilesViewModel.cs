/*
 * Backs a window that lists the files in one Git stash and lets the user view the stash's patch
 * for a selected file or compare its stashed copy with the workspace copy. Initialize streams the
 * stash's entries from the current Git session into StashFiles, and choosing an entry enables the
 * two file commands. Each operation wraps its work in BeginBusyOperation and EndBusyOperation and
 * uses the returned token for cancellation. Each one returns without changes when there is no
 * valid Git session. StashFileEntry is the row type shown in the list.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common;
using EldeTia.Common.Logging;
using EldeTia.Git;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// One instance is bound to a single stash, given at construction; the file list stays empty until
/// Initialize has run.
/// </summary>
public class VersionControlGitStashFilesViewModel : ViewModelBase
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly IWorkspaceService _workspaceService;
    /// <summary>
    /// Supplies both Id, used for display and the temp folder, and RefId, used for every Git call.
    /// </summary>
    private readonly GitStashedItem _stash;
    private StashFileEntry? _selectedFile;

    public VersionControlGitStashFilesViewModel(
        IVersionControlSessionService versionControlSessionService,
        IWorkspaceService workspaceService,
        GitStashedItem stash)
    {
        ArgumentNullException.ThrowIfNull(versionControlSessionService);
        ArgumentNullException.ThrowIfNull(workspaceService);
        ArgumentNullException.ThrowIfNull(stash);

        _versionControlSessionService = versionControlSessionService;
        _workspaceService = workspaceService;
        _stash = stash;

        // Emits true whenever a file is selected, so the diff and compare commands stay disabled
        // while SelectedFile is null.
        var hasSelectedFile = this.WhenAnyValue(x => x.SelectedFile)
            .Select(file => file != null);

        ViewDiffCommand = ReactiveCommand.CreateFromTask(ViewDiffAsync, hasSelectedFile);
        CompareWithWorkspaceCommand = ReactiveCommand.CreateFromTask(CompareWithWorkspaceAsync, hasSelectedFile);
        // CloseCommand does no work of its own; it only raises CloseRequested with this view model
        // as sender.
        CloseCommand = ReactiveCommand.Create(() => { CloseRequested?.Invoke(this, EventArgs.Empty); });
    }
    public ObservableCollection<StashFileEntry> StashFiles { get; } = [];
    public StashFileEntry? SelectedFile
    {
        get => _selectedFile;
        set => this.RaiseAndSetIfChanged(ref _selectedFile, value);
    }
    public string StashId => _stash.Id;
    /// <summary>
    /// Uses the "g" format (short date and short time in the current culture), and gives an empty
    /// string when the stash has no timestamp.
    /// </summary>
    public string StashTime => _stash.StashedDateTime?.ToString("g") ?? "";
    public string Comment => _stash.Name;
    public override string Title => "Stash: " + _stash.Name;
    public ReactiveCommand<Unit, Unit> ViewDiffCommand { get; }
    public ReactiveCommand<Unit, Unit> CompareWithWorkspaceCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public override async Task Initialize()
    {
        await LoadStashFilesAsync();
    }

    private async Task LoadStashFilesAsync()
    {
        // The returned token is passed to the Git enumeration, so cancelling the busy operation
        // stops loading partway.
        var cancellationToken = BeginBusyOperation("Loading stash files...");

        try
        {
            var session = _versionControlSessionService?.CurrentVersionControlSession as GitVersionControlSession;
            if (session == null || !session.IsValid)
            {
                Log.LogWarning("No valid Git session available");
                return;
            }

            // Cleared before enumerating, so calling this again replaces the list rather than
            // appending duplicates.
            StashFiles.Clear();

            // Rows are added as entries stream in; on cancellation or error, the rows already
            // added stay in the list.
            await foreach (var fileEntry in session.GetEntriesForStash(_stash.RefId, cancellationToken).WithCancellation(cancellationToken))
            {
                // ChangeKind keeps the enum's name as text for display, while ChangeKindEnum keeps
                // the value itself.
                StashFiles.Add(new StashFileEntry
                {
                    FilePath = fileEntry.FilePath,
                    ChangeKind = fileEntry.ChangeKind.ToString(),
                    ChangeKindEnum = fileEntry.ChangeKind
                });
            }

            Log.LogInformation("Loaded {Count} files for stash {StashId}", StashFiles.Count, _stash.RefId);
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("LoadStashFiles cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to load stash files");
        }
        finally
        {
            EndBusyOperation();
        }
    }
    private async Task ViewDiffAsync()
    {
        // Repeats the command's CanExecute check, since the selection may have been cleared by the
        // time the task runs.
        if (SelectedFile == null)
        {
            return;
        }

        var cancellationToken = BeginBusyOperation("Loading diff...");

        try
        {
            if (_versionControlSessionService?.CurrentVersionControlSession is not GitVersionControlSession session || !session.IsValid)
            {
                return;
            }

            // The range R^..R (R is the stash's RefId) diffs the stash commit against its first
            // parent, so it shows only what the stash recorded for this one path.
            var diffText = await session.Diff(_stash.RefId + "^.." + _stash.RefId, [SelectedFile.FilePath], cancellationToken);

            // Ends the busy state before any modal opens so the indicator is not shown while the
            // user reads; the finally block calls it again on every path.
            EndBusyOperation();

            // A blank or whitespace-only diff is treated as no change, and a message is shown
            // instead of an empty diff window.
            if (string.IsNullOrWhiteSpace(diffText))
            {
                await MessageBoxHelper.GetInformationMessageBox("No Diff", $"No differences found for:\n\n{SelectedFile.FilePath}")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            var windowTitle = Path.GetFileName(SelectedFile.FilePath) + " (Stash)";
            var viewModel = new VersionControlDiffViewModel(diffText, windowTitle);
            var diffWindow = new VersionControlDiffWindow { DataContext = viewModel };

            await diffWindow.ShowDialog(WindowHelper.Instance.MainWindow);

            Log.LogInformation("Viewed diff for stash file: {FilePath}", SelectedFile.FilePath);
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("ViewDiff cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to view diff for stash file");

            await MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to view diff:\n\n{ex.Message}")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }
    private async Task CompareWithWorkspaceAsync()
    {
        if (SelectedFile == null)
        {
            return;
        }

        var ct = BeginBusyOperation("Loading stash version...");

        try
        {
            if (_versionControlSessionService?.CurrentVersionControlSession is not GitVersionControlSession session || !session.IsValid)
            {
                return;
            }

            var tempDir = Path.GetTempPath();
            // Files are written under the system temp folder, then "EldeTia/stash/<stash Id>/",
            // then the repository-relative path with '/' changed to the platform separator. For
            // example, stash "abc" with file "src/a.sql" goes to
            // <temp>/EldeTia/stash/abc/src/a.sql.
            var stashFilePath = Path.Combine(tempDir, "EldeTia", "stash", _stash.Id, SelectedFile.FilePath.Replace("/", Path.DirectorySeparatorChar.ToString()));

            // This inner catch keeps a failed extraction from reaching the outer handler: the user
            // sees a specific message and the method returns. Cancellation is rethrown so the
            // outer catch logs it without showing an error box.
            try
            {
                await session.WriteVersionControlEntry(_stash.RefId, SelectedFile.FilePath, stashFilePath, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                EndBusyOperation();
                Log.LogWarning(ex, "Could not get stash version of file");
                await MessageBoxHelper.GetErrorMessageBox("Error", $"Could not retrieve stash version of file:\n\n{ex.Message}")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            // The repository-relative path is resolved against the current project directory;
            // RequireCurrent is used because comparing needs an open workspace.
            var workspaceFilePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, SelectedFile.FilePath.Replace("/", Path.DirectorySeparatorChar.ToString()));
            // A file missing from the workspace is compared as empty text, so a file deleted after
            // stashing shows all its stashed lines as removed.
            var workspaceContent = File.Exists(workspaceFilePath)
                ? await File.ReadAllTextAsync(workspaceFilePath, ct)
                : "";
            var stashContent = await File.ReadAllTextAsync(stashFilePath, ct);

            EndBusyOperation();

            // This is an exact string comparison, so files that differ only in line endings or
            // trailing whitespace still open the diff window.
            if (stashContent == workspaceContent)
            {
                await MessageBoxHelper.GetInformationMessageBox("No Differences", $"No differences found between stash and workspace file:\n\n{SelectedFile.FilePath}")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                // The extracted temp copy is no longer needed once the message has been shown, and
                // a failure to delete it must not turn into an error dialog.
                try
                {
                    File.Delete(stashFilePath);
                }
                catch
                {
                    // Silently ignore cleanup errors
                }

                return;
            }

            // The workspace path is passed only when the file exists; for a missing file it is
            // null, as is the argument before it.
            var viewModel = new SideBySideDiffViewModel(
                stashContent,
                workspaceContent,
                "Stash: " + Path.GetFileName(SelectedFile.FilePath),
                "Workspace: " + Path.GetFileName(SelectedFile.FilePath),
                null,
                File.Exists(workspaceFilePath) ? workspaceFilePath : null);

            Log.LogInformation("Opening side-by-side comparison for stash file: {FilePath}", SelectedFile.FilePath);

            var diffWindow = new SideBySideDiffWindow { DataContext = viewModel };
            await diffWindow.ShowDialog(WindowHelper.Instance.MainWindow);

            // Clean up when window closes
            try
            {
                // ShowDialog awaits the window's closing, so the temp copy is deleted only after
                // the user has finished with the comparison.
                File.Delete(stashFilePath);
            }
            catch
            {
                // Silently ignore cleanup errors
            }

            Log.LogInformation("Closed side-by-side comparison for stash file: {FilePath}", SelectedFile.FilePath);
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("CompareWithWorkspace cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to compare stash file with workspace");

            await MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to compare with workspace:\n\n{ex.Message}")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Raised only by CloseCommand.
    /// </summary>
    public event EventHandler? CloseRequested;
}

/// <summary>
/// One row of the stash file list; FilePath is repository-relative with '/' separators, which the
/// compare command converts to the platform separator.
/// </summary>
public class StashFileEntry
{
    public string FilePath { get; set; } = string.Empty;
    public string ChangeKind { get; set; } = string.Empty;
    public VersionControlChangeKind ChangeKindEnum { get; set; }
}
