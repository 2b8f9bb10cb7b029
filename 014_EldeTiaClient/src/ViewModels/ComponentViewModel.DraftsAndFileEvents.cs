/*
 * Manages per-component SQL drafts and keeps this tab's cached component proxies in step with
 * workspace events. A draft lives under the application data folder in "Drafts/components", at the
 * same relative path that its main file has under the project's "components" folder. A draft's
 * presence is mirrored in each proxy's "HasDraft" property, and its hash, size and source
 * connection are stored through the repository service. The event handlers choose the relevant
 * components on the publisher's thread, then post the cache and proxy changes to the Avalonia UI
 * thread. The _suppressFileEvents flag, toggled by SuppressFileWatching and ResumeFileWatching,
 * makes the workspace file-change handler ignore events.
 */
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using Avalonia.Threading;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Controls;
using EldeTia.Client.Events;
using EldeTia.Client.Extensions;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using EldeTia.Repository.Model.LiteDB;
using EldeTia.Templates;
using DynamicData;
using FluentResults;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System.Collections;
using System.Data;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Security.Cryptography;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// ViewModel for displaying components in a specific category
/// </summary>
public partial class ComponentViewModel : TabControlViewModelBase, ISelectionProvider, IHandle<DatabaseConnectionEvent>, IHandle<TemplateSavedEvent>, IHandle<EldeTia.VersionControl.VersionControl.VersionControlEvent>, IHandle<ActivitySessionChangedEvent>, IHandle<ComponentDraftChangedEvent>, IHandle<WorkspaceFileChangedEvent>, IHandle<ComponentsClonedEvent>, IHandle<ComponentsDiscardedEvent>
{
    /// <summary>
    /// Bindable branch list with a private setter; like the other properties here, it raises a
    /// change notification through RaiseAndSetIfChanged only when the assigned value differs.
    /// </summary>
    public IList<EldeTia.VersionControl.VersionControl.Interfaces.IVersionControlBranch>? GitVersionControlBranches
    {
        get => _gitVersionControlBranches;
        private set => this.RaiseAndSetIfChanged(ref _gitVersionControlBranches, value);
    }

    public IList<EldeTia.VersionControl.VersionControl.Interfaces.IVersionControlBranch>? GitVersionControlBranchesLimited
    {
        get => _gitVersionControlBranchesLimited;
        private set => this.RaiseAndSetIfChanged(ref _gitVersionControlBranchesLimited, value);
    }

    public bool HasMoreBranches
    {
        get => _hasMoreBranches;
        private set => this.RaiseAndSetIfChanged(ref _hasMoreBranches, value);
    }

    public bool HasSelectedItemsWithChanges
    {
        get => _hasSelectedItemsWithChanges;
        private set => this.RaiseAndSetIfChanged(ref _hasSelectedItemsWithChanges, value);
    }

    public ReactiveCommand<string, Unit> CompareGitBranchCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> CompareIncomingCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> CompareWithLocalCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> CompareWithRemoteCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> SelectBranchToCompareCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> ShowVersionControlDiffCommand { get; private set; }

