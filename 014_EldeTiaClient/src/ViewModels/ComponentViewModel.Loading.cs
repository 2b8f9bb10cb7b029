using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using EldeTia.Client.Services;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Views;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Utils;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.Client.Events;
using EldeTia.Common.Services;
using EldeTia.Repository.LiteDB;
using EldeTia.Templates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using EldeTia.VersionControl;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using DynamicData;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// ViewModel for component management with DynamicData integration.
/// Loads data reactively from LiteDB repository.
/// </summary>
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
    /// <summary>
    /// Loads components from the repository using proxies.
    /// </summary>
    /// <param name="useCachedStatuses">
    /// When true, keeps the DatabaseStatus stored in the repository instead of resetting
    /// it to "Unknown".
    /// </param>
    private async Task LoadFromRepositoryAsync(bool useCachedStatuses = false)
    {
        try
        {
            // The "components" folder under the project directory is the root that every
            // RelativeFileName below is resolved against; RequireCurrent is read once so all
            // phases use the same workspace.
            var componentsBasePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");

            // Build O(1) lookup for basket membership to avoid O(n) per-component scans.
            var basketKeys = new HashSet<string>(
                _basketService.BasketModel.BasketCollection.Select(b => b.Category + "|" + b.FileName),
                StringComparer.OrdinalIgnoreCase);

            // ---- Phase 1: I/O-bound phase ----
            // Enumerate repository components and collect (SqlComponent, DatabaseStatus) pairs
            // off the UI thread, separately from the reconciliation phase below.
            var repositoryComponents = new List<(SqlComponent Component, string DatabaseStatus)>();

            // The repository enumeration runs on the thread pool; repositoryComponents is only
            // read after this await completes, so the plain List needs no locking.
            await Task.Run(async () =>
            {
                await foreach (var sqlComponent in _repositoryService.GetComponents(_category))
                {
                    string dbStatus;
                    // A cached status is reused only when the caller asks for it and the stored
                    // value is non-empty; an empty stored status still becomes "Unknown".
                    if (useCachedStatuses && !string.IsNullOrEmpty(sqlComponent.DatabaseStatus))
                    {
                        dbStatus = sqlComponent.DatabaseStatus;
                    }
                    else
                    {
                        dbStatus = "Unknown";
                    }
                    repositoryComponents.Add((SqlComponentToComponent(sqlComponent), dbStatus));
                }
            });

            // With an empty repository the method returns before the cache reconciliation, so
            // items already shown in _sourceCache are left in place rather than cleared.
            if (repositoryComponents.Count == 0)
            {
                _logger.LogInformation("No components found in repository for category '{Category}'", _category);
                return;
            }

            // Update progress message now that we know the count and are moving to the CPU-bound phase.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                BusyMessage = $"Scanning {repositoryComponents.Count:N0} workspace files...";
            });

            // ---- Phase 2: CPU-bound phase (running entirely on the thread pool) ----
            // Fill in missing template definitions, validate hashes, reconcile file
            // metadata, join basket, and build DynamicProxy objects — all without touching
            // the UI thread. Returns proxies + updated components that need repository persistence.
            var fallbackTemplate = GetSingleTemplateForCategory();

            // The template is resolved once before this loop, so every component missing a
            // DefinitionId in this pass receives the same fallback.
            var (loadedProxies, sqlComponentsToPersist) = await Task.Run(() =>
            {
                var componentsToUpdate = new List<SqlComponent>();
                var proxiesToReturn = new List<DynamicProxy<SqlComponent>>(repositoryComponents.Count);

                foreach (var (component, databaseStatus) in repositoryComponents)
                {
                    // Track whether a DefinitionId was filled in from the category's template.
                    // `GetSingleTemplateForCategory` returns null when it can't pick a single
                    // template for this category, in which case nothing is filled in.
                    var definitionIdChanged = false;
                    // Only an empty DefinitionId is filled in; a component that already names a
                    // definition is never reassigned to the category's template.
                    if (string.IsNullOrEmpty(component.DefinitionId))
                    {
                        if (fallbackTemplate?.ComponentId is { Length: > 0 } fallbackDefinitionId)
                        {
                            component.DefinitionId = fallbackDefinitionId;
                            // TemplateName is filled only alongside a new DefinitionId and only
                            // when empty, so an existing name survives even if it differs from the
                            // fallback template.
                            if (string.IsNullOrEmpty(component.TemplateName))
                            {
                                component.TemplateName = fallbackTemplate.Name ?? string.Empty;
                            }
                            definitionIdChanged = true;
                        }
                    }

                    // GetOrCreate may hand back a proxy built in an earlier load, so its
                    // ProxiedObject is not necessarily the component read in this pass.
                    var proxy = _proxyCache.GetOrCreate(component);

                    // When we just filled in DefinitionId on a cached proxy (whose
                    // ProxiedObject is a different instance than `component`), the
                    // persist phase below would write the post-mutation `component`,
                    // not the cached proxy. Align the proxy with the in-memory fill-in.
                    if (definitionIdChanged && !ReferenceEquals(proxy.ProxiedObject, component))
                    {
                        // Only empty fields on the cached object are filled, so values it already
                        // holds are not overwritten by the repository copy.
                        if (string.IsNullOrEmpty(proxy.ProxiedObject.DefinitionId))
                            proxy.ProxiedObject.DefinitionId = component.DefinitionId;
                        if (string.IsNullOrEmpty(proxy.ProxiedObject.TemplateName))
                            proxy.ProxiedObject.TemplateName = component.TemplateName;
                    }

                    // BeginUpdate and EndUpdate bracket all property writes for this item; the
                    // finally block ensures EndUpdate still runs if a file check throws midway.
                    proxy.BeginUpdate();
                    try
                    {
                        // Apply the database status derived from the last connection
                        proxy.SetProperty(nameof(SqlComponent.DatabaseStatus), databaseStatus);

                        var filePath = Path.Combine(componentsBasePath, component.RelativeFileName);
                        // The file check and the later LastWriteTime read are separate calls, so a
                        // file deleted in between surfaces as an exception caught by the outer
                        // handler.
                        if (File.Exists(filePath))
                        {
                            var fileInfo = new FileInfo(filePath);
                            var fileLastModified = fileInfo.LastWriteTime;

                            // The status is set to "Clean" whenever the file exists; this pass
                            // never marks a file as modified.
                            proxy.SetProperty("FileStatus", "Clean");
                            proxy.SetProperty("LastModified", fileLastModified);

                            // Validate ContentHash stored in LiteDB against the actual file on disk.
                            bool contentHashUpdated = ValidateContentHashOnLoad(component, filePath, fileInfo);

                            // Persist when the definition or hash changed, or when the stored
                            // timestamp drifts from the file by more than a second.
                            if (definitionIdChanged || contentHashUpdated ||
                                (component.UpdatedDate.HasValue &&
                                 Math.Abs((component.UpdatedDate.Value - fileLastModified).TotalSeconds) > 1))
                            {
                                // UpdatedDate is aligned to the file before conversion so the
                                // persisted record carries the disk timestamp.
                                component.UpdatedDate = fileLastModified;
                                componentsToUpdate.Add(ComponentToSqlComponent(component));
                            }
                        }
                        else
                        {
                            // File does not exist on disk but component was in repository
                            proxy.SetProperty("FileStatus", "NotFound");
                            // DateTime.MinValue stands for "no file" in LastModified.
                            proxy.SetProperty("LastModified", DateTime.MinValue);

                            // Invalidate extraction state in database when file is missing
                            component.UpdatedDate = null;
                            component.ExtractedDate = null;
                            component.ExtractedFrom = string.Empty;
                            component.ContentHash = string.Empty;
                            component.ContentSize = 0;
                            componentsToUpdate.Add(ComponentToSqlComponent(component));
                        }

                        // Join basket membership using the pre-built HashSet (O(1) vs O(n))
                        var isInBasket = basketKeys.Contains(component.Category + "|" + component.FileName);
                        proxy.SetProperty(nameof(SqlComponent.IsInBasket), isInBasket);
                    }
                    finally
                    {
                        proxy.EndUpdate();
                    }

                    proxiesToReturn.Add(proxy);
                }

                return (proxiesToReturn, componentsToUpdate);
            });

            // ---- Phase 3: Batch persist ----
            // Persist updated SqlComponents (hash invalidations, extraction state resets) in a single
            // UpdateComponents call so dispose/open/dispose happens once for all updated components.
            if (sqlComponentsToPersist.Count > 0)
            {
                // A failed batch write is logged and swallowed, so the proxies still reach the
                // cache and the next load detects the same differences again.
                await Task.Run(() =>
                {
                    try
                    {
                        _repositoryService.UpdateComponents(sqlComponentsToPersist);
                        _logger.LogDebug("Batch-updated {Count} components during repository load for category '{Category}'",
                            sqlComponentsToPersist.Count, Title);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to batch-update {Count} components during repository load",
                            sqlComponentsToPersist.Count);
                    }
                });
            }

            // ---- Phase 4: Fast projection swap ----
            // Reconcile the SourceCache by removing keys that should no longer be shown,
            // then adding the freshly-built proxies.
            //
            // BULK SORT INVARIANT: We compute the diff and apply it in a *single* Edit()
            // transaction so DynamicData recomputes the sorted projection exactly once.
            // Editing per-item on a sorted projection would trigger O(N²) re-sorts.
            var existingKeys = new HashSet<string>(_sourceCache.Keys, StringComparer.Ordinal);
            // Ids are compared ordinally here, while LoadFromFileSystemAsync compares them
            // case-insensitively; Ids differing only by case count as separate keys in this
            // method.
            var loadedKeys = new HashSet<string>(loadedProxies.Select(p => p.ProxiedObject.Id), StringComparer.Ordinal);

            // Materialize the "new" proxies — these are the items added to the cache.
            // Proxies whose Id is already in _sourceCache are excluded; their properties
            // were updated in place above, so no Edit work is needed for them.
            var newProxies = loadedProxies.Where(p => !existingKeys.Contains(p.ProxiedObject.Id)).ToList();

            var goneKeys = existingKeys.Where(k => !loadedKeys.Contains(k)).ToList();

            // Skipping Edit when nothing was added or removed avoids emitting an empty change set
            // to subscribers.
            if (newProxies.Count > 0 || goneKeys.Count > 0)
            {
                _sourceCache.Edit(updater =>
                {
                    if (goneKeys.Count > 0)
                    {
                        updater.RemoveKeys(goneKeys);
                    }

                    if (newProxies.Count > 0)
                    {
                        updater.AddOrUpdate(newProxies);
                    }
                });
            }

            _logger.LogInformation(
                "Loaded {Count} components from repository for category '{Category}' (added: {Added}, removed: {Removed}, in-place updates: {Updated})",
                loadedProxies.Count, Title, newProxies.Count, goneKeys.Count, loadedProxies.Count - newProxies.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading components from repository for category '{Category}'", Title);
        }
    }

    /// <summary>
    /// Loads components from the file system via GetComponents and persists any
    /// filesystem-only components to the repository. Must run after LoadFromRepositoryAsync.
    /// </summary>
    private async Task LoadFromFileSystemAsync()
    {
        // When CanLoadFromFileSystem is false the method does nothing, so files present only on
        // disk stay out of the list.
        if (!CanLoadFromFileSystem)
            return;

        try
        {
            var componentsBasePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");
            // The category name is made file-name safe the same way the folder was created; an
            // unsafe category name would otherwise not match its directory.
            var categoryDir = Path.Combine(componentsBasePath, FileUtils.MakeValidFileName(_category));
            if (!Directory.Exists(categoryDir))
            {
                _logger.LogInformation("Components folder does not exist for category '{Category}' at '{Path}'",
                    _category, categoryDir);
                return;
            }

            // Build a HashSet of component IDs already in the cache for O(1) skip lookups.
            var existingIds = new HashSet<string>(
                _sourceCache.Items.Select(p => p.ProxiedObject.Id),
                StringComparer.OrdinalIgnoreCase);

            // ---- Phase 1: CPU-bound phase ----
            // Enumerate .sql files and build proxies for components not already in the cache, off the UI thread.
            var fallbackTemplate = GetSingleTemplateForCategory();
            var (newProxies, sqlComponentsToPersist) = await Task.Run(() =>
            {
                var proxiesToReturn = new List<DynamicProxy<SqlComponent>>();
                var componentsToPersist = new List<SqlComponent>();

                foreach (var filePath in Directory.EnumerateFiles(categoryDir, "*.sql"))
                {
                    var fileName = Path.GetFileName(filePath);
                    var componentName = Path.GetFileNameWithoutExtension(fileName);

                    // One repository lookup is made per file, before the skip check, so a file
                    // already shown still costs a read.
                    var sqlComponent = _repositoryService.GetComponent(_category, fileName);
                    var isNewRepositoryComponent = sqlComponent == null;
                    // A file with no record becomes a new component built from the category and
                    // the file name without its extension; it keeps the file's own name.
                    sqlComponent ??= new SqlComponent(_category, componentName) { FileName = fileName };

                    var component = SqlComponentToComponent(sqlComponent);

                    // Files whose component is already in the cache, usually from the repository
                    // load, are skipped, which is why this method must run after
                    // LoadFromRepositoryAsync.
                    if (existingIds.Contains(component.Id))
                        continue;

                    // Track whether we filled in DefinitionId this iteration so the
                    // persist phase below knows the in-memory object was modified.
                    var definitionIdChanged = false;
                    if (string.IsNullOrEmpty(component.DefinitionId))
                    {
                        if (fallbackTemplate?.ComponentId is { Length: > 0 } fallbackDefinitionId)
                        {
                            component.DefinitionId = fallbackDefinitionId;
                            if (string.IsNullOrEmpty(component.TemplateName))
                            {
                                component.TemplateName = fallbackTemplate.Name ?? string.Empty;
                            }
                            definitionIdChanged = true;
                        }
                    }

                    var fileInfo = new FileInfo(filePath);
                    // UpdatedDate takes the file time so the persisted record passes the
                    // one-second drift check in the next repository load.
                    component.UpdatedDate = fileInfo.LastWriteTime;

                    var newProxy = _proxyCache.GetOrCreate(component);
                    newProxy.BeginUpdate();
                    try
                    {
                        newProxy.SetProperty("FileStatus", "Clean");
                        newProxy.SetProperty("LastModified", fileInfo.LastWriteTime);
                        // Components found only on disk have no database status yet, so they
                        // always start as "Unknown".
                        newProxy.SetProperty(nameof(SqlComponent.DatabaseStatus), "Unknown");
                        newProxy.SetProperty(nameof(SqlComponent.IsInBasket),
                            _basketService.IsComponentInBasket(component.Category, component.FileName));
                    }
                    finally
                    {
                        newProxy.EndUpdate();
                    }

                    proxiesToReturn.Add(newProxy);

                    // Persist filesystem-discovered components to the repository so they
                    // are found by subsequent repository loads.
                    if (isNewRepositoryComponent || definitionIdChanged)
                        componentsToPersist.Add(ComponentToSqlComponent(component));
                }

                return (proxiesToReturn, componentsToPersist);
            });

            // ---- Phase 2: Fast projection swap ----
            // BULK SORT INVARIANT: single AddOrUpdate call → one DynamicData re-sort.
            if (newProxies.Count > 0)
            {
                // The cache is updated before persisting, so the list shows the files even when
                // the repository write that follows fails.
                _sourceCache.AddOrUpdate(newProxies);

                // ---- Phase 3: Batch persist ----
                // Write newly discovered filesystem components to the repository in
                // a single UpdateComponents invocation so dispose/open/dispose happens once.
                if (sqlComponentsToPersist.Count > 0)
                {
                    await Task.Run(() =>
                    {
                        try
                        {
                            _repositoryService.UpdateComponents(sqlComponentsToPersist);
                            _logger.LogDebug(
                                "Persisted {Count} filesystem-discovered components to repository for category '{Category}'",
                                sqlComponentsToPersist.Count, Title);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex,
                                "Failed to persist {Count} filesystem-discovered components to repository",
                                sqlComponentsToPersist.Count);
                        }
                    });
                }

                _logger.LogInformation("Loaded {Count} filesystem-only components for category '{Category}'",
                    newProxies.Count, Title);
            }
            else
            {
                _logger.LogInformation("No additional filesystem components found for category '{Category}'", Title);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load components from file system for category '{Category}'", Title);
        }
    }

    /// <summary>
    /// Loads components from the basket and applies them to the current view,
    /// replacing any existing components.
    /// </summary>
    private async Task LoadFromBasketAsync()
    {
        try
        {
            // Take a snapshot of the basket before doing anything else so we
            // don't get a half-applied load if the user toggles a checkbox mid-load.
            var basketItems = _basketService.BasketModel.BasketCollection.ToList();
            if (basketItems.Count == 0)
            {
                _logger.LogInformation("No items in basket");
                return;
            }

            var componentsBasePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");

            // Snapshot the known basket statuses once, before the worker loop below runs
            // off the UI thread.
            var knownStatuses = _basketService.GetKnownDatabaseStatuses();

            // Decide whether to use the persisted SqlComponent.DatabaseStatus from the last
            // connection as a fallback when there's no known status for a given component.
            var currentSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
            var useCachedStatuses = false;
            if (currentSession is not null)
            {
                var lastConnection = _repositoryService.GetLastConnectionSummary();
                // A cached status is reused only when the last recorded connection matches the
                // current session's summary, compared case-insensitively; without a session, or
                // with an empty summary, only known statuses or "Unknown" are used.
                useCachedStatuses = !string.IsNullOrEmpty(lastConnection)
                    && string.Equals(lastConnection, currentSession.ConnectionSummary, StringComparison.OrdinalIgnoreCase);
            }

            // All repository reads (file existence, SqlComponent fallback lookup for basket items
            // not in the repository) happen off the UI thread.
            var basketProxies = await Task.Run(() =>
            {
                var proxiesToReturn = new List<DynamicProxy<SqlComponent>>();

                foreach (var basketItem in basketItems)
                {
                    // Get SqlComponent from repository
                    var sqlComponent = _repositoryService.GetComponent(basketItem.Category, basketItem.FileName);

                    // If not in repository, create from basket item metadata as fallback
                    SqlComponent originalComponent;
                    if (sqlComponent != null)
                    {
                        originalComponent = SqlComponentToComponent(sqlComponent);
                    }
                    else
                    {
                        originalComponent = new SqlComponent(
                            basketItem.Category,
                            basketItem.FileName.Replace(".sql", "")) { FileName = basketItem.FileName };
                        _logger.LogDebug(
                            "Basket item {Category}/{FileName} not in repository, created from basket metadata",
                            basketItem.Category, basketItem.FileName);
                    }

                    // Get or create proxy to subscribe to property changes
                    var proxy = _proxyCache.GetOrCreate(originalComponent);

                    proxy.BeginUpdate();
                    try
                    {
                        // Use the known basket status if there is one; otherwise fall back to
                        // the SqlComponent cache, then "Unknown".
                        var basketKey = originalComponent.Id.ToLowerInvariant();
                        string resolvedStatus;
                        // Priority order: known status first, then the stored status when the
                        // connection matches, then "Unknown".
                        if (knownStatuses.TryGetValue(basketKey, out var liveStatus))
                        {
                            resolvedStatus = liveStatus;
                        }
                        else if (useCachedStatuses && sqlComponent != null && !string.IsNullOrEmpty(sqlComponent.DatabaseStatus))
                        {
                            resolvedStatus = sqlComponent.DatabaseStatus;
                        }
                        else
                        {
                            resolvedStatus = "Unknown";
                        }
                        proxy.SetProperty(nameof(SqlComponent.DatabaseStatus), resolvedStatus);
                        // Every proxy built here comes from the basket, so IsInBasket is always
                        // true.
                        proxy.SetProperty(nameof(SqlComponent.IsInBasket), true);

                        var filePath = Path.Combine(componentsBasePath, originalComponent.RelativeFileName);
                        if (File.Exists(filePath))
                        {
                            var fileInfo = new FileInfo(filePath);
                            proxy.SetProperty("FileStatus", "Clean");
                            proxy.SetProperty("LastModified", fileInfo.LastWriteTime);
                        }
                        else
                        {
                            proxy.SetProperty("FileStatus", "NotFound");
                            proxy.SetProperty("LastModified", DateTime.MinValue);
                        }
                    }
                    finally
                    {
                        proxy.EndUpdate();
                    }

                    proxiesToReturn.Add(proxy);
                }

                return proxiesToReturn;
            });

            // Fast swap — BULK SORT INVARIANT: single Edit() transaction.

            // Determine which currently-displayed keys are no longer in the basket.
            var existingKeys = new HashSet<string>(_sourceCache.Keys, StringComparer.Ordinal);
            var loadedKeys = new HashSet<string>(basketProxies.Select(p => p.ProxiedObject.Id), StringComparer.Ordinal);

            var newProxies = basketProxies.Where(p => !existingKeys.Contains(p.ProxiedObject.Id)).ToList();
            // Any displayed item that is not in the basket is removed, so the view ends up holding
            // exactly the basket's components. An empty basket returns early and leaves the view
            // unchanged.
            var goneKeys = existingKeys.Where(k => !loadedKeys.Contains(k)).ToList();

            if (newProxies.Count > 0 || goneKeys.Count > 0)
            {
                _sourceCache.Edit(updater =>
                {
                    if (goneKeys.Count > 0)
                    {
                        updater.RemoveKeys(goneKeys);
                    }

                    if (newProxies.Count > 0)
                    {
                        updater.AddOrUpdate(newProxies);
                    }
                });
            }

            _logger.LogInformation("Loaded {Count} components from basket (added: {Added}, removed: {Removed})",
                basketProxies.Count, newProxies.Count, goneKeys.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading components from basket");
        }
    }
}
