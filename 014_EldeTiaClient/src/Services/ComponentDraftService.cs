/*
 * Handles drafts of components: moves them into the workspace, deletes them, lists them and reads
 * their content. A draft is a file under draftDirectory at the component's RelativeFileName,
 * paired with draft metadata in LiteDB keyed by component id. Apply and discard handle each
 * component on its own and collect a result for it instead of stopping at the first failure. They
 * then reset the cached proxies and publish a single ComponentDraftChangedEvent for the components
 * that succeeded. Apply also stores the changed component records in one batch.
 */
using System.Security.Cryptography;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.Repository.Model.LiteDB;
using EldeTia.Repository.LiteDB;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// Manages component draft lifecycle: listing, applying, discarding, and reading draft content.
/// </summary>
public sealed class ComponentDraftService : IComponentDraftService
{
    /// <summary>
    /// Holds both the component records and the separate draft metadata records.
    /// </summary>
    private readonly ILiteDbService _liteDbService;
    private readonly IEventAggregatorService _eventAggregatorService;
    /// <summary>
    /// Holds the live proxy objects by component id; apply and discard reset their draft flags so
    /// the cache matches the files.
    /// </summary>
    private readonly IComponentProxyCache _proxyCache;
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public ComponentDraftService(
        ILiteDbService liteDbService,
        IEventAggregatorService eventAggregatorService,
        IComponentProxyCache proxyCache)
    {
        _liteDbService = liteDbService;
        _eventAggregatorService = eventAggregatorService;
        _proxyCache = proxyCache;
    }

    /// <inheritdoc />
    /// <remarks>
    /// LiteDB updates are collected and applied in a single batch after the file-operations loop,
    /// avoiding N separate upsert calls for what may be a bulk operation.
    /// </remarks>
    public async Task<List<DraftOperationResult>> ApplyDraftsAsync(
        IReadOnlyList<SqlComponent> components,
        string draftDirectory,
        string componentsDirectory,
        CancellationToken cancellationToken)
    {
        // The method contains no await, so all file and LiteDB work runs on the caller's thread
        // before the returned task completes.
        var results = new List<DraftOperationResult>();
        var appliedComponents = new List<SqlComponent>();

        foreach (var component in components)
        {
            // The cancellation check sits outside the per-component try, so cancellation escapes
            // the method and skips the batch update and the event for components already moved.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var draftPath = Path.Combine(draftDirectory, component.RelativeFileName!);

                // A missing draft file is recorded as a failure for that component, and the loop
                // moves on to the next one.
                if (!File.Exists(draftPath))
                {
                    _logger.LogWarning("Draft file not found for {Id} at {Path}", component.Id, draftPath);
                    results.Add(new DraftOperationResult
                    {
                        ComponentId = component.Id,
                        ComponentName = component.Name,
                        Success = false,
                        ErrorMessage = $"Draft file not found for '{component.Category}.{component.Name}'"
                    });
                    continue;
                }

                // Move draft to component directory
                var localPath = Path.Combine(componentsDirectory, component.RelativeFileName!);
                // Creates any missing folders so that nested relative paths can be copied into the
                // workspace.
                var localDir = Path.GetDirectoryName(localPath);
                if (localDir is not null && !Directory.Exists(localDir))
                {
                    Directory.CreateDirectory(localDir);
                }
                // Copying with overwrite replaces any existing workspace file, and the draft is
                // deleted only after the copy has succeeded.
                File.Copy(draftPath, localPath, overwrite: true);
                File.Delete(draftPath);

                // Prepare metadata updates (batch: skip per-component LiteDB write)
                var draftMetadata = _liteDbService.GetDraftMetadata(component.Id);
                // Extraction provenance is copied from the draft metadata only when it has an
                // ExtractedDate; UpdatedDate is set to local time.
                if (draftMetadata?.ExtractedDate is not null)
                {
                    component.ExtractedDate = draftMetadata.ExtractedDate;
                    component.ExtractedFrom = draftMetadata.ExtractedFrom;
                    component.UpdatedDate = DateTime.Now;
                }

                // Recompute content hash
                var fileInfo = new FileInfo(localPath);
                // The hash and size are taken from the file now in the workspace, not from the
                // draft path, which no longer exists.
                component.ContentHash = ComputeFileHash(localPath);
                component.ContentSize = fileInfo.Length;

                // Remove draft metadata
                _liteDbService.DeleteDraftMetadata(component.Id);

                // The component's in-memory fields are already changed here but are stored only by
                // the batch update after the loop.
                appliedComponents.Add(component);

                results.Add(new DraftOperationResult
                {
                    ComponentId = component.Id,
                    ComponentName = component.Name,
                    Success = true
                });

                _logger.LogDebug("Applied draft for {Id}", component.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error applying draft for {Id}", component.Id);
                results.Add(new DraftOperationResult
                {
                    ComponentId = component.Id,
                    ComponentName = component.Name,
                    Success = false,
                    ErrorMessage = $"Failed to apply draft: {ex.Message}"
                });
            }
        }

        // Batch update LiteDB for all successfully applied components
        if (appliedComponents.Count > 0)
        {
            try
            {
                // A failed batch update is logged and swallowed, so the per-component results
                // still report success and the proxies and event below still run.
                _liteDbService.UpdateComponents(appliedComponents);
                _logger.LogInformation("Batch-updated {Count} components after draft apply", appliedComponents.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to batch-update {Count} components after draft apply", appliedComponents.Count);
            }
        }

        // Single event for all applied components
        if (appliedComponents.Count > 0)
        {
            // Update proxy dictionary for all applied components
            foreach (var component in appliedComponents)
            {
                // Components without a cached proxy are skipped.
                var proxy = _proxyCache.TryGet(component.Id);
                if (proxy is not null)
                {
                    // BeginUpdate and EndUpdate wrap the two property changes, which set HasDraft
                    // to false and FileStatus to "Clean".
                    proxy.BeginUpdate();
                    proxy.SetProperty(nameof(DynamicProxy<SqlComponent>.ProxiedObject.HasDraft), false);
                    proxy.SetProperty(nameof(DynamicProxy<SqlComponent>.ProxiedObject.FileStatus), "Clean");
                    proxy.EndUpdate();
                }
            }

            // One event lists every applied id instead of one event per component.
            _eventAggregatorService.PublishOnCurrentThread(new ComponentDraftChangedEvent
            {
                ComponentIds = appliedComponents.Select(c => c.Id).ToList(),
                ChangeType = DraftChangeType.DraftApplied
            });
        }

        return results;
    }

    /// <inheritdoc />
    public async Task<List<DraftOperationResult>> DiscardDraftsAsync(
        IReadOnlyList<SqlComponent> components,
        string draftDirectory,
        CancellationToken cancellationToken)
    {
        // Collects the ids of discarded drafts so that proxy updates and the event run once after
        // the loop.
        var results = new List<DraftOperationResult>();
        var discardedIds = new List<string>();

        foreach (var component in components)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var draftPath = Path.Combine(draftDirectory, component.RelativeFileName!);

                if (!File.Exists(draftPath))
                {
                    _logger.LogWarning("Draft file not found for discard: {Id} at {Path}", component.Id, draftPath);
                    results.Add(new DraftOperationResult
                    {
                        ComponentId = component.Id,
                        ComponentName = component.Name,
                        Success = false,
                        ErrorMessage = $"Draft file not found for '{component.Category}.{component.Name}'"
                    });
                    continue;
                }

                // Deletes the draft file and then its LiteDB metadata; the component record itself
                // is not changed.
                File.Delete(draftPath);
                _liteDbService.DeleteDraftMetadata(component.Id);
                discardedIds.Add(component.Id);

                results.Add(new DraftOperationResult
                {
                    ComponentId = component.Id,
                    ComponentName = component.Name,
                    Success = true
                });

                _logger.LogDebug("Discarded draft for {Id}", component.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error discarding draft for {Id}", component.Id);
                results.Add(new DraftOperationResult
                {
                    ComponentId = component.Id,
                    ComponentName = component.Name,
                    Success = false,
                    ErrorMessage = $"Failed to discard draft: {ex.Message}"
                });
            }
        }

        // Single event for all discarded components
        if (discardedIds.Count > 0)
        {
            // Update proxy dictionary for all discarded components
            foreach (var id in discardedIds)
            {
                var proxy = _proxyCache.TryGet(id);
                if (proxy is not null)
                {
                    // Only HasDraft is reset here, without BeginUpdate or EndUpdate, and
                    // FileStatus is left as it was.
                    proxy.SetProperty(nameof(DynamicProxy<SqlComponent>.ProxiedObject.HasDraft), false);
                }
            }

            _eventAggregatorService.PublishOnCurrentThread(new ComponentDraftChangedEvent
            {
                ComponentIds = discardedIds,
                ChangeType = DraftChangeType.DraftDiscarded
            });
        }

        return results;
    }

