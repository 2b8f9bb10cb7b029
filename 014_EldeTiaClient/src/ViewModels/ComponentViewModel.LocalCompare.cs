/*
 * Compares the selected component's workspace file with its version-control copy and shows a
 * side-by-side diff when the two texts differ. CompareWithLocalAsync checks for a valid session
 * and a selection, and builds a forward-slash repository path under "components". It then fetches
 * either the latest server entry or the HEAD entry into a temp file and reads both texts.
 * Identical texts get an information box instead of the diff window, and a missing file or a
 * failed fetch gets a warning or information box. A busy operation brackets the fetch and the
 * comparison, and its token cancels the fetch and both file reads.
 */
using Avalonia.Threading;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Interfaces;
using EldeTia.Repository.Model;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase
    , ISelectionProvider
    , IHandle<DatabaseConnectionEvent>
    , IHandle<TemplateSavedEvent>
    , IHandle<VersionControl.VersionControl.VersionControlEvent>
    , IHandle<ActivitySessionChangedEvent>
    , IHandle<ComponentDraftChangedEvent>
    , IHandle<WorkspaceFileChangedEvent>
    , IHandle<ComponentsClonedEvent>
    , IHandle<ComponentsDiscardedEvent>
{
    /// <summary>
    /// Only the first selected row is compared, and the rest of the selection is ignored.
    /// </summary>
    public async Task CompareWithLocalAsync()
    {
        _logger.LogInformation("CompareWithLocalAsync - Starting");

        // A missing session service is handled the same way as a missing or invalid session.
        var currentSession = _versionControlSessionService?.CurrentVersionControlSession;
        if (currentSession == null || !currentSession.IsValid)
        {
            _logger.LogWarning("No valid version control session available");
            await MessageBoxHelper
                .GetWarningMessageBox("Version Control", "No valid version control session is configured.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
            return;
        }

        try
        {
            // A null anywhere in the selection chain becomes an empty list, so the method logs and
            // returns without showing a dialog.
            var selectedItems = ComponentSource?.RowSelection?.SelectedItems?.ToList() ?? new List<DynamicProxy<SqlComponent>>();
            if (selectedItems.Count == 0)
            {
                _logger.LogWarning("No items selected");
                return;
            }

            var dynamicComponent = selectedItems[0];
            // The list is already typed as DynamicProxy<SqlComponent>, so this check fails only
            // for a null entry.
            if (dynamicComponent is not DynamicProxy<SqlComponent> proxy)
            {
                _logger.LogWarning("Selected item is not a DynamicProxy<SqlComponent>");
                return;
            }

            _logger.LogInformation("Comparing with latest committed version for component: {ComponentName}", proxy.ProxiedObject.FileName);

            if (string.IsNullOrEmpty(_workspaceService.RequireCurrent.ProjectDirectory.FullName))
            {
                _logger.LogWarning("Workspace directory is null or empty");
                return;
            }

            // This path is the repository key and always uses forward slashes; for example,
            // RelativeFileName "views\orders.sql" gives "components/views/orders.sql".
            // localFilePath keeps the operating system's separators.
            var relativePath = Path.Combine("components", proxy.ProxiedObject.RelativeFileName!).Replace("\\", "/");
            var localFilePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components", proxy.ProxiedObject.RelativeFileName!);
            if (!File.Exists(localFilePath))
            {
                _logger.LogWarning("File does not exist in workspace: {FilePath}", localFilePath);
                await MessageBoxHelper
                    .GetWarningMessageBox("File Not Found", $"The file does not exist in the workspace:\n\n{localFilePath.Replace('\\', '/')}")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
                return;
            }

            // Determine if we're comparing against server or local branch
            var isServerMode = currentSession.VersionControlSystem == Foundation.VersionControlSystem.SqliteNetwork;
            var busyMessage = isServerMode ? "Loading server version..." : "Loading committed version...";
            // The returned token is passed to the fetch and to both reads, so a user cancellation
            // surfaces as OperationCanceledException.
            var cancellationToken = BeginBusyOperation(busyMessage);

            try
            {
                // Write the version to compare against to a temp file
                var tempFilePath = Path.Combine(
                    Path.GetTempPath(),
                    "EldeTia",
                    "compare",
                    proxy.ProxiedObject.RelativeFileName!);

                // The temp path mirrors RelativeFileName under the system temp folder, so
                // comparing the same component twice reuses the same file.
                try
                {
                    if (isServerMode)
                    {
                        await currentSession.WriteLatestVersionControlEntry(relativePath, tempFilePath, cancellationToken);
                    }
                    else
                    {
                        // Compares against HEAD (last commit)
                        await currentSession.WriteVersionControlEntry("HEAD", relativePath, tempFilePath, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so it reaches the cancellation handler below
                    // instead of being reported as a file that is not committed.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure from the fetch is treated as the file being absent from
                    // the chosen source.
                    _logger.LogWarning(ex, "Could not get committed version - file may not be committed yet");
                    // The busy state is ended before the modal box opens, and the finally block
                    // ends it again afterwards.
                    EndBusyOperation();
                    var message = isServerMode
                        ? "The file does not exist on the server yet."
                        : "The file has not been committed to the local branch yet.";
                    await MessageBoxHelper
                        .GetInformationMessageBox("File Not Found", $"{message}\n\nFile: {proxy.ProxiedObject.FileName}")
                        .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
                    return;
                }

                // Check if files are truly different before opening diff viewer
                BusyMessage = "Comparing files...";
                var workspaceContent = await System.IO.File.ReadAllTextAsync(localFilePath, cancellationToken);
                var tempContent = await System.IO.File.ReadAllTextAsync(tempFilePath, cancellationToken);

                // This is an exact ordinal comparison, so differences in line endings or
                // whitespace alone still open the diff window.
                if (workspaceContent == tempContent)
                {
                    _logger.LogInformation("No differences found for: {RelativePath}", relativePath);
                    EndBusyOperation();
                    var compareLabel = isServerMode ? "server" : "last commit";
                    await MessageBoxHelper
                        .GetInformationMessageBox("No Differences", $"No differences found between your workspace file and the {compareLabel}.\n\nFile: {proxy.ProxiedObject.FileName}")
                        .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
                    // A temp file that cannot be deleted is left behind silently.
                    try { System.IO.File.Delete(tempFilePath); } catch { }
                    return;
                }

                // Create side-by-side diff viewer with file paths for saving
                var leftLabel = isServerMode ? "Server" : "HEAD";
                // The fetched text goes on the left and the workspace text on the right; only the
                // right side gets a file path.
                var viewModel = new SideBySideDiffViewModel(
                    tempContent,
                    workspaceContent,
                    $"{leftLabel}: {proxy.ProxiedObject.FileName}",
                    $"Workspace: {proxy.ProxiedObject.FileName}",
                    leftFilePath: null,
                    rightFilePath: localFilePath);

                _logger.LogInformation("Opening side-by-side comparison window");

                EndBusyOperation();
                var window = new SideBySideDiffWindow { DataContext = viewModel };
                // The temp file is deleted only after the modal diff window closes.
                await window.ShowDialog(WindowHelper.Instance.MainWindow!);

                _logger.LogInformation("Side-by-side comparison window closed");

                try { System.IO.File.Delete(tempFilePath); } catch { }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("CompareWithLocal cancelled by user");
            }
            finally
            {
                EndBusyOperation();
            }
        }
        catch (Exception ex)
        {
            // This handler catches failures that happen before the busy operation starts, such as
            // reading the workspace directory, as well as non-cancellation errors that escape the
            // inner block, and shows the exception message in an error dialog.
            EndBusyOperation();
            _logger.LogError(ex, "CompareWithLocalAsync - Exception occurred");
            await VersionControlErrorDialog.FromErrorMessage("Compare Failed", ex.Message)
                .ShowDialog(WindowHelper.Instance.MainWindow!);
        }
    }
}
