/*
 * Deletes the selected SQL components from disk and from the grid, discards the draft changes of
 * selected rows, and runs the selected components' scripts against a database session. All three
 * read the grid's current row selection from ComponentSource. Deletion happens in stages. It fills
 * the confirmation properties and waits for an answer. It then deletes files on a background task
 * while file watching is paused for bulk deletes, and updates the repository. Finally it removes
 * the rows from _sourceCache, cleans up the basket, resets the selection count and reports any
 * per-file failures.
 */
using Splat;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Reactive;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using EldeTia.Client.Contracts.Interfaces;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Utils;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Database;
using EldeTia.Foundation;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.VersionControl;
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Binding;
using ReactiveUI;
using Avalonia.ReactiveUI;
using System.Reactive.Linq;
using FluentResults;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using MsBox.Avalonia.Dto;
using System.Text.Json;
using System;
using System.Threading.Tasks;
using System.Reflection;
using EldeTia.VersionControl.VersionControl;
using ReactiveUI.Validation.Helpers;
using SkiaSharp;
using Avalonia.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ConstrainedExecution;
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Layout;
using Avalonia.Controls.ApplicationLifetimes;
using AvaloniaEdit.Utils;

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
    private async Task DeleteComponentAsync()
    {
        // In basket mode the delete action only removes the selected rows from the basket, and
        // nothing on disk or in the repository is touched.
        if (IsBasketMode)
        {
            RemoveSelectedFromBasket();
            return;
        }

        try
        {
            // A null anywhere in the chain yields an empty list, so a missing source or selection
            // ends at the next check; rows that are not DynamicProxy<SqlComponent> are dropped
            // here.
            var selectedItems = ComponentSource?.RowSelection?.SelectedItems?.OfType<DynamicProxy<SqlComponent>>().ToList() ?? [];

            if (selectedItems.Count == 0)
            {
                return;
            }

            // A row counts as under version control when its VersionStatus is non-empty and is
            // neither Ignored nor NotVersioned, so an empty status counts as untracked.
            Func<DynamicProxy<SqlComponent>, bool> isManaged = item =>
            {
                var status = item.GetProperty<string>("VersionStatus");
                return !string.IsNullOrEmpty(status) && status != VersionControlFileStatus.Ignored.ToString() && status != VersionControlFileStatus.NotVersioned.ToString();
            };
            var allManaged = selectedItems.All(isManaged);
            // anyManaged can only be true for a mixed selection. For example, rows with statuses
            // Modified, NotVersioned and empty give allManaged false and anyManaged true, which
            // picks the middle warning below.
            var anyManaged = !allManaged && selectedItems.Any(isManaged);

            // The confirmation is shown through view-model properties rather than a message box,
            // and the lines below fill in its text.
            IsDeleteConfirmationVisible = true;
            DeleteConfirmationMessage = selectedItems.Count == 1
                ? $"Are you sure you want to delete '{selectedItems[0].ProxiedObject.FileName}'?"
                : $"Are you sure you want to delete {selectedItems.Count} component(s)?";

            if (allManaged)
                DeleteConfirmationWarning = "Files can be recovered from version control if needed.";
            else if (anyManaged)
                DeleteConfirmationWarning = "Some files are under version control and can be recovered. Untracked files cannot be recovered.";
            else
                DeleteConfirmationWarning = "This action cannot be undone.";

            // A single item is already named in the message, so the file list is only built for
            // two or more items.
            if (selectedItems.Count > 1)
            {
                // The file list is capped at DeleteConfirmationFileListLimit entries. For example, with a cap
                // of 10 and 13 selected items, ten names are shown plus "... and 3 more".
                var fileList = selectedItems.Take(DeleteConfirmationFileListLimit).Select(x => x.ProxiedObject.FileName).ToList();

                if (selectedItems.Count > DeleteConfirmationFileListLimit)
                {
                    fileList.Add($"... and {selectedItems.Count - DeleteConfirmationFileListLimit} more");
                }

                DeleteConfirmationFileList = fileList;
                DeleteConfirmationShowFileList = true;
            }
            else
            {
                DeleteConfirmationFileList = null;
                DeleteConfirmationShowFileList = false;
            }

            // A new completion source is created per request, and the method suspends until its
            // result is set. A false result returns before any file, busy state or file watcher is
            // touched.
            _deleteConfirmationTcs = new TaskCompletionSource<bool>();
            var confirmed = await _deleteConfirmationTcs.Task;

            if (!confirmed)
                return;

            _logger.LogInformation("Deleting {Count} component(s)", selectedItems.Count);
            // ct comes from the busy operation and is checked between items, so a cancellation
            // takes effect after the current file.
            var ct = BeginBusyOperation($"Deleting {selectedItems.Count:N0} component(s)...");

            var componentsBasePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");
            // Each component's draft and sync metadata files sit in this directory, named by
            // component id with .sql and .json extensions.
            var draftDirectory = GetDraftDirectory();

            var isBulkOperation = selectedItems.Count > 1;
            if (isBulkOperation)
            {
                // File watching is paused only for multi-item deletes, and the finally block
                // resumes it even if the file or repository step throws.
                SuppressFileWatching();
            }

            var deletedComponents = new List<DynamicProxy<SqlComponent>>();
            var deletedSqlComponents = new List<SqlComponent>();
            var failedDeletions = new List<(string FileName, string Error)>();

            try
            {
                // Because ct is passed to Task.Run, a token that is already cancelled before the
                // task starts makes this await throw, and the outer catch turns that into an error
                // message.
                await Task.Run(() =>
                {
                    using var deleteCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

                    foreach (var item in selectedItems)
                    {
                        // Items already deleted stay deleted when cancellation is seen, and the
                        // remaining items are skipped.
                        if (deleteCts.Token.IsCancellationRequested)
                            break;

                        var compId = item.ProxiedObject.Id;
                        var category = item.ProxiedObject.Category;
                        var fileName = item.ProxiedObject.FileName;
                        var fullPath = Path.Combine(componentsBasePath, item.ProxiedObject.RelativeFileName);

                        try
                        {
                            // Collected so they are removed from the workspace store together after the loop.
                            deletedSqlComponents.Add(item.ProxiedObject);

                            // Draft and metadata files are only removed when the component file
                            // existed. A missing main file is just logged, and the item still
                            // counts as deleted.
                            if (File.Exists(fullPath))
                            {
                                _logger.LogInformation("Deleting file: {FilePath}", fullPath);
                                File.Delete(fullPath);

                                var draftPath = Path.Combine(draftDirectory, $"{compId}.sql");
                                if (File.Exists(draftPath))
                                {
                                    _logger.LogInformation("Deleting draft file: {DraftPath}", draftPath);
                                    File.Delete(draftPath);
                                }

                                var metaPath = Path.Combine(draftDirectory, $"{compId}.json");
                                if (File.Exists(metaPath))
                                {
                                    _logger.LogInformation("Deleting sync metadata file: {MetaPath}", metaPath);
                                    File.Delete(metaPath);
                                }
                            }
                            else
                            {
                                _logger.LogWarning("File not found on disk: {FilePath}", fullPath);
                            }

                            // This line is reached only when no delete call threw. A failing item
                            // goes to failedDeletions instead and keeps its row in the grid.
                            deletedComponents.Add(item);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Failed to delete component {ComponentId} - {FileName}", compId, fileName);
                            failedDeletions.Add((fileName, ex.Message));
                        }
                    }
                }, ct);

                // Cancellation is only logged here, and the partial result still goes on to the
                // repository and grid updates.
                if (ct.IsCancellationRequested)
                {
                    _logger.LogInformation("Delete operation was cancelled after {Count} file(s)", deletedComponents.Count);
                }

                // The repository is updated in one call on a background task, after all file work
                // has finished.
                if (deletedSqlComponents.Count > 0)
                {
                    BusyMessage = "Updating repository...";

                    await Task.Run(() =>
                    {
                        _repositoryService.DeleteComponents(deletedSqlComponents);
                    });
                }
            }
            finally
            {
                if (isBulkOperation) ResumeFileWatching();
            }

            // --- Update ViewModel ---
            if (deletedComponents.Count > 0)
            {
                BusyMessage = $"Removing {deletedComponents.Count:N0} rows...";

                // Clearing first leaves no selected rows that point at items about to be removed
                // from the cache.
                ComponentSource?.RowSelection?.Clear();

                var idsToRemove = deletedComponents.Select(c => c.ProxiedObject.Id).ToList();

                // The threshold is LargeDeleteRowCount rows. For large deletes,
                // the grid is pointed at an empty source while the cache keys are removed, and the
                // saved source is restored afterwards. This way the grid is not updated row by
                // row. With fewer rows the keys are removed directly.
                if (deletedComponents.Count > LargeDeleteRowCount)
                {
                    var savedSource = ComponentSource;
                    var emptyList = new ReadOnlyObservableCollection<DynamicProxy<SqlComponent>>(
                        new ObservableCollection<DynamicProxy<SqlComponent>>());
                    ComponentSource = new FlatTreeDataGridSource<DynamicProxy<SqlComponent>>(emptyList);
                    this.RaisePropertyChanged(nameof(ComponentSource));
                    _sourceCache.RemoveKeys(idsToRemove);

                    // Raising the change again rebinds the grid to the saved source, which by now
                    // lacks the removed keys; if nothing was saved, the empty source stays.
                    if (savedSource != null) ComponentSource = savedSource;
                    this.RaisePropertyChanged(nameof(ComponentSource));
                }
                else
                {
                    _sourceCache.RemoveKeys(idsToRemove);
                }
                _logger.LogInformation("Successfully deleted {Count} component(s)", deletedComponents.Count);

                // Basket membership is read from each deleted row, and the basket is saved once
                // after all removals rather than once per item.
                var basketComponents = deletedComponents.Where(c => c.GetProperty<bool>("IsInBasket")).ToList();
                if (basketComponents.Count > 0)
                {
                    foreach (var c in basketComponents)
                    {
                        _basketService.RemoveComponent(c.ProxiedObject.Category, c.ProxiedObject.FileName);
                    }

                    _basketService.SaveBasket();

                    _logger.LogInformation("Removed {Count} deleted component(s) from basket", basketComponents.Count);
                }
            }

            // Busy state is cleared here on the success path; a cancelled confirmation returns
            // earlier, before the busy state was set.
            IsBusy = false;

            // The selection count is reset to zero against the rows that remain in
            // _componentSource.
            _selectionStateService.UpdateSelection(0, _componentSource.Count);

            if (failedDeletions.Count > 0)
            {
                // Each failure gets its own bullet line, for example "• a.sql: Access denied"
                // followed by "• b.sql: …".
                var errorDetails = string.Join("\n", failedDeletions.Select(f => $"• {f.FileName}: {f.Error}"));
                DeleteErrorMessage = $"The following files could not be deleted:\n\n{errorDetails}";
                IsDeleteErrorVisible = true;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from building the confirmation, from the repository update or from the
            // grid update all end here and are shown through the same error properties as per-file
            // failures.
            IsBusy = false;
            _logger.LogError(ex, "Error during delete operation");
            DeleteErrorMessage = $"An error occurred while deleting:\n\n{ex.Message}";
            IsDeleteErrorVisible = true;
        }
    }

    private async Task DiscardSelectedChangesAsync()
    {
        var selectedItems = ComponentSource?.RowSelection?.SelectedItems?.OfType<DynamicProxy<SqlComponent>>().ToList()
                            ?? [];

        // Only rows with HasDraft set are candidates, and other rows in the selection are skipped.
        var itemsWithDrafts = selectedItems.Where(c => c.GetProperty<bool>("HasDraft")).ToList();

        if (itemsWithDrafts.Count == 0)
        {
            // An info box is shown instead of the confirmation when no selected row has a draft.
            await MessageBoxHelper.GetInfoMessageBox("No Changes", "No draft changes in selection to discard.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        var result = await MessageBoxHelper.GetConfirmationMessageBox(
                "Discard Selected Changes",
                $"This will discard {itemsWithDrafts.Count} draft change(s). This action cannot be undone.\n\nContinue?")
            .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);

        // Any result other than the exact string "Yes" cancels without changes.
        if (result != "Yes")
            return;

        // Only the rows with drafts are passed on, together with the same title string that the
        // confirmation used.
        await DiscardDraftsInternalAsync(itemsWithDrafts, "Discard Selected Changes");
    }

    private async Task ExecuteScriptsWithSessionAsync(CommitMode commitMode, IDatabaseSession session)
    {
        try
        {
            // Unlike the delete path, the selection is not filtered by type here; rows that are
            // not components are skipped inside the loop.
            var selectedItems = ComponentSource?.RowSelection?.SelectedItems.ToList() ?? [];
            if (selectedItems.Count == 0)
            {
                _databaseLogger.LogWarning("No items selected");
                return;
            }

            var scriptPaths = new List<string>();
            // Script paths are built as in the delete path: the project's components folder
            // combined with each component's relative file name.
            var componentsBasePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");

            foreach (var item in selectedItems)
            {
                if (item is not DynamicProxy<SqlComponent> component)
                {
                    continue;
                }

                var sqlComponent = component.ProxiedObject;
                var scriptPath = Path.Combine(componentsBasePath, sqlComponent.RelativeFileName);

                // Missing files are logged and skipped, so only scripts present on disk run, and
                // if none remain the user gets a warning.
                if (File.Exists(scriptPath))
                {
                    scriptPaths.Add(scriptPath);
                }
                else
                {
                    _databaseLogger.LogWarning("Script file not found: {FilePath}", scriptPath);
                }
            }

            if (scriptPaths.Count == 0)
            {
                await MessageBoxHelper.GetWarningMessageBox("No Scripts", "No script files found. Please ensure the scripts exist on disk.")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            _databaseLogger.LogInformation("Executing {Count} script(s) with {CommitMode} mode on {Connection}",
                scriptPaths.Count, commitMode, session.ConnectionName);

            // A new deployment log view model is created and opened as a tab through the event
            // aggregator before the scripts start.
            var deploymentLogViewModel = _viewModelFactory.CreateViewModel<DeploymentLogViewModel>();
            _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(deploymentLogViewModel));
            // The call is not awaited, so this method logs and returns while the scripts run
            // inside the deployment log tab.
            deploymentLogViewModel.RunScriptsAsync(scriptPaths, commitMode, session);

            _databaseLogger.LogInformation("Script execution started");
        }
        catch (Exception ex)
        {
            // The exception is logged to the database logger and also shown to the user in an
            // error box.
            _databaseLogger.LogError(ex, "ExecuteScriptsWithSessionAsync - Exception occurred");
            await MessageBoxHelper.GetErrorMessageBox(
                    "Error",
                    $"An error occurred while executing scripts:\n\n{ex.Message}")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
    }
}