    /// <inheritdoc />
    public async Task<List<DraftInfo>> ListDraftsAsync(
        string? category,
        string draftDirectory,
        CancellationToken cancellationToken)
    {
        var draftInfos = new List<DraftInfo>();

        // A null or empty category lists every component; otherwise only that category is read,
        // and each component costs one draft metadata lookup.
        await foreach (var component in (string.IsNullOrEmpty(category)
            ? _liteDbService.GetComponents(cancellationToken)
            : _liteDbService.GetComponents(category, cancellationToken)).WithCancellation(cancellationToken))
        {
            var draftMetadata = _liteDbService.GetDraftMetadata(component.Id);
            if (draftMetadata is null)
                continue;

            var draftPath = Path.Combine(draftDirectory, component.RelativeFileName!);
            // Draft metadata in LiteDB confirms the draft, but still verify
            // the file exists to avoid reporting ghost draft entries.
            if (!File.Exists(draftPath))
                continue;

            var fileInfo = new FileInfo(draftPath);
            draftInfos.Add(new DraftInfo
            {
                Category = component.Category,
                Name = component.Name,
                RelativeFileName = component.RelativeFileName!,
                ExtractionDate = draftMetadata.ExtractedDate ?? DateTime.MinValue,
                SourceConnection = draftMetadata.ExtractedFrom,
                FileSize = fileInfo.Length
            });
        }

        return draftInfos;
    }

    /// <inheritdoc />
    public async Task<string> GetDraftContentAsync(
        SqlComponent component,
        string draftDirectory,
        CancellationToken cancellationToken)
    {
        var draftPath = Path.Combine(draftDirectory, component.RelativeFileName!);

        // A missing draft is raised as an McpException instead of returning empty text.
        if (!File.Exists(draftPath))
            throw new ModelContextProtocol.McpException($"Draft file not found for '{component.Category}.{component.Name}'");

        return await File.ReadAllTextAsync(draftPath, cancellationToken);
    }

    /// <summary>
    /// Computes the SHA256 hash of a file using streaming to avoid loading
    /// the entire file into a byte array.
    /// </summary>
    private static string ComputeFileHash(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        // SHA256.HashData reads the stream in chunks; BitConverter gives uppercase pairs such as
        // "AB-CD", and removing the dashes leaves 64 hex characters.
        var hash = SHA256.HashData(stream);
        return BitConverter.ToString(hash).Replace("-", "");
    }
}
