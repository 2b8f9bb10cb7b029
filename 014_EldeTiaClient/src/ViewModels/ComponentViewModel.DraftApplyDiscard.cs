using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Repository.Model;
using DynamicData;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase, ISelectionProvider, IHandle<DatabaseConnectionEvent>,
    IHandle<TemplateSavedEvent>, IHandle<EldeTia.VersionControl.VersionControl.VersionControlEvent>,
    IHandle<ActivitySessionChangedEvent>, IHandle<ComponentDraftChangedEvent>, IHandle<WorkspaceFileChangedEvent>,
    IHandle<ComponentsClonedEvent>, IHandle<ComponentsDiscardedEvent>
{
    /// <summary>
    /// Validates content hash on load to detect files modified externally while EldeTia was closed.
    /// </summary>
    /// <param name="component">The component to validate.</param>
    /// <param name="filePath">The full path to the component file.</param>
    /// <param name="fileInfo">The file info for the component file.</param>
    /// <returns>True if the component metadata was changed, false otherwise.</returns>
    private bool ValidateContentHashOnLoad(SqlComponent component, string filePath, FileInfo fileInfo)
    {
        // Returns true only when the component entity was mutated (hash seeded or extraction
        // metadata cleared), so the caller knows to persist it; a false return means nothing was
        // changed. Any exception is logged and reported as unchanged, so a failure never
        // invalidates metadata.
        try
        {
            // Only validate if extraction metadata exists
            if (!component.ExtractedDate.HasValue)
                return false;

            // Handle legacy components that don't have a ContentHash stored
            if (string.IsNullOrEmpty(component.ContentHash))
            {
                // Check if the file's last write time equals UpdatedDate - if so, compute initial hash
                if (component.UpdatedDate.HasValue &&
                    Math.Abs((component.UpdatedDate.Value - fileInfo.LastWriteTime).TotalSeconds) <= 1)
                {
                    // The file's write time is within one second of UpdatedDate, so the current
                    // bytes are taken as the ones the tool last wrote and are trusted as the
                    // baseline hash. The one-second tolerance covers file systems that store write
                    // times at coarse precision.
                    var initialHash = ComputeFileHashSafe(filePath);
                    if (!string.IsNullOrEmpty(initialHash))
                    {
                        component.ContentHash = initialHash;
                        component.ContentSize = fileInfo.Length;
                        _logger.LogDebug("Computed initial content hash for legacy component {ComponentId}", component.Id);
                        return true; // Hash was updated, component should be saved
                    }

                    // The hash could not be computed (empty result), so the component is left as
                    // it is and a later load tries again rather than treating it as modified.
                    return false;
                }
                else
                {
                    // File was modified externally - invalidate extracted state
                    InvalidateExtractedMetadataOnComponent(component,
                        "file modified (no hash to verify)");
                    // With no stored hash and write times more than a second apart, nothing proves
                    // the content is unchanged, so the extraction state is dropped.
                    return true;
                }
            }

            // Fast path: compare file size first (instant check)
            if (fileInfo.Length != component.ContentSize)
            {
                // Size is checked before the date shortcut, so a file whose size differs is
                // invalidated even when its write time still matches UpdatedDate.
                InvalidateExtractedMetadataOnComponent(component, "file size changed");
                return true;
            }

            // Fast path: if the file's last write time matches UpdatedDate, skip hashing
            if (component.UpdatedDate.HasValue &&
                Math.Abs((component.UpdatedDate.Value - fileInfo.LastWriteTime).TotalSeconds) <= 1)
            {
                // Dates match - no external modification detected
                return false;
            }

            // Slower path: compute hash (only when dates don't match)
            var currentHash = ComputeFileHashSafe(filePath);
            // An unreadable file yields an empty hash; that is not treated as a mismatch, so a
            // locked or vanished file does not clear extraction metadata.
            if (string.IsNullOrEmpty(currentHash))
                return false;

            // Compare hashes - this detects external modification
            if (!currentHash.Equals(component.ContentHash, StringComparison.Ordinal))
            {
                // The ordinal comparison means any difference in case or encoding of the stored
                // hash string also counts as a change.
                InvalidateExtractedMetadataOnComponent(component, "content hash changed");
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error validating content hash on load for {ComponentId}", component.Id);
        }

        return false;
    }

    /// <summary>
    /// Invalidates extracted metadata on a SqlComponent entity without updating UI.
    /// Used during batch component load to avoid per-component UI updates.
    /// </summary>
    private void InvalidateExtractedMetadataOnComponent(SqlComponent component, string reason)
    {
        // Only the entity is changed here; the caller must save it and refresh the UI. Log before
        // clearing so the old ExtractedFrom and ExtractedDate still appear in the message.
        _logger.LogDebug(
            "Invalidating extracted metadata for {ComponentId}: {Reason} (was extracted from '{ExtractedFrom}' on {ExtractedDate})",
            component.Id, reason, component.ExtractedFrom, component.ExtractedDate);

        // Clear extracted metadata on entity (don't save or update UI - caller handles that)
        component.ExtractedDate = null;
        // Empty strings and zero size, not null, mark "not extracted". ValidateContentHashOnLoad
        // relies on the null ExtractedDate to skip this component on later loads.
        component.ExtractedFrom = string.Empty;
        component.ContentHash = string.Empty;
        component.ContentSize = 0;
    }

    /// <summary>
    /// Apply drafts using IComponentDraftService.
    /// </summary>
    private async Task ApplyDraftsInternalAsync(List<DynamicProxy<SqlComponent>> componentsToProcess)
    {
        // With no draft service, the legacy path copies files directly and handles its own busy
        // state and watcher suppression.
        if (_draftService == null)
        {
            // Fallback to original implementation
            await ApplyDraftsLegacyAsync(componentsToProcess);
            return;
        }

        string draftDirectory = GetDraftDirectory();
        string componentsDirectory = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");

        // For bulk operations, suppress file watcher to prevent UI refresh overhead
        bool isBulk = componentsToProcess.Count > 1;
        // Every path after this point runs inside the try whose finally resumes watching, so
        // suppression is always balanced for bulk runs. A single component keeps the watcher
        // active.
        if (isBulk)
            SuppressFileWatching();

        // Show busy indicator while applying drafts (supports cancellation)
        var cancellationToken = BeginBusyOperation($"Applying {componentsToProcess.Count} draft(s)...");

        // The busy operation and the watcher suppression both begin before this try, so its
        // finally always ends and resumes them.
        List<EldeTia.Client.Contracts.Models.MCP.DraftOperationResult> results;
        try
        {
            var sqlComponents = componentsToProcess.Select(p => p.ProxiedObject).ToList();
            results = await _draftService.ApplyDraftsAsync(
                sqlComponents,
                draftDirectory,
                componentsDirectory,
                cancellationToken);

            var errors = new List<string>();
            var applied = new List<DynamicProxy<SqlComponent>>();

            for (int i = 0; i < results.Count; i++)
            {
                var draftResult = results[i];
                // Results are matched back to proxies by Id, case-insensitively. A result whose Id
                // matches no proxy is skipped silently and is counted neither as applied nor as
                // failed.
                var component = componentsToProcess.FirstOrDefault(p =>
                    string.Equals(p.ProxiedObject.Id, draftResult.ComponentId, StringComparison.OrdinalIgnoreCase));

                if (component == null)
                    continue;

                if (draftResult.Success)
                {
                    // Update UI properties
                    string targetFilePath = Path.Combine(componentsDirectory, component.ProxiedObject.RelativeFileName);
                    // The proxy's reactive properties are set, then raised explicitly; SetProperty
                    // alone is not relied on to notify bindings.
                    component.SetProperty("HasDraft", false);
                    component.SetProperty("FileStatus", "Clean");
                    // The service may have moved or removed the target, so LastModified is only
                    // refreshed when the file exists, and otherwise keeps its old value.
                    if (File.Exists(targetFilePath))
                        component.SetProperty("LastModified", new FileInfo(targetFilePath).LastWriteTime);
                    component.RaisePropertyChanged("HasDraft");
                    component.RaisePropertyChanged("FileStatus");
                    component.RaisePropertyChanged("LastModified");
                    applied.Add(component);
                }
                else
                {
                    errors.Add($"{draftResult.ComponentName}: {draftResult.ErrorMessage}");
                }
            }

            // Notify preview tabs and version control after all UI updates
            if (applied.Count > 0)
            {
                // Keys are lower-cased Ids in a case-insensitive map, so two proxies whose Ids
                // differ only in case collapse into one entry, and the last one wins.
                var metadataUpdates = new Dictionary<string, ComponentMetadataUpdate>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in applied)
                {
                    var sql = c.ProxiedObject;
                    string metadataFilePath = Path.Combine(componentsDirectory, sql.RelativeFileName);
                    metadataUpdates[sql.Id.ToLowerInvariant()] = new ComponentMetadataUpdate
                    {
                        ExtractedDate = sql.ExtractedDate,
                        ExtractedFrom = sql.ExtractedFrom,
                        UpdatedDate = sql.UpdatedDate,
                        ContentHash = sql.ContentHash,
                        ContentSize = sql.ContentSize,
                        FileStatus = "Clean",
                        LastModified = File.Exists(metadataFilePath)
                            ? new FileInfo(metadataFilePath).LastWriteTime
                            : DateTime.MinValue
                    };
                }
                // This runs after all proxy updates, so handlers see a consistent state. No
                // ComponentDraftChangedEvent is published here, unlike the legacy path.
                _basketService.NotifyComponentMetadataUpdated(metadataUpdates);
                UpdateVersionControlStatus();
            }

            // Show errors if any
            if (errors.Count > 0)
            {
                // At most five error lines are listed; the counts in the message still cover every
                // failure. For example, with 8 failures the dialog shows 5 lines and says "8
                // failed".
                await MessageBoxHelper.GetErrorMessageBox("Apply Changes",
                    $"Applied {applied.Count} change(s), but {errors.Count} failed:\n\n{string.Join("\n", errors.Take(5))}").ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
            else
            {
                _logger.LogInformation("Successfully applied {Count} change(s)", applied.Count);
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation the proxies already updated stay updated, and no dialog or metadata
            // notification is sent.
            _logger.LogInformation("ApplyDrafts cancelled by user");
        }
        finally
        {
            EndBusyOperation();
            if (isBulk)
                ResumeFileWatching();
        }

        // This runs after the finally, so the selection count is refreshed on success, failure and
        // cancellation alike.
        UpdateSelectedDraftCount();
    }

    /// <summary>
    /// Apply drafts by copying the draft files over the original component files.
    /// Used when IComponentDraftService is not available.
    /// </summary>
    private async Task ApplyDraftsLegacyAsync(List<DynamicProxy<SqlComponent>> componentsToProcess)
    {
        string draftDirectory = GetDraftDirectory();
        string componentsDirectory = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");
        // appliedCount always equals successComponents.Count; it is kept to match the message
        // wording.
        int appliedCount = 0;
        var errors = new List<string>();
        var successComponents = new List<DynamicProxy<SqlComponent>>();
        // Batch collection for metadata updates so the database is written once
        var sqlComponentsToUpdate = new List<SqlComponent>();

        // Suppress file system watcher to prevent UI refresh during batch operations
        bool isBatchOperation = componentsToProcess.Count > 1;
        if (isBatchOperation)
        {
            // The paired ResumeFileWatching is in the finally below. Code added between these two
            // lines must not throw, or watching stays suppressed.
            SuppressFileWatching();
        }

        try
        {
            foreach (var component in componentsToProcess)
            {
                try
                {
                    string draftFilePath = Path.Combine(draftDirectory, component.ProxiedObject.RelativeFileName);
                    string targetFilePath = Path.Combine(componentsDirectory, component.ProxiedObject.RelativeFileName);

                    // A missing draft is skipped without an error and not counted, so the failure
                    // count only reflects real exceptions.
                    if (!File.Exists(draftFilePath))
                        continue;

                    string? targetDirectory = Path.GetDirectoryName(targetFilePath);
                    if (targetDirectory != null && !Directory.Exists(targetDirectory))
                        Directory.CreateDirectory(targetDirectory);

                    // Replace the original file with the draft and remove the draft
                    File.Copy(draftFilePath, targetFilePath, true);
                    // The draft is deleted only after a successful overwrite. If the copy throws,
                    // the draft survives for a retry.
                    File.Delete(draftFilePath);

                    // This only queues the entity; the database write happens once, after the
                    // loop. It must run after the copy so the hash and size describe the new file.
                    ApplyDraftMetadataToComponentBatch(component, targetFilePath, sqlComponentsToUpdate);

                    // Update UI properties
                    component.SetProperty("HasDraft", false);
                    component.SetProperty("FileStatus", "Clean");
                    component.SetProperty("LastModified", new FileInfo(targetFilePath).LastWriteTime);
                    component.RaisePropertyChanged("HasDraft");
                    component.RaisePropertyChanged("FileStatus");
                    component.RaisePropertyChanged("LastModified");

                    successComponents.Add(component);
                    appliedCount++;

                    _logger.LogDebug("Saved draft for {ComponentId}", component.ProxiedObject.Id);
                }
                catch (Exception ex)
                {
                    // The failure of one component does not stop the loop; earlier components stay
                    // applied and already-copied files are not rolled back.
                    _logger.LogError(ex, "Error saving draft for {ComponentId}", component.ProxiedObject.Id);
                    errors.Add($"{component.ProxiedObject.FileName}: {ex.Message}");
                }
            }

            // Batch-update all metadata entities in one call
            if (sqlComponentsToUpdate.Count > 0)
            {
                try
                {
                    // A failed batch save is only logged. Files are already replaced, so in-memory
                    // metadata can then differ from the stored metadata until the next load.
                    _repositoryService.UpdateComponents(sqlComponentsToUpdate);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to batch-update {Count} components after draft apply", sqlComponentsToUpdate.Count);
                }
            }

            // Push the updated components into the cache
            if (successComponents.Count > 0)
            {
                // A single Edit call sends one change set for all components instead of one per
                // component.
                _sourceCache.Edit(innerCache =>
                {
                    foreach (var c in successComponents)
                        innerCache.AddOrUpdate(c);
                });
            }
        }
        finally
        {
            // Resume file watching if it was suppressed
            if (isBatchOperation)
            {
                // Watching resumes before the notifications and the dialog, so any watcher events
                // from the copies can arrive while they run.
                ResumeFileWatching();
            }
        }

        // Notify preview tabs and other handlers
        if (successComponents.Count > 0)
        {
            var metadataUpdates = new Dictionary<string, ComponentMetadataUpdate>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in successComponents)
            {
                var sql = c.ProxiedObject;
                string metadataFilePath = Path.Combine(componentsDirectory, sql.RelativeFileName);
                metadataUpdates[sql.Id.ToLowerInvariant()] = new ComponentMetadataUpdate
                {
                    ExtractedDate = sql.ExtractedDate,
                    ExtractedFrom = sql.ExtractedFrom,
                    UpdatedDate = sql.UpdatedDate,
                    ContentHash = sql.ContentHash,
                    ContentSize = sql.ContentSize,
                    FileStatus = "Clean",
                    LastModified = File.Exists(metadataFilePath)
                        ? new FileInfo(metadataFilePath).LastWriteTime
                        : DateTime.MinValue
                };
            }
            _basketService.NotifyComponentMetadataUpdated(metadataUpdates);

            // The event is published only after watching resumes, and only for components whose
            // copy succeeded.
            _eventAggregatorService.PublishOnCurrentThread(new ComponentDraftChangedEvent
            {
                ComponentIds = successComponents.Select(c => c.ProxiedObject.Id).ToList(),
                ChangeType = DraftChangeType.DraftApplied
            });
            UpdateVersionControlStatus();
        }

        // Show errors if any
        if (errors.Count > 0)
        {
            await MessageBoxHelper.GetErrorMessageBox("Apply Changes",
                $"Applied {appliedCount} change(s), but {errors.Count} failed:\n\n{string.Join("\n", errors.Take(5))}").ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        else
        {
            _logger.LogInformation("Successfully applied {Count} change(s)", appliedCount);
        }

        UpdateSelectedDraftCount();
    }

    /// <summary>
    /// Update the in-memory SqlComponent's metadata with extraction information after draft is applied.
    /// The component is saved to the database when the draft metadata holds an extraction date;
    /// the draft metadata is removed afterwards in every case.
    /// </summary>
    private void ApplyDraftMetadataToComponent(DynamicProxy<SqlComponent> component, string targetFilePath)
    {
        // This is the non-batching variant: it saves the entity immediately. Exceptions are logged
        // only, so a failure here leaves the file applied while the metadata is not updated.
        try
        {
            string componentId = component.ProxiedObject.Id;
            
            // Get the draft metadata stored for this component
            var draftMetadata = _repositoryService.GetDraftMetadata(componentId);
            
            // Only apply when the draft metadata holds extraction information
            if (draftMetadata != null && draftMetadata.ExtractedDate.HasValue)
            {
                // Update in-memory component with metadata
                component.ProxiedObject.ExtractedDate = draftMetadata.ExtractedDate;
                // UpdatedDate is set to the local time the metadata is applied, not to the file's
                // write time. ValidateContentHashOnLoad compares the two within one second, so a
                // later load may need the hash path.
                component.ProxiedObject.ExtractedFrom = draftMetadata.ExtractedFrom;
                component.ProxiedObject.UpdatedDate = DateTime.Now;

                // Compute new content hash and size from target file
                if (File.Exists(targetFilePath))
                {
                    var fileInfo = new FileInfo(targetFilePath);
                    component.ProxiedObject.ContentSize = fileInfo.Length;
                    // The hash is taken from the target after the copy; if the file is missing,
                    // the previous hash and size stay.
                    component.ProxiedObject.ContentHash = ComputeFileHash(targetFilePath);
                }

                // Save component to database
                var sqlComponent = ComponentToSqlComponent(component.ProxiedObject);
                // ComponentToSqlComponent maps the entity before it is saved.
                _repositoryService.UpdateComponents([sqlComponent]);
                
                _logger.LogDebug(
                    "Applied draft metadata for {ComponentId}: ExtractedDate={ExtractedDate}, ExtractedFrom={ExtractedFrom}",
                    componentId, draftMetadata.ExtractedDate, draftMetadata.ExtractedFrom);
            }
            else
            {
                // Draft metadata without an ExtractedDate counts as stale and is not applied; it
                // is still deleted below.
                _logger.LogDebug("No valid draft metadata found for {ComponentId}, skipping metadata application", componentId);
            }
            
            // Always clean up the draft metadata entity after apply,
            // regardless of whether it was applied or because it was stale.
            _repositoryService.DeleteDraftMetadata(componentId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to apply draft metadata for {ComponentId}", component.ProxiedObject.Id);
        }
    }

    /// <summary>
    /// Applies draft metadata to a component but defers the UpdateComponents database call
    /// to the caller by adding the result to a batch list. ContentSize/ContentHash are computed
    /// from the target file.
    /// </summary>
    private void ApplyDraftMetadataToComponentBatch(
        DynamicProxy<SqlComponent> component,
        string targetFilePath,
        List<SqlComponent> sqlComponentsToUpdate)
    {
        // Same rules as ApplyDraftMetadataToComponent, but the caller saves the list, so the draft
        // metadata is deleted here before the component is saved.
        try
        {
            string componentId = component.ProxiedObject.Id;

            var draftMetadata = _repositoryService.GetDraftMetadata(componentId);

            if (draftMetadata != null && draftMetadata.ExtractedDate.HasValue)
            {
                component.ProxiedObject.ExtractedDate = draftMetadata.ExtractedDate;
                component.ProxiedObject.ExtractedFrom = draftMetadata.ExtractedFrom;
                component.ProxiedObject.UpdatedDate = DateTime.Now;

                // Compute ContentSize/ContentHash from the target file
                if (File.Exists(targetFilePath))
                {
                    var fileInfo = new FileInfo(targetFilePath);
                    component.ProxiedObject.ContentSize = fileInfo.Length;
                    component.ProxiedObject.ContentHash = ComputeFileHash(targetFilePath);
                }

                // Only components with extraction metadata are queued; the rest get no database
                // update from the apply.
                sqlComponentsToUpdate.Add(ComponentToSqlComponent(component.ProxiedObject));

                _logger.LogDebug(
                    "Prepared draft metadata for {ComponentId}: ExtractedDate={ExtractedDate}, ExtractedFrom={ExtractedFrom}",
                    componentId, draftMetadata.ExtractedDate, draftMetadata.ExtractedFrom);
            }
            else
            {
                _logger.LogDebug("No valid draft metadata found for {ComponentId}, skipping metadata application", componentId);
            }

            // Always clean up the draft metadata entity after apply,
            // regardless of whether it was applied or because it was stale.
            _repositoryService.DeleteDraftMetadata(componentId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to apply draft metadata for {ComponentId}", component.ProxiedObject.Id);
        }
    }

    /// <summary>
    /// Discard drafts using IComponentDraftService.
    /// </summary>
    private async Task DiscardDraftsInternalAsync(List<DynamicProxy<SqlComponent>> componentsWithDrafts, string dialogTitle)
    {
        // With no draft service, the legacy path deletes files and draft metadata directly.
        if (_draftService == null)
        {
            // Fallback to original implementation
            await DiscardDraftsLegacyAsync(componentsWithDrafts, dialogTitle);
            return;
        }

        string draftDirectory = GetDraftDirectory();

        var sqlComponents = componentsWithDrafts.Select(p => p.ProxiedObject).ToList();

        // Show busy indicator while discarding drafts (supports cancellation)
        var cancellationToken = BeginBusyOperation($"Discarding {componentsWithDrafts.Count} draft(s)...");
        // BeginBusyOperation is called before this try, so the finally always ends it.
        List<EldeTia.Client.Contracts.Models.MCP.DraftOperationResult> results;
        try
        {
            results = await _draftService.DiscardDraftsAsync(
                sqlComponents,
                draftDirectory,
                cancellationToken);

            int deletedCount = 0;
            var errors = new List<string>();

            foreach (var draftResult in results)
            {
                // Results are matched to proxies by Id, case-insensitively; unmatched results are
                // skipped and not counted.
                var component = componentsWithDrafts.FirstOrDefault(p =>
                    string.Equals(p.ProxiedObject.Id, draftResult.ComponentId, StringComparison.OrdinalIgnoreCase));

                if (component == null)
                    continue;

                if (draftResult.Success)
                {
                    // Update draft property
                    component.SetProperty("HasDraft", false);
                    component.RaisePropertyChanged("HasDraft");
                    deletedCount++;
                }
                else
                {
                    // Only the service's message is shown; the exception detail is not available
                    // here.
                    errors.Add($"{draftResult.ComponentName}: {draftResult.ErrorMessage}");
                }
            }

            // End busy indicator
            EndBusyOperation();

            // Show errors if any
            if (errors.Count > 0)
            {
                await MessageBoxHelper.GetErrorMessageBox(dialogTitle,
                    $"Discarded {deletedCount} draft(s), but {errors.Count} failed:\n\n{string.Join("\n", errors.Take(5))}").ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
            else
            {
                _logger.LogInformation("Successfully discarded {Count} draft(s)", deletedCount);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("DiscardDrafts cancelled by user");
        }
        finally
        {
            // On success EndBusyOperation has already run before the dialog, so here it is called
            // a second time; on cancellation this is the only call.
            EndBusyOperation();
        }

        // Update selected draft count
        UpdateSelectedDraftCount();
    }

    /// <summary>
    /// Discard drafts by deleting the draft files directly.
    /// Used when IComponentDraftService is not available.
    /// </summary>
    private async Task DiscardDraftsLegacyAsync(List<DynamicProxy<SqlComponent>> componentsWithDrafts, string dialogTitle)
    {
        // No busy indicator or watcher suppression is used on this path; each file delete can
        // raise its own watcher event.
        string draftDirectory = GetDraftDirectory();
        int deletedCount = 0;
        var errors = new List<string>();

        foreach (var component in componentsWithDrafts)
        {
            try
            {
                string draftFilePath = Path.Combine(draftDirectory, component.ProxiedObject.RelativeFileName);
                // A missing draft file is skipped, and its draft metadata is left in place.
                if (!File.Exists(draftFilePath))
                    continue;

                File.Delete(draftFilePath);
                // Draft metadata is removed only after the file delete succeeds, so a failed
                // delete keeps both for a retry.
                _repositoryService.DeleteDraftMetadata(component.ProxiedObject.Id);

                // Update draft property
                component.SetProperty("HasDraft", false);
                component.RaisePropertyChanged("HasDraft");
                deletedCount++;

                _logger.LogDebug("Discarded draft for {ComponentId}", component.ProxiedObject.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error discarding draft for {ComponentId}", component.ProxiedObject.Id);
                errors.Add($"{component.ProxiedObject.FileName}: {ex.Message}");
            }
        }

        // Show errors if any
        if (errors.Count > 0)
        {
            await MessageBoxHelper.GetErrorMessageBox(dialogTitle,
                $"Discarded {deletedCount} draft(s), but {errors.Count} failed:\n\n{string.Join("\n", errors.Take(5))}").ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        else
        {
            _logger.LogInformation("Successfully discarded {Count} draft(s)", deletedCount);
        }

        // Fire cross-context event so the backstage tab invalidates its cached draft state.
        if (deletedCount > 0)
        {
            // This selects every proxy whose HasDraft is now false. That includes ones skipped
            // because they already had no draft, so the event may list Ids beyond those deleted
            // here.
            var draftedIds = componentsWithDrafts
                .Where(c => !c.GetProperty<bool>("HasDraft"))
                .Select(c => c.ProxiedObject.Id)
                .ToList();
            if (draftedIds.Count > 0)
            {
                _eventAggregatorService.PublishOnCurrentThread(new ComponentDraftChangedEvent
                {
                    ComponentIds = draftedIds,
                    ChangeType = DraftChangeType.DraftDiscarded
                });
            }
        }

        // Update selected draft count
        UpdateSelectedDraftCount();
    }
}
