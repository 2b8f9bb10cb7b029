using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Extensions;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Azure;
using EldeTia.Common;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.LicenseManager;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using EldeTia.SqlServer;
using EldeTia.Templates;
using EldeTia.Templates.Services;
using EldeTia.VersionControl;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using DynamicData;
using DynamicData.Binding;
using FluentResults;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using MessageBoxManager = MsBox.Avalonia.MessageBoxManager;
using System.IO;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase,
    ISelectionProvider,
    IHandle<DatabaseConnectionEvent>,
    IHandle,
    IHandle<TemplateSavedEvent>,
    IHandle<VersionControlEvent>,
    IHandle<ActivitySessionChangedEvent>,
    IHandle<ComponentDraftChangedEvent>,
    IHandle<WorkspaceFileChangedEvent>,
    IHandle<ComponentsClonedEvent>,
    IHandle<ComponentsDiscardedEvent>
{
    private void ApplyBulkExtractionResults(ConcurrentBag<BulkExtractionResult> results)
    {
        // Take one snapshot before either path to avoid double enumeration of the ConcurrentBag.
        var resultsList = results.ToList();

        // Phase 1: batch-update all repository records in a single LiteDB transaction.
        var repository = resultsList
            .Where(r => r.UpdateRepository && r.SqlComponent != null)
            .Select(r => r.SqlComponent!)
            .ToList();

        // An empty repository list skips the LiteDB write entirely.
        if (repository.Count > 0)
        {
            try
            {
                _repositoryService.UpdateComponents(repository);
                _logger.LogInformation("Batch-updated {Count} components in repository", repository.Count);
            }
            catch (Exception ex)
            {
                // A failed batch write is only logged. Phase 2 still marks the components Clean in
                // the UI, so the grid can show Clean while the stored record keeps its old values.
                _logger.LogError(ex, "Failed to batch-update {Count} components in repository", repository.Count);
            }
        }

        // Phase 2: update the proxy properties on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {

            // Results come from a ConcurrentBag, so the order in which the grid updates is not
            // defined.
            foreach (var result in resultsList)
            {
                var component = result.Component;

                // Suppress per-property UpdateRecord LiteDB writes during proxy updates.
                // We use BeginUpdate/EndUpdate rather than BeginUpdateBatch/EndUpdateBatch so no
                // global batch flag is ever set — a set batch flag would corrupt the subsequent
                // DraftStateChanged re-evaluation (IsDirty reads as false during the batch).
                component.BeginUpdate();
                try
                {
                    // Set status/error fields on the proxy (for grid display — never persisted to LiteDB).
                    // SetProperty signals PropertyChanged without writing — repository already updated above.
                    if (result.HasError)
                    {
                        // The error and warning branches each reset the other's flags, so a
                        // component never shows both from a stale run.
                        component.SetProperty("HasError", true);
                        component.SetProperty("ErrorMessage", result.ErrorMessage);
                        component.SetProperty("HasWarning", false);
                        component.SetProperty("WarningMessage", null);
                        // Error messages are appended, not replaced, in this branch; ClearErrors
                        // is called only in the warning and success branches.
                        foreach (var msg in result.Messages)
                            component.AddErrorMessage(msg);
                    }
                    else if (result.HasWarning)
                    {
                        component.SetProperty("HasWarning", true);
                        component.SetProperty("WarningMessage", result.WarningMessage);
                        component.SetProperty("HasError", false);
                        component.SetProperty("ErrorMessage", null);
                        component.ClearErrors();

                        // A NotFound status set here makes later non-delete extractions return
                        // early in ExtractComponentCoreAsync.
                        if (result.ComponentNotFound)
                        {
                            component.SetProperty("DatabaseStatus", "NotFound");
                        }

                        foreach (var msg in result.Messages)
                            component.AddErrorMessage(msg);
                    }
                    else
                    {
                        component.SetProperty("HasError", false);
                        component.SetProperty("ErrorMessage", null);
                        component.SetProperty("HasWarning", false);
                        component.SetProperty("WarningMessage", null);
                        component.ClearErrors();
                    }

                    // Proxy-only state corrections: sync the observable in-memory state to match
                    // the repository written by the bulk update above. SetProperty signals
                    // PropertyChanged without writing — no @sync triggers, no double-write.
                    if (result.UpdateRepository)
                    {
                        // UpdateRepository without ActualFileTime leaves FileStatus and IsDirty
                        // unchanged.
                        if (result.ActualFileTime.HasValue)
                        {
                            // Extraction succeeded — transition Modified/New components to Clean.
                            component.SetProperty("FileStatus", "Clean");
                            component.SetProperty("LastModified", result.ActualFileTime.Value);
                            component.IsDirty = false;
                        }
                    }
                }
                finally
                {
                    component.EndUpdate();
                }
            }

            // Phase 3: post-batch re-evaluation outside any batch ambiguity.
            // Re-evaluate draft membership outside any file watcher suppression.
            // Only extracted components need it — broken/missing/error components are filtered out by the IsValid guard.
            foreach (var result in resultsList)
            {
                // Draft membership is checked again only after every EndUpdate has run, so no
                // component is still inside an update when IsDirty is read.
                if (result.UpdateRepository)
                    ReevaluateDraftForComponentCore(result.Component, notifyCrossTabs: false);
            }

            var extractedIds = resultsList
                .Where(r => r.UpdateRepository)
                .Select(r => r.Component.ProxiedObject.Id)
                .ToList();

            if (extractedIds.Count > 0)
            {
                // A single event carries all extracted Ids, so subscribers react once per bulk run
                // and not once per component.
                _eventAggregatorService.PublishOnCurrentThread(new ComponentDraftChangedEvent
                {
                    ComponentIds = extractedIds,
                    ChangeType = DraftChangeType.ComponentExtracted
                });
            }

        });

        // Log aggregate results and publish the basket sync event.
        // Both use only the result-level fields already in memory (no proxy reads).
        var successCount = resultsList.Count(r => r.UpdateRepository);
        // These counts read only immutable result fields. That makes them safe to compute off the
        // UI thread while the posted work may still be running.
        var errorCount = resultsList.Count(r => r.HasError);
        var warningCount = resultsList.Count(r => r.HasWarning);

        // The basket notification is sent right away from this thread and can arrive before the
        // posted proxy updates have run.
        var metadataUpdates = new Dictionary<string, ComponentMetadataUpdate>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in resultsList)
        {
            if (!r.UpdateRepository)
                continue;

            if (r.ActualFileTime.HasValue)
            {
                var comp = r.Component.ProxiedObject;
                // If two results share an Id differing only in case, the later one in the snapshot
                // overwrites the earlier.
                metadataUpdates[comp.Id.ToLowerInvariant()] = new ComponentMetadataUpdate
                {
                    ExtractedDate = comp.ExtractedDate,
                    ExtractedFrom = comp.ExtractedFrom,
                    UpdatedDate = comp.UpdatedDate,
                    ContentHash = comp.ContentHash,
                    ContentSize = comp.ContentSize,
                    FileStatus = "Clean",
                    LastModified = r.ActualFileTime.Value,
                };
            }
        }

        if (metadataUpdates.Count > 0)
            _basketService.NotifyComponentMetadataUpdated(metadataUpdates);

        _logger.LogInformation("Bulk extraction complete: {Success} succeeded, {Errors} errors, {Warnings} warnings",
            successCount, errorCount, warningCount);
    }

    private async Task<List<string>> ExtractComponent(
        DynamicProxy<SqlComponent> component,
        IDatabaseSession session,
        string workingDirectory,
        bool asDelete,
        CancellationToken cancellationToken,
        bool updateRepository = true,
        IReadOnlyDictionary<string, IEldeTiaTemplate>? templateByDefinitionId = null)

    {
        var messages = new List<string>();

        try
        {
            // RelativeFileName is joined under workingDirectory, so the write target is always
            // inside the working tree unless RelativeFileName is rooted.
            var outputFilePath = System.IO.Path.Combine(workingDirectory, component.ProxiedObject.RelativeFileName);

            // Capture file state before extraction so we can restore LastWriteTime when content is unchanged
            long? previousFileSize = null;
            // This is an uppercase hex SHA-256 of the raw bytes, with no line-ending
            // normalisation. Any byte difference, including CRLF against LF, counts as a change.
            string? previousFileHash = null;
            DateTime? previousLastWriteTime = null;

            if (File.Exists(outputFilePath))
            {
                var fileInfo = new FileInfo(outputFilePath);
                previousFileSize = fileInfo.Length;
                previousLastWriteTime = fileInfo.LastWriteTime;
                // The stream must be closed before extraction writes to the same path. The using
                // declarations release it at the end of this if block.
                using var stream = File.OpenRead(outputFilePath);
                using var sha256 = SHA256.Create();
                var hashBytes = sha256.ComputeHash(stream);
                previousFileHash = BitConverter.ToString(hashBytes).Replace("-", "");
            }

            // Extract component to output directory.
            var result = await ExtractComponentCoreAsync(component, session, outputFilePath, asDelete, cancellationToken, null, templateByDefinitionId);

            if (!result.Success)
            {
                // "Cancelled" is compared by exact string; a cancelled extraction adds no message.
                // Other failures pass their message back to the caller.
                if (result.Message != null && result.Message != "Cancelled")
                {
                    messages.Add(result.Message);
                }

                // Mark component with warning if present (e.g., PRINT statements)
                if (result.IsWarning)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        component.BeginUpdate();
                        try
                        {
                            component.SetProperty("HasWarning", true);
                            component.SetProperty("WarningMessage", result.Message);
                            if (result.ComponentNotFound)
                            {
                                component.SetProperty("DatabaseStatus", "NotFound");
                            }
                        }
                        finally
                        {
                            component.EndUpdate();
                        }
                    });
                }

                // A failed extraction returns before any metadata is written, so ExtractedDate,
                // ContentHash and the repository record keep their earlier values.
                return messages;
            }

            // After extraction completes, update repository with new metadata
            if (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Timestamps are always recorded; UpdatedDate is bumped only when the file actually changes
                    var now = DateTime.Now;

                    // Detect whether extraction changed the file.
                    // When content differed, the file was written and LastWriteTime is intentionally
                    // advanced; fileChanged is true so UpdatedDate is also advanced.
                    bool fileChanged = true;
                    // Only a file that existed before extraction can be compared; on the first
                    // write, fileChanged stays true and UpdatedDate is advanced.
                    if (previousFileSize.HasValue && previousFileHash != null)
                    {
                        var newFileInfo = new FileInfo(outputFilePath);
                        // A size change alone proves the content changed, so the second hash is
                        // skipped. Equal sizes still need the hash, because the same length can
                        // hold different text.
                        if (newFileInfo.Length != previousFileSize.Value)
                        {
                            fileChanged = true;
                        }
                        else
                        {
                            using var newSha256 = SHA256.Create();
                            using var newStream = File.OpenRead(outputFilePath);
                            var newHashBytes = newSha256.ComputeHash(newStream);
                            var newFileHash = BitConverter.ToString(newHashBytes).Replace("-", "");
                            fileChanged = newFileHash != previousFileHash;

                            // Restore the original LastWriteTime when content is identical.
                            if (!fileChanged && previousLastWriteTime.HasValue)
                            {
                                // The extractor rewrites the file even when the text is identical.
                                // Putting back the old LastWriteTime stops the file watcher and
                                // the grid from treating an unchanged script as modified.
                                File.SetLastWriteTime(outputFilePath, previousLastWriteTime.Value);
                                _logger.LogDebug(
                                    "File content identical for {ComponentId}, restored original LastWriteTime",
                                    component.ProxiedObject.Id);
                            }
                        }
                    }
                    else
                    {
                        // File did not exist before extraction — first write, definitely new
                        fileChanged = true;
                    }

                    // Update the wrapper component with extraction metadata (property change only)
                    component.ProxiedObject.ExtractedDate = now;
                    component.ProxiedObject.ExtractedFrom = session.ConnectionName;
                    // Record the ACTUAL size and hash that were written to disk.
                    var actualFileInfo = new FileInfo(outputFilePath);
                    // Size and hash are taken from the file now on disk, not from the generated
                    // text, so the stored values match what a later comparison will read.
                    component.ProxiedObject.ContentSize = actualFileInfo.Length;
                    // Compute the actual hash from the file to ensure it matches what's stored locally.
                    component.ProxiedObject.ContentHash = ComputeFileHash(outputFilePath);
                    // Only advance UpdatedDate when the file actually changed
                    if (fileChanged)
                    {
                        component.ProxiedObject.UpdatedDate = now;
                        // ContentSize and ContentHash are updated above from the actual written file
                    }

                    // When updateRepository is false, the proxy still gets ExtractedDate,
                    // ContentHash and ContentSize, but nothing is persisted and the proxy stays
                    // dirty. The caller is expected to persist these, as
                    // ApplyBulkExtractionResults does.
                    if (updateRepository)
                    {
                        // Save to repository (synchronous for reliability)
                        var repositoryComponent = ComponentToSqlComponent(component.ProxiedObject);

                        _repositoryService.UpdateComponents(new List<SqlComponent> { repositoryComponent });
                    }

                    if (updateRepository)
                    {
                        // Update proxy on UI thread: clear dirty/modified state after successful extraction
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            component.BeginUpdate();
                            try
                            {
                                // SetProperty fires PropertyChanged so the grid status cell refreshes.
                                component.SetProperty("FileStatus", "Clean");
                                // LastWriteTime is read again here because it may have been
                                // restored above. For an unchanged file, LastModified shows the
                                // original time and not the extraction time.
                                var lastWrite = new FileInfo(outputFilePath).LastWriteTime;
                                component.SetProperty("LastModified", lastWrite);
                                component.IsDirty = false;
                                // This runs inside BeginUpdate, so the draft re-check sees IsDirty
                                // already false.
                                ReevaluateDraftForComponent(component);
                            }
                            finally
                            {
                                component.EndUpdate();
                            }
                        });

                        // Notify basket tabs so their proxies pick up the new extraction metadata
                        var metadataUpdate = new Dictionary<string, ComponentMetadataUpdate>(StringComparer.OrdinalIgnoreCase)
                        {
                            [component.ProxiedObject.Id.ToLowerInvariant()] = new ComponentMetadataUpdate
                            {
                                ExtractedDate = component.ProxiedObject.ExtractedDate,
                                ExtractedFrom = component.ProxiedObject.ExtractedFrom,
                                UpdatedDate = component.ProxiedObject.UpdatedDate,
                                ContentHash = component.ProxiedObject.ContentHash,
                                ContentSize = component.ProxiedObject.ContentSize,
                                FileStatus = "Clean",
                                LastModified = new FileInfo(outputFilePath).LastWriteTime
                            }
                        };
                        // Basket keys are lowercased Ids, and the dictionary is also
                        // case-insensitive, so Ids differing only in case map to one entry.
                        _basketService.NotifyComponentMetadataUpdated(metadataUpdate);
                    }

                    _logger.LogDebug("Saved component {ComponentId} to repository (fileChanged: {FileChanged})",
                        component.ProxiedObject.Id, fileChanged);
                }
                catch (Exception ex)
                {
                    // A repository failure is logged and swallowed. The file is already written
                    // and no error message is returned to the caller.
                    _logger.LogWarning(ex, "Failed to save component {ComponentId} to repository",
                        component.ProxiedObject.Id);
                }
            }




        }
        catch (OperationCanceledException)
        {
            // Cancellation adds a message but does not flag the component as an error, unlike the
            // general catch below.
            messages.Add($"Extraction cancelled for component: {component.ProxiedObject.Name}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error extracting component {ComponentName}", component.ProxiedObject.Name);
            messages.Add($"Error extracting component {component.ProxiedObject.Name}: {ex.Message}");

            // Mark component with error (on UI thread)
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                component.BeginUpdate();
                try
                {
                    component.SetProperty("HasError", true);
                    component.SetProperty("ErrorMessage", $"Extraction failed: {ex.Message}");
                }
                finally
                {
                    component.EndUpdate();
                }
            });
        }

        return messages;
    }

    /// <summary>
    /// Core extraction method that generates a SQL script and returns the result.
    /// </summary>
    /// <param name="component">The component to extract.</param>
    /// <param name="session">The database session.</param>
    /// <param name="outputFilePath">The file path to write to.</param>
    /// <param name="asDelete">Whether to generate a DROP statement.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="existingContentHash">The cached content hash, if known.</param>
    /// <param name="templateByDefinitionId">Optional lookup of templates by component id.</param>
    /// <returns>An ExtractionResult indicating success or failure.</returns>
    private Task<ExtractionResult> ExtractComponentCoreAsync(
        DynamicProxy<SqlComponent> component,
        IDatabaseSession session,
        string outputFilePath,
        bool asDelete,
        CancellationToken cancellationToken,
        string? existingContentHash = null,
        IReadOnlyDictionary<string, IEldeTiaTemplate>? templateByDefinitionId = null)
    {
        // Check if component is marked as NotFound in repository
        // Block extraction for NotFound components unless extracting as delete (drop script)
        // This prevents unnecessary database calls when we know the component doesn't exist
        if (!asDelete && string.Equals(component.GetProperty<string>("DatabaseStatus"), "NotFound", StringComparison.Ordinal))
        {
            // This check avoids a database call for an object already known to be missing. Drop
            // scripts are still allowed, since they need no live definition.
            var skipMessage = $"Component '{component.ProxiedObject.Category}.{component.ProxiedObject.Name}' not found in database - cannot extract";
            _logger.LogWarning(skipMessage);
            return Task.FromResult(new ExtractionResult(false, skipMessage, IsWarning: true, ComponentNotFound: true));
        }

        // Also block extraction for Excluded components (duplicates)
        var databaseStatus = component.GetProperty<string>("DatabaseStatus");
        var fileStatus = component.GetProperty<string>("FileStatus");
        // Either status being Excluded blocks extraction, including drop scripts.
        if (string.Equals(databaseStatus, "Excluded", StringComparison.Ordinal) ||
            string.Equals(fileStatus, "Excluded", StringComparison.Ordinal))
        {
            var skipMessage = $"Component '{component.ProxiedObject.Category}.{component.ProxiedObject.Name}' is excluded (duplicate) and cannot be extracted";
            _logger.LogWarning(skipMessage);
            return Task.FromResult(new ExtractionResult(false, skipMessage, IsWarning: true, ComponentNotFound: false));
        }

        // Build extraction options from the passed parameters, using cached hash when available
        var extractionOptions = new ExtractionOptions(
            ExistingContentHash: existingContentHash,
            TemplateByDefinitionId: templateByDefinitionId);

        // Delegate to shared service (now async)
        return _extractionService.ExtractComponentAsync(
                component.ProxiedObject, session, outputFilePath, asDelete, cancellationToken, extractionOptions);
    }

    /// <summary>
    /// Gets the script for the given template from the database session.
    /// </summary>
    private IScript GetTemplateScript(IDatabaseSession session, IEldeTiaTemplate template)
    {
        return _scriptService.GetScript(session, template);
    }

    /// <summary>
    /// Builds a lookup of templates by their component id; the first template per id wins.
    /// </summary>
    private Dictionary<string, IEldeTiaTemplate> BuildTemplateLookup()
    {
        // Ids are matched with ordinal case, unlike the case-insensitive maps used elsewhere in
        // this class.
        var lookup = new Dictionary<string, IEldeTiaTemplate>(StringComparer.Ordinal);
        foreach (var template in _templateService.GetTemplates())
        {
            if (!string.IsNullOrEmpty(template.ComponentId))
            {
                // TryAdd keeps the first template returned for a duplicate ComponentId and
                // silently ignores the rest.
                lookup.TryAdd(template.ComponentId, template);
            }
        }

        return lookup;
    }

    /// <summary>
    /// Compares two files, ignoring line-ending differences and surrounding whitespace.
    /// Files whose sizes differ by more than 5% are treated as different without hashing.
    /// </summary>
    private static bool AreFilesIdentical(string filePath1, string filePath2)
    {
        var firstInfo = new FileInfo(filePath1);
        var secondInfo = new FileInfo(filePath2);
        var sizeDifference = Math.Abs(firstInfo.Length - secondInfo.Length);
        var largerSize = Math.Max(firstInfo.Length, secondInfo.Length);
        // This is a cheap pre-check against the larger size. For example, sizes 1000 and 940
        // differ by 60, which is more than 50, so the files count as different without being read.
        // If both files are empty, the hashes are compared.
        if (largerSize > 0 && sizeDifference > largerSize * 0.05)
        {
            return false;
        }

        return CalculateNormalizedFileHash(filePath1) == CalculateNormalizedFileHash(filePath2);
    }

    private static string CalculateNormalizedFileHash(string filePath)
    {
        // ReadAllText detects the encoding from a BOM, so UTF-8 and UTF-16 copies of the same text
        // can hash the same.
        return CalculateNormalizedContentHash(File.ReadAllText(filePath));
    }

    private static string CalculateNormalizedContentHash(string content)
    {
        // CRLF is converted first, so a bare CR left over afterwards becomes LF once and not
        // twice. Trim makes leading and trailing blank lines irrelevant to the comparison.
        var normalized = content.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
        using var sha256 = SHA256.Create();
        return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(normalized))).Replace("-", "");
    }

    /// <summary>
    /// Commits all checked component changes to the version control system.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CheckInChangesCommand { get; private set; }

    /// <summary>
    /// Initializes the TFS-specific commands (check-in) and runs an initial status update
    /// when the version control session is valid.
    /// </summary>
    private Task InitializeTfsComponentViewModel()
    {
        _logger.LogDebug("InitializeTfsComponentViewModel called");

        // The command exists even when the session is invalid; CanCommitChanges controls whether
        // it can run.
        CheckInChangesCommand = ReactiveCommand.CreateFromTask(CheckInChangesAsync, CanCommitChanges());
        CheckInChangesCommand.ThrownExceptions.Subscribe(ex =>
        {
            _logger.LogError(ex, "CheckInChangesCommand error");
        });

        var session = _versionControlSessionService?.CurrentVersionControlSession;
        if (session is null or not { IsValid: true })
        {
            _logger.LogWarning("TFS session is not valid or not available");
            return Task.CompletedTask;
        }

        _logger.LogInformation("TFS session valid, running initial status update");
        UpdateVersionControlStatusTfs();

        return Task.CompletedTask;
    }

    private async void UpdateVersionControlStatusTfs()
    {
        // Guard against disposal during async work
        if (_isDisposed) return;

        // Cancel any in-flight version control status check and claim a fresh token for this one.
        var ct = ResetVcsStatusToken(); 

        // The token is claimed before this check, so even a call that exits early here cancels the
        // previous status check.
        if (_versionControlSessionService?.CurrentVersionControlSession is not { IsValid: true } tfsSession)
        {
            _logger.LogWarning("TFS session is null or not valid");
            return;
        }

        try
        {
            // Use the path the workspaceService is monitoring.
            var componentsPath = System.IO.Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");
            if (!Directory.Exists(componentsPath))
            {
                _logger.LogWarning("Components path does not exist: {ComponentsPath}", componentsPath);
                return;
            }

            // Map repository file paths to component proxies for quick lookup
            var repositoryComponents = _sourceCache.Items;
            var componentFileMap = new Dictionary<string, DynamicProxy<SqlComponent>>(StringComparer.OrdinalIgnoreCase);

            foreach (var component in repositoryComponents)
            {
                // FileName already contains the full relative path (e.g., "components/Category/file.sql")
                // Convert backslashes to forward slashes to match TFS getstatus output format
                var relativeFilePath = System.IO.Path.Combine("components", component.ProxiedObject.RelativeFileName).Replace("\\", "/");
                // TryAdd keeps the first proxy for a path; a second component with the same file
                // gets no status.
                componentFileMap.TryAdd(relativeFilePath, component);
            }

            if (componentFileMap.Count == 0)
            {
                _logger.LogWarning("No component files to check TFS status");
                return;
            }

            _logger.LogInformation("Checking TFS status for {Count} files", componentFileMap.Count);

            // Track which files we've processed
            var processedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var updatedCount = 0;

            // Query TFS status for all files in the components directory.
            {
                // An empty path list asks for the status of every file. Only files found in
                // componentFileMap are used.
                await foreach (var (relativeFilePath, fileStatus) in tfsSession.GetFileStatus([], ct))
                {
                    ct.ThrowIfCancellationRequested();

                    if (componentFileMap.TryGetValue(relativeFilePath, out var component))
                    {
                        processedFiles.Add(relativeFilePath);
                        // VersionStatus is written on the plain object, not through the proxy, so
                        // the UI sees nothing until FlushVersionStatusToUi runs.
                        component.ProxiedObject.VersionStatus = fileStatus.ToString();
                        updatedCount++;
                    }
                }
            }
            // Mark files not in TFS as new
            foreach (var kvp in componentFileMap)
            {
                // A file that GetFileStatus never reported is taken to be untracked. It becomes
                // Add, or NotFound if its file is missing on disk.
                if (!processedFiles.Contains(kvp.Key))
                {
                    var fileStatus = kvp.Value.GetProperty<string>("FileStatus");
                    // A component whose file does not exist on disk is one that TFS has never recorded.
                    kvp.Value.ProxiedObject.VersionStatus = string.Equals(fileStatus, "NotFound", StringComparison.OrdinalIgnoreCase)
                        ? VersionControlFileStatus.NotFound.ToString()
                        : VersionControlFileStatus.Add.ToString();
                    updatedCount++;
                }
            }

            // This is the last check for a newer request, so a superseded run never overwrites the
            // UI with stale status.
            ct.ThrowIfCancellationRequested();
            await FlushVersionStatusToUi(componentFileMap);

            _logger.LogInformation("Updated TFS status for {UpdatedCount} components", updatedCount);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("TFS status update cancelled (superseded by newer request)");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(UpdateVersionControlStatusTfs));
        }
    }

    // Replaces tabs and line breaks with spaces; null or empty input yields an empty string.
    internal static string SanitizePathForOpen(string? s)
    {
        return string.IsNullOrEmpty(s)
            ? string.Empty
            : s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }

    private void UpdateVersionControlStatusTfsWithCache()
    {
        // RowSelection may be null; then the selection count is reported as 0.
        var selectedItems = ComponentSource?.RowSelection?.SelectedItems;
        _selectionStateService.UpdateSelection(selectedItems?.Count ?? 0, _componentSource.Count);
    }

    /// <summary>
    /// Creates a PendChangeRequest for a checked-out component file.
    /// </summary>
    /// <param name="item">The component proxy whose file path is used.</param>
    /// <returns>A <see cref="TfsVersionControlSession.PendChangeRequest"/> with Action = "edit".</returns>
    private TfsVersionControlSession.PendChangeRequest CreatePendChangeRequest(DynamicProxy<SqlComponent> item) => new(
            LocalPath: System.IO.Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components", item.ProxiedObject.RelativeFileName),
            Operation: "edit");
}
