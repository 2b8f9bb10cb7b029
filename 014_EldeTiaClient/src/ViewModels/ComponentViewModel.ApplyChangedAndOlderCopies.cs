using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models;
using Avalonia.Data.Converters;
using Avalonia.Threading;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Utils;
using EldeTia.Common.Interfaces;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using EldeTia.Client.Contracts.Models;
using EldeTia.Repository.Interfaces;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using EldeTia.VersionControl.VersionControl;
using FluentResults;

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
#if LEFT_OUT_REPEATED_MEMBER // older add-menu builder, called nowhere; reads template lists (_custom/_general) the current class no longer has
    private async Task PopulateAddMenu(IDatabaseSession session, CancellationToken ct)
    {
        try
        {
            // Only templates whose file name ends in "deploy" (case-insensitive) and that carry a
            // non-blank definition query can contribute candidates.
            var candidateTemplates = _custom
                .Concat(_general)
                .Where(template =>
                    template.FileName.EndsWith("deploy", StringComparison.OrdinalIgnoreCase))
                .Where(template => !string.IsNullOrWhiteSpace(template.DefinitionQuery))
                .ToList();

            var candidateComponents = new List<SqlComponent>();

            // The template loop runs off the UI thread but processes templates one after another,
            // so the plain candidateComponents list is only written by one thread at a time.
            await Task.Run(async () =>
            {
                foreach (var refTemplate in candidateTemplates)
                {
                    // Cancellation stops before the next template. Components already gathered are
                    // kept and still go through verification.
                    if (ct.IsCancellationRequested)
                        break;

                    // Post queues the status text on the UI thread without waiting, so loading is
                    // not held up by the UI.
                    try
                    {
                        // Update status
                        Dispatcher.UIThread.Post(() =>
                            BusyMessage = $"Loading {refTemplate.Category}/{refTemplate.Name}...");


                        // A template with dynamic queries yields the components of every query. A
                        // template without them yields one component built from the template
                        // itself, with a null category or name turned into an empty string.
                        if (refTemplate.DynamicQueries.Any())
                        {
                            foreach (var query in refTemplate.DynamicQueries)
                            {
                                var comps = await GetComponentsFromQuery(session, refTemplate, query);
                                candidateComponents.AddRange(comps);
                            }
                        }
                        else
                        {
                            var sc = new SqlComponent(refTemplate.Category ?? string.Empty, refTemplate.Name ?? string.Empty)
                            {
                                DefinitionId = refTemplate.ComponentId ?? string.Empty,
                            };
                            candidateComponents.Add(sc);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing template is logged and skipped, and the remaining templates
                        // still load.
                        _lookupsLogger.LogWarning(ex,
                            "Failed to load components for template: {Category}/{Name}",
                            refTemplate.Category, refTemplate.Name);
                    }
                }
            });

            // The selection is narrowed to components that match a candidate. A match means the
            // same category ignoring case, and either the same name or the same file name ignoring
            // case.
            var selectedComponents = _selectionProvider.GetSelectedSqlDataItems()
                                .OfType<SqlComponent>()
                                .Where(r => candidateComponents.Any(sc =>
                                    string.Equals(sc.Category, r.Category, StringComparison.OrdinalIgnoreCase) &&
                                    (string.Equals(sc.Name, r.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(sc.FileName, r.FileName, StringComparison.OrdinalIgnoreCase))))
                                .ToList();

            // results is shared by all verification tasks and is only touched under resultsLock.
            // verified is only changed through Interlocked.
            var results = new List<SqlComponent>();
            var resultsLock = new object();
            var verified = 0;

            var verificationTasks = new List<Task>();

            // Each candidate gets its own thread-pool task, and all of them run together. Every
            // task opens its own connection.
            foreach (var candidate in candidateComponents)
            {
                verificationTasks.Add(Task.Run(() =>
                {
                    // A task that starts after cancellation returns straight away. Its finally
                    // still does not run, so the progress count can stop short of the total.
                    if (ct.IsCancellationRequested)
                        return;

                    try
                    {
                        // Find template with the same DefinitionId
                        var template =
                            _templateService.GetTemplates().FirstOrDefault(x =>
                                (x.ComponentId != null) &&
                                x.ComponentId.Equals(candidate.DefinitionId,
                                    StringComparison.Ordinal));

                        // A candidate with no template of the same ComponentId, or with no
                        // template script, is skipped without a log entry. It is still counted in
                        // the progress.
                        if (template != null)
                        {
                            var tScript = GetTemplateScript(session, template);
                            if (tScript != null)
                            {
                                List<SqlComponent>? dependents;
                                // The connection is opened only to read the references and is
                                // disposed right after, even if GetReferences throws.
                                using (var conn = session.GetConnection())
                                {
                                    conn.Open();
                                    dependents = tScript.GetReferences(candidate, conn);
                                }

                                // A candidate is kept when at least one of its references matches
                                // a selected component and the candidate is not itself in the
                                // selection. The same case-insensitive category and name rules
                                // decide both tests, so selected items never show up as their own
                                // dependents.
                                if (dependents != null &&
                                    dependents.Any(r => selectedComponents.Any(sc =>
                                        string.Equals(sc.Category, r.Category, StringComparison.OrdinalIgnoreCase) &&
                                        (string.Equals(sc.Name, r.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(sc.FileName, r.FileName, StringComparison.OrdinalIgnoreCase)))) &&
                                    !selectedComponents.Any(sc =>
                                        string.Equals(sc.Category, candidate.Category, StringComparison.OrdinalIgnoreCase) &&
                                        (string.Equals(sc.Name, candidate.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(sc.FileName, candidate.Name, StringComparison.OrdinalIgnoreCase))))
                                {
                                    lock (resultsLock)
                                    {
                                        // The check against results stops a candidate that was
                                        // gathered twice, for example from two dynamic queries,
                                        // from being added twice.
                                        if (!results.Contains(candidate))
                                        {
                                            results.Add(candidate);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _lookupsLogger.LogWarning(ex,
                            "Failed to verify references for component: {Category}/{Name}",
                            candidate.Category, candidate.Name);
                    }
                    finally
                    {
                        // Tasks finish in any order, so the count is taken atomically and copied
                        // into a local before the Post. Each message then shows the count for its
                        // own task. For example, the third of ten to finish shows "Verifying
                        // references (3 / 10)...".
                        var count = Interlocked.Increment(ref verified);
                        Dispatcher.UIThread.Post(() =>
                            BusyMessage = $"Verifying references ({count} / {candidateComponents.Count})...");
                    }
                }));
            }

            // Each task catches its own exceptions, so one failed candidate does not fault the
            // WhenAll.
            await Task.WhenAll(verificationTasks);
        }
        catch (Exception ex)
        {
            // Any other failure, including while loading templates or reading the selection, is
            // logged and the method returns normally.
            _lookupsLogger.LogError(ex, "Failed to verify dependent components");
        }
    }
#endif

#if LEFT_OUT_REPEATED_MEMBER // older bulk extraction; ExtractComponentCoreAsync of ComponentViewModel.ExtractToLocation.cs is the current copy
    /// <summary>
    /// On sessions that support package deployment, components are extracted one by one and their
    /// error and warning flags are set on the UI thread. On other sessions, extraction runs in
    /// parallel and each outcome is collected as a BulkExtractionResult.
    /// </summary>
    private async Task ExtractComponentBulkAsync(List<DynamicProxy<SqlComponent>> components, IDatabaseSession session, bool asDelete = false)
    {
        // If the folder dialog is cancelled, the method returns before the timer is stopped, so
        // the finally block never runs for that case.
        var selectedFolder = await SelectExtractionFolder(default);

        if (selectedFolder == null)
        {
            return;
        }

        try
        {
            // Notifications and tree selection handling are paused while extraction changes the
            // proxies. The finally block always restores both.
            await NotificationThrottleTimer!.StopAsync();
            // The template lookup built next uses the key "Category/ComponentId", for example
            // "Tables/T1". ToDictionary throws if two templates share a key.
            _suppressTreeSelectionChanged = true;

            // Get templates to check granular options
            var templateLookup = _templateService.GetTemplates().ToDictionary(t => $"{t.Category}/{t.ComponentId}");

            var layout = _settings.GetLayout();
            // The configured concurrency is raised to at least 1, so a setting of 0 or a negative
            // number still runs one at a time.
            var maxConcurrency = Math.Max(1, layout!.ExtractionConcurrency);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var bulkResults = new ConcurrentBag<BulkExtractionResult>();
            // Package deployment extraction is kept sequential and uses no progress view.
            if (session.IsSupportingPackageDeployment())
            {
                foreach (var component in components)
                {
                    // Flags from an earlier run are cleared on the UI thread before each item, so
                    // a stale error does not stay on a component that now succeeds.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        component.SetProperty("HasError", false);
                        component.SetProperty("ErrorMessage", null);
                        component.SetProperty("HasWarning", false);
                        component.SetProperty("WarningMessage", null);
                        component.ClearErrors();
                    });

                    try
                    {
                        var messages = await ExtractComponent(component, session, selectedFolder, false, default, asDelete, templateLookup);

                        if (messages.Count > 0)
                        {
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                // A warning set during extraction takes precedence. The messages
                                // are then only added to the error list, and the error flag is not
                                // raised.
                                var hasWarning = component.GetProperty<bool>("HasWarning");
                                // BeginUpdate and EndUpdate group the property changes. The
                                // finally makes sure EndUpdate runs even if setting a property
                                // throws.
                                component.BeginUpdate();
                                try
                                {
                                    if (!hasWarning)
                                    {
                                        component.SetProperty("HasError", true);
                                        // Messages are joined with "; ", so ["a", "b"] becomes "a;
                                        // b".
                                        component.SetProperty("ErrorMessage", string.Join("; ", messages));
                                    }

                                    foreach (var message in messages)
                                    {
                                        component.AddErrorMessage(message);
                                    }
                                }
                                finally
                                {
                                    component.EndUpdate();
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // A thrown exception marks only this component as failed, and the loop
                        // goes on with the next one.
                        _logger.LogError(ex, "Error extracting package {PackageId}", component.ProxiedObject.Name);
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            component.BeginUpdate();
                            try
                            {
                                component.SetProperty("HasError", true);
                                component.SetProperty("ErrorMessage", "Extraction failed: " + ex.Message);
                            }
                            finally
                            {
                                component.EndUpdate();
                            }
                        });
                    }
                }
            }
            else
            {
                // The progress total is the number of components. The finally in each item
                // advances it whether the item succeeds, fails or is cancelled.
                var progressViewModel = new ProgressViewModel("Extracting", 0, components.Count);
                await Parallel.ForEachAsync(
                components,
                new ParallelOptions { MaxDegreeOfParallelism = maxConcurrency },
                async (component, ct) =>
                {
                    try
                    {
                        {
                            var result = await ExtractComponentBulkAsync(
                                component, session, selectedFolder, asDelete, ct, templateLookup);

                            // ConcurrentBag is used because results are added from parallel
                            // workers.
                            bulkResults.Add(result);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Ignore cancellation
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error creating script for component {ComponentName}",
                            component.ProxiedObject.Name);

                        // A failed item is recorded with UpdateRepository false, so its result
                        // carries no repository update.
                        bulkResults.Add(new BulkExtractionResult
                        {
                            Component = component,
                            Messages = new List<string> { $"Extraction failed: {ex.Message}" },
                            HasError = true,
                            ErrorMessage = $"Extraction failed: {ex.Message}",
                            UpdateRepository = false
                        });
                    }
                    finally
                    {
                        // Track progress (even on error)
                        progressViewModel.TaskCompleted();
                    }
                });

                // Timing is only logged for the parallel branch.
                sw.Stop();
                _logger.LogInformation(
                    "Bulk extraction completed in {ms} ms ({Count} components)",
                    sw.ElapsedMilliseconds, components.Count);

            }


        }
        finally
        {
            // This runs even after a failure. Selection handling resumes and the notification
            // timer restarts with a 250 ms interval.
            _suppressTreeSelectionChanged = false;
            await NotificationThrottleTimer!.StartAsync(TimeSpan.FromMilliseconds(250));

            // The metadata is refreshed and the grid is re-sorted ascending by its first column
            // after every run.
            RefreshMetadata();
            ComponentSource!.SortBy(ComponentSource.Columns[0],
                ListSortDirection.Ascending);
        }
    }
#endif

#if LEFT_OUT_REPEATED_MEMBER // older form of ExtractComponentsToLocationAsync of ComponentViewModel.ExtractToLocation.cs, the current copy
    /// <summary>
    /// This is the same extraction as the parallel path, except the proxies' flags are not reset
    /// first. Returned messages are added to the proxy from worker threads.
    /// </summary>
    public async Task ExtractComponentBulkToLocationAsync(List<DynamicProxy<SqlComponent>> components, IDatabaseSession session)
    {
        var selectedFolder = await SelectExtractionFolder(default);
        if (selectedFolder == null)
        {
            return;
        }

        try
        {
            await NotificationThrottleTimer!.StopAsync();
            _suppressTreeSelectionChanged = true;

            // Get templates to check granular options
            var templateLookup = _templateService.GetTemplates().ToDictionary(t => $"{t.Category}/{t.ComponentId}");

            var layout = _settings.GetLayout();
            var maxConcurrency = Math.Max(1, layout!.ExtractionConcurrency);


            var progressViewModel = new ProgressViewModel("Extracting", 0, components.Count);

            await Parallel.ForEachAsync(
                components,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = maxConcurrency
                },
                async (component, ct) =>
                {
                    try
                    {
                        var messages = await ExtractComponent(
                            component,
                            session,
                            selectedFolder,
                            false,
                            ct,
                            false,
                            templateLookup);

                        // Messages from a successful call are added as errors on the proxy.
                        // Exceptions are only logged and leave the proxy unchanged.
                        foreach (var message in messages)
                            component.AddErrorMessage(message);
                    }
                    catch (OperationCanceledException)
                    {
                        // Call was cancelled; do not annotate the proxy with an error.
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error extracting component {ComponentName} to location",
                            component.ProxiedObject.Name);
                    }
                    finally
                    {
                        // Track progress (even on error)
                        progressViewModel.TaskCompleted();
                    }
                });
        }
        finally
        {
            _suppressTreeSelectionChanged = false;
            await NotificationThrottleTimer!.StartAsync(TimeSpan.FromMilliseconds(250));

            RefreshMetadata();
            ComponentSource!.SortBy(ComponentSource.Columns[0],
                ListSortDirection.Ascending);
        }
    }
#endif

#if LEFT_OUT_REPEATED_MEMBER // older form of ExtractComponent of ComponentViewModel.ExtractionAndTfs.cs, the current copy
    /// <summary>
    /// This overload takes a list, and its count is known without enumerating.
    /// </summary>
    private async Task ExtractComponentAsync(List<DynamicProxy<SqlComponent>> components, IDatabaseSession session)
    {
        var selectedFolder = await SelectExtractionFolder(default);
        if (selectedFolder == null)
        {
            return;
        }

        try
        {
            await NotificationThrottleTimer!.StopAsync();
            _suppressTreeSelectionChanged = true;

            // Get templates to check granular options
            var templateLookup = _templateService.GetTemplates().ToDictionary(t => $"{t.Category}/{t.ComponentId}");

            var layout = _settings.GetLayout();
            var maxConcurrency = Math.Max(1, layout!.ExtractionConcurrency);

            var progressViewModel = new ProgressViewModel("Extracting", 0, components.Count);
            await Parallel.ForEachAsync(
                components,
                new ParallelOptions { MaxDegreeOfParallelism = maxConcurrency },
                async (component, ct) =>
                {
                    try
                    {
                        var messages = await ExtractComponent(component, session, selectedFolder, false, ct, false, templateLookup);

                        foreach (var message in messages)
                            component.AddErrorMessage(message);
                    }
                    catch (OperationCanceledException)
                    {
                        // Call was cancelled; do not annotate the proxy with an error.
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error extracting component {ComponentName} to location",
                            component.ProxiedObject.Name);
                    }
                    finally
                    {
                        // Track progress (even on error)
                        progressViewModel.TaskCompleted();
                    }
                });
        }
        finally
        {
            _suppressTreeSelectionChanged = false;
            await NotificationThrottleTimer!.StartAsync(TimeSpan.FromMilliseconds(250));

            RefreshMetadata();
            ComponentSource!.SortBy(ComponentSource.Columns[0],
                ListSortDirection.Ascending);
        }
    }
#endif

#if LEFT_OUT_REPEATED_MEMBER // older form of ExtractComponent of ComponentViewModel.ExtractionAndTfs.cs, the current copy
    /// <summary>
    /// The sequence is enumerated once by Count() and again by ForEachAsync, so it must give the
    /// same items both times.
    /// </summary>
    private async Task ExtractComponentAsync(IEnumerable<DynamicProxy<SqlComponent>> components, IDatabaseSession session)
    {
        var selectedFolder = await SelectExtractionFolder(default);
        if (selectedFolder == null)
        {
            return;
        }

        try
        {
            await NotificationThrottleTimer!.StopAsync();
            _suppressTreeSelectionChanged = true;

            // Get templates to check granular options
            var templateLookup = _templateService.GetTemplates().ToDictionary(t => $"{t.Category}/{t.ComponentId}");

            var layout = _settings.GetLayout();
            var maxConcurrency = Math.Max(1, layout!.ExtractionConcurrency);

            var progressViewModel = new ProgressViewModel("Extracting", 0, components.Count());

            await Parallel.ForEachAsync(
                components,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = maxConcurrency
                },
                async (component, ct) =>
                {
                    try
                    {
                        var messages = await ExtractComponent(
                            component,
                            session,
                            selectedFolder,
                            false,
                            ct,
                            false,
                            templateLookup);

                        foreach (var message in messages)
                            component.AddErrorMessage(message);
                    }
                    catch (OperationCanceledException)
                    {
                        // Call was cancelled; do not annotate the proxy with an error.
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error extracting component {ComponentName} to location",
                            component.ProxiedObject.Name);
                    }
                    finally
                    {
                        // Track progress (even on error)
                        progressViewModel.TaskCompleted();
                    }
                });
        }
        finally
        {
            _suppressTreeSelectionChanged = false;
            await NotificationThrottleTimer!.StartAsync(TimeSpan.FromMilliseconds(250));

            RefreshMetadata();
            ComponentSource!.SortBy(ComponentSource.Columns[0],
                ListSortDirection.Ascending);
        }
    }
#endif

#if LEFT_OUT_REPEATED_MEMBER // older bulk extraction; ExtractComponentCoreAsync of ComponentViewModel.ExtractToLocation.cs is the current copy
    private async Task ExtractComponentBulkAsync(IDatabaseSession session, bool asDelete = false)
    {
        var selectedFolder = await SelectExtractionFolder(default);

        if (selectedFolder == null)
        {
            return;
        }

        try
        {
            await NotificationThrottleTimer!.StopAsync();
            _suppressTreeSelectionChanged = true;

            // The current grid selection is used instead of a passed-in list.
            List<DynamicProxy<SqlComponent>> results = ComponentSource!.RowSelection!.SelectedItems.OfType<DynamicProxy<SqlComponent>>().ToList();

            // Exactly one selected row goes to the single-location extraction. The return inside
            // try still runs the finally that restores state. An empty selection goes through the
            // parallel path with nothing to do.
            if (results.Count == 1)
            {
                await ExtractComponentToLocationAsync(session);
                return;
            }
            else
            {
                var templateLookup = _templateService.GetTemplates().ToDictionary(t => $"{t.Category}/{t.ComponentId}");
                var layout = _settings.GetLayout();
                var maxConcurrency = Math.Max(1, layout!.ExtractionConcurrency);

                var sw = System.Diagnostics.Stopwatch.StartNew();
                var bulkResults = new ConcurrentBag<BulkExtractionResult>();
                var progressViewModel = new ProgressViewModel("Extracting", 0, results.Count);

                await Parallel.ForEachAsync(
                    results,
                    new ParallelOptions
                    {
                        MaxDegreeOfParallelism = maxConcurrency
                    },
                    async (component, ct) =>
                    {
                        try
                        {
                            var result = await ExtractComponentBulkAsync(
                                component,
                                session,
                                selectedFolder,
                                asDelete,
                                ct,
                                templateLookup);

                            bulkResults.Add(result);
                        }
                        catch (OperationCanceledException)
                        {
                            // Ignore cancellation
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex,
                                "Error creating script for component {ComponentName}",
                                component.ProxiedObject.Name);

                            bulkResults.Add(new BulkExtractionResult
                            {
                                Component = component,
                                Messages = new List<string> { $"Extraction failed: {ex.Message}" },
                                HasError = true,
                                ErrorMessage = $"Extraction failed: {ex.Message}",
                                UpdateRepository = false
                            });
                        }
                        finally
                        {
                            // Track progress (even on error)
                            progressViewModel.TaskCompleted();
                        }
                    });

                sw.Stop();
                _logger.LogInformation(
                    "Bulk extraction completed in {ms} ms ({Count} components)",
                    sw.ElapsedMilliseconds, results.Count);
            }
        }
        finally
        {
            _suppressTreeSelectionChanged = false;
            await NotificationThrottleTimer!.StartAsync(TimeSpan.FromMilliseconds(250));

            RefreshMetadata();
            ComponentSource!.SortBy(ComponentSource.Columns[0],
                ListSortDirection.Ascending);
        }
    }
#endif

#if LEFT_OUT_REPEATED_MEMBER // older package extraction, called nowhere; ExtractComponentsToLocationAsync of ComponentViewModel.ExtractToLocation.cs is the current extract path
    /// <summary>
    /// Packages are extracted one at a time without a progress view, never as deletes, and with no
    /// cancellation token.
    /// </summary>
    private async Task ExtractPackageBulkAsync(IDatabaseSession session)
    {
        var selectedFolder = await SelectExtractionFolder(default);

        if (selectedFolder == null)
        {
            return;
        }

        try
        {
            await NotificationThrottleTimer!.StopAsync();
            _suppressTreeSelectionChanged = true;

            List<DynamicProxy<SqlComponent>> results = this.ComponentSource!.RowSelection!.SelectedItems.OfType<DynamicProxy<SqlComponent>>().ToList();

            // A single selected row goes to the single-location extraction, and the finally still
            // restores state.
            if (results.Count == 1)
            {
                await ExtractComponentToLocationAsync(session);
                return;
            }

            var templateLookup = _templateService.GetTemplates().ToDictionary(t => $"{t.Category}/{t.ComponentId}");

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var bulkResults = new ConcurrentBag<BulkExtractionResult>();

            foreach (var component in results)
            {
                try
                {
                    var result = await ExtractComponentBulkAsync(
                            component, session, selectedFolder, false, default, templateLookup);

                    bulkResults.Add(result);
                }
                catch (OperationCanceledException)
                {
                    // Ignore cancellation
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error extracting package {PackageId}",
                        component.ProxiedObject.Name);

                    // Failures here leave UpdateRepository at its default.
                    bulkResults.Add(new BulkExtractionResult
                    {
                        Component = component,
                        Messages = new List<string> { $"Extraction failed: {ex.Message}" },
                        HasError = true,
                        ErrorMessage = $"Extraction failed: {ex.Message}"
                    });
                }
            }

            sw.Stop();
            _logger.LogInformation(
                "Bulk extraction completed in {ms} ms ({Count} components)",
                sw.ElapsedMilliseconds, results.Count);
        }
        finally
        {
            _suppressTreeSelectionChanged = false;
            await NotificationThrottleTimer!.StartAsync(TimeSpan.FromMilliseconds(250));

            RefreshMetadata();
            ComponentSource!.SortBy(ComponentSource.Columns[0],
                ListSortDirection.Ascending);
        }
    }
