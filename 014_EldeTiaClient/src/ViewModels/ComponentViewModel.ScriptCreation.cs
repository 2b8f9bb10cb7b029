/*
 * Turns the selected SQL component rows into scripts, either pulling them from the database into
 * the workspace or generating drop scripts, and discards draft changes for selected components.
 * Script creation needs a current database session and waits briefly for pending template reloads.
 * It then runs one of two paths. With several components, they are extracted in parallel into a
 * shared bag, and the results are applied in one step afterwards while file watching is
 * suppressed. With a single component, the standard extraction path is used. A progress dialog
 * tracks one task per component and supplies the cancellation token used by the work.
 */
using System.Diagnostics;
using System.Reactive;
using System.Threading;
using Avalonia.Controls.Models.TreeDataGrid;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using EldeTia.Client.Services;
using EldeTia.Client.Events;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Utils;
using EldeTia.VersionControl;
using Avalonia.Media;
using System.Linq;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using ReactiveUI;
using EldeTia.Common.Models;
using EldeTia.Common.Contracts.Models;
using FluentResults;
using Avalonia.Controls;
using Avalonia.Threading;
using EldeTia.Git;
using EldeTia.Repository.Model;
using EldeTia.VersionControl;
using Avalonia.Controls.Utils;
using EldeTia.Common.Interfaces;
using Task = System.Threading.Tasks.Task;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase, ISelectionProvider,
    IHandle<DatabaseConnectionEvent>,
    IHandle<TemplateSavedEvent>,
    IHandle<EldeTia.VersionControl.VersionControl.VersionControlEvent>,
    IHandle<ActivitySessionChangedEvent>,
    IHandle<ComponentDraftChangedEvent>,
    IHandle<WorkspaceFileChangedEvent>,
    IHandle<ComponentsClonedEvent>,
    IHandle<ComponentsDiscardedEvent>
{
    /// <summary>
    /// asDelete picks the progress text ("Generating Drop Script..." versus "Database Pull to
    /// Workspace...") and is passed unchanged to each extraction call.
    /// </summary>
    private async Task CreateScriptForComponents(bool asDelete)
    {
        // The null-conditional chain turns a missing source, selection or item list into an empty
        // list, and ToList takes a snapshot so later selection changes do not affect this run.
        var selectedComponents = this.ComponentSource?.RowSelection?.SelectedItems?.ToList() ?? [];
        if (selectedComponents.Count == 0)
        {
            return;
        }

        // The session is read once and shared by every extraction in this call, including the
        // parallel workers.
        var session = this._databaseService.DatabaseSessionModel.CurrentDatabaseSession;
        if (session == null)
        {
            // Without a session the method only logs and returns, before any dialog is shown or
            // file watching is touched.
            this._logger.LogWarning("No active database session. Cannot create script.");
            return;
        }

        // Wait for any pending template reloads to complete before reading template states
        // This prevents concurrent file writes that could cause EditTemplate to fail
        // Use a longer timeout for extraction as it needs all templates to be properly loaded
        if (this._templateService.HasPendingReloads)
        {
            this._logger.LogInformation("Waiting for pending template reloads before extraction...");
            // The wait is given a three-second timeout, and the method continues once the call
            // returns.
            await this._templateService.WaitForPendingReloadsAsync(TimeSpan.FromSeconds(3));
        }

        // Use workspace-prefixed components directory
        var workingDirectory = Path.Combine(this._workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");

        // Only rows that are DynamicProxy<SqlComponent> are processed, and other selected row
        // types are ignored; if none remain, the method returns before the dialog or watcher
        // suppression starts.
        var selectedSqlComponents = selectedComponents.OfType<DynamicProxy<SqlComponent>>().ToList();
        if (selectedSqlComponents.Count == 0)
        {
            return;
        }

        // One SQL component takes the single path, and two or more take the parallel path, which
        // defers workspace changes to ApplyBulkExtractionResults.
        bool isBulkOperation = selectedSqlComponents.Count > 1;

        // Create a progress view model for the bulk operation
        var taskString = asDelete ? "Generating Drop Script..." : "Database Pull to Workspace...";
        var progressViewModel = new ProgressViewModel(taskString);
        // One anonymous task is registered per component, and each component calls TaskCompleted
        // exactly once in its finally block, so the count reaches TotalTasks.
        progressViewModel.AddAnonymousTask(selectedSqlComponents.Count);

        // Get max parallelism from configuration
        var maxParallelism = this._configuration.GetValue<int>("MaxDegreeOfParallelism", DefaultMaxDegreeOfParallelism);
        // Zero or negative config values would make ParallelOptions throw, so they fall back to
        // DefaultMaxDegreeOfParallelism.
        if (maxParallelism < 1)
        {
            maxParallelism = DefaultMaxDegreeOfParallelism;
        }

        // Create template lookup once upfront to avoid repeated lookups
        var templateLookup = this.BuildTemplateLookup();

        // Suppress file watching during bulk extraction to avoid tree rebuilds per file
        if (isBulkOperation)
        {
            // This suppression is paired with ResumeFileWatching after the try block, which runs
            // on both bulk outcomes, whether or not results were collected.
            this.SuppressFileWatching();
        }

        // Thread-safe collection for collecting results during parallel execution
        var bulkResults = new ConcurrentBag<BulkExtractionResult>();

        // Show visualization straight away
        var visualizerOperation = this._visualizerService.ShowDialog(progressViewModel);

        // A 50 ms pause runs before any extraction starts; the dialog task itself is awaited only
        // at the very end.
        await Task.Delay(50);

        // Per-component exceptions are caught inside the loop, so this outer catch mainly sees
        // cancellation raised by Parallel.ForEachAsync when the progress token is cancelled.
        try
        {
            if (isBulkOperation)
            {
                // Process multiple components in parallel
                await Parallel.ForEachAsync(selectedSqlComponents,
                    new ParallelOptions
                    {
                        MaxDegreeOfParallelism = maxParallelism,
                        CancellationToken = progressViewModel.CancellationToken
                    },
                    async (component, ct) =>
                    {
                        try
                        {
                            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                // The position comes from CompletedTasks + 1, so with 10
                                // components and 2 finished the status reads "(3 of 10)". Workers
                                // running at the same time can show the same number.
                                progressViewModel.Status = taskString + " (" + (progressViewModel.CompletedTasks + 1) + " of " + selectedSqlComponents.Count + ")";
                                progressViewModel.Status += " - " + component.ProxiedObject.Name;
                            });

                            // The result is only collected here; its changes are applied after the
                            // loop, so a component that succeeds before a cancellation still gets
                            // applied.
                            var result = await this.ExtractComponentCoreAsync(
                                component, session, workingDirectory, asDelete, progressViewModel.CancellationToken, templateLookup);
                            bulkResults.Add(result);
                            var messages = result.Messages;

                            if (messages.Count > 0)
                            {
                                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    // Each component's messages are joined with newlines into one
                                    // warning on the UI thread.
                                    this.SetWarning(string.Join(Environment.NewLine, messages));
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure is logged and surfaced as a "name : message" warning, and
                            // the loop continues with the remaining components.
                            this._logger.LogError(ex, "Error creating script for component {ComponentName}",
                                component.ProxiedObject.Name);
                            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                this.SetWarning($"{component.ProxiedObject.Name} : {ex.Message}");
                            });
                        }
                        finally
                        {
                            // Completing the task in finally keeps the progress count correct for
                            // failed components too.
                            progressViewModel.TaskCompleted();
                        }
                    });
            }
            else
            {
                // Single component: use standard extraction path (no bulk mode)
                // This preserves full tree rebuilds with persistence, sorting, and caching for metrics
                var component = selectedSqlComponents[0];
                try
                {
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        progressViewModel.Status = taskString;
                        progressViewModel.Status += " - " + component.ProxiedObject.Name;
                    });

                    // The single path calls ExtractComponent, which returns messages directly and
                    // produces no bulk result, so nothing is applied afterwards.
                    var messages = await this.ExtractComponent(
                        component, session, workingDirectory, asDelete, progressViewModel.CancellationToken);

                    if (messages.Count > 0)
                    {
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            this.SetWarning(string.Join(Environment.NewLine, messages));
                        });
                    }
                }
                catch (Exception ex)
                {
                    this._logger.LogError(ex, "Error creating script for component {ComponentName}",
                        component.ProxiedObject.Name);
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        this.SetWarning($"{component.ProxiedObject.Name} : {ex.Message}");
                    });
                }
                finally
                {
                    progressViewModel.TaskCompleted();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // After cancellation, the remaining tasks are marked complete so the dialog reaches
            // its total. For example, with 4 of 10 done, the loop below calls TaskCompleted 6 more
            // times.
            this._logger.LogInformation("Script creation was cancelled");

            // Mark all remaining tasks as completed
            while (progressViewModel.GetCompletedCount() < progressViewModel.TotalTasks)
            {
                progressViewModel.TaskCompleted();
            }
        }
        catch (Exception ex)
        {
            // Other errors are only logged, and execution still falls through to apply the
            // collected results and resume watching.
            this._logger.LogError(ex, "Error during script creation");
        }

        // Apply all bulk changes at once after parallel operations complete
        if (isBulkOperation && !bulkResults.IsEmpty)
        {
            try
            {
                // The bag can hold results from only part of the selection if the run was
                // cancelled or some components failed.
                this.ApplyBulkExtractionResults(bulkResults);
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "Error applying bulk extraction results");
            }
            finally
            {
                // Resuming in finally restores file watching even when applying the results
                // throws.
                this.ResumeFileWatching();
            }

            // Update version control status after bulk changes are committed
            this.UpdateVersionControlStatus();
        }
        else if (isBulkOperation)
        {
            // Resume file watching even if no results (e.g., all operations failed)
            this.ResumeFileWatching();
        }

        // Wait for the progress dialog to finish
        await visualizerOperation;
    }

    /// <summary>
    /// Discard draft changes for the currently selected SQL components.
    /// </summary>
    private async Task DiscardDraftChanges()
    {
        // The selection is narrowed to SQL component proxies whose "HasDraft" property is true,
        // and no selection yields an empty list.
        var selectedComponents = this.ComponentSource?.RowSelection?.SelectedItems
            ?.OfType<DynamicProxy<SqlComponent>>()
            .Where(c => c.GetProperty<bool>("HasDraft"))
            .ToList() ?? [];

        if (selectedComponents.Count == 0)
        {
            // When nothing qualifies, an info box is shown over the main window and nothing is
            // discarded.
            await MessageBoxHelper.GetInfoMessageBox("No Changes", "No draft changes available to discard.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        var confirmResult = await MessageBoxHelper.GetConfirmationMessageBox(
                "Discard Changes",
                $"This will discard {selectedComponents.Count} draft change(s). This action cannot be undone.\n\nContinue?")
            .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);

        // Only the exact string "Yes" proceeds, and any other dialog result leaves the drafts
        // untouched.
        if (confirmResult != "Yes")
        {
            return;
        }

        // The confirmed list and the dialog title are handed to DiscardDraftsInternalAsync, which
        // performs the discard.
        await DiscardDraftsInternalAsync(selectedComponents, "Discard Changes");
    }
}
