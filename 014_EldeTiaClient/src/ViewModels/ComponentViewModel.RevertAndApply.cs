/*
 * Handles two commands on the component list: reverting uncommitted changes and applying drafts.
 * The revert path checks for a valid version control session and keeps only selected rows with
 * revertable changes. It splits them into tracked and new/untracked groups and asks for
 * confirmation. During a busy operation it reverts tracked files through the session, deletes
 * new/untracked files under the workspace's "components" folder, then pushes refreshed metadata to
 * the basket service and refreshes the status filters. The apply path picks draft components from
 * the selection, or from the whole cache when nothing is selected, confirms, and hands them to
 * ApplyDraftsInternalAsync.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Extensions;
using EldeTia.Client.Services;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Models;
using EldeTia.Repository.Model;
using EldeTia.VersionControl.VersionControl;
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Binding;
using FluentResults;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Avalonia.ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase,
    ISelectionProvider,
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
    /// Reverts uncommitted changes for the selected tracked and/or new/untracked components.
    /// Tracked files are reverted through the version control session via RevertFileChanges;
    /// new/untracked files are deleted from disk.
    /// </summary>
    private async Task RevertChangesAsync()
    {
        _logger.LogInformation("RevertChangesAsync - Starting");
        try
        {
            // The null-conditional means a missing service yields null, and the property pattern
            // below treats null the same as a session whose IsValid is false.
            var session = _versionControlSessionService?.CurrentVersionControlSession;
            if (session is not { IsValid: true })
            {
                _logger.LogWarning("No valid version control session available");
                await MessageBoxHelper.GetWarningMessageBox("Version Control", "No valid version control session is configured. Please configure version control to use this feature.")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            var workspace = _workspaceService.RequireCurrent;
            // The project directory is the root under which the "components" folder is resolved
            // later for deletion and status checks.
            var basePath = workspace.ProjectDirectory.FullName;

            // Rows that are not DynamicProxy<SqlComponent> or fail HasRevertableChanges are
            // dropped. A null selection becomes an empty list, so the count check below covers it.
            var selectedItems = (ComponentSource?.RowSelection?.SelectedItems?
                .OfType<DynamicProxy<SqlComponent>>()
                .Where(HasRevertableChanges) ?? [])
                .ToList();

            // For example, selecting three rows with no changes leaves zero items, so the user
            // only sees an information box and nothing is touched.
            if (selectedItems.Count == 0)
            {
                _logger.LogWarning("No items with revertable changes selected");
                await MessageBoxHelper.GetInformationMessageBox("No Changes", "The selected items have no uncommitted changes to revert.")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            // Confirmation wording differs: new/untracked files are deleted, tracked files have changes reset
            var newUntracked = new List<DynamicProxy<SqlComponent>>();
            var tracked = new List<DynamicProxy<SqlComponent>>();
            // Each item goes into exactly one list, decided by IsNewUntracked, so the two counts
            // always add up to selectedItems.Count.
            foreach (var item in selectedItems)
            {
                if (IsNewUntracked(item))
                    newUntracked.Add(item);
                else
                    tracked.Add(item);
            }

            var confirmMessage = BuildRevertConfirmMessage(tracked, newUntracked);

            var view = ConfirmationDialog.Create(
                "Revert Changes",
                confirmMessage,
                "Revert",
                "This action cannot be undone.",
                ConfirmationType.Warning);

            // The file list is only attached when more than one file is affected.
            if (selectedItems.Count > 1)
            {
                var fileNames = selectedItems.Select(c => c.ProxiedObject.FileName);
                view.SetFileList(fileNames);
            }

            // Await modal dialog result
            await view.ShowDialog(WindowHelper.Instance.MainWindow);
            // Only a Result equal to false returns here.
            if (view.Result == false)
            {
                _logger.LogInformation("User cancelled revert operation");
                return;
            }

            // The returned token is what the revert and deletion steps observe, and the finally
            // block below pairs this call with EndBusyOperation.
            var cancellationToken = BeginBusyOperation($"Reverting {selectedItems.Count} file(s)...");
            try
            {
                string componentsBasePath = Path.Combine(basePath, "components");

                // Delegate revert of tracked files to the version control session.
                if (tracked.Count > 0)
                {
                    // All tracked files go to the session in one call, using their relative file
                    // names unchanged.
                    var paths = tracked.Select(c => c.ProxiedObject.RelativeFileName).ToArray();
                    BusyMessage = $"Reverting {paths.Length} tracked file(s)...";
                    _logger.LogInformation("Reverting {Count} tracked files via RevertFileChanges", paths.Length);
                    await session.RevertFileChanges(paths, cancellationToken);
                }

                // Delete new/untracked files from disk.
                if (newUntracked.Count > 0)
                {
                    BusyMessage = $"Deleting {newUntracked.Count} new file(s)...";
                    int deletedLocal = 0;
                    foreach (var item in newUntracked)
                    {
                        // Cancellation is checked between files without throwing. Files already
                        // deleted stay deleted, and the flow still continues to the status refresh
                        // and success message.
                        if (cancellationToken.IsCancellationRequested) break;
                        var filePath = Path.Combine(componentsBasePath, item.ProxiedObject.RelativeFileName);
                        // A failure on one file is logged and skipped so the rest are still
                        // attempted. A file that is already missing is neither deleted nor
                        // counted.
                        try
                        {
                            if (File.Exists(filePath))
                            {
                                File.Delete(filePath);
                                deletedLocal++;
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to delete new/untracked file {Path}", filePath);
                        }
                    }
                    // For example, with three new files where one is missing and one is locked,
                    // the log reads "Deleted 1/3".
                    _logger.LogInformation("Deleted {Deleted}/{Total} new/untracked file(s) from disk", deletedLocal, newUntracked.Count);
                }

                // Refresh the affected rows' version control status / file status / timestamp
                BusyMessage = "Updating status...";
                UpdateVersionControlStatus();
                // Keys are component Ids compared case-insensitively. The indexer assignment below
                // means a repeated Id keeps only its last entry instead of throwing.
                var metadataMap = new Dictionary<string, ComponentMetadataUpdate>(selectedItems.Count, StringComparer.OrdinalIgnoreCase);
                foreach (var item in selectedItems)
                {
                    var component = item.ProxiedObject;
                    var filePath = Path.Combine(componentsBasePath, component.RelativeFileName);
                    var fileExists = File.Exists(filePath);
                    // Every reverted item is marked Clean for version control. A deleted untracked
                    // file gets FileStatus "NotFound" and DateTime.MinValue as its timestamp.
                    metadataMap[component.Id] = new ComponentMetadataUpdate
                    {
                        VersionStatus = VersionControlFileStatus.Clean.ToString(),
                        FileStatus = fileExists ? "Clean" : "NotFound",
                        LastModified = fileExists ? new FileInfo(filePath).LastWriteTime : DateTime.MinValue
                    };
                }
                _basketService.NotifyComponentMetadataUpdated(metadataMap);

                // Refresh filters
                _versionStatusFilter?.Refresh();
                _workspaceStatusFilter?.Refresh();

                _logger.LogInformation("Revert complete: {Tracked} reverted, {New} deleted", tracked.Count, newUntracked.Count);

                // Because selectedItems is non-empty, both counts can never be zero. Tracked 0
                // with new 2 takes the first arm, tracked 3 with new 0 takes the second, and both
                // non-zero takes the third.
                var revertMessage = (tracked.Count == 0, newUntracked.Count) switch
                {
                    (true, _) => $"Successfully discarded {newUntracked.Count} new file(s).",
                    (_, 0) => $"Successfully reverted changes for {tracked.Count} file(s).",
                    _ => $"Reverted {tracked.Count} tracked file(s); discarded {newUntracked.Count} new file(s)."
                };

                await MessageBoxHelper.GetInformationMessageBox("Revert Complete", revertMessage)
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
            catch (OperationCanceledException)
            {
                // A cancellation that surfaces as OperationCanceledException, for example from the
                // session revert, ends here without a completion dialog.
                _logger.LogInformation("Revert cancelled by user");
            }
            finally
            {
                EndBusyOperation();
            }
        }
        catch (Exception ex)
        {
            EndBusyOperation();
            // Errors from any earlier step, including those before the busy operation began, reach
            // this handler and are shown with the exception message in the version control error
            // dialog.
            _logger.LogError(ex, "RevertChangesAsync - Exception occurred");
            await VersionControlErrorDialog.FromErrorMessage("Revert Failed", ex.Message)
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
    }

    /// <summary>
    /// Applies draft changes for the selected components, or for all components with drafts when nothing is selected
    /// </summary>
    private async Task ApplyDraftChangesAsync()
    {
        // Drafts are found across the entire cache by reading the "HasDraft" property of each
        // proxy, not just among visible or selected rows.
        var draftComponents = _sourceCache.Items
            .Where(c => c.GetProperty<bool>("HasDraft"))
            .ToList();

        // Apply only to selected components that have drafts
        var selectedItems = ComponentSource?.RowSelection?.SelectedItems?
            .OfType<DynamicProxy<SqlComponent>>()
            .ToList() ?? [];

        // A non-empty selection never falls back to all drafts. For example, selecting two rows
        // without drafts yields zero and the "No Changes" box, while selecting none uses every
        // draft in the cache.
        var newComponents = selectedItems.Count > 0
            ? selectedItems.Where(c => c.GetProperty<bool>("HasDraft")).ToList()
            : draftComponents;

        if (newComponents.Count == 0)
        {
            await MessageBoxHelper.GetInfoMessageBox("No Changes", "No draft changes available to apply.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        var result = await MessageBoxHelper.GetConfirmationMessageBox("Apply Changes",
            $"This will apply {newComponents.Count} draft change(s) to the workspace.\n\nContinue?")
            .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        // Only the literal "Yes" result proceeds; any other button or closing the box aborts.
        if (result != "Yes") return;

        // The confirmed list is passed as-is, so the applied set matches the count shown in the
        // confirmation.
        await ApplyDraftsInternalAsync(newComponents);
    }

}