#endif

    /// <summary>
    /// Only selected rows that have a draft are applied, and only after the user answers exactly
    /// "Yes".
    /// </summary>
    private async Task ApplyChanged()
    {
        var selected = ComponentSource?.RowSelection?.SelectedItems
            .OfType<DynamicProxy<SqlComponent>>()
            .ToList() ?? new List<DynamicProxy<SqlComponent>>();

        var draftsOnly = selected
            .Where(c => c.GetProperty<bool>("HasDraft"))
            .ToList();

        // If the selection has no drafts, an information box is shown and nothing is applied.
        if (draftsOnly.Count == 0)
        {
            await MessageBoxHelper
                .GetInfoMessageBox("No Changes", "No draft changes in selection to apply.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        var confirm = await MessageBoxHelper.GetConfirmationMessageBox(
            "Apply Selected Changes",
            $"This will apply {draftsOnly.Count} draft change(s) to the workspace.\n\nContinue?"
        ).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);

        if (confirm != "Yes")
            return;

        await ApplyDraftsInternalAsync(draftsOnly);
    }

#if LEFT_OUT_REPEATED_MEMBER // older TFS check-in; CheckInChangesAsync of ComponentViewModel.CheckInAndClone.cs is the current copy (reads _tfsRepository/_settings the class no longer has)
    /// <summary>
    /// A check-in happens only when a selected row has a pending TFS status. Otherwise only the
    /// pending-change counters of the active repository are refreshed.
    /// </summary>
    private async Task CommitTfs()
    {
        try
        {
            // Only the statuses Locked, Added, Changed and Deleted count. A null status is treated
            // as empty, so it never triggers a check-in.
            if ((ComponentSource!.RowSelection != null) &&
                (ComponentSource.RowSelection.SelectedItems.OfType<DynamicProxy<SqlComponent>>()
                    .Select(component => component.GetProperty<string>("TfsStatus") ?? string.Empty)
                    .Any(status =>
                        status == "Locked" || status == "Added" || status == "Changed" ||
                        status == "Deleted")))
            {
                _logger.LogInformation("Initiating TFS commit");

                // Pending changes are reloaded before the dialog is built, so the dialog lists the
                // current set.
                await _tfsRepository.LocalRepo.LoadPendingChangesAsync();

                var pendingChanges = _tfsRepository.LocalRepo.PendingChanges;

                var checkin = new VersionControlTfsCheckInViewModel(pendingChanges.ToList(),
                    _settings.GetSettings()!.Tfs.CheckInComments);

                // The comments and work items are read from the view model before the dialog is
                // shown. Later checks use these values.
                var checkinComments = checkin.Comments;
                var checkinWorkItems = checkin.CheckinWorkItems;
                var results = await WindowHelper.ShowDialog<VersionControlTfsCheckInViewModel,
                    VersionControlTfsCheckInResultsViewModel>(WindowHelper.Instance.MainWindow!, checkin,
                    "Commit Comment");

                // Anything other than "Yes" is logged as a cancelled commit and changes nothing.
                if (results!.result == "Yes")
                {
                    // Invoke runs synchronously on the UI thread, so the connection flags are set
                    // before the component lists are updated. The cloud repository is only updated
                    // when one exists.
                    Dispatcher.UIThread.Invoke(() =>
                    {
                        NotificationThrottleTimer!.StopAsync();

                        if (_tfsRepository.CloudRepo != null)
                        {
                            _tfsRepository.CloudRepo.IsTfsActive =
                                results.checkInResult.Status == TfsStatus.Connected;
                            _tfsRepository.CloudRepo.TfsUsername = results.username;
                            _tfsRepository.CloudRepo.UserConnected =
                                results.checkInResult.Status == TfsStatus.Connected;
                        }

                        _tfsRepository.LocalRepo.IsTfsActive =
                            results.checkInResult.Status == TfsStatus.Connected;
                        _tfsRepository.LocalRepo.TfsUsername = results.username;
                        _tfsRepository.LocalRepo.UserConnected =
                            results.checkInResult.Status == TfsStatus.Connected;
                    });

                    // This snapshot of the current rows is edited and then used to rebuild the
                    // source.
                    var allComponents = _componentsSource!.Items.OfType<DynamicProxy<SqlComponent>>().ToList();
                    // Changed components are merged back into the snapshot.
                    if (results.checkInResult.ChangeComponentValues.Any())
                    {
                        foreach (var selectedComponent in results.checkInResult.ChangeComponentValues
                                     .OfType<DynamicProxy<SqlComponent>>())
                        {
                            // A component without a target repository is assigned the name of the
                            // first Local source. First throws if no Local source is configured.
                            selectedComponent.SetProperty("SourceRepo",
                                results.checkInResult.TargetRepo ??
                                _settings.GetSettings()!.RepositorySources.First(x => x.Type == SourceTypes.Local)
                                    .Name);

                            // Find and replace the component in allComponents
                            var locateComponent =
                                allComponents.FirstOrDefault(c => c.Equals<SqlComponent>(selectedComponent));
                            // The matching row is replaced in the snapshot by the checked-in
                            // proxy.
                            if (locateComponent != null)
                            {
                                var index = allComponents.IndexOf(locateComponent);
                                allComponents[index] = selectedComponent;
                                

                                // If the target repository is in the selection filter but the source isn't,
                                // remove the committed component from ComponentsSource
                                if (results.checkInResult.TargetRepo != null &&
                                    SelectedRepositorySourceNames.Contains(results.checkInResult.TargetRepo) &&
                                    !SelectedRepositorySourceNames.Contains(
                                        locateComponent.GetProperty<string>("SourceRepo") ?? string.Empty))
                                {
                                    _componentsSource!.Remove(locateComponent);
                                }
                            }
                        }
                    }

                    if (results.checkInResult.NewDefinitions.Any())
                    {
                        foreach (var selectedComponent in results.checkInResult.NewDefinitions
                                     .OfType<DynamicProxy<SqlComponent>>())
                        {
                            selectedComponent.SetProperty("SourceRepo",
                                results.checkInResult.TargetRepo ??
                                _settings.GetSettings()!.RepositorySources.First(x => x.Type == SourceTypes.Local)
                                    .Name);

                            // Check if component already exists in allComponents
                            var existingComponent =
                                allComponents.FirstOrDefault(c => c.Equals<SqlComponent>(selectedComponent));

                            // A new definition replaces an equal row if there is one, and is
                            // appended otherwise.
                            if (existingComponent != null)
                            {
                                var index = allComponents.IndexOf(existingComponent);
                                allComponents[index] = selectedComponent;
                            }
                            else
                            {
                                allComponents.Add(selectedComponent);
                            }
                        }
                    }

                    // Fully reload all tabs and rebuild ComponentsSource with update
                    if (results.checkInResult.ChangeComponentValues.Any() || results.checkInResult.NewDefinitions.Any())
                    {
                        var selectedProxiedSqlComponents = allComponents;

                        var selOptions = new EldeTia.Repository.Providers.Local.ComponentSelectionOptions
                        {
                            Repository = selectedProxiedSqlComponents.Select(x => x.ProxiedObject).OfType<SqlComponent>()
                                .ToList(),
                            SelectedTemplates = new List<IEldeTiaTemplate>()
                        };

                        // Reinitialize ComponentsSource with the updated component
                        await InitializeComponentsAsync(selOptions);
                        
                    }

                    // The checked-in components are selected so that RefreshMetadata sees them.
                    // The Post below then clears the selection after the current UI work has
                    // finished.
                    ComponentSource.RowSelection!.SelectedItems = results.checkInResult.ChangeComponentValues;

                    RefreshMetadata();

                    await UpdateRepositoryDisplay(allComponents.Count, (FilterText?.Length ?? 0));

                    NotificationThrottleTimer!.StartAsync(TimeSpan.FromMilliseconds(250));
                    Dispatcher.UIThread.Post(() =>
                    {
                        ComponentSource.RowSelection.SelectedItems.Clear();
                    });
                }
                else
                {
                    _logger.LogInformation("TFS commit cancelled");
                }
            }
            else
            {
                // Without a qualifying selection, the counters of the cloud or local repository
                // are recomputed from its pending changes. RepositoryHasChanges is true only for a
                // count above zero.
                if (_settings.GetSettings()!.UseCloudSourceControl)
                {
                    _tfsRepository.CloudRepo!.PendingChangesCount = _tfsRepository.CloudRepo.PendingChanges.Count;
                    _tfsRepository.CloudRepo.RepositoryHasChanges =
                        _tfsRepository.CloudRepo.PendingChangesCount > 0;
                }
                else
                {
                    _tfsRepository.LocalRepo.PendingChangesCount =
                        _tfsRepository.LocalRepo.PendingChanges.Count;
                    _tfsRepository.LocalRepo.RepositoryHasChanges =
                        _tfsRepository.LocalRepo.PendingChangesCount > 0;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure during the commit is logged and not rethrown. In that case the
            // notification timer is not restarted here.
            _logger.LogError(ex, "Error while commiting");
        }
    }
#endif
}
