/*
 * Opens version-control views for the first component selected in the component tree: a diff tab
 * showing its uncommitted changes, or a modal history window. Both methods read the current
 * session from the session service and stop with a warning box when it is missing or invalid. They
 * then map the selected DynamicProxy<SqlComponent> to a path under the workspace's "components"
 * folder. The diff path runs the session's Diff inside a busy operation and publishes an
 * OpenTabViewModelEvent with the result. The history path builds a view model from the factory,
 * initializes it and shows it as a dialog over the main window. Failures are logged and reported
 * in an error box rather than rethrown.
 */
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Converters;
using EldeTia.Client.Events;
using EldeTia.Client.Extensions;
using EldeTia.Client.Services;
using EldeTia.Client.Utils;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Models;
using EldeTia.Database.Services;
using EldeTia.Repository.Model;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System.Data.Common;
using EldeTia.Client.Views;
using System.Reflection;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase, ISelectionProvider,
    IHandle<DatabaseConnectionEvent>,
    IHandle<TemplateSavedEvent>,
    IHandle<VersionControlEvent>,
    IHandle<ActivitySessionChangedEvent>,
    IHandle<ComponentDraftChangedEvent>,
    IHandle<WorkspaceFileChangedEvent>,
    IHandle<ComponentsClonedEvent>,
    IHandle<ComponentsDiscardedEvent>
{
    /// <summary>
    /// The result opens as a new tab, not a dialog. Diff receives the absolute workspace path; the
    /// forward-slash relative path is only logged.
    /// </summary>
    public async Task ShowVersionControlDiffAsync()
    {
        _logger.LogInformation("ShowVersionControlDiffAsync - Starting");

        var session = _versionControlSessionService?.CurrentVersionControlSession;
        _logger.LogInformation("Version control session type: {SessionType}, IsValid: {IsValid}",
            session?.GetType().Name ?? "null",
            session?.IsValid ?? false);

        // A missing session and an invalid session get separate messages here, while the history
        // method reports both with one message.
        if (session == null)
        {
            _logger.LogWarning("No version control session available");
            await MessageBoxHelper.GetWarningMessageBox("Version Control",
                    "No version control session is configured. Please configure version control to use this feature.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        if (!session.IsValid)
        {
            _logger.LogWarning("Version control session is not valid");
            await MessageBoxHelper.GetWarningMessageBox("Version Control",
                    "The version control session is not valid. Please check your configuration.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        try
        {
            // The null-conditional chain falls back to an empty list, so an absent tree source or
            // selection counts as nothing selected and the method returns without showing any
            // message box.
            var selectedItems = ComponentSource?.RowSelection?.SelectedItems?.ToList() ?? [];
            _logger.LogInformation("Selected items count: {Count}", selectedItems.Count);

            if (selectedItems.Count == 0)
            {
                _logger.LogWarning("No items selected");
                return;
            }

            // With several rows selected, only the first is diffed. A selection that is not a
            // component proxy ends the method after logging.
            var selectedItem = selectedItems[0];
            if (selectedItem is not DynamicProxy<SqlComponent> component)
            {
                _logger.LogWarning("Selected item is not a DynamicProxy<SqlComponent>");
                return;
            }

            _logger.LogInformation("Processing component: {ComponentName}", component.ProxiedObject.FileName);

            // An empty project directory name also ends the method without telling the user.
            if (string.IsNullOrEmpty(_workspaceService.RequireCurrent.ProjectDirectory.FullName))
            {
                _logger.LogWarning("Workspace directory is null or empty");
                return;
            }

            // Use Path.Combine but ensure forward slashes for Git pathspecs
            var relativePath = Path.Combine("components",	component.ProxiedObject.RelativeFileName).Replace("\\", "/");
            // For example, RelativeFileName "a/b.sql" under project "/p" gives relativePath
            // "components/a/b.sql" and workspaceFilePath "/p/components/a/b.sql". The Replace only
            // matters where Path.Combine inserts backslashes.
            var workspaceFilePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components", component.ProxiedObject.RelativeFileName);

            _logger.LogInformation("Relative path: {RelativePath}", relativePath);
            _logger.LogInformation("Workspace file path: {WorkspaceFilePath}", workspaceFilePath);

            // Check if the file exists
            if (!File.Exists(workspaceFilePath))
            {
                _logger.LogWarning("Cannot show diff - file does not exist in workspace: {FilePath}", workspaceFilePath);
                await MessageBoxHelper.GetWarningMessageBox("File Not Found",
                        $"The file does not exist in the workspace:\n\n{workspaceFilePath.Replace('\\', '/')}")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            _logger.LogInformation("Getting diff for: {RelativePath}", relativePath);

            string diff;
            // The busy operation supplies the token that lets the user cancel Diff. The finally
            // block clears the busy state whether Diff succeeds, is cancelled or throws, so no
            // message box below appears while the view is still busy.
            var cancellationToken = BeginBusyOperation("Loading diff...");
            try
            {
                diff = await session.Diff(workspaceFilePath, true, cancellationToken: cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends quietly, with no message box and no tab.
                _logger.LogInformation("ShowVersionControlDiff cancelled by user");
                return;
            }
            finally
            {
                EndBusyOperation();
            }

            _logger.LogInformation("Diff content length: {Length}", diff?.Length ?? 0);

            // Whitespace-only output is treated the same as no diff. The status shown comes from
            // the proxy's dynamic "VersionStatus" property, or "Unknown" when that property is
            // null.
            if (string.IsNullOrWhiteSpace(diff))
            {
                _logger.LogInformation("No differences found for: {RelativePath}", relativePath);
                var statusText = component.GetProperty<string>("VersionStatus") ?? "Unknown";
                await MessageBoxHelper.GetInformationMessageBox("No Changes",
                        $"No uncommitted changes found for this file.\n\nFile: {component.ProxiedObject.FileName}\nVersion Status: {statusText}")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            // The tab name is the component's file name plus ".diff", for example "orders.sql"
            // becomes "orders.sql.diff".
            var diffName = $"{component.ProxiedObject.FileName}.diff";
            _logger.LogInformation("Creating VersionControlDiffViewModel with name: {DiffName}", diffName);

            var diffViewModel = new VersionControlDiffViewModel(diff, diffName);
            _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(diffViewModel));

            _logger.LogInformation("Successfully published OpenTabViewModelEvent");
        }
        catch (Exception ex)
        {
            EndBusyOperation();
            // Any other failure, including one thrown while showing a message box or publishing
            // the event, lands here and is shown to the user.
            _logger.LogError(ex, "ShowVersionControlDiffAsync - Exception occurred");
            await MessageBoxHelper.GetErrorMessageBox("Error",
                    $"An error occurred while getting the diff:\n\n{ex.Message}")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
    }

    /// <summary>
    /// Unlike the diff method, this path has no workspace-directory or file-existence check, so
    /// history can be requested for a component whose file is no longer on disk.
    /// </summary>
    public async Task ShowVersionControlHistoryAsync()
    {
        _logger.LogInformation("ShowVersionControlHistoryAsync - Starting");

        var session = _versionControlSessionService?.CurrentVersionControlSession;
        if (session == null || !session.IsValid)
        {
            _logger.LogWarning("No valid version control session available");
            await MessageBoxHelper.GetWarningMessageBox("Version Control",
                    "No valid version control session is configured. Please configure Git to use this feature.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        try
        {
            var selectedItems = ComponentSource?.RowSelection?.SelectedItems?.ToList() ?? [];

            if (selectedItems.Count == 0)
            {
                _logger.LogWarning("No items selected");
                return;
            }

            var selectedItem = selectedItems[0];
            if (selectedItem is not DynamicProxy<SqlComponent> component)
            {
                _logger.LogWarning("Selected item is not a DynamicProxy<SqlComponent>");
                return;
            }

            _logger.LogInformation("Showing history for component: {ComponentName}", component.ProxiedObject.FileName);

            // Use Path.Combine but ensure forward slashes for Git pathspecs
            var relativePath = Path.Combine("components",	component.ProxiedObject.RelativeFileName).Replace("\\", "/");

            // Create and show the history window
            var historyViewModel = _viewModelFactory.CreateVersionControlHistoryViewModel(relativePath);

            var historyWindow = new VersionControlHistoryView
            {
                DataContext = historyViewModel
            };

            // Initialize is awaited before the window opens, so its data is loaded first.
            // ShowDialog completes only when the modal window closes, and only then is the closing
            // message logged.
            await historyViewModel.Initialize();
            await historyWindow.ShowDialog(WindowHelper.Instance.MainWindow);

            _logger.LogInformation("Version control history dialog closed for: {RelativePath}", relativePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ShowVersionControlHistoryAsync - Exception occurred");
            await MessageBoxHelper.GetErrorMessageBox("Error",
                    $"An error occurred while showing version history:\n\n{ex.Message}")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
    }
}
