/*
 * Gives the component browser two row actions: comparing the first selected component file with
 * its copy on the upstream Git branch, and copying the selected rows to the clipboard as
 * tab-separated text. The compare path checks the Git session and branch tracking, then builds the
 * workspace path. It then starts a cancellable busy operation, fetches, and writes the upstream
 * version to a temp file. Finally it compares the two texts and shows either a message or a modal
 * side-by-side diff. EndBusyOperation is called before each dialog so the spinner is gone while
 * the dialog is open, and again in finally blocks, so it runs more than once on some paths. The
 * copy path writes one header line plus one line per component, using Clean so no field can break
 * the tab/newline layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Selection;
using Avalonia.Platform.Storage;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Utils;
using EldeTia.Common.Interfaces;
using EldeTia.Git;
using EldeTia.Repository.Model;
using EldeTia.VersionControl;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System.Linq.Expressions;
using System.Reactive;
using System.Text;
using System.Text.Json.Nodes;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// ViewModel for database component browser tab (tables, views, functions, procedures, triggers).
/// </summary>
public partial class ComponentViewModel : TabControlViewModelBase, ISelectionProvider, IHandle<DatabaseConnectionEvent>, IHandle<TemplateSavedEvent>, IHandle<VersionControlEvent>, IHandle<ActivitySessionChangedEvent>, IHandle<ComponentDraftChangedEvent>, IHandle<WorkspaceFileChangedEvent>, IHandle<ComponentsClonedEvent>, IHandle<ComponentsDiscardedEvent>
{
    /// <summary>
    /// Compares the selected local component file with the remote version.
    /// </summary>
    public async Task CompareWithRemoteAsync()
    {
        _logger.LogInformation("CompareWithRemoteAsync - Starting");

        var session = _versionControlSessionService?.CurrentVersionControlSession;
        // A null service or session fails this type pattern too, so a missing session gets the
        // same warning as an invalid one.
        if (session is not GitVersionControlSession gitSession || !gitSession.IsValid)
        {
            _logger.LogWarning("No valid Git session available");
            await MessageBoxHelper.GetWarningMessageBox(
                "Version Control",
                "No valid Git session is configured. Please configure Git to use this feature."
            ).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        // The upstream revision "@{u}" used below only resolves when the branch tracks a remote,
        // so this is checked before any fetch is attempted.
        if (!gitSession.IsTrackingBranch)
        {
            _logger.LogWarning("Branch is not tracking a remote");
            await MessageBoxHelper.GetWarningMessageBox(
                "No Remote Branch",
                "This branch is not tracking a remote branch.\n\nPlease push the branch or set up tracking to use this feature."
            ).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        try
        {
            // Get selected item from tree datagrid
            var selectedItems = ComponentSource?.RowSelection?.SelectedItems.ToList()
                                ?? new List<DynamicProxy<SqlComponent>>();

            if (selectedItems.Count == 0)
            {
                _logger.LogWarning("No items selected");
                return;
            }

            // Only the first selected row is compared; any further selections are ignored.
            var item = selectedItems[0];
            if (item is not DynamicProxy<SqlComponent> proxy)
            {
                _logger.LogWarning("Selected item is not a DynamicProxy<SqlComponent>");
                return;
            }

            _logger.LogInformation("Comparing with remote for component: {ComponentName}", proxy.ProxiedObject.FileName);

            if (string.IsNullOrEmpty(_workspaceService.RequireCurrent.ProjectDirectory.FullName))
            {
                _logger.LogWarning("Workspace directory is null or empty");
                return;
            }

            // Local version control paths are repository-root-relative with '/' separators.
            var relativePath = Path.Combine("components", proxy.ProxiedObject.RelativeFileName).Replace("\\", "/");
            var localFilePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components", proxy.ProxiedObject.RelativeFileName);

            if (!File.Exists(localFilePath))
            {
                _logger.LogWarning("File does not exist in workspace: {FilePath}", localFilePath);
                await MessageBoxHelper.GetWarningMessageBox(
                    "File Not Found",
                    $"The file does not exist in the workspace:\n\n{localFilePath.Replace('\\', '/')}"
                ).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            // Busy-screen: show spinner and Cancel button while fetching remote
            var cancellationToken = BeginBusyOperation("Fetching from remote...");
            // The temp path mirrors the component's relative path under a per-app folder, so files
            // with the same name in different subfolders do not overwrite each other.
            var tempFilePath = Path.Combine(Path.GetTempPath(), "EldeTia", "remote", proxy.ProxiedObject.RelativeFileName);

            try
            {
                _logger.LogInformation("Fetching from remote...");
                // Fetching first makes "@{u}" reflect the current remote state rather than
                // whatever was last fetched.
                await gitSession.Fetch(cancellationToken);
                BusyMessage = "Loading remote version...";

                try
                {
                    await gitSession.WriteVersionControlEntry("@{u}", relativePath, tempFilePath, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Rethrowing lets cancellation reach the outer handler below as a quiet cancel
                    // instead of being reported as a missing remote file.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not get remote version - file may not exist on remote");
                    // Any other failure to read the remote entry is treated as the file not
                    // existing upstream.
                    EndBusyOperation();
                    await MessageBoxHelper.GetInformationMessageBox(
                        "File Not Found on Remote",
                        $"The file does not exist on the remote branch or has not been pushed yet.\n\nFile: {proxy.ProxiedObject.FileName}"
                    ).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                    return;
                }

                BusyMessage = "Comparing files...";
                // Equality is an exact string comparison, so differences in line endings or
                // trailing whitespace alone still open the diff window.
                var localContent = await File.ReadAllTextAsync(localFilePath, cancellationToken);
                var remoteContent = await File.ReadAllTextAsync(tempFilePath, cancellationToken);

                if (localContent == remoteContent)
                {
                    _logger.LogInformation("No differences found between local and remote for: {RelativePath}", relativePath);
                    EndBusyOperation();
                    await MessageBoxHelper.GetInformationMessageBox(
                        "No Differences",
                        $"No differences found between your local file and the remote branch.\n\nFile: {proxy.ProxiedObject.FileName}"
                    ).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                    // Cleanup is best effort: a failed delete is only logged at debug level and
                    // does not affect the result.
                    try { File.Delete(tempFilePath); } catch (Exception deleteError) { _logger.LogDebug(deleteError, "Best-effort cleanup failed for remote temp file: {Path}", tempFilePath); }
                    return;
                }

                // Open side-by-side diff window (remote <-> local) with local editable
                var diffVm = new SideBySideDiffViewModel(
                    remoteContent,
                    localContent,
                    $"Remote: {proxy.ProxiedObject.FileName}",
                    $"Workspace: {proxy.ProxiedObject.FileName}",
                    null,
                    localFilePath);

                _logger.LogInformation("Opening side-by-side comparison window");
                EndBusyOperation();
                var window = new Views.SideBySideDiffWindow { DataContext = diffVm };
                // The call waits until the modal diff window is closed, so the temp file below is
                // deleted only afterwards, with any delete error ignored.
                await window.ShowDialog(WindowHelper.Instance.MainWindow);
                _logger.LogInformation("Side-by-side comparison window closed");

                try { File.Delete(tempFilePath); } catch { }
            }
            catch (OperationCanceledException)
            {
                // Cancellation only logs; no dialog is shown because the user asked for it.
                _logger.LogInformation("CompareWithRemote cancelled by user");
            }
            finally
            {
                EndBusyOperation();
            }
        }
        catch (Exception exception)
        {
            // Reached by non-cancellation errors from the steps above, including fetch, file reads
            // and the diff window. Ending the busy state again here is needed because errors
            // raised before BeginBusyOperation never ran the inner finally.
            EndBusyOperation();
            _logger.LogError(exception, "CompareWithRemoteAsync - Exception occurred");
            await Views.VersionControlErrorDialog
                .FromErrorMessage("Compare with Remote Failed", exception.Message)
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
    }

    /// <summary>
    /// Copies the selected rows (metadata plus status columns) to the clipboard as tab-separated text.
    /// </summary>
    public async Task CopySelectedRowsAsync()
    {
        try
        {
            // OfType drops any selected row that is not a component proxy, so only component rows
            // are copied.
            var selectedItems = ComponentSource?.RowSelection?.SelectedItems.OfType<DynamicProxy<SqlComponent>>().ToList()
                                ?? new List<DynamicProxy<SqlComponent>>();
            if (selectedItems.Count == 0)
            {
                return;
            }

            var sb = new StringBuilder();
            // The header has nine columns, matching the nine fields appended per row below; both
            // must change together.
            sb.Append("Category").Append('\t').Append("Name").Append('\t').Append("File").Append('\t')
              .Append("Modified").Append('\t').Append("Extracted").Append('\t').Append("Extracted From").Append('\t')
              .Append("Workspace").Append('\t').Append("Database").Append('\t').Append("Versioned").Append('\n');

            foreach (var item in selectedItems)
            {
                var c = item.ProxiedObject;
                // LastModified and the status columns come from the proxy's dynamic properties
                // rather than from the component itself; a default DateTime is written as an empty
                // cell.
                var lastModified = item.GetProperty<DateTime>("LastModified");
                var extracted = c.ExtractedDate;
                var fileStatus = item.GetProperty<string>("FileStatus") ?? string.Empty;
                var databaseStatus = item.GetProperty<string>("DatabaseStatus") ?? string.Empty;
                var versionStatus = item.GetProperty<string>("VersionStatus") ?? string.Empty;

                // Every free-text field goes through Clean, so a Name of "Get\tOrders" is written
                // as "Get Orders" and does not shift later columns.
                sb.Append(Clean(c.Category)).Append('\t')
                  .Append(Clean(c.Name)).Append('\t')
                  .Append(Clean(c.FileName)).Append('\t')
                  .Append(lastModified == default ? string.Empty : lastModified.ToString("yyyy-MM-dd HH:mm:ss")).Append('\t')
                  .Append(extracted.HasValue ? extracted.Value.ToString("yyyy-MM-dd HH:mm:ss") : string.Empty).Append('\t')
                  .Append(Clean(c.ExtractedFrom)).Append('\t')
                  .Append(Clean(fileStatus)).Append('\t')
                  .Append(Clean(databaseStatus)).Append('\t')
                  .Append(Clean(versionStatus)).Append('\n');
            }

            // The clipboard is taken from the desktop main window. Under any other application
            // lifetime it is null and the copy silently does nothing.
            var clipboard = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(sb.ToString());
            }
        }
        catch (Exception exception)
        {
            // Failures are only logged; the user gets no message.
            _logger.LogError(exception, "Failed to copy selected rows to clipboard");
        }
    }

    /// <summary>
    /// Null becomes an empty string, and each tab, CR or LF is replaced by one space, so "a\r\nb"
    /// becomes "a  b" with its length unchanged.
    /// </summary>
    private static string Clean(string? value) => (value ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
}
