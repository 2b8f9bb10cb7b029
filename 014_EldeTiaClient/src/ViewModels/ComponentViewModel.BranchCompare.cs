/*
 * Adds two Git comparison actions for the first selected row of the component grid.
 * CompareIncomingAsync fetches, walks the incoming commits until one touches the component's file,
 * writes that commit's version under the project directory and logs both paths; it opens no
 * viewer. CompareBranchAsync checks the session and the working file, writes the branch version to
 * a temp folder, compares the text, and shows either a "no differences" box or a side-by-side diff
 * dialog. Both wrap their Git and file work in BeginBusyOperation/EndBusyOperation, and the token
 * from BeginBusyOperation cancels those calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Interfaces;
using EldeTia.Git;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase, ISelectionProvider,
    IHandle<DatabaseConnectionEvent>,
    IHandle<TemplateSavedEvent>,
    IHandle<VersionControl.VersionControl.VersionControlEvent>,
    IHandle<ActivitySessionChangedEvent>,
    IHandle<ComponentDraftChangedEvent>,
    IHandle<WorkspaceFileChangedEvent>,
    IHandle<ComponentsClonedEvent>,
    IHandle<ComponentsDiscardedEvent>
{
    #region Compare Incoming / Compare with Branch Commands

    /// <summary>
    /// Only the first selected row is used. The method returns silently, without starting the busy
    /// state, if there is no Git session, nothing is selected, the first item is null or the
    /// project directory path is empty.
    /// </summary>
    private async Task CompareIncomingAsync()
    {
        var session = _versionControlSessionService?.CurrentVersionControlSession as GitVersionControlSession;
        // The selection is copied to a list; if the source or its selection is null, the chain
        // falls back to an empty collection, so Count is always safe to read.
        var selected = ComponentSource?.RowSelection?.SelectedItems.ToList() ?? [];

        if (session is null || selected.Count == 0 || selected[0] is null ||
            string.IsNullOrEmpty(_workspaceService.RequireCurrent.ProjectDirectory.FullName))
        {
            return;
        }

        var component = selected[0]!;
        // The busy state starts just before the try, so the finally block pairs each start with
        // exactly one EndBusyOperation.
        var cancellationToken = BeginBusyOperation("Fetching incoming...");

        try
        {
            var incomingFound = false;

            // Fetching first lets GetIncomingEntries see the commits that have just arrived from
            // the remote.
            await session.Fetch(cancellationToken);

            // Forward slashes make this match statusEntry.FilePath, e.g. "components\a\b.sql"
            // built on Windows becomes "components/a/b.sql"; the match below is an exact,
            // case-sensitive string comparison.
            var relativePath = Path.Combine("components", component.ProxiedObject.RelativeFileName)
                .Replace("\\", "/");

            // Commits are checked in the order GetIncomingEntries yields them, and the search
            // stops at the first one that contains the file.
            await foreach (var incoming in session.GetIncomingEntries(cancellationToken).WithCancellation(cancellationToken))
            {
                // Check if this incoming commit has an entry for the selected file
                var hasEntry = false;
                await foreach (var statusEntry in session.GetEntriesForCommit(incoming.CommitId, cancellationToken)
                    .WithCancellation(cancellationToken))
                {
                    if (statusEntry.FilePath != relativePath) continue;

                    hasEntry = true;
                    incomingFound = true;

                    // Extract incoming version into the project directory
                    var projectTempDir = _workspaceService.RequireCurrent.ProjectDirectory.FullName;
                    // The version is written to projectDir/system/shortId/RelativeFileName, e.g.
                    // "Git" becomes "git" and gives projectDir/git/abc123/x/y.sql; a null
                    // ShortCommitId yields an empty segment that Path.Combine leaves out.
                    var system = session.VersionControlSystem.ToString().ToLower();
                    var historyFile = Path.Combine(projectTempDir, system, incoming.ShortCommitId ?? "", component.ProxiedObject.RelativeFileName);

                    // Writes the file as it is at the incoming commit, using the
                    // repository-relative path for the lookup and historyFile as the local target.
                    await session.WriteVersionControlEntry(incoming.CommitId, relativePath, historyFile,
                        cancellationToken);

                    // Compare working file with incoming version
                    var workingFilePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName,
                        "components", component.ProxiedObject.RelativeFileName);

                    // The comparison here only logs the working and incoming paths; no diff window
                    // is opened.
                    _logger.LogInformation("Comparing incoming: {File1} with {File2}", workingFilePath, historyFile);
                    break;
                }

                // The inner break leaves only the entry loop, so this flag is needed to stop the
                // outer commit loop as well.
                if (hasEntry) break;
            }

            // No commit touched the file; this is only logged and no dialog is shown.
            if (!incomingFound)
            {
                var sb = new StringBuilder();

                sb.Append("There are no incoming entries for component:");
                sb.Append(Environment.NewLine);
                sb.Append($"'{relativePath}'");
                sb.Append(Environment.NewLine);

                _logger.LogInformation(sb.ToString());
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the busy token is logged as information and not treated as an
            // error.
            _logger.LogInformation("CompareIncoming cancelled by user");
        }
        catch (Exception e)
        {
            // Other failures are logged under the method name and not shown to the user.
            _logger.LogError(e, nameof(CompareIncomingAsync));
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    ///     Executes compare with branch command
    /// </summary>
    private async Task CompareBranchAsync(string? branchName)
    {
        // Unlike CompareIncomingAsync, each early exit here is reported, either in the log or in a
        // dialog.
        _logger.LogInformation("CompareBranchAsync - Starting for branch: {BranchName}", branchName);

        var session = _versionControlSessionService?.CurrentVersionControlSession as GitVersionControlSession;
        // This check sits outside the try, so a failure while showing this warning is not caught
        // by the handler at the end.
        if (session == null || !session.IsValid)
        {
            _logger.LogWarning("No valid Git session available");

            var infoMessageBox = MessageBoxHelper.GetWarningMessageBox("Version Control",
                "No valid Git session is configured. Please configure Git to use this feature.");

            await infoMessageBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        try
        {
            // These guards run inside the outer try but before the busy state starts, so returning
            // from them leaves no busy state to end.
            var selected = ComponentSource?.RowSelection?.SelectedItems.ToList() ?? [];

            _logger.LogInformation("Number of selected items: {Count}", selected.Count);

            if (selected.Count == 0)
            {
                _logger.LogWarning("No items selected");
                return;
            }

            var component = selected[0];

            if (component == null)
            {
                _logger.LogWarning("Selected item is not a DynamicProxy<SqlComponent>");
                return;
            }

            _logger.LogInformation("Comparing with branch {BranchName} for component: {ComponentName}", branchName,
                component.ProxiedObject.FileName);

            if (string.IsNullOrEmpty(_workspaceService.RequireCurrent.ProjectDirectory.FullName))
            {
                _logger.LogWarning("Workspace directory is null or empty");
                return;
            }

            // Build relative path (relative to workspace root, with forward slashes)
            var relativePath = Path.Combine("components", component.ProxiedObject.RelativeFileName)
                .Replace("\\", "/");

            // Build full workingFile path from relative path
            var workingFile = Path.Combine(
                _workspaceService.RequireCurrent.ProjectDirectory.FullName,
                "components",
                component.ProxiedObject.RelativeFileName);

            // Check if file exists before trying to read
            if (!File.Exists(workingFile))
            {
                // A missing working file is reported before any Git call is made.
                _logger.LogWarning("File does not exist in workspace: {FilePath}", workingFile);

                // Backslashes are turned into forward slashes for display only; the check itself
                // used the native path.
                var fileErrorMessageBox = MessageBoxHelper.GetWarningMessageBox("File Not Found",
                    $"The file does not exist in the workspace:\n\n{workingFile.Replace('\\', '/')}");

                await fileErrorMessageBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            // From here on, the finally block of the inner try ends the busy state.
            var cancellationToken = BeginBusyOperation($"Loading version from {branchName}...");

            // Write the branch version into the system temp directory
            var branchTempFile = Path.Combine(
                Path.GetTempPath(),
                "EldeTia",
                "branch",
                branchName!.Replace("/", "_"),
                component.ProxiedObject.RelativeFileName);

            // The branch copy goes to temp/EldeTia/branch/branch/RelativeFileName, where each "/"
            // in the branch name becomes "_", so "feature/x" uses the folder "feature_x".
            try
            {
                try
                {
                    // The branch name is passed as the revision to read, and relativePath is used
                    // as the file path inside the repository.
                    await session.WriteVersionControlEntry(branchName!, relativePath, branchTempFile, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so that the catch below logs it as a user cancel
                    // instead of showing the not-found box.
                    throw;
                }
                catch (Exception branchVersionEx)
                {
                    // Any other failure here is treated as the file being absent on that branch.
                    // The busy state ends before the modal box is shown, and the finally block
                    // calls EndBusyOperation again.
                    _logger.LogWarning(
                        branchVersionEx, "Could not get branch version - file may not exist on branch {BranchName}", branchName);
                    EndBusyOperation();

                    var notFoundMessageBox = MessageBoxHelper.GetInformationMessageBox("File Not Found on Branch",
                        $"The file does not exist on branch '{branchName}'.\n\nFile: {component.ProxiedObject.FileName}");

                    await notFoundMessageBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                    return;
                }

                BusyMessage = "Comparing files...";
                // Both files are read in full, and the check below is an exact string comparison,
                // so a difference only in line endings or whitespace still opens the diff window.
                var localContents = await File.ReadAllTextAsync(workingFile, cancellationToken);
                var branchContents = await File.ReadAllTextAsync(branchTempFile, cancellationToken);

                if (localContents == branchContents)
                {
                    _logger.LogInformation(
                        "No differences found between local and branch {BranchName} for: {RelativePath}",
                        branchName, relativePath);

                    EndBusyOperation();

                    var noDiffMessageBox = MessageBoxHelper.GetInformationMessageBox("No Differences",
                        $"No differences found between your local file and branch '{branchName}'.\n\nFile: {component.ProxiedObject.FileName}");

                    await noDiffMessageBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);

                    // Best-effort cleanup of temp file on early return
                    try
                    {
                        // The temp copy is removed once the box has closed; a failure is logged
                        // only at debug level.
                        File.Delete(branchTempFile);
                    }
                    catch (Exception cleanupEx)
                    {
                        _logger.LogDebug(cleanupEx, "Best-effort cleanup failed for branch temp file: {Path}", branchTempFile);
                    }

                    return;
                }

                // The branch text is passed first and the local text second, with their titles in
                // the same order; workingFile is passed as the final argument.
                var diffViewModel = new SideBySideDiffViewModel(
                    branchContents,
                    localContents,
                    $"{branchName}: {component.ProxiedObject.FileName}",
                    $"Workspace: {component.ProxiedObject.FileName}",
                    null,
                    workingFile);

                _logger.LogInformation("Opening side-by-side comparison window");

                EndBusyOperation();

                // Show the comparison in a window
                var diffWindow = new SideBySideDiffWindow
                {
                    DataContext = diffViewModel
                };

                // This awaits until the diff window closes, and only then is the temp file
                // deleted, with any error ignored.
                await diffWindow.ShowDialog(WindowHelper.Instance.MainWindow);

                _logger.LogInformation("Side-by-side comparison window closed");

                // Best-effort cleanup of temp file
                try { File.Delete(branchTempFile); }
                catch { }
            }
            catch (OperationCanceledException)
            {
                // Covers cancellation during the branch write or the two file reads.
                _logger.LogInformation("CompareWithBranch cancelled by user");
            }
            finally
            {
                EndBusyOperation();
            }
        }
        catch (Exception ex)
        {
            // Catches failures from the guards, the message boxes, the diff window and the file
            // checks, and shows the exception message in an error dialog after logging it.
            EndBusyOperation();
            _logger.LogError(ex, "CompareBranchAsync - Exception occurred");
            await VersionControlErrorDialog.FromErrorMessage("Compare with Branch Failed", ex.Message)
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
    }

    #endregion
}