    /// <summary>
    /// Opens the draft of the single selected component by publishing an OpenSqlEditorEvent that
    /// carries both the draft path and the main file path, with isDraft set. It needs exactly one
    /// selected row whose "HasDraft" is true and whose draft file is on disk; any exception is
    /// logged rather than rethrown.
    /// </summary>
    private void OpenDraft()
    {
        try
        {
            // Each null link in the selection chain collapses to an empty list, so a missing
            // source or selection ends in the count check below instead of throwing.
            var selectedItems = ComponentSource?.RowSelection?.SelectedItems?.OfType<DynamicProxy<SqlComponent>>().ToList() ?? [];

            // Zero or several selected rows return silently, while a missing draft or missing
            // draft file is logged as a warning.
            if (selectedItems.Count != 1)
            {
                return;
            }

            var component = selectedItems[0];

            if (!component.GetProperty<bool>("HasDraft"))
            {
                _logger.LogWarning("Cannot open draft - component has no draft: {ComponentId}", component.ProxiedObject.Id);
                return;
            }

            // GetDraftDirectory creates the draft root if it is absent, so this call can have the
            // side effect of creating a folder even when no draft is found.
            var draftDirectory = GetDraftDirectory();
            var draftPath = Path.Combine(draftDirectory, component.ProxiedObject.RelativeFileName);

            if (!File.Exists(draftPath))
            {
                _logger.LogWarning("Cannot open draft file - file does not exist: {FilePath}", draftPath);
                return;
            }

            // The main path is built as project directory + "components" + RelativeFileName,
            // matching the paths used in ReevaluateDraftForComponentCore and
            // ExtractDraftComponent.
            var mainFilePath = Path.Combine(this._workspaceService.RequireCurrent.ProjectDirectory.FullName, "components",
                component.ProxiedObject.RelativeFileName);

            // Publish event to open main file with draft loading mode
            _eventAggregatorService.PublishOnCurrentThread(new OpenSqlEditorEvent(component, draftPath, isDraft: true, mainFilePath));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open draft file");
        }
    }

    /// <summary>
    /// Enabled whenever at least one row is selected, whether or not any selected row has a draft.
    /// </summary>
    private IObservable<bool> CanDeleteDraft()
    {
        return this.WhenAnyValue(x => x.SelectedItemsCount)
            .Select(count => count > 0);
    }

    /// <summary>
    /// Enabled only when exactly one row is selected and that row counts as a draft; for example,
    /// two selected rows with one draft among them give false.
    /// </summary>
    private IObservable<bool> CanOpenDraft()
    {
        return this.WhenAnyValue(x => x.SelectedItemsCount, x => x.SelectedDraftCount)
            .Select(tuple =>
            {
                var (count, draftCount) = tuple;
                return count == 1 && draftCount == 1;
            });
    }

    /// <summary>
    /// Always enabled: a single true value that never changes.
    /// </summary>
    private static IObservable<bool> CanSaveDrafts()
    {
        return Observable.Return(true);
    }

    /// <summary>
    /// Uses the same rule as CanOpenDraft: exactly one selected row, and it has a draft.
    /// </summary>
    private IObservable<bool> CanCompareWithDraft()
    {
        return this.WhenAnyValue(x => x.SelectedItemsCount, x => x.SelectedDraftCount)
            .Select(tuple =>
            {
                var (count, draftCount) = tuple;
                return count == 1 && draftCount == 1;
            });
    }

    /// <summary>
    /// Resolves the shared draft root and creates it on demand, so callers can combine paths and
    /// write files without checking first. For a RelativeFileName of "orders/get.sql" the draft
    /// ends up at &lt;ApplicationData&gt;/Drafts/components/orders/get.sql.
    /// </summary>
    private string GetDraftDirectory()
    {
        var draftDirectory = Path.Combine(this._workspaceService.RequireCurrent.ApplicationDataDirectory, "Drafts", "components");

        if (!Directory.Exists(draftDirectory))
        {
            Directory.CreateDirectory(draftDirectory);
        }

        return draftDirectory;
    }

