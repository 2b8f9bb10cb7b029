/*
 * Reconciles a category's component grid with the disk, the repository and the database, and
 * reacts to events that change those sources. After a branch switch,
 * ReconcileAfterBranchChangeAsync checks each component file on a background thread and applies
 * the statuses to the proxies on the UI thread. It then batch-writes changed records, refreshes
 * version-control status, and re-queries the database only when a template's hash differs from the
 * _preSwitchTemplateHashes snapshot. The Handle methods update the shared _sourceCache proxies and
 * the column filters for connection, draft and template events, and _loadGate serialises database
 * loads. GetComponentsFromQuery turns each row of a template query into a SqlComponent, and
 * ExtractTableNamesFromQuery adds table names to its error message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Converters;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using ReactiveUI;
using System.Reactive.Concurrency;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using DynamicData;
using DynamicData.Kernel;
using DynamicData.Binding;
using EldeTia.Common.Interfaces;
using EldeTia.Client.Controls;
using EldeTia.Client.Events;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.LiteDB;
using EldeTia.Templates.Services;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.ViewModels
{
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
        /// Reconcile component file status (batch async), database status, and
        /// template content after a branch switch.
        /// Uses one-shot file reads and LiteDB batch update for the bulk file-status
        /// evaluation so that only a genuinely changed template triggers the full
        /// database re-extraction.
        /// </summary>
        private async void ReconcileAfterBranchChangeAsync()
        {
            // A disposed view model does no work. Task.Yield lets this async void method return to
            // its caller before any reconciliation runs.
            if (_isDisposed) return;
            await Task.Yield();

            var totalSw = Stopwatch.StartNew();
            try
            {
                // The snapshot fixes the order of the components, so index i means the same
                // component in the background pass, in the status array and in the UI-thread pass,
                // even if the cache changes in between.
                var components = _sourceCache.Items.ToList();
                var componentsBasePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");

                // Phase 1: Batch file-system evaluation on background thread (one-shot, sequential)
                var phaseSw = Stopwatch.StartNew();
                // The background pass returns two things: the records to persist, and one status
                // slot per component. A null slot means that component's proxy needs no change.
                var (sqlComponentsToUpdate, fileStatusResults) = await Task.Run(() =>
                {
                    var toUpdate = new List<SqlComponent>();
                    // Same length and order as components. Slot i holds the disk result for
                    // components[i].
                    var statusResults = new (bool Exists, DateTime LastModified)?[components.Count];

                    for (int i = 0; i < components.Count; i++)
                    {
                        var c = components[i];
                        var filePath = Path.Combine(componentsBasePath, c.ProxiedObject.RelativeFileName);
                        if (File.Exists(filePath))
                        {
                            var lastModified = new FileInfo(filePath).LastWriteTime;
                            statusResults[i] = (true, lastModified);

                            // Only a gap of more than one second counts as a change. For example,
                            // a stored time of 10:00:00.4 against a file time of 10:00:01.2
                            // differs by 0.8 s and is ignored, while 10:00:02 differs by 1.6 s and
                            // is written. When UpdatedDate is null, nothing is persisted, but the
                            // proxy is still marked Clean below.
                            if (c.ProxiedObject.UpdatedDate.HasValue &&
                                Math.Abs((c.ProxiedObject.UpdatedDate.Value - lastModified).TotalSeconds) > 1)
                            {
                                c.ProxiedObject.UpdatedDate = lastModified;
                                toUpdate.Add(ComponentToSqlComponent(c.ProxiedObject));
                            }
                        }
                        else
                        {
                            // For a missing file, a proxy already marked NotFound needs nothing.
                            // Any other proxy has its extraction metadata cleared and is queued
                            // for the repository write.
                            var currentStatus = c.GetProperty<string>("FileStatus");
                            if (currentStatus != "NotFound")
                            {
                                statusResults[i] = (false, DateTime.MinValue);
                                c.ProxiedObject.UpdatedDate = null;
                                c.ProxiedObject.ExtractedDate = null;
                                c.ProxiedObject.ExtractedFrom = string.Empty;
                                c.ProxiedObject.ContentHash = string.Empty;
                                c.ProxiedObject.ContentSize = 0;
                                toUpdate.Add(ComponentToSqlComponent(c.ProxiedObject));
                            }
                            else
                            {
                                // A null slot makes the UI pass skip this proxy, leaving it as it
                                // is.
                                statusResults[i] = null;
                            }
                        }
                    }

                    return (toUpdate, statusResults);
                });

                // Phase 1b: Apply file-status results to dynamic proxies on UI thread
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Walks the same snapshot list, so fileStatusResults[i] matches components[i].
                    for (int i = 0; i < components.Count; i++)
                    {
                        var result = fileStatusResults[i];
                        if (result is null) continue;

                        var proxy = components[i];
                        if (result.Value.Exists)
                        {
                            // An existing file is set to Clean whatever status the proxy had
                            // before.
                            proxy.SetProperty("FileStatus", "Clean");
                            proxy.SetProperty("LastModified", result.Value.LastModified);
                        }
                        else
                        {
                            proxy.SetProperty("FileStatus", "NotFound");
                            proxy.SetProperty("LastModified", DateTime.MinValue);
                        }
                    }
                });

                // Phase 1c: Batch update LiteDB (if any changes) — I/O work on background thread
                if (sqlComponentsToUpdate.Count > 0)
                {
                    // The repository is written once for all changed records. A failure is only
                    // logged, so the later phases still run, even though the proxies already show
                    // the new statuses.
                    await Task.Run(() =>
                    {
                        try
                        {
                            _repositoryService.UpdateComponents(sqlComponentsToUpdate);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to batch-update {Count} components after branch change",
                                sqlComponentsToUpdate.Count);
                        }
                    });
                }

                _logger.LogInformation("[BranchSwitch] Phase 1 (file status) for '{Category}': {Count} items, {Updated} updated, {Elapsed}ms",
                    Title, _sourceCache.Count, sqlComponentsToUpdate.Count, phaseSw.ElapsedMilliseconds);

                // Phase 2: Update Version Control Status
                phaseSw.Restart();
                // Runs on the current context after the disk phase, so version-control status is
                // computed against the updated file statuses.
                UpdateVersionControlStatus();
                _logger.LogInformation("[BranchSwitch] Phase 2 (VCS status) for '{Category}': {Elapsed}ms", Title, phaseSw.ElapsedMilliseconds);

                // Phase 3: Check template content hashes FIRST.
                // If templates are unchanged, the SQL results will be identical and
                // the expensive database re-extraction can be skipped entirely.
                phaseSw.Restart();
                var anyTemplateChanged = false;
                try
                {
                    // A null snapshot yields an empty dictionary, so no template counts as changed
                    // unless an error occurs. A template file that no longer exists counts as
                    // changed but is not reloaded.
                    foreach (var (templatePath, preHash) in _preSwitchTemplateHashes ?? new Dictionary<string, string>())
                    {
                        if (!File.Exists(templatePath))
                        {
                            anyTemplateChanged = true;
                            continue;
                        }

                        // Hashes are compared ordinally. The template service reloads a changed
                        // template before the database refresh in phase 4, so the refresh uses the
                        // new content.
                        var currentHash = ComputeFileHash(templatePath);
                        if (!string.Equals(currentHash, preHash, StringComparison.Ordinal))
                        {
                            _logger.LogInformation("Branch change: template '{TemplatePath}' content changed for category '{Category}'",
                                templatePath, _category);
                            _templateService.ReloadTemplate(templatePath);
                            anyTemplateChanged = true;
                        }
                    }
                    // Clearing the snapshot keeps a later reconciliation from comparing against
                    // these pre-switch hashes.
                    _preSwitchTemplateHashes = null;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error checking template changes after branch switch for category '{Category}'", _category);
                    // Any error while checking is treated as a change, which forces the database
                    // refresh instead of keeping possibly stale results.
                    anyTemplateChanged = true;
                }

                // The flag is cleared only after the template checks.
                // OnTemplateReloadedFromFileSystem returns early while it is set, so reloads made
                // during phase 3 do not start a second refresh.
                _branchSwitchInProgress = false;
                _logger.LogInformation("[BranchSwitch] Phase 3 (template check) for '{Category}': changed={Changed}, {Elapsed}ms",
                    Title, anyTemplateChanged, phaseSw.ElapsedMilliseconds);

                // Phase 4: Only refresh database status if a template actually changed.
                // When templates are unchanged the query results will be identical, so
                // re-extracting from the external database would be wasted work.
                var dbSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
                // Without a session there is nothing to refresh. With a session and unchanged
                // templates, the refresh is skipped and only logged.
                if (dbSession is not null && anyTemplateChanged)
                {
                    phaseSw.Restart();
                    _logger.LogInformation("Branch change: template content changed for category '{Category}' — running background database refresh", Title);
                    // The load runs on the UI thread and is awaited, so the phase 4 time and the
                    // total time include the whole refresh.
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        await LoadFromDatabaseAsync(dbSession);
                    });
                    _logger.LogInformation("[BranchSwitch] Phase 4 (database refresh) for '{Category}': {Elapsed}ms",
                        Title, phaseSw.ElapsedMilliseconds);
                }
                else if (dbSession is not null)
                {
                    _logger.LogDebug("Branch change: templates unchanged for category '{Category}' — skipping database refresh", Title);
                }

                _logger.LogInformation("[BranchSwitch] Reconciliation complete for '{Category}': total {Elapsed}ms",
                    Title, totalSw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reconciling after branch change for category '{Category}'", Title);
            }
        }

        /// <summary>
        /// In basket mode this handles only basket database statuses and returns. Otherwise a
        /// connect runs a gated database load and a disconnect resets the statuses and removes rows
        /// with no file.
        /// </summary>
        public async void Handle(DatabaseConnectionEvent message)
        {
            if (_isDisposed) return;

            // The connection flag is set in both basket and normal mode, before either branch
            // runs.
            this.HasDatabaseConnection = message.IsConnected;

            if (this.IsBasketMode)
            {
                if (message.IsConnected)
                {
                    var dbSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
                    if (dbSession is not null)
                    {
                        // The basket path loads statuses directly and does not take _loadGate.
                        await LoadBasketDatabaseStatusAsync(dbSession);
                    }
                }
                else
                {
                    // On a basket-mode disconnect, the service's statuses are cleared and every
                    // proxy shows Unknown. The property-changed event is raised explicitly, and
                    // the filter is refreshed so that rows filtered by status are re-evaluated.
                    _basketService.ClearDatabaseStatuses();
                    foreach (var proxy in _sourceCache.Items)
                    {
                        proxy.SetProperty("DatabaseStatus", "Unknown");
                        proxy.RaisePropertyChanged("DatabaseStatus");
                    }
                    _databaseStatusFilter?.Refresh();
                }
                return;
            }

            if (message.IsConnected)
            {
                // On reconnect to the same database context, apply cached database statuses
                // immediately so the user sees the comparison without waiting for the full
                // extraction to complete.
                var lastSummary = _repositoryService.GetLastConnectionSummary();
                // Cached statuses are applied only when the stored summary is non-empty and equals
                // this connection's summary, ignoring case. The full load below still runs
                // afterwards.
                if (!string.IsNullOrEmpty(lastSummary) &&
                    string.Equals(lastSummary, message.ConnectionSummary, StringComparison.OrdinalIgnoreCase))
                {
                    ApplyCachedDatabaseStatuses();
                }

                // Try to acquire the lock non-blocking.  If a load is already in progress
                // for this tab, defer the event to run after it finishes.
                if (!await _loadGate.WaitAsync(0))
                {
                    _logger.LogInformation("Database connection event for category '{Category}' deferred — another load is in progress", Title);
                    // The deferred task waits on the gate with no timeout, then loads on the UI
                    // thread, and releases the gate in finally. It reads the session current at
                    // that moment, not the one from this event.
                    _ = Task.Run(async () =>
                    {
                        await _loadGate.WaitAsync();
                        try
                        {
                            // Disposal is checked again because the wait for the gate may have
                            // been long.
                            if (_isDisposed) return;
                            var dbSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
                            if (dbSession is not null)
                            {
                                await Dispatcher.UIThread.InvokeAsync(async () =>
                                {
                                    if (_isDisposed) return;
                                    try
                                    {
                                        await LoadFromDatabaseAsync(dbSession);
                                        UpdateVersionControlStatus();
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogError(ex, "Deferred database load failed for category '{Category}'", Title);
                                    }
                                });
                            }
                        }
                        finally
                        {
                            _loadGate.Release();
                        }
                    });
                    return;
                }

                // Here the gate was acquired without waiting. The finally block releases it even
                // when the disposed check returns early.
                try
                {
                    if (_isDisposed) return;
                    _logger.LogInformation("Database connected, loading components for category '{Category}'", Title);
                    var dbSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
                    if (dbSession is not null)
                    {
                        await LoadFromDatabaseAsync(dbSession);
                        // Update version control status after loading database status
                        UpdateVersionControlStatus();
                    }
                }
                finally
                {
                    _loadGate.Release();
                }
            }
            else
            {
                _logger.LogInformation("Database disconnected for category '{Category}'", Title);

                // Clear dedup guard so stale IDs don't suppress legitimate components after reconnect
                _duplicateComponentIds.Clear();
                // The warning is cleared together with the duplicate ids, so no warning tied to
                // the old connection stays visible.
                ClearWarning();

                // Collect basket keys so basket items get notified of their unknown database status
                var duplicateKeys = new HashSet<string>(
                    _basketService.BasketModel.BasketCollection.Select(b => b.Category + "|" + b.FileName),
                    StringComparer.OrdinalIgnoreCase);
                // Maps lowercased component Ids to Unknown. It is filled only for components whose
                // Category|FileName key is in the basket, and is passed to the basket service.
                var dbStatuses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // First remove NotFound items from the grid
                var itemsToRemove = _sourceCache.Items.Where(p => p.GetProperty<string>("FileStatus") == "NotFound").ToList();

                // Then mark remaining items as Unknown
                foreach (var proxy in _sourceCache.Items.Where(p => p.GetProperty<string>("FileStatus") != "NotFound").ToList())
                {
                    // The property-changed event is raised explicitly after setting the value, as
                    // in the basket branch.
                    proxy.SetProperty("DatabaseStatus", "Unknown");
                    proxy.RaisePropertyChanged("DatabaseStatus");
                    // The key uses the same Category|FileName format as the basket set, and the
                    // lookup ignores case.
                    var key = proxy.ProxiedObject.Category + "|" + proxy.ProxiedObject.FileName;
                    if (duplicateKeys.Contains(key))
                        dbStatuses[proxy.ProxiedObject.Id.ToLowerInvariant()] = "Unknown";
                }

                // Rows with no file are removed in a single Edit, so the cache publishes one
                // change set instead of one per row.
                if (itemsToRemove.Count > 0)
                {
                    _sourceCache.Edit(updater =>
                    {
                        foreach (var item in itemsToRemove)
                            updater.Remove(item);
                    });
                }
                // The filter is refreshed after both the status changes and the removals, so it
                // sees the final contents.
                _databaseStatusFilter?.Refresh();

                // The basket service is notified only when at least one basket component was
                // affected.
                if (dbStatuses.Count > 0)
                {
                    _basketService.NotifyDatabaseStatusUpdated(dbStatuses);
                }
            }
        }

        /// <summary>
        /// The set of ids to match ignores case. Matching runs on the calling thread, and the
        /// updates are then posted to the UI thread.
        /// </summary>
        public void Handle(ComponentDraftChangedEvent message)
        {
            if (_isDisposed) return;

            try
            {
                var idSet = new HashSet<string>(message.ComponentIds, StringComparer.OrdinalIgnoreCase);
                var affectedItems = _sourceCache.Items
                    .Where(proxy => idSet.Contains(proxy.ProxiedObject.Id))
                    .ToList();

                if (affectedItems.Count == 0)
                    return;

                _logger.LogInformation("ComponentDraftChangedEvent: updating {Count} component(s) in '{Category}'",
                    affectedItems.Count, Title);

                // The posted work is not awaited. The handler returns before the updates run, and
                // exceptions thrown inside the delegate do not reach the surrounding catch.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var deletedItems = new List<DynamicProxy<SqlComponent>>();
                    foreach (var proxy in affectedItems)
                    {
                        // A ComponentDeleted change only collects the proxy. All deletions are
                        // removed after the loop in one cache Edit.
                        if (message.ChangeType == DraftChangeType.ComponentDeleted)
                        {
                            deletedItems.Add(proxy);
                            continue;
                        }

                        // BeginUpdate and EndUpdate bracket each proxy's changes. EndUpdate sits
                        // in finally, so the proxy leaves update mode even if a repository read
                        // throws.
                        proxy.BeginUpdate();
                        try
                        {
                            switch (message.ChangeType)
                            {
                                case DraftChangeType.DraftCreated:
                                    proxy.SetProperty("HasDraft", true);
                                    break;
                                case DraftChangeType.DraftDiscarded:
                                    proxy.SetProperty("HasDraft", false);
                                    break;
                                case DraftChangeType.DraftApplied:
                                    // The applied record is re-read from the repository by
                                    // category and file name, and five metadata fields are copied.
                                    // If it is not found, only the draft and file flags change.
                                    var refreshedComponent = _repositoryService.GetComponent(
                                        proxy.ProxiedObject.Category,
                                        proxy.ProxiedObject.FileName);
                                    if (refreshedComponent is not null)
                                    {
                                        proxy.ProxiedObject.ExtractedDate = refreshedComponent.ExtractedDate;
                                        proxy.ProxiedObject.ExtractedFrom = refreshedComponent.ExtractedFrom;
                                        proxy.ProxiedObject.UpdatedDate = refreshedComponent.UpdatedDate;
                                        proxy.ProxiedObject.ContentHash = refreshedComponent.ContentHash;
                                        proxy.ProxiedObject.ContentSize = refreshedComponent.ContentSize;
                                    }
                                    proxy.SetProperty("HasDraft", false);
                                    proxy.SetProperty("FileStatus", "Clean");
                                    break;
                                case DraftChangeType.ContentUpdated:
                                    proxy.SetProperty("FileStatus", "Clean");
                                    // The time comes from the clock, not from the file, so it is
                                    // the moment the event was handled.
                                    proxy.SetProperty("LastModified", DateTime.Now);
                                    break;
                                case DraftChangeType.ComponentExtracted:
                                    // Copies the same five metadata fields as DraftApplied from
                                    // the freshly extracted record.
                                    var extracted = _repositoryService.GetComponent(proxy.ProxiedObject.Category, proxy.ProxiedObject.FileName);
                                    if (extracted is not null)
                                    {
                                        proxy.ProxiedObject.ExtractedDate = extracted.ExtractedDate;
                                        proxy.ProxiedObject.ExtractedFrom = extracted.ExtractedFrom;
                                        proxy.ProxiedObject.UpdatedDate = extracted.UpdatedDate;
                                        proxy.ProxiedObject.ContentHash = extracted.ContentHash;
                                        proxy.ProxiedObject.ContentSize = extracted.ContentSize;
                                    }

                                    // File watchers may not fire when component files are written outside
                                    // the watched directory. Proactively update filesystem status and
                                    // re-evaluate draft detection.
                                    var componentsBasePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");
                                    var fullPath = Path.Combine(componentsBasePath, proxy.ProxiedObject.RelativeFileName);
                                    if (File.Exists(fullPath))
                                    {
                                        var fi = new FileInfo(fullPath);
                                        proxy.SetProperty("FileStatus", "Clean");
                                        proxy.SetProperty("LastModified", fi.LastWriteTime);
                                        // The component is marked not dirty before draft detection
                                        // runs again. notifyCrossTabs: false keeps this
                                        // re-evaluation from being broadcast to other tabs. If the
                                        // file is missing, only the metadata copy above takes
                                        // effect.
                                        proxy.IsDirty = false;
                                        ReevaluateDraftForComponentCore(proxy, notifyCrossTabs: false);
                                    }
                                    break;
                            }
                        }
                        finally
                        {
                            proxy.EndUpdate();
                        }
                    }

                    if (deletedItems.Count > 0)
                    {
                        _sourceCache.Edit(updater =>
                        {
                            foreach (var item in deletedItems)
                                updater.Remove(item);
                        });
                    }

                    // Single batch filter refresh after all in-place updates (needed for deferred column filters)
                    _workspaceStatusFilter?.Refresh();
                    _databaseStatusFilter?.Refresh();

                    // Recomputed last, after the status changes, the removals and the filter
                    // refreshes.
                    UpdateHasSelectedItemsWithChanges();
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error handling ComponentDraftChangedEvent for category '{Category}'", Title);
            }
        }

        /// <summary>
        /// Refreshes only when a template in this category has exactly the saved path, ignoring
        /// case. A template with a null FullFileName never matches because of the == true
        /// comparison.
        /// </summary>
        public void Handle(TemplateSavedEvent message)
        {
            try
            {
                var matchingTemplate = _templateService.GetTemplatesByCategory(_category)
                    .FirstOrDefault(t => t.FullFileName?.Equals(message.TemplateFilePath, StringComparison.OrdinalIgnoreCase) == true);

                if (matchingTemplate is not null)
                {
                    _logger.LogInformation("Template '{TemplatePath}' affects category '{Category}', refreshing view",
                        message.TemplateFilePath, _category);
                    // Duplicate ids and the warning are cleared first, so the refresh detects
                    // duplicates again from scratch.
                    _duplicateComponentIds.Clear();
                    ClearWarning();
                    // Execute() only builds the observable, and Subscribe starts the command. The
                    // subscription is not kept.
                    Dispatcher.UIThread.InvokeAsync(() => RefreshCommand.Execute().Subscribe());
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error handling TemplateSavedEvent for category '{Category}'", _category);
            }
        }

        private void OnTemplateReloadedFromFileSystem(string templateFilePath)
        {
            // During a version-control branch change, the branch-change handler
            // already manages template reloading and targeted refresh.
            if (_branchSwitchInProgress) return;

            try
            {
                // Matches on full path, ignoring case, in the same way as the TemplateSavedEvent
                // handler, and then runs the same reset and refresh.
                var matchingTemplate = _templateService.GetTemplatesByCategory(_category)
                    .FirstOrDefault(t =>
                        t.FullFileName?.Equals(templateFilePath, StringComparison.OrdinalIgnoreCase) == true);

                if (matchingTemplate is not null)
                {
                    _logger.LogInformation(
                        "Template '{TemplatePath}' reloaded from file system, affects category '{Category}', refreshing view",
                        templateFilePath, _category);
                    _duplicateComponentIds.Clear();
                    ClearWarning();
                    Dispatcher.UIThread.InvokeAsync(() => RefreshCommand.Execute().Subscribe());
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error handling template reload from file system for category '{Category}'", _category);
            }
        }

        private static async Task<IEnumerable<SqlComponent>> GetComponentsFromQuery(IDatabaseSession dbSession, IEldeTiaTemplate template, string query)
        {
            var components = new List<SqlComponent>();

            DataSet dataSet;
            try
            {
                // The query runs on the thread pool. A failure is rethrown as
                // InvalidOperationException with the original as inner exception and TemplatePath
                // in Data. For example, a failing "SELECT * FROM Orders o JOIN Items i ON ..."
                // gives "Query failed for table(s): Orders, Items. " plus the original message.
                dataSet = await Task.Run(() => dbSession.ExecuteQuery(query));
            }
            catch (Exception ex)
            {
                // Extract table names from the query for better error context
                var tableNames = ExtractTableNamesFromQuery(query);
                var errorContext = string.IsNullOrEmpty(tableNames)
                    ? $"Query failed in template '{template.Name}'"
                    : $"Query failed for table(s): {tableNames}";

                var wrappedException = new InvalidOperationException(
                    $"{errorContext}. {ex.Message}",
                    ex);
                wrappedException.Data["TemplatePath"] = template.FullFileName;
                throw wrappedException;
            }

            // Rows from every table in the DataSet become components, in table order and then row
            // order.
            foreach (DataTable table in dataSet.Tables)
            {
                // Column names and types are read once per table and reused for every row.
                var columnInfo = new List<Tuple<string, Type>>();
                foreach (DataColumn column in table.Columns)
                {
                    columnInfo.Add(new Tuple<string, Type>(column.ColumnName, column.DataType));
                }
                foreach (DataRow row in table.Rows)
                {
                    var variables = new Dictionary<string, string>(columnInfo.Count);
                    for (int i = 0; i < columnInfo.Count; i++)
                    {
                        // Only string, int, bool and long columns become variables; columns of any
                        // other type, such as DateTime or decimal, are left out. A null value
                        // becomes an empty string, and a bool becomes "True" or "False".
                        if (columnInfo[i].Item2 == typeof(string))
                            variables.Add(columnInfo[i].Item1, row.Field<string>(columnInfo[i].Item1) ?? string.Empty);
                        else if (columnInfo[i].Item2 == typeof(int))
                            variables.Add(columnInfo[i].Item1, Convert.ToString(row.Field<int?>(columnInfo[i].Item1)) ?? string.Empty);
                        else if (columnInfo[i].Item2 == typeof(bool))
                            variables.Add(columnInfo[i].Item1, Convert.ToString(row.Field<bool?>(columnInfo[i].Item1)) ?? string.Empty);
                        else if (columnInfo[i].Item2 == typeof(long))
                            variables.Add(columnInfo[i].Item1, Convert.ToString(row.Field<long?>(columnInfo[i].Item1)) ?? string.Empty);
                    }

                    // Build a SqlComponent from the template metadata with the row's variables substituted
                    var category = template.Category ?? string.Empty;
                    // Each variable key is a raw column name used as a literal placeholder. For
                    // example, a template Name "dbo.ObjectName" with column ObjectName = "Orders"
                    // gives "dbo.Orders". Replacements run in dictionary order, so text inserted
                    // by one column can itself be matched by a later key.
                    var name = template.Name ?? string.Empty;
                    foreach (var kvp in variables)
                    {
                        // Use placeholder replacement only.
                        // Do NOT use C# string interpolation (e.g. $"{category}") to avoid
                        // replaced values with {} being executed (and to prevent exceptions).
                        if (category.Contains(kvp.Key)) category = category.Replace(kvp.Key, kvp.Value);
                        if (name.Contains(kvp.Key))     name     = name.Replace(kvp.Key, kvp.Value);
                    }
                    // The component keeps all row variables, and its DefinitionId comes from the
                    // template's ComponentId, or an empty string if that is null.
                    var sqlComponent = new SqlComponent(category, name)
                    {
                        Variables    = variables,
                        DefinitionId = template.ComponentId ?? string.Empty,
                    };

                    // Content is not read here.

                    components.Add(sqlComponent);
                }
            }
            // An empty result set gives an empty list rather than null.
            return components;
        }

        /// <summary>
        /// Extracts table names from a SQL query for better error reporting.
        /// </summary>
        private static string ExtractTableNamesFromQuery(string query)
        {
            // An empty result here makes the caller fall back to the template-name error message.
            if (string.IsNullOrWhiteSpace(query))
                return string.Empty;

            var tableNames = new List<string>();
            // Keywords are searched in an upper-cased copy, but names are cut from the original
            // query at the same positions, so table names keep their original casing.
            var upperQuery = query.ToUpperInvariant();

            // Extract FROM table
            var fromIndex = upperQuery.IndexOf("FROM ", StringComparison.Ordinal);
            // Only the first FROM is used. The name ends at whitespace, a comma or a parenthesis;
            // if no terminator follows, the rest of the query is taken.
            if (fromIndex >= 0)
            {
                var afterFrom = query.Substring(fromIndex + 5).TrimStart();
                var tableEnd = afterFrom.IndexOfAny(new[] { ' ', ',', '\n', '\r', '\t', '(', ')' });
                var tableName = tableEnd > 0 ? afterFrom.Substring(0, tableEnd) : afterFrom;
                if (!string.IsNullOrWhiteSpace(tableName))
                    tableNames.Add(tableName.Trim());
            }

            // Extract JOIN tables
            var joinKeywords = new[] { "JOIN ", "INNER JOIN ", "LEFT JOIN ", "RIGHT JOIN ", "OUTER JOIN " };
            // Every occurrence of each keyword is scanned. "JOIN " also matches inside "INNER JOIN
            // " and the others, so one table is found several times, and the case-insensitive
            // Contains check adds it only once.
            foreach (var keyword in joinKeywords)
            {
                var index = 0;
                while ((index = upperQuery.IndexOf(keyword, index, StringComparison.Ordinal)) >= 0)
                {
                    var afterJoin = query.Substring(index + keyword.Length).TrimStart();
                    var tableEnd = afterJoin.IndexOfAny(new[] { ' ', '\n', '\r', '\t', '(' });
                    var tableName = tableEnd > 0 ? afterJoin.Substring(0, tableEnd) : afterJoin;
                    if (!string.IsNullOrWhiteSpace(tableName) && !tableNames.Contains(tableName, StringComparer.OrdinalIgnoreCase))
                        tableNames.Add(tableName.Trim());
                    // Moves past the current match so the next IndexOf finds the following
                    // occurrence.
                    index += keyword.Length;
                }
            }

            // Names are joined with ", " in the order found, FROM first. The result is empty when
            // no table was found.
            return string.Join(", ", tableNames);
        }
    }
}
