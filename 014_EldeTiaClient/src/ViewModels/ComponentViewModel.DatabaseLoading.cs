using Avalonia.Data;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using Avalonia.Media.Imaging;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Controls;
using EldeTia.Client.Events;
using EldeTia.Client.Extensions;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.ViewModels.Interfaces;
using EldeTia.Common;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Utils;
using EldeTia.Database;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using DynamicData;
using DynamicData.Binding;
using FluentResults;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using EldeTia.Templates;
using EldeTia.Templates.Services;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase,
                                          ISelectionProvider,
                                          IHandle<DatabaseConnectionEvent>,
                                          IHandle<TemplateSavedEvent>,
                                          IHandle<VersionControl.VersionControl.VersionControlEvent>,
                                          IHandle<ActivitySessionChangedEvent>,
                                          IHandle<ComponentDraftChangedEvent>,
                                          IHandle<WorkspaceFileChangedEvent>,
                                          IHandle<ComponentsClonedEvent>,
                                          IHandle<ComponentsDiscardedEvent>
{
    /// <summary>
    /// Loads database status for basket components by querying each category's
    /// dynamic templates and comparing actual DB components against basket items.
    /// Results flow back via OnBasketDatabaseStatusUpdated → basket LoadSession().
    /// </summary>
    private async Task LoadBasketDatabaseStatusAsync(IDatabaseSession dbSession)
    {
        try
        {
            // Get unique categories from basket items
            var categories = _sourceCache.Items
                .Select(p => p.ProxiedObject.Category)
                .Where(c => !string.IsNullOrEmpty(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (categories.Count == 0)
            {
                return;
            }

            // Query actual database for all components in these categories
            var dbComponentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var category in categories)
            {
                var templates = _templateService.GetTemplatesByCategory(category);
                foreach (var template in templates)
                {
                    // A template with no dynamic queries stands for a single component built from
                    // the template itself. It counts as present in the database without any query
                    // being run.
                    if (template.DynamicQueries.Any())
                    {
                        foreach (var queryString in template.DynamicQueries)
                        {
                            // Each query's failure is caught separately, so one bad template
                            // leaves the others' results in place. Components that only the failed
                            // query would have returned are then marked NotFound.
                            try
                            {
                                var components = await GetComponentsFromQuery(dbSession, template, queryString);
                                foreach (var component in components)
                                {
                                    dbComponentIds.Add(component.Id.ToLowerInvariant());
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex,
                                    "Basket database status query failed for template '{Template}' in category '{Category}'",
                                    template.Name, category);
                            }
                        }
                    }
                    else
                    {
                        var component = new SqlComponent(template.Category ?? string.Empty, template.Name ?? string.Empty);
                        dbComponentIds.Add(component.Id.ToLowerInvariant());
                    }
                }
            }

            // Build status map: found in DB = Clean, not in DB = NotFound
            var statusMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var proxy in _sourceCache.Items)
            {
                var id = proxy.ProxiedObject.Id.ToLowerInvariant();
                // Any basket item whose id no query returned becomes NotFound, including items
                // from a category whose templates all failed.
                var status = dbComponentIds.Contains(id) ? "Clean" : "NotFound";
                proxy.SetProperty("DatabaseStatus", status);
                proxy.RaisePropertyChanged("DatabaseStatus");
                statusMap[id] = status;
            }

            // Notify IsDirty/icon columns to evaluate new database status immediately
            _databaseStatusFilter?.Refresh();

            // Notify basket so it updates its filteredComponents working set (triggers DataGrid refresh)
            if (statusMap.Count > 0)
            {
                _basketService.NotifyDatabaseStatusUpdated(statusMap);
            }

            _logger.LogInformation(
                "Basket database status check complete: {Count} items checked across {Categories} categories",
                statusMap.Count, categories.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading basket database statuses");
        }
    }

    /// <summary>
    /// Called when basket database status is updated (from a category tab's query results).
    /// Refreshes cell types so database-only basket items show correct cells during validation.
    /// </summary>
    private void OnBasketDatabaseStatusUpdated(Dictionary<string, string> componentStatuses)
    {
        // This returns before posting when the tab is not in basket mode. The _isDisposed check is
        // repeated inside the post because the tab can be disposed before the post runs.
        if (!IsBasketMode || _isDisposed) return;

        Dispatcher.UIThread.Post(() =>
        {
            if (_isDisposed) return;

            // Only refresh if any of our session items are affected
            bool anyMatch = false;
            foreach (var (id, _) in componentStatuses)
            {
                // Lookup uses the keys exactly as sent. The senders in this file send lower-cased
                // ids, so a match depends on the cache using the same key form.
                if (_sourceCache.Lookup(id).HasValue)
                {
                    anyMatch = true;
                    break;
                }
            }

            // Skipping the refresh when no id matches avoids re-filtering on every notification
            // sent by other tabs.
            if (!anyMatch) return;

            _databaseStatusFilter?.Refresh();
            _logger.LogDebug("Basket filter map refreshed from category tab notification");
        });
    }

    /// <summary>
    /// Called when other tabs update component metadata (hash, version, dates).
    /// Refreshes status column caches so IsClean evaluates the updated hash immediately.
    /// </summary>
    private void OnComponentMetadataUpdated(Dictionary<string, ComponentMetadataUpdate> updates)
    {
        if (_isDisposed) return;

        Dispatcher.UIThread.Post(() =>
        {
            if (_isDisposed) return;

            // Only refresh if any of our items are affected
            bool anyMatch = false;
            foreach (var (id, _) in updates)
            {
                if (_sourceCache.Lookup(id).HasValue)
                {
                    anyMatch = true;
                    break;
                }
            }

            if (!anyMatch) return;

            _databaseStatusFilter?.Refresh();
            _workspaceStatusFilter?.Refresh();
            _versionStatusFilter?.Refresh();
            UpdateHasSelectedItemsWithChanges();
            _logger.LogDebug("Filter maps refreshed from cross-tab notification");
        });
    }

    /// <summary>
    /// Convert SqlComponent to Component for database persistence
    /// </summary>
    private static SqlComponent SqlComponentToComponent(SqlComponent sqlComponent)
    {
        // Only the listed members are copied to a new instance. DatabaseStatus and any members not
        // listed are not carried over, and Variables is assigned by reference.
        return new SqlComponent(sqlComponent.Category, sqlComponent.Name)
        {
            FileName = sqlComponent.FileName,
            VersionStatus = sqlComponent.VersionStatus,
            ExtractedDate = sqlComponent.ExtractedDate,
            ExtractedFrom = sqlComponent.ExtractedFrom,
            UpdatedDate = sqlComponent.UpdatedDate,
            ContentHash = sqlComponent.ContentHash,
            ContentSize = sqlComponent.ContentSize,
            DefinitionId = sqlComponent.DefinitionId,
            TemplateName = sqlComponent.TemplateName,
            Variables = sqlComponent.Variables
        };
    }

    /// <summary>
    /// Convert Component to SqlComponent (currently a no-op pass-through)
    /// </summary>
    private static SqlComponent ComponentToSqlComponent(SqlComponent component)
    {
        return component;
    }

    /// <summary>
    /// Apply previously cached database statuses to components so they don't show as NotFound
    /// while waiting for background query results (prevents flicker during reconnect).
    /// </summary>
    private void ApplyCachedDatabaseStatuses()
    {
        var applied = 0;
        foreach (var proxy in _sourceCache.Items)
        {
            var cachedStatus = proxy.ProxiedObject.DatabaseStatus;

            // Items that have no stored status are left as they are, so the filter is refreshed
            // only when at least one status was applied.
            if (!string.IsNullOrEmpty(cachedStatus))
            {
                proxy.SetProperty("DatabaseStatus", cachedStatus);
                proxy.RaisePropertyChanged("DatabaseStatus");
                applied++;
            }
        }

        if (applied > 0)
        {
            _databaseStatusFilter?.Refresh();
            _logger.LogDebug("Applied {Count} cached database statuses for category '{Category}'", applied, Title);
        }
    }

    /// <summary>
    /// Run LoadFromDatabaseAsync on the UI dispatcher and log any failure.
    /// </summary>
    private async Task LoadDatabaseStatusInBackgroundAsync(IDatabaseSession dbSession)
    {
        try
        {
            // This runs on the UI thread because LoadFromDatabaseAsync changes proxies and
            // _sourceCache directly. Only the disk write inside it is moved to the thread pool.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await LoadFromDatabaseAsync(dbSession);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Background database status refresh failed for category '{Category}'", Title);
        }
    }

    /// <summary>
    /// Load components from database and match with existing components
    /// </summary>
    private async Task LoadFromDatabaseAsync(IDatabaseSession dbSession)
    {
        List<DynamicProxy<SqlComponent>> itemsToRemove;
        List<DynamicProxy<SqlComponent>> itemsToAdd;
        List<SqlComponent> componentsToPersist;
        try
        {
            var templates = _templateService.GetTemplatesByCategory(_category);

            var remoteComponents = new List<SqlComponent>();
            string? errorTemplatePath = null;
            foreach (var template in templates)
            {
                var templateComponents = new List<SqlComponent>();

                if (template.DynamicQueries.Any())
                {
                    // Execute each dynamic query and collect results
                    foreach (var queryString in template.DynamicQueries)
                    {
                        // Unlike the basket path, a failing query here is not caught. It ends the
                        // whole load through the outer catch, and no merge takes place.
                        var components = await GetComponentsFromQuery(dbSession, template, queryString);
                        templateComponents.AddRange(components);
                    }
                }
                else
                {
                    // No query — use the template's component directly
                    var sqlComponent = new SqlComponent(template.Category ?? string.Empty, template.Name ?? string.Empty)
                    {
                        DefinitionId = template.ComponentId ?? string.Empty
                    };
                    templateComponents.Add(sqlComponent);
                }

                // Check for duplicates WITHIN this template only (e.g., 1=1 returns same file twice)
                // Do NOT compare against previously loaded templates, or a database-only component
                // will collide with the setup component and get excluded.
                var templateIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in templateComponents)
                {
                    // Ids are lower-cased and compared case-insensitively, so two rows that differ
                    // only in case count as a duplicate. Only the first duplicate template's path
                    // is kept for the warning link.
                    if (!templateIds.Add(c.Id.ToLowerInvariant()))
                    {
                        // Duplicate within the same template
                        if (errorTemplatePath == null)
                            errorTemplatePath = template.FullFileName;
                    }
                }

                remoteComponents.AddRange(templateComponents);
            }

            // Detect duplicate FileNames (multiple database rows with same file name)
            var fileNameMap = new Dictionary<string, SqlComponent>(StringComparer.OrdinalIgnoreCase);
            var duplicateFileNames = new List<string>();
            var duplicateComponents = new List<SqlComponent>(); // Store duplicate components for display
            var excludedComponentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // Components excluded by ExcludeDuplicates

            // Build template lookup for ExcludeDuplicates check
            var templateByDefinitionId = new Dictionary<string, IEldeTiaTemplate>(StringComparer.Ordinal);
            // When two templates share a ComponentId, the first one wins for the ExcludeDuplicates
            // lookup.
            foreach (var t in templates)
            {
                if (t.ComponentId != null)
                    templateByDefinitionId.TryAdd(t.ComponentId, t);
            }

            // The set is cleared before each load, so a row flagged as a duplicate last time is
            // checked afresh.
            _duplicateComponentIds.Clear();           

            foreach (var component in remoteComponents)
            {
                var fileName = component.Id.ToLowerInvariant();
                // The first row for an id wins the slot in fileNameMap. Later rows with the same
                // id are either excluded or recorded as duplicates, so a duplicated id always
                // keeps exactly one entry in the map.
                if (!fileNameMap.TryAdd(fileName, component))
                {
                    // Duplicate detected - check if this template allows duplicates
                    if (!string.IsNullOrEmpty(component.DefinitionId)
                        && templateByDefinitionId.TryGetValue(component.DefinitionId, out var template)
                        && template.ExcludeDuplicates)
                    {
                        // Template allows duplicates — exclude this component from the view
                        excludedComponentIds.Add(fileName);
                        _logger.LogWarning("Duplicate component excluded by template setting: {FileName} (DefinitionId: {DefinitionId})",
                            component.FileName, component.DefinitionId);
                    }
                    else
                    {
                        // No ExcludeDuplicates — show as duplicate error row
                        _duplicateComponentIds.Add(fileName);
                        duplicateFileNames.Add(component.FileName);
                        duplicateComponents.Add(component);
                        _logger.LogError("Duplicate component detected: {FileName} (template query returned multiple rows with same key)", component.FileName);
                    }
                }
            }
            
            // Display errors for duplicate files
            if (_duplicateComponentIds.Count > 0)
            {
                var duplicatePreview = duplicateFileNames.Distinct().Take(3).ToList();
                // The "..." suffix is chosen from the count of distinct duplicate ids, while the
                // preview lists distinct file names. For example, 5 duplicate ids show 3 names
                // followed by "...".
                var duplicateMore = _duplicateComponentIds.Count > 3 ? "..." : "";
                var errorMsg = $"Template error: {_duplicateComponentIds.Count} duplicate component(s) detected ({string.Join(", ", duplicatePreview)}{duplicateMore}). Check template dynamic query.";
                SetWarning(errorMsg, errorTemplatePath);
            }

            // Build a set of basket (category, filename) keys from the basket service
            // for O(1) IsInBasket checks instead of LINQ Any() per row
            var basketKeySet = new HashSet<string>(
                _basketService.BasketModel.BasketCollection.Select(b => b.Category + "|" + b.FileName),
                StringComparer.OrdinalIgnoreCase);

            // Files for this tab are expected under "components" in the project directory, joined
            // with each component's RelativeFileName.
            var extractedRootDirectory = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");
            
            // Note: We're building data locally here, not modifying the collection yet.
            itemsToRemove = new List<DynamicProxy<SqlComponent>>(); // Excluded duplicates that have no file on disk
            itemsToAdd = new List<DynamicProxy<SqlComponent>>();

            // ============================================================
            // MERGE APPROACH (Local Data Preparation)
            // ============================================================

            // Phase 1: Process EXISTING components
            // For each current component, decide whether to:
            // - Update it with database info (if remote version exists)
            // - Remove it (if it is an excluded duplicate without a file)
            // - Keep it visible but mark as "not found" (if it is not in the database)
            var updatedExistingItems = new List<DynamicProxy<SqlComponent>>();

            foreach (var existingProxy in _sourceCache.Items)
            {
                var fileName = existingProxy.ProxiedObject.Id.ToLowerInvariant();

                // Batch the property updates on the existing item until EndUpdate.
                existingProxy.BeginUpdate();

                try
                {
                    // CHECK: Is this a duplicate component detected during query execution?
                    if (_duplicateComponentIds.Contains(fileName))
                    {
                        _logger.LogWarning("Duplicate component detected: {FileName}", existingProxy.ProxiedObject.FileName);
                        existingProxy.SetProperty("HasError", true);
                        existingProxy.SetProperty("ErrorMessage", "Duplicate: Template query returned multiple components with same filename");
                        updatedExistingItems.Add(existingProxy);
                        continue;
                    }

                    // Clear prior duplicate error state if no longer a duplicate
                    if (existingProxy.GetProperty<bool>("HasError"))
                    {
                        var priorError = existingProxy.GetProperty<string>("ErrorMessage") ?? "";
                        // Only errors that this method set, marked by the "Duplicate:" prefix, are
                        // cleared here. Any other error state on the proxy is left untouched.
                        if (priorError.StartsWith("Duplicate:"))
                        {
                            existingProxy.SetProperty("HasError", false);
                            existingProxy.SetProperty("ErrorMessage", null);
                        }
                    }

                    if (fileNameMap.TryGetValue(fileName, out var dbComponent))
                    {
                        // Database has this component - update metadata
                        existingProxy.ProxiedObject.DefinitionId = dbComponent.DefinitionId;
                        existingProxy.ProxiedObject.TemplateName = dbComponent.TemplateName;
                        existingProxy.ProxiedObject.Variables = dbComponent.Variables;
                        existingProxy.ProxiedObject.VariablesSourceConnection = dbSession.ConnectionSummary;
                        
                        // Update FILE_NAME from database (may have changed case or format)
                        // Mark as dirty when the file name differs from the database
                        if (existingProxy.ProxiedObject.FileName != dbComponent.FileName)
                        {
                            existingProxy.IsDirty = true;
                        }
                        existingProxy.SetProperty("FileName", dbComponent.FileName);
                        
                        // Check if file exists and get modification time
                        var filePath = Path.Combine(extractedRootDirectory, existingProxy.ProxiedObject.RelativeFileName);

                        // Handle duplicates: if excluded by ExcludeDuplicates, the component was not added to the repository.
                        // Show it as "Excluded" status to indicate the duplicate was intentionally excluded.
                        if (excludedComponentIds.Contains(fileName))
                        {
                            if (File.Exists(filePath))
                            {
                                // File still exists - show as excluded so user can manually remove it
                                var excludedModified = new FileInfo(filePath).LastWriteTime;
                                existingProxy.SetProperty("LastModified", excludedModified);
                                existingProxy.SetProperty("FileStatus", "Excluded");
                                existingProxy.SetProperty("DatabaseStatus", "Excluded");
                                _logger.LogWarning("Duplicate component on file system shown as excluded: {FileName}",
                                    existingProxy.ProxiedObject.FileName);
                            }
                            else
                            {
                                // File is gone and component was excluded - remove from view entirely
                                existingProxy.SetProperty("FileStatus", "NotFound");
                                existingProxy.SetProperty("DatabaseStatus", "Excluded");
                                existingProxy.SetProperty("LastModified", DateTime.MinValue);
                                // Clearing these dates marks the row as not extracted, in the same
                                // way as a missing file.
                                existingProxy.ProxiedObject.UpdatedDate = null;
                                existingProxy.ProxiedObject.ExtractedDate = null;
                                existingProxy.ProxiedObject.ExtractedFrom = string.Empty;
                                _logger.LogWarning("Duplicate component excluded from view (not on file system): {FileName}",
                                    existingProxy.ProxiedObject.FileName);
                                // Do NOT add to updatedExistingItems, and remove from _sourceCache
                                // so the row is fully removed from the DataGrid on this refresh cycle.
                                itemsToRemove.Add(existingProxy);
                                // Removing the entry keeps Phase 2 from re-adding this row through
                                // _proxyCache. Otherwise the removed row would come back in the
                                // same bulk edit.
                                fileNameMap.Remove(fileName); // Exclude from processing loop below
                                continue; // Skip adding to updatedExistingItems
                            }
                        }
                        else if (File.Exists(filePath))
                        {
                            var lastModified = new FileInfo(filePath).LastWriteTime;
                            existingProxy.SetProperty("LastModified", lastModified);

                            // Compute database and filesystem statuses independently
                            existingProxy.SetProperty("FileStatus", "Clean");
                            existingProxy.SetProperty("DatabaseStatus", "Clean");
                        }
                        else
                        {
                            existingProxy.SetProperty("FileStatus", "NotFound");
                            existingProxy.SetProperty("DatabaseStatus", "Clean");
                            existingProxy.SetProperty("LastModified", DateTime.MinValue);
                            existingProxy.ProxiedObject.UpdatedDate = null;
                            existingProxy.ProxiedObject.ExtractedDate = null;
                            existingProxy.ProxiedObject.ExtractedFrom = string.Empty;
                        }

                        updatedExistingItems.Add(existingProxy);
                        // This entry is removed so that only database rows with no existing proxy
                        // are left for Phase 2.
                        fileNameMap.Remove(existingProxy.ProxiedObject.Id.ToLowerInvariant());
                    }
                    else
                    {
                        // Component not found in database - mark as not found but keep visible
                        existingProxy.SetProperty("DatabaseStatus", "NotFound");
                        updatedExistingItems.Add(existingProxy);
                    }
                }
                finally
                {
                    // Signal completion: triggers RxUI to push the fully baked values to the UI
                    existingProxy.EndUpdate();
                }
            }

            // Phase 2: Process NEW components (database only, not yet in the view).
            // Register them in the repository.
            var databaseOnlyComponents = new List<SqlComponent>();
            // What remains here are database rows with no existing row in the view. For a
            // duplicated id, only the first returned row is ever present.
            foreach (var component in fileNameMap.Values)
            {
                // GetOrCreate may return a proxy that is already cached. The statuses below
                // overwrite whatever that proxy held.
                var proxy = _proxyCache.GetOrCreate(component);
                var filePath = Path.Combine(extractedRootDirectory, component.RelativeFileName);

                DateTime? lastModified;
                if (excludedComponentIds.Contains(component.Id.ToLowerInvariant()))
                {
                    // Extra duplicate excluded by ExcludeDuplicates.
                    // Still add it to the view so the user can see it as "Excluded" and manually remove it.
                    if (File.Exists(filePath))
                    {
                        lastModified = new FileInfo(filePath).LastWriteTime;
                        proxy.SetProperty("FileStatus", "Excluded");
                        proxy.SetProperty("DatabaseStatus", "Excluded");
                        proxy.SetProperty("LastModified", lastModified);
                        component.UpdatedDate = lastModified;
                        _logger.LogWarning("Duplicate component on file system shown as excluded: {FileName}",
                            component.FileName);
                    }
                    else
                    {
                        _logger.LogWarning("Duplicate component excluded from view (not on file system): {FileName}",
                            component.FileName);
                        // An excluded row with no file on disk is never added to the view or saved
                        // to the repository.
                        continue; // Skip — no backing file
                    }
                }
                else
                {
                    // Check actual filesystem
                    if (File.Exists(filePath))
                    {
                        // File exists on disk — set reasonable initial status.
                        lastModified = new FileInfo(filePath).LastWriteTime;
                        proxy.SetProperty("FileStatus", "Clean");
                        proxy.SetProperty("DatabaseStatus", "Clean");
                        proxy.SetProperty("LastModified", lastModified);
                        component.UpdatedDate = lastModified;
                    }
                    else
                    {
                        proxy.SetProperty("FileStatus", "NotFound");
                        proxy.SetProperty("DatabaseStatus", "Clean");
                        proxy.SetProperty("LastModified", DateTime.MinValue);
                        component.UpdatedDate = null;
                        component.ExtractedDate = null;
                        component.ExtractedFrom = string.Empty;
                    }
                }
                databaseOnlyComponents.Add(component);

                var isInBasket = basketKeySet.Contains(component.Category + "|" + component.FileName);
                proxy.SetProperty("IsInBasket", isInBasket);
                itemsToAdd.Add(proxy);
            }

            // Batch-save all database-only components to the repository with a single disk write
            if (databaseOnlyComponents.Count > 0)
            {
                try
                {
                    // A failure here is only logged. The rows are still added to the view, and the
                    // persist step below writes them again.
                    _repositoryService.UpdateComponents(databaseOnlyComponents);
                    _logger.LogDebug("Batch-saved {Count} new database-only components to repository", databaseOnlyComponents.Count);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to batch-save {Count} database-only components to repository",
                        databaseOnlyComponents.Count);
                }
            }

            // Phase 3: Add duplicate components that have NO proxy in the cache.
            // Phase 1 and Phase 2 skip these (excluded by fileNameMap.Remove), so they must
            // be created and added here. This ensures every database item gets its own row
            // in the grid even if the file is missing, so the error message is visible to the user.
            foreach (var dupComponent in duplicateComponents)
            {
                // Duplicate rows are normally present already through Phase 1 or Phase 2 under the
                // same id. This check runs against _sourceCache before the bulk edit, so a proxy
                // queued in itemsToAdd is not seen here. It scans every item for each duplicate.
                if (_sourceCache.Items.Any(p => p.ProxiedObject.Id.Equals(dupComponent.Id, StringComparison.OrdinalIgnoreCase)))
                    continue; // Already present

                var dupProxy = _proxyCache.GetOrCreate(dupComponent);
                dupProxy.SetProperty("DatabaseStatus", "Unknown");
                dupProxy.SetProperty("FileStatus", "NotFound");
                dupProxy.SetProperty("HasError", true);
                dupProxy.SetProperty("ErrorMessage", "Duplicate: Template query returned multiple components with same filename");
                var isInBasket = basketKeySet.Contains(dupComponent.Category + "|" + dupComponent.FileName);
                dupProxy.SetProperty("IsInBasket", isInBasket);
                itemsToAdd.Add(dupProxy);
                _logger.LogWarning("Added duplicate component row: {FileName}", dupComponent.FileName);
            }

            // Count duplicates excluded by ExcludeDuplicates for logging (no user warning)
            if (excludedComponentIds.Count > 0)
            {
                _logger.LogWarning("{Count} duplicate component(s) excluded by ExcludeDuplicates template setting", excludedComponentIds.Count);
            }

            // ============================================================
            // QUERY RESULT MECHANISM (Phase 1, 2 & 3) COMPLETED ABOVE
            // ============================================================
            // SourceCache keeps EXISTING items visible; database-only items are added.
            // TreeDataGridColumnFilterService reacts to this exactly once with bulk changes.

            // ============================================================
            // SINGLE BULK UPDATE
            // ============================================================

            if (itemsToRemove.Count > 0 || itemsToAdd.Count > 0)
            {
                // All removals and additions go through a single Edit. This way the downstream
                // filters receive one changeset instead of one per row.
                _sourceCache.Edit(updater =>
                {
                    // 1. Remove Orphans
                    if (itemsToRemove.Count > 0)
                        updater.Remove(itemsToRemove);

                    // 2. Apply Updates
                    // The proxies are already updated in memory. We pass them back to "Upsert"
                    // which triggers the DataGrid refresh.
                    if (itemsToAdd.Count > 0)
                        updater.AddOrUpdate(itemsToAdd);
                });
            }

            // Notify InverseFilter columns to re-evaluate with freshly computed cache
            // (must happen AFTER _sourceCache.Edit so BasketService sees updated statuses)
            _databaseStatusFilter?.Refresh();
            _statusIndicatorFilter?.Refresh();

            // Notify basket if any of its items got updated database status
            if (basketKeySet.Count > 0)
            {
                var updates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The key is Category|FileName, which must match how basketKeySet is built. The
                // status map sent to the basket is keyed by the lower-case Id instead.
                foreach (var item in _sourceCache.Items)
                {
                    var key = item.ProxiedObject.Category + "|" + item.ProxiedObject.FileName;
                    if (basketKeySet.Contains(key))
                    {
                        // A proxy that never had DatabaseStatus set, such as a duplicate row
                        // skipped in Phase 1, is reported as "Unknown".
                        updates[item.ProxiedObject.Id.ToLowerInvariant()] = item.GetProperty<string>("DatabaseStatus") ?? "Unknown";
                    }
                }
                if (updates.Count > 0)
                    _basketService.NotifyDatabaseStatusUpdated(updates);
            }

            // ============================================================
            // PERSIST TO REPOSITORY (background, non-blocking)
            // ============================================================
            // Prepare data on UI thread, then off-load disk write to ThreadPool.
            // This keeps the UI responsive while LiteDB saves the database.

            // First, update database status from proxy cache
            componentsToPersist = new List<SqlComponent>();
            // This writes the proxy's DatabaseStatus back onto the model, so the stored component
            // matches the cached value that ApplyCachedDatabaseStatuses shows on the next
            // reconnect.
            foreach (var proxy in _sourceCache.Items)
            {
                var sqlComponent = proxy.ProxiedObject;
                sqlComponent.DatabaseStatus = proxy.GetProperty<string>("DatabaseStatus") ?? "Unknown";
                componentsToPersist.Add(ComponentToSqlComponent(sqlComponent));
            }

            // Fire-and-forget persistence: don't block UI validation on LiteDB disk I/O
            if (componentsToPersist.Count > 0)
            {
                // The summary is captured before Task.Run, so the background write does not read
                // dbSession later.
                var connectionSummary = dbSession.ConnectionSummary;
                // The task is not awaited. Any error is only logged, and the method returns before
                // the write has finished.
                Task.Run(() =>
                {
                    try
                    {
                        _repositoryService.UpdateComponents(componentsToPersist);
                        _repositoryService.SetLastConnectionSummary(connectionSummary);
                        _logger.LogDebug(
                            "Persisted {Count} component updates to repository for category '{Category}'",
                            componentsToPersist.Count, Title);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to persist component updates to repository");
                    }
                });
            }

            _logger.LogInformation("Loaded {Count} components from database for category '{Category}'. Updated: {Updated}, Added: {Added}",
                remoteComponents.Count(), Title, updatedExistingItems.Count, itemsToAdd.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading components from database for category '{Category}'", Title);
            // The TemplatePath entry is read from the exception's Data. If it is absent, the
            // warning is shown without a template path.
            var errorTemplatePath = ex.Data["TemplatePath"] as string;
            SetWarning("Database error: " + ex.Message, errorTemplatePath);
        }
    }
}