    /// <summary>
    /// Cleans up all draft files and their metadata.
    /// </summary>
    public void CleanupAllDrafts()
    {
        // Works in three phases: delete every file, clear metadata and the flag for each cached
        // component, then remove folders left empty. A failure on one file, component or folder is
        // logged and the loop goes on; an outer failure is logged as an error.
        try
        {
            var draftDirectory = GetDraftDirectory();
            // GetDraftDirectory has just created the folder, so this return only applies if it
            // vanished between the two calls.
            if (!Directory.Exists(draftDirectory))
            {
                return;
            }

            // Files are gathered recursively across the whole draft root, while the metadata loop
            // below covers only the components in this tab's cache.
            var draftFiles = Directory.GetFiles(draftDirectory, "*", SearchOption.AllDirectories);

            foreach (var draftFile in draftFiles)
            {
                try
                {
                    File.Delete(draftFile);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete draft file: {FilePath}", draftFile);
                }
            }

            // Clean up draft metadata from repository for all components in this category
            foreach (var component in _sourceCache.Items)
            {
                try
                {
                    _repositoryService.DeleteDraftMetadata(component.ProxiedObject.Id);
                    component.SetProperty("HasDraft", false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete draft metadata for component: {ComponentId}", component.ProxiedObject.Id);
                }
            }

            // Sorting by descending path length puts children before their parents; for example,
            // "…/a/b" is handled before "…/a", so "a" can be empty by the time it is checked. The
            // draft root itself is not in this list and is kept.
            var emptyDirs = Directory.GetDirectories(draftDirectory, "*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.Length);

            foreach (var dir in emptyDirs)
            {
                try
                {
                    // Folders that still hold any entry are kept, and the Exists check skips
                    // anything already gone.
                    if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                    {
                        Directory.Delete(dir);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete empty directory: {DirPath}", dir);
                }
            }

            _logger.LogInformation("Cleaned up drafts for category '{Category}'", this.Title);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning up drafts for category '{Category}'", this.Title);
        }
    }

    /// <summary>
    /// Re-evaluates draft status for a component after main file is saved.
    /// If draft is now identical to main file, deletes the draft.
    /// </summary>
    private void ReevaluateDraftForComponent(DynamicProxy<SqlComponent> component)
    {
        // Entry point for other callers that always publishes a cross-tab notification when the
        // draft state flips.
        ReevaluateDraftForComponentCore(component, notifyCrossTabs: true);
    }

    /// <summary>
    /// Decides the draft state in order. An empty RelativeFileName means no draft. A missing draft
    /// file means no draft and its metadata is deleted. A draft without a main file counts as a
    /// draft. A draft identical to the main file is deleted along with its metadata. Any other
    /// draft is kept. An event is published only on a real transition, and only if notifyCrossTabs
    /// is set.
    /// </summary>
    private void ReevaluateDraftForComponentCore(DynamicProxy<SqlComponent> component, bool notifyCrossTabs)
    {
        try
        {
            if (string.IsNullOrEmpty(component.ProxiedObject.RelativeFileName))
            {
                component.SetProperty("HasDraft", false);
                return;
            }

            var draftDirectory = GetDraftDirectory();
            var draftPath = Path.Combine(draftDirectory, component.ProxiedObject.RelativeFileName);
            // The previous flag is captured before any change so that the transitions below can be
            // detected; for example, true → false publishes DraftDiscarded, while false → false
            // publishes nothing.
            var hadDraft = component.GetProperty<bool>("HasDraft");

            if (!File.Exists(draftPath))
            {
                component.SetProperty("HasDraft", false);
                _repositoryService.DeleteDraftMetadata(component.ProxiedObject.Id);
                if (hadDraft && notifyCrossTabs)
                    NotifyDraftChanged(component.ProxiedObject.Id, DraftChangeType.DraftDiscarded);
                return;
            }

            var componentsDirectory = Path.Combine(this._workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");
            var mainFilePath = Path.Combine(componentsDirectory, component.ProxiedObject.RelativeFileName);

            if (!File.Exists(mainFilePath))
            {
                // With no main file there is nothing to compare against, so the draft is always
                // kept as a draft.
                component.SetProperty("HasDraft", true);
                if (!hadDraft && notifyCrossTabs)
                    NotifyDraftChanged(component.ProxiedObject.Id, DraftChangeType.DraftCreated);
                return;
            }

            var areIdentical = AreFilesIdentical(draftPath, mainFilePath);

            if (areIdentical)
            {
                File.Delete(draftPath);
                _repositoryService.DeleteDraftMetadata(component.ProxiedObject.Id);

                component.SetProperty("HasDraft", false);
                component.RaisePropertyChanged("HasDraft");

                _logger.LogDebug("Draft deleted for {ComponentId} - now identical to main file", component.ProxiedObject.Id);
                if (hadDraft && notifyCrossTabs)
                    NotifyDraftChanged(component.ProxiedObject.Id, DraftChangeType.DraftDiscarded);
            }
            else
            {
                component.SetProperty("HasDraft", true);
                if (!hadDraft && notifyCrossTabs)
                    NotifyDraftChanged(component.ProxiedObject.Id, DraftChangeType.DraftCreated);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error re-evaluating draft for {ComponentId}", component.ProxiedObject.Id);
        }
    }

    /// <summary>
    /// Publishes synchronously on the calling thread, with a single component id per event.
    /// </summary>
    private void NotifyDraftChanged(string componentId, DraftChangeType changeType)
    {
        _eventAggregatorService.PublishOnCurrentThread(new ComponentDraftChangedEvent
        {
            ComponentIds = [componentId],
            ChangeType = changeType
        });
    }

    /// <summary>
    /// Extracts a single component to a draft file in the draft directory.
    /// Skips if content is identical to main file.
    /// Uses template-by-definitionId lookup for reliable resolution.
    /// </summary>
    private async Task<(bool Success, string Message, bool IsWarning)> ExtractDraftComponent(
        DynamicProxy<SqlComponent> component,
        IDatabaseSession session,
        string draftDirectory,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, IEldeTiaTemplate>? templateByDefinitionId = null)
    {
        // Writes the component's extracted content straight to its draft path, then throws that
        // file away if it matches the main file. Success is true only when a differing draft
        // remains and its metadata has been saved. "Content unchanged" and "Cancelled" come back
        // as non-warning failures that callers can tell apart by message.
        try
        {
            var draftPath = Path.Combine(draftDirectory, component.ProxiedObject.RelativeFileName);

            var result = await ExtractComponentCoreAsync(component, session, draftPath, false, cancellationToken, null, templateByDefinitionId);

            if (!result.Success)
            {
                // The "Cancelled" string is passed through with IsWarning false, so cancellation
                // is never reported as a warning.
                if (result.Message == "Cancelled")
                    return (false, "Cancelled", false);

                // A failed extraction with no message is reported as "Unknown error", keeping the
                // flag that says whether it is a warning.
                return (false, result.Message ?? "Unknown error", result.IsWarning);
            }

            var componentsDirectory = Path.Combine(this._workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");
            var mainFilePath = Path.Combine(componentsDirectory, component.ProxiedObject.RelativeFileName);

            // When the main file does not exist, no comparison is made and the new draft is always
            // kept.
            if (File.Exists(mainFilePath) && AreFilesIdentical(draftPath, mainFilePath))
            {
                File.Delete(draftPath);
                _repositoryService.DeleteDraftMetadata(component.ProxiedObject.Id);
                _logger.LogDebug("Draft skipped for {ComponentId} - content unchanged", component.ProxiedObject.Id);
                return (false, "Content unchanged", false);
            }

            // The metadata records the session's connection name next to the hash and size of the
            // file just written.
            SaveDraftMetadataForComponent(component.ProxiedObject.Id, draftPath, session.ConnectionName);

            _logger.LogDebug("Draft created for {ComponentId}", component.ProxiedObject.Id);
            return (true, "Draft created", false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating draft for {ComponentId}", component.ProxiedObject.Id);
            return (false, ex.Message, false);
        }
    }

    /// <summary>
    /// Saves draft metadata to repository for a component.
    /// </summary>
    private void SaveDraftMetadataForComponent(string componentId, string draftPath, string connectionName)
    {
        // Takes the size and SHA-256 of the draft as written, stamped with local time from
        // DateTime.Now. A failure is only logged, so the draft file can remain on disk without
        // metadata.
        try
        {
            var fileInfo = new FileInfo(draftPath);
            var hash = ComputeFileHash(draftPath);

            var metadata = new DraftMetadata(
                componentId,
                DateTime.Now,
                connectionName,
                hash,
                fileInfo.Length
            );

            _repositoryService.SaveDraftMetadata(metadata);
            _logger.LogDebug("Saved draft metadata for {ComponentId}", componentId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save draft metadata for {ComponentId}", componentId);
        }
    }

    /// <summary>
    /// Computes SHA256 hash of a file.
    /// </summary>
    private static string ComputeFileHash(string filePath)
    {
        // Produces uppercase hex with the dashes removed, 64 characters for SHA-256; for example,
        // bytes 0xAB, 0x01 give "AB01". Unlike ComputeFileHashSafe, any I/O error propagates to
        // the caller.
        using var stream = File.OpenRead(filePath);
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    /// <summary>
    /// Gets draft metadata for a component if it exists and is still valid.
    /// </summary>
    private DraftMetadata? GetValidDraftMetadata(string componentId, string draftPath)
    {
        // Treats metadata as valid only while the draft still has the recorded size and hash. The
        // cheap size check runs first, so hashing happens only when the sizes match. Missing
        // metadata, a mismatch or any exception yields null.
        try
        {
            var metadata = _repositoryService.GetDraftMetadata(componentId);
            if (metadata == null)
                return null;

            var fileInfo = new FileInfo(draftPath);
            if (fileInfo.Length != metadata.OriginalFileSize)
            {
                _logger.LogDebug("Draft metadata invalidated for {ComponentId} - file size changed", componentId);
                return null;
            }

            var currentHash = ComputeFileHash(draftPath);
            if (currentHash != metadata.OriginalContentHash)
            {
                _logger.LogDebug("Draft metadata invalidated for {ComponentId} - content hash changed", componentId);
                return null;
            }

            return metadata;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error validating draft metadata for {ComponentId}", componentId);
            return null;
        }
    }

    /// <summary>
    /// Checks the draft directory for existing drafts and updates the HasDraft property.
    /// </summary>
    private void CheckForExistingDrafts()
    {
        // Sets "HasDraft" from the draft file's existence alone; unlike
        // ReevaluateDraftForComponentCore, it does not compare against the main file or touch
        // metadata.
        var draftDirectory = GetDraftDirectory();

        foreach (var component in _sourceCache.Items)
        {
            if (string.IsNullOrEmpty(component.ProxiedObject.RelativeFileName))
            {
                component.SetProperty("HasDraft", false);
                continue;
            }

            var draftPath = Path.Combine(draftDirectory, component.ProxiedObject.RelativeFileName);
            var hasDraft = File.Exists(draftPath);
            component.SetProperty("HasDraft", hasDraft);
        }
    }

    /// <summary>
    /// Suppresses file watcher event handling on this tab.
    /// </summary>
    private void SuppressFileWatching()
    {
        // While this flag is set, Handle(WorkspaceFileChangedEvent) returns immediately, so events
        // that arrive during suppression are dropped rather than queued.
        _suppressFileEvents = true;
        _logger.LogDebug("File change events suppressed for '{Category}'", this.Title);
    }

    /// <summary>
    /// Resumes file watcher event handling on this tab.
    /// </summary>
    private void ResumeFileWatching()
    {
        _suppressFileEvents = false;
        _logger.LogDebug("File change events resumed for '{Category}'", this.Title);
    }

    /// <summary>
    /// Handles cloned components. Components that belong in this tab are added to the source cache
    /// on the UI thread; basket-mode tabs accept any new component. Already-present components are
    /// updated with the latest cloned state.
    /// </summary>
    public void Handle(ComponentsClonedEvent message)
    {
        // Events that arrive after disposal or carry no components are ignored before any work is
        // done.
        if (this._isDisposed) return;
        if (message.ClonedComponents.Count == 0) return;

        var relevant = new List<SqlComponent>(message.ClonedComponents.Count);
        foreach (var cloned in message.ClonedComponents)
        {
            // A basket-mode tab accepts every cloned component regardless of category.
            if (this.IsBasketMode)
            {
                relevant.Add(cloned);
                continue;
            }

            // Other tabs keep only the clones whose category matches this tab's, ignoring case.
            if (string.Equals(cloned.Category, this._category, StringComparison.OrdinalIgnoreCase))
            {
                relevant.Add(cloned);
            }
        }

        if (relevant.Count == 0) return;

        Dispatcher.UIThread.Post(() =>
        {
            // Checked again because the posted work runs later, and the view model may have been
            // disposed in between.
            if (this._isDisposed) return;

            foreach (var cloned in relevant)
            {
                // A proxy already in the cache keeps its instance; the clone's variables,
                // definition id and template name are copied onto the existing object inside one
                // BeginUpdate/EndUpdate batch.
                var existing = this._sourceCache.Lookup(cloned.Id);
                if (existing.HasValue)
                {
                    var existingProxy = existing.Value;
                    existingProxy.BeginUpdate();
                    try
                    {
                        existingProxy.ProxiedObject.Variables = cloned.Variables;
                        existingProxy.ProxiedObject.DefinitionId = cloned.DefinitionId;
                        existingProxy.ProxiedObject.TemplateName = cloned.TemplateName;
                        ApplyClonedComponentStatus(existingProxy, cloned);
                    }
                    finally
                    {
                        existingProxy.EndUpdate();
                    }
                    continue;
                }

                // A new proxy comes from _proxyCache and gets its status applied before
                // AddOrUpdate, so it enters the cache already marked "Clean".
                var proxy = this._proxyCache.GetOrCreate(cloned);
                proxy.BeginUpdate();
                try
                {
                    ApplyClonedComponentStatus(proxy, cloned);
                }
                finally
                {
                    proxy.EndUpdate();
                }

                this._sourceCache.AddOrUpdate(proxy);
            }

            this._logger.LogInformation("Added {Count} cloned component(s) to '{Category}' source cache", relevant.Count, this.Title);
        });
    }

    /// <summary>
    /// Handles a clone being discarded: pull their proxies out of the cache.
    /// </summary>
    public void Handle(ComponentsDiscardedEvent message)
    {
        // Uses the same relevance rule as the clone handler (basket mode, or a case-insensitive
        // category match), then removes the matching ids from the cache on the UI thread.
        if (this._isDisposed) return;
        if (message.DiscardedComponents.Count == 0) return;

        var relevant = new List<SqlComponent>(message.DiscardedComponents.Count);
        foreach (var discarded in message.DiscardedComponents)
        {
            if (this.IsBasketMode || string.Equals(discarded.Category, this._category, StringComparison.OrdinalIgnoreCase))
            {
                relevant.Add(discarded);
            }
        }

        if (relevant.Count == 0) return;

        Dispatcher.UIThread.Post(() =>
        {
            if (this._isDisposed) return;

            foreach (var discarded in relevant)
            {
                this._sourceCache.Remove(discarded.Id);
            }

            this._logger.LogInformation("Removed {Count} discarded clone(s) from '{Category}' source cache", relevant.Count, this.Title);
        });
    }

    /// <summary>
    /// DatabaseStatus is copied, to both the proxy property and the underlying object, only when
    /// the fresh value is non-empty, so an empty incoming status leaves the current one in place.
    /// FileStatus is always reset to "Clean".
    /// </summary>
    private static void ApplyClonedComponentStatus(DynamicProxy<SqlComponent> proxy, SqlComponent freshState)
    {
        if (!string.IsNullOrEmpty(freshState.DatabaseStatus))
        {
            proxy.SetProperty("DatabaseStatus", freshState.DatabaseStatus);
            proxy.ProxiedObject.DatabaseStatus = freshState.DatabaseStatus;
        }

        proxy.SetProperty("FileStatus", "Clean");
    }

    /// <summary>
    /// Handles workspace file change events. Walks this tab's source cache, matches each cached
    /// component's expected file path against the changed-path set, and updates affected
    /// components' FileStatus / LastModified / HasDraft. <see cref="SqlComponent.DefinitionId"/>
    /// is not touched.
    /// </summary>
    public void Handle(WorkspaceFileChangedEvent message)
    {
        // Maps each changed path to a cache id built from the first folder and the file name. For
        // example, <project>/components/Orders/sub/GetAll.sql becomes segments
        // ["Orders","sub","GetAll.sql"] and the id "orders_getall.sql", so middle folders play no
        // part in the id.
        if (this._isDisposed || this._suppressFileEvents) return;
        if (message.ChangedPaths.Count == 0) return;

        this._logger.LogDebug(
            "WorkspaceFileChangedEvent received by '{Category}' with {Count} paths, suppressed={Suppressed}",
            this.Title, message.ChangedPaths.Count, this._suppressFileEvents);

        var componentsRoot = Path.Combine(this._workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");
        var relevantItems = new List<(string FullPath, DynamicProxy<SqlComponent> Component)>();

        foreach (var fullPath in message.ChangedPaths)
        {
            // Only .sql files under the components root are considered, and both checks ignore
            // case.
            if (!fullPath.StartsWith(componentsRoot, StringComparison.OrdinalIgnoreCase)) continue;
            if (!fullPath.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)) continue;

            var relativePath = Path.GetRelativePath(componentsRoot, fullPath);
            var segments = relativePath.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
            // A file that sits directly in the components root gives a single segment and is
            // skipped.
            if (segments.Length < 2) continue;

            var id = (segments[0] + "_" + segments[^1]).Trim().ToLowerInvariant();
            var cached = this._sourceCache.Lookup(id);
            if (cached.HasValue)
            {
                relevantItems.Add((fullPath, cached.Value));
            }
        }

        if (relevantItems.Count == 0)
        {
            this._logger.LogDebug("No relevant files for '{Category}' out of {Total} changed paths", this.Title, message.ChangedPaths.Count);
            return;
        }

        this._logger.LogDebug("Processing {Count} file change(s) for '{Category}'", relevantItems.Count, this.Title);

        // File state is read when the posted work runs, not when the event was raised, so a file
        // created and then deleted in between is treated as deleted.
        Dispatcher.UIThread.Post(() =>
        {
            if (this._isDisposed) return;

            var componentsToUpdate = new List<SqlComponent>();

            foreach (var (fullPath, component) in relevantItems)
            {
                var fileExists = File.Exists(fullPath);

                component.BeginUpdate();
                try
                {
                    // A deleted file marks the component "NotFound" and clears its update date,
                    // extraction date and extraction source.
                    if (!fileExists)
                    {
                        component.SetProperty("FileStatus", "NotFound");
                        component.SetProperty("LastModified", DateTime.MinValue);
                        component.ProxiedObject.UpdatedDate = null;
                        component.ProxiedObject.ExtractedDate = null;
                        component.ProxiedObject.ExtractedFrom = string.Empty;
                    }
                    else
                    {
                        var fileInfo = new FileInfo(fullPath);
                        var lastModified = fileInfo.LastWriteTime;

                        // An existing file resets the error and warning state and takes its
                        // UpdatedDate from the file's last write time.
                        component.SetProperty("FileStatus", "Clean");
                        component.SetProperty("LastModified", lastModified);
                        component.SetProperty("HasError", false);
                        component.SetProperty("ErrorMessage", null);
                        component.SetProperty("HasWarning", false);
                        component.SetProperty("WarningMessage", null);
                        component.ClearErrors();
                        component.ProxiedObject.UpdatedDate = lastModified;

                        // Runs before the repository update below, so any extraction metadata that
                        // this check invalidates is also persisted.
                        ValidateAndUpdateContentHash(component, fullPath, fileInfo);

                        if (!this.IsBasketMode)
                        {
                            ReevaluateDraftForComponent(component);
                        }
                    }
                }
                finally
                {
                    component.EndUpdate();
                }

                // Basket-mode tabs skip both the draft re-evaluation above and the repository
                // writes; a conversion failure here only drops that one component from the batch.
                if (!this.IsBasketMode)
                {
                    try
                    {
                        componentsToUpdate.Add(ComponentToSqlComponent(component.ProxiedObject));
                    }
                    catch (Exception ex)
                    {
                        this._logger.LogWarning(ex, "Failed to prepare repository update for {FullPath}", fullPath);
                    }
                }
            }

            // All changed components are written in a single batch; a failure is logged and the
            // in-memory changes remain.
            if (componentsToUpdate.Count > 0)
            {
                try
                {
                    this._repositoryService.UpdateComponents(componentsToUpdate);
                }
                catch (Exception ex)
                {
                    this._logger.LogWarning(ex, "Failed to batch-update repository for file changes");
                }
            }

            // After the batch, the version-control status, both status filters and the selection
            // flag are refreshed, so the grid reflects the new FileStatus values.
            UpdateVersionControlStatus();
            this._workspaceStatusFilter?.Refresh();
            this._versionStatusFilter?.Refresh();
            UpdateHasSelectedItemsWithChanges();
        });
    }

    /// <summary>
    /// Checks the file against the stored extraction baseline in order: a component that was never
    /// extracted is skipped, a missing stored hash or a size mismatch invalidates at once, an
    /// unreadable file keeps the metadata, and a hash mismatch invalidates. For example, a
    /// ContentSize of 120 with a 118-byte file gives "file size changed" without hashing.
    /// </summary>
    private void ValidateAndUpdateContentHash(DynamicProxy<SqlComponent> component, string filePath, FileInfo fileInfo)
    {
        try
        {
            var comp = component.ProxiedObject;

            if (!comp.ExtractedDate.HasValue)
            {
                // Never extracted - nothing to validate
                return;
            }

            if (string.IsNullOrEmpty(comp.ContentHash))
            {
                // No stored hash - assume file changed since we don't have a baseline
                InvalidateExtractedMetadata(component, "file modified (no hash to verify)");
                return;
            }

            if (fileInfo.Length != comp.ContentSize)
            {
                InvalidateExtractedMetadata(component, "file size changed");
                return;
            }

            var currentHash = ComputeFileHashSafe(filePath);
            if (string.IsNullOrEmpty(currentHash))
            {
                // Couldn't compute hash (e.g., file locked) - keep existing metadata
                return;
            }

            if (!currentHash.Equals(comp.ContentHash, StringComparison.Ordinal))
            {
                InvalidateExtractedMetadata(component, "content hash changed");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error validating content hash for {ComponentId}", component.ProxiedObject.Id);
        }
    }

    /// <summary>
    /// Resets all four extraction fields on the underlying object. With ExtractedDate now null,
    /// ValidateAndUpdateContentHash returns early for this component until a new extraction sets it
    /// again.
    /// </summary>
    private void InvalidateExtractedMetadata(DynamicProxy<SqlComponent> component, string reason)
    {
        var comp = component.ProxiedObject;

        _logger.LogDebug("Invalidating extracted metadata for {ComponentId}: {Reason} (was extracted from '{ExtractedFrom}' on {ExtractedDate})",
            comp.Id, reason, comp.ExtractedFrom, comp.ExtractedDate);

        comp.ExtractedDate = null;
        comp.ExtractedFrom = string.Empty;
        comp.ContentHash = string.Empty;
        comp.ContentSize = 0;
    }

    /// <summary>
    /// Opens the file with FileShare.ReadWrite so that it can be hashed while another process holds
    /// it open for writing. It uses the same uppercase, dash-free hex as ComputeFileHash, so the
    /// result compares directly with stored hashes. An IOException returns null quietly, and any
    /// other error is logged before returning null.
    /// </summary>
    private string? ComputeFileHashSafe(string filePath)
    {
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
        catch (IOException)
        {
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to compute hash for {FilePath}", filePath);
            return null;
        }
    }
}
