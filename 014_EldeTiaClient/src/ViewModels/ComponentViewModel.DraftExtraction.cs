using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reflection;
using AvaloniaEdit.Document;
using EldeTia.Client.Contracts.Interfaces;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Utils;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Foundation;
using EldeTia.Repository.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.VersionControl;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Avalonia.Threading;
using ReactiveUI;
using EldeTia.VersionControl.VersionControl;
using Avalonia.Controls;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase,
    ISelectionProvider,
    IHandle<DatabaseConnectionEvent>,
    IHandle<TemplateSavedEvent>,
    IHandle<EldeTia.VersionControl.VersionControl.VersionControlEvent>,
    IHandle<ActivitySessionChangedEvent>,
    IHandle<ComponentDraftChangedEvent>,
    IHandle<WorkspaceFileChangedEvent>,
    IHandle<ComponentsClonedEvent>,
    IHandle<ComponentsDiscardedEvent>
{
    #region Extract Draft

    /// <summary>
    /// Extract Draft from the selected component(s) - copy from database to filesystem for editing.
    /// </summary>
    /// <remarks>
    /// Requires an active database session and at least one <see cref="SqlComponent"/>
    /// selected in <see cref="ComponentSource"/>.
    /// <para>Side effects:</para>
    /// <list type="bullet">
    /// <item>Writes draft files to the draft directory via <see cref="ExtractDraftComponent"/></item>
    /// <item>Waits up to 3 seconds for pending template reloads before extracting</item>
    /// <item>Shows a progress dialog; multiple components are processed in parallel via <see cref="Parallel.ForEachAsync{T}"/>
    /// using the MaxDegreeOfParallelism setting (defaults to <see cref="DefaultMaxDegreeOfParallelism"/>)</item>
    /// <item>When drafts were created, publishes <see cref="ComponentDraftChangedEvent"/> with <see cref="DraftChangeType.DraftCreated"/> to trigger draft indicator updates</item>
    /// </list>
    /// </remarks>
    public async Task ExtractDraftAsync()
    {
        // Get selected items from the TreeDataGrid
        var selectedComponents = ComponentSource?.RowSelection?.SelectedItems
            .ToList() ?? [];

        // An empty selection, or a missing grid or selection, returns silently.
        if (selectedComponents.Count == 0)
        {
            return;
        }

        // Get current DatabaseSession directly
        var session = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
        if (session == null)
        {
            // Without a session there is nothing to read from, so the method logs a warning and
            // returns before any dialog is shown.
            _logger.LogWarning("No active database session. Cannot create draft.");
            return;
        }

        // If any pending file reload is in progress, wait for it to complete
        // so HasChangesOnDisk/HasDraft flags are up-to-date before we decide what to extract.

        // Wait for any in-flight file reloads (up to 3 seconds) so HasChangesOnDisk is up-to-date.
        if (_templateService.HasPendingReloads)
        {
            _logger.LogInformation("Waiting for pending template reloads before draft extraction...");
            // The wait is bounded at 3 seconds. If reloads are still running after that,
            // extraction proceeds with whatever HasChangesOnDisk/HasDraft values are current.
            await _templateService.WaitForPendingReloadsAsync(TimeSpan.FromSeconds(3));
        }

        // Use GetDraftDirectory to respect the DraftConnection setting.
        // When no draft connection is set (or matches the current database), returns the real session directory.
        // When a different draft connection is set, creates the draft database if needed and returns its directory.
        var draftDirectory = GetDraftDirectory();

        // Nothing to do if no component is selected
        if (selectedComponents.OfType<DynamicProxy<SqlComponent>>().ToList() is not { Count: > 0 } componentsToPull)
        {
            // Selected rows that are not SqlComponent proxies are ignored. A selection made up
            // only of such rows ends here, before any dialog is shown.
            return;
        }

        // Determine if this is a batch operation (multiple components)
        var isBatchOperation = componentsToPull.Count > 1;

        // Create progress view model
        var progressViewModel = new ProgressViewModel("Database Pull to Draft...");
        // The task count equals the number of components, which is what lets the dialog show
        // without blocking and later close itself once every task is completed.
        progressViewModel.AddAnonymousTask(componentsToPull.Count);

        // Get max parallelism from configuration (reuse same setting as push operations)
        var maxParallelism = _configuration.GetValue<int>("MaxDegreeOfParallelism", DefaultMaxDegreeOfParallelism);
        // ParallelOptions accepts only -1 or a positive value, so 0 or a negative value would make
        // ForEachAsync throw. Such values fall back to the default here. Values of 1 and above are
        // used as given.
        if (maxParallelism < 1)
        {
            maxParallelism = DefaultMaxDegreeOfParallelism;
        }

        // Pre-build template lookup once before loop to seed Fluid cache
        // This ensures concurrent draft creation uses cached templates instead of racing
        var templateLookup = BuildTemplateLookup();

        // Track created and skipped counts (thread-safe for parallel processing)
        var draftsCreated = 0;
        var draftsSkipped = 0;

        // Track successful draft creations for batch event publishing (thread-safe)
        var draftResults = isBatchOperation ? new ConcurrentBag<(DynamicProxy<SqlComponent> component, bool success, string message, bool existingDraftOverwritten, bool hadChangesOnDisk)>() : null;

        // Show progress dialog (non-blocking since it has a task count)
        // Execute draft creation immediately while dialog is shown
        var progressDialog = _visualizerService.ShowDialog(progressViewModel);

        // Allow modal to render before starting work
        await Task.Delay(50);

        try
        {
            // Batch operation: parallel draft creation
            if (isBatchOperation)
            {
                // Cancelling the dialog cancels this token. ForEachAsync then stops starting new
                // items and throws OperationCanceledException, which the outer catch below
                // handles. A MaxDegreeOfParallelism of 3, for example, keeps at most three
                // extractions running at once.
                await Parallel.ForEachAsync(componentsToPull,
                    new ParallelOptions
                    {
                        MaxDegreeOfParallelism = maxParallelism,
                        CancellationToken = progressViewModel.CancellationToken
                    },
                    async (component, ct) =>
                    {
                        try
                        {
                            var result = await ExtractDraftComponent(
                                component,
                                session,
                                draftDirectory,
                                progressViewModel.CancellationToken);
                            draftResults!.Add((component, result.Success, result.Message, result.Success && component.GetProperty<bool>("HasDraft"), component.GetProperty<string>("FileStatus") == "Modified"));

                            if (result.Success)
                            {
                                // Workers run concurrently, so the counters are only changed
                                // through Interlocked. A plain ++ could lose increments.
                                Interlocked.Increment(ref draftsCreated);

                                // Show success in progress dialog
                                await Dispatcher.UIThread.InvokeAsync(() => progressViewModel.TaskCompleted());
                            }
                            else if (result.Message == "Content unchanged")
                            {
                                // Content unchanged, skip this item
                                Interlocked.Increment(ref draftsSkipped);

                                // Show skip message but continue
                                await Dispatcher.UIThread.InvokeAsync(() => progressViewModel.TaskCompleted());
                            }
                            else if (!string.IsNullOrEmpty(result.Message) && result.Message != "Cancelled" && result.Message != "Content unchanged")
                            {
                                // Some other error
                                await Dispatcher.UIThread.InvokeAsync(() => SetWarning($"{component.ProxiedObject.Name}: {result.Message}"));
                            }
                            else
                            {
                                Interlocked.Increment(ref draftsSkipped);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error creating draft for component {ComponentName}", component.ProxiedObject.Name);
                            // A per-item exception is logged and shown as an error in the dialog,
                            // and the loop carries on with the other components. Only cancellation
                            // or a failure of ForEachAsync itself reaches the outer handlers.
                            await Dispatcher.UIThread.InvokeAsync(() => SetWarning($"{component.ProxiedObject.Name}: {ex.Message}"));
                        }
                        finally
                        {
                            progressViewModel.TaskCompleted();
                        }
                    });
            }
            // Single component
            else
            {
                // A single component runs directly, without ForEachAsync. Its result goes to a
                // timed toast or a message box rather than the dialog's error list.
                var component = componentsToPull[0];
                try
                {
                    var result = await ExtractDraftComponent(
                        component,
                        session,
                        draftDirectory,
                        progressViewModel.CancellationToken);

                    if (result.Success)
                    {
                        Interlocked.Increment(ref draftsCreated);
                        component.SetProperty("HasDraft", true);

                        await Dispatcher.UIThread.InvokeAsync(() => ToastHelper.ShowInformationToast(WindowHelper.Instance.MainWindow, "Create Draft", "Draft Created"));
                    }
                    else if (result.Message == "Content unchanged")
                    {
                        // Database content is identical to existing draft file
                        await Dispatcher.UIThread.InvokeAsync(() => ToastHelper.ShowInformationToast(WindowHelper.Instance.MainWindow, "Create Draft", "No Changes"));
                    }
                    else if (!string.IsNullOrEmpty(result.Message) && result.Message != "Cancelled" && result.Message != "Content unchanged")
                    {
                        await Dispatcher.UIThread.InvokeAsync(() => MessageBoxHelper.GetErrorMessageBox("Create Draft", result.Message).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow));
                    }
                    else
                    {
                        // This branch covers an empty message, "Cancelled" and "Content
                        // unchanged". These count as skipped and show no error.
                        Interlocked.Increment(ref draftsSkipped);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error creating draft for component {ComponentName}", component.ProxiedObject.Name);
                    await Dispatcher.UIThread.InvokeAsync(() => MessageBoxHelper.GetErrorMessageBox("Create Draft", ex.Message).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow));
                }
                finally
                {
                    progressViewModel.TaskCompleted();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Dialog was cancelled
            _logger.LogInformation("Draft creation was cancelled");

            // Force-complete to close the dialog
            while (progressViewModel.GetCompletedCount() < progressViewModel.TotalTasks)
            {
                // Cancellation can leave tasks unfinished. The dialog only closes once the
                // completed count reaches TotalTasks, so the remaining tasks are completed here.
                // Otherwise the await on the dialog below would not return.
                progressViewModel.TaskCompleted();
            }
        }
        catch (Exception ex)
        {
            // Any other failure is only logged. The dialog is still awaited and the summary is
            // still logged afterwards.
            _logger.LogError(ex, "Error during draft creation");
        }

        // For batch operations, show result status in the same modal
        if (isBatchOperation && draftResults is not null && !draftResults.IsEmpty)
        {
            // Show progress dialog result status
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                progressViewModel.Status = "Pull Complete";
            });
        }

        // This waits until the dialog closes. The draft event is therefore published only after
        // all extraction work has finished or been abandoned.
        await progressDialog;

        // Publish event for badge refresh (single event for all created drafts)
        if (draftsCreated > 0)
        {
            // For a batch, the ids come from the collected results. For a single component, they
            // come from the proxy's HasDraft flag, which is read after extraction so that it
            // reflects the new draft.
            var componentIds = isBatchOperation
                ? draftResults!
                    .Where(r => r.success)
                    .Select(r => r.component.ProxiedObject.Id)
                    .ToList()
                : componentsToPull
                    .Where(c => c.GetProperty<bool>("HasDraft"))
                    .Select(c => c.ProxiedObject.Id)
                    .ToList();

            if (componentIds.Count > 0)
            {
                // A single event carries every created id, so listeners refresh draft markers once
                // per run rather than once per component.
                _eventAggregatorService.PublishOnCurrentThread(new ComponentDraftChangedEvent
                {
                    ComponentIds = componentIds,
                    ChangeType = DraftChangeType.DraftCreated
                });
            }
        }

        // Skipped covers unchanged content and cancelled items. Errors are counted in neither
        // total.
        _logger.LogInformation("Draft creation complete: {Created} created, {Skipped} skipped (no changes)",
            draftsCreated, draftsSkipped);
    }

    #endregion
}
