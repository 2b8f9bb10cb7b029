/*
 * Turns one database component into a script file. It validates or resolves the component's
 * DefinitionId, picks the template with that id, asks the script service for a scripter, and
 * hydrates the component's variables. It then generates the script into a SqlWriter and writes it
 * to disk, skipping the write when the file already holds identical content. Draft extraction
 * wraps this by writing into a draft folder, discarding drafts that match the canonical file and
 * recording metadata otherwise. Workspace extraction runs single extractions in parallel, stamps
 * each component with hash, size and dates, and then saves the successful ones to the repository
 * in one batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using EldeTia.Repository.Model.LiteDB;
using EldeTia.Templates;
using EldeTia.Templates.Services;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// Extracts a single component from the database to a local file.
/// </summary>
public sealed class ComponentExtractionService : IComponentExtractionService
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly ITemplateService _templateService;
    private readonly IScriptService _scriptService;
    private readonly ILiteDbService _liteDbService;
    private readonly IComponentQueryService _componentQueryService;

    public ComponentExtractionService(
        ITemplateService templateService,
        IScriptService scriptService,
        ILiteDbService liteDbService,
        IComponentQueryService componentQueryService)
    {
        _templateService = templateService;
        _scriptService = scriptService;
        _liteDbService = liteDbService;
        _componentQueryService = componentQueryService;
    }

    /// <inheritdoc />
    public Task<ExtractionResult> ExtractComponentAsync(
        SqlComponent component,
        IDatabaseSession session,
        string outputFilePath,
        bool asDelete,
        CancellationToken cancellationToken)
    {
        // Delegates to the full overload with ExtractionOptions.Default, so no template map or
        // existing hash is passed in explicitly.
        return ExtractComponentAsync(component, session, outputFilePath, asDelete, cancellationToken, ExtractionOptions.Default);
    }

    /// <inheritdoc />
    public async Task<ExtractionResult> ExtractComponentAsync(
        SqlComponent component,
        IDatabaseSession session,
        string outputFilePath,
        bool asDelete,
        CancellationToken cancellationToken,
        ExtractionOptions options)
    {
        // Validate DefinitionId before attempting template lookup
        var definitionId = component.DefinitionId;
        // Any id still holding a "${" sequence is rejected before any template lookup. A null id
        // passes on to the category fallback below.
        if (definitionId != null && definitionId.Contains("${"))
        {
            var message = $"Component has invalid DefinitionId '{definitionId}'. Try reconnecting to the database.";
            _logger.LogError(message);
            return new ExtractionResult(false, message);
        }

        // When DefinitionId is missing, attempt to resolve it by matching the component's category to a template
        if (string.IsNullOrEmpty(definitionId) && !string.IsNullOrEmpty(component.Category))
        {
            // Takes the first template whose Category equals the component's category, ignoring
            // case. When several templates share a category, the order of GetTemplates decides
            // which one wins.
            var matchingTemplate = _templateService.GetTemplates()
                .FirstOrDefault(t => t.Category != null &&
                    t.Category.Equals(component.Category, StringComparison.OrdinalIgnoreCase));

            if (matchingTemplate?.ComponentId != null)
            {
                definitionId = matchingTemplate.ComponentId;
                // Writing the resolved id back mutates the caller's component, so later
                // extractions of the same instance skip this fallback.
                component.DefinitionId = definitionId;
                _logger.LogInformation("Resolved DefinitionId for {Category}/{Name} from template '{Template}'",
                    component.Category, component.Name, matchingTemplate.Name);
            }
        }

        // Reached when there was no category to match on, or when no matching template carried a
        // ComponentId.
        if (string.IsNullOrEmpty(definitionId))
        {
            var message = $"Component has no DefinitionId and no matching template could be found for category '{component.Category}'. Try reconnecting to the database.";
            _logger.LogError(message);
            return new ExtractionResult(false, message);
        }

        // With a precomputed map in the options, the lookup is a single dictionary hit using the
        // dictionary's own comparer. Otherwise it is a linear scan with ordinal, case-sensitive
        // comparison, unlike the case-insensitive category match above.
        var template = options.TemplateByDefinitionId != null
            ? (options.TemplateByDefinitionId.TryGetValue(definitionId, out var hit) ? hit : null)
            : _templateService.GetTemplates()
                .FirstOrDefault(x => x.ComponentId != null &&
                    x.ComponentId.Equals(definitionId, StringComparison.Ordinal));

        if (template == null)
        {
            var message = $"No template found matching DefinitionId '{definitionId}'.";
            _logger.LogError(message);
            return new ExtractionResult(false, message);
        }

        var scriptObject = _scriptService.GetScript(session, template);
        if (scriptObject == null)
        {
            var message = $"No scripter found for template '{template.Name}'";
            _logger.LogError(message);
            return new ExtractionResult(false, message);
        }

        // Ensure the output directory exists before writing
        var outputDir = Path.GetDirectoryName(outputFilePath);
        // The directory is created before hydration and script generation, so it exists even when
        // a later step returns a failure.
        if (outputDir != null && !Directory.Exists(outputDir))
        {
            Directory.CreateDirectory(outputDir);
        }

        // Hydrate Variables in-place. When they stay empty although the template
        // expects them, refuse the extract instead of writing empty data rows and
        // unresolved ${guid} placeholders.
        await ComponentVariableHydrator.EnsureHydratedAsync(
            component, template, session, _liteDbService, _componentQueryService, cancellationToken);

        // TemplateExpectsVariables decides from the template name alone whether empty Variables is
        // acceptable.
        if (component.Variables.Count == 0 && TemplateExpectsVariables(template))
        {
            var message = $"Could not hydrate variables for '{component.Category}/{component.Name}'. " +
                          "Component is not in the live database and there is no env-matching cache entry — " +
                          "refusing to write a script with empty data rows and unresolved ${guid} placeholders.";
            _logger.LogError(message);
            return new ExtractionResult(false, message);
        }

        // The writer is built over the hydrated variables and disposed at the end of the method,
        // after the file write.
        using var writer = new SqlWriter(component.Variables);

        // The connection is opened only for script generation and disposed straight after. The
        // same asDelete flag feeds both trailing flags of GenerateScript.
        using (var conn = session.GetConnection())
        {
            conn.Open();
            scriptObject.GenerateScript(writer, component, conn, asDelete, asDelete, cancellationToken);
        }

        // Cancellation is reported as a failed result instead of being thrown, and callers treat
        // it like any other failure.
        if (cancellationToken.IsCancellationRequested)
        {
            return new ExtractionResult(false, "Cancelled");
        }

        // Only non-delete extractions report a missing component, as a warning. With asDelete the
        // script is written even when the writer flagged the component as not found.
        if (!asDelete && writer.ComponentNotFound)
        {
            var message = $"Component '{component.Category}.{component.Name}' not found in database";
            _logger.LogWarning(message);
            return new ExtractionResult(false, message, IsWarning: true, ComponentNotFound: true);
        }

        // Compute content hash and length before writing to disk
        var contentHash = writer.ComputeContentHash();
        var contentLength = writer.ContentLength;

        // Check whether the file on disk already matches the new content.
        var diskMatchesNewContent = false;
        // The write is skipped only when the caller supplied a previous hash, that hash equals the
        // new one, the file exists, and re-hashing the file confirms the match. A stale caller
        // hash therefore cannot suppress a needed write.
        if (options.ExistingContentHash != null && contentHash == options.ExistingContentHash
            && File.Exists(outputFilePath))
        {
            try
            {
                var existingHash = await ComputeFileHashAsync(outputFilePath, cancellationToken);
                diskMatchesNewContent = string.Equals(existingHash, contentHash, StringComparison.Ordinal);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it is not swallowed as an unreadable file by the
                // catch below.
                throw;
            }
            catch (Exception ex)
            {
                // Any other hashing failure leaves diskMatchesNewContent false, so the file is
                // rewritten.
                _logger.LogDebug(ex, "Could not hash existing file at {Path}; will write to be safe", outputFilePath);
            }
        }

        // Skipping the write leaves the file's last write time untouched.
        if (!diskMatchesNewContent)
        {
            await writer.WriteToFileAsync(outputFilePath, cancellationToken);
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return new ExtractionResult(false, "Cancelled");
        }

        return new ExtractionResult(true, null, false, false, ContentHash: contentHash, ContentLength: contentLength);
    }

    /// <summary>
    /// A null template or an empty name yields false, so hydration failures are then tolerated.
    /// </summary>
    private static bool TemplateExpectsVariables(IEldeTiaTemplate? template)
    {
        // A template whose name contains '${' is taken to mean the component must have variables.
        var name = template?.Name;
        return !string.IsNullOrEmpty(name) && name.Contains("${", StringComparison.Ordinal);
    }

    private static async Task<string> ComputeFileHashAsync(string path, CancellationToken cancellationToken)
    {
        // Read-only stream with read sharing and async I/O. The result is uppercase hex without
        // separators, the same format ComputeFileHash produces.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        using var sha = SHA256.Create();
        var bytes = await sha.ComputeHashAsync(stream, cancellationToken);
        return Convert.ToHexString(bytes);
    }

    /// <inheritdoc />
    public async Task<DraftExtractionResult> ExtractToDraftAsync(
        SqlComponent component,
        IDatabaseSession session,
        string draftDirectory,
        string componentsDirectory,
        CancellationToken cancellationToken)
    {
        // The draft path mirrors the component's relative file name under the draft folder.
        // Extraction here is always non-delete and uses the default options.
        var draftPath = Path.Combine(draftDirectory, component.RelativeFileName);
        var result = await ExtractComponentAsync(component, session, draftPath, false, cancellationToken);

        // Failures, including the not-found warning, pass on their message and warning flag but
        // lose the ComponentNotFound flag.
        if (!result.Success)
        {
            return new DraftExtractionResult(false, result.Message, result.IsWarning);
        }

        // Compare with canonical file — if identical, discard the draft
        var canonicalPath = Path.Combine(componentsDirectory, component.RelativeFileName);
        // Comparison uses normalized text, so a draft that differs only in line endings or
        // surrounding whitespace is discarded together with its stored metadata. That case is
        // returned with Success false and the message "Content unchanged", not as a warning.
        if (File.Exists(canonicalPath) && AreFilesIdentical(draftPath, canonicalPath))
        {
            File.Delete(draftPath);
            _liteDbService.DeleteDraftMetadata(component.Id);
            _logger.LogDebug("Draft skipped for {Id} — content unchanged", component.Id);
            return new DraftExtractionResult(false, "Content unchanged", false);
        }

        // Failure to save metadata is only logged, and the draft is still reported as created.
        SaveDraftMetadata(component.Id, draftPath, session.ConnectionName);
        _logger.LogDebug("Draft created for {Id}", component.Id);
        return new DraftExtractionResult(true, "Draft created", false);
    }

    /// <inheritdoc />
    public async Task<List<(SqlComponent Component, DraftExtractionResult Result)>> ExtractToDraftBatchAsync(
        IReadOnlyList<SqlComponent> components,
        IDatabaseSession session,
        string draftDirectory,
        string componentsDirectory,
        int maxDegreeOfParallelism,
        CancellationToken cancellationToken)
    {
        // A ConcurrentBag gives no ordering, so results do not follow the order of the input list.
        var results = new System.Collections.Concurrent.ConcurrentBag<(SqlComponent, DraftExtractionResult)>();

        await Parallel.ForEachAsync(
            components,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, maxDegreeOfParallelism),
                CancellationToken = cancellationToken
            },
            async (component, ct) =>
            {
                // A component whose extraction throws OperationCanceledException gets no entry at
                // all. A cancelled outer token can also make ForEachAsync itself throw.
                try
                {
                    var result = await ExtractToDraftAsync(component, session, draftDirectory, componentsDirectory, ct);
                    results.Add((component, result));
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Any other exception becomes a failed, non-warning result carrying the
                    // exception message, so one bad component does not stop the batch.
                    _logger.LogError(ex, "Error extracting draft for {Id}", component.Id);
                    results.Add((component, new DraftExtractionResult(false, ex.Message, false)));
                }
            });

        return results.ToList();
    }

    private void SaveDraftMetadata(string componentId, string draftPath, string? connectionName)
    {
        try
        {
            // Metadata records the hash of the raw draft bytes, not the normalized hash used for
            // comparison, along with a local-time timestamp.
            var fileInfo = new FileInfo(draftPath);
            var hash = ComputeFileHash(draftPath);

            _liteDbService.SaveDraftMetadata(new DraftMetadata(
                componentId: componentId,
                timestamp: DateTime.Now,
                connectionName: connectionName,
                fileHash: hash,
                fileSize: fileInfo.Length));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save draft metadata for {Id}", componentId);
        }
    }

    /// <summary>
    /// A cheap size check runs before reading any content. For example, 1000 and 940 bytes differ
    /// by 60, which is more than 5% of 1000 (50), so the files count as different. At 1000 and 960
    /// bytes the difference of 40 falls through to hashing. Two empty files give maxSize 0 and go
    /// straight to hashing.
    /// </summary>
    private static bool AreFilesIdentical(string path1, string path2)
    {
        var fileInfo1 = new FileInfo(path1);
        var fileInfo2 = new FileInfo(path2);
        var sizeDiff = Math.Abs(fileInfo1.Length - fileInfo2.Length);
        var maxSize = Math.Max(fileInfo1.Length, fileInfo2.Length);

        if (maxSize > 0 && sizeDiff > maxSize * 0.05)
            return false;

        return NormalizedHash(path1) == NormalizedHash(path2);
    }

    /// <summary>
    /// CRLF and lone CR both become LF, and leading and trailing whitespace is trimmed before
    /// hashing the UTF-8 bytes. So "a\r\nb\n" and "a\nb" hash equal. The output is uppercase hex
    /// without dashes.
    /// </summary>
    private static string NormalizedHash(string filePath)
    {
        var content = File.ReadAllText(filePath)
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Trim();
        return BitConverter.ToString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content))).Replace("-", "");
    }

    /// <summary>
    /// Hashes the raw bytes with no normalization. Removing the dashes gives the same uppercase hex
    /// as Convert.ToHexString.
    /// </summary>
    private static string ComputeFileHash(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return BitConverter.ToString(System.Security.Cryptography.SHA256.HashData(stream)).Replace("-", "");
    }

    /// <summary>
    /// Each single extraction mutates its component's extraction fields, and the successful
    /// components are then persisted together after all parallel work finishes.
    /// </summary>
    public async Task<List<WorkspaceExtractionResult>> ExtractToWorkspaceAsync(
        IReadOnlyList<SqlComponent> components,
        IDatabaseSession session,
        string componentsDirectory,
        bool asDelete,
        int maxDegreeOfParallelism,
        CancellationToken cancellationToken)
    {
        // As in the draft batch, the bag loses input order, and cancelled components are left out
        // of the results.
        var results = new System.Collections.Concurrent.ConcurrentBag<(SqlComponent Component, WorkspaceExtractionResult Result)>();

        await Parallel.ForEachAsync(
            components,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, maxDegreeOfParallelism),
                CancellationToken = cancellationToken
            },
            async (component, ct) =>
            {
                try
                {
                    var result = await ExtractSingleToWorkspaceAsync(component, session, componentsDirectory, asDelete, ct);
                    results.Add((component, result));
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error extracting {Id} to workspace", component.Id);
                    results.Add((component, new WorkspaceExtractionResult
                    {
                        ComponentId = component.Id,
                        ComponentName = component.Name,
                        Category = component.Category,
                        Success = false,
                        ErrorMessage = $"Extraction failed: {ex.Message}"
                    }));
                }
            });

        // Post-extraction: batch-update successful extractions in the repository
        var successfulComponents = results.Where(r => r.Result.Success).Select(r => r.Component).ToList();
        // A failed batch update is only logged. Every per-component result still reports success,
        // while the repository keeps its previous values.
        if (successfulComponents.Count > 0)
        {
            try
            {
                _liteDbService.UpdateComponents(successfulComponents);
                _logger.LogInformation("Batch-updated {Count} components in repository after workspace extraction", successfulComponents.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to batch-update {Count} components after workspace extraction", successfulComponents.Count);
            }
        }

        return results.Select(r => r.Result).ToList();
    }

    private async Task<WorkspaceExtractionResult> ExtractSingleToWorkspaceAsync(
        SqlComponent component,
        IDatabaseSession session,
        string componentsDirectory,
        bool asDelete,
        CancellationToken cancellationToken)
    {
        // Extraction goes through the default overload, so no existing content hash is supplied
        // and the file is written on every successful run.
        var outputFilePath = Path.Combine(componentsDirectory, component.RelativeFileName);

        // Track previous extraction state to detect unchanged files
        long? previousFileSize = null;
        DateTime? previousLastWriteTime = null;
        string? previousFileHash = null;

        // Size and write time are captured before extraction overwrites the file. The previous
        // hash comes from the stored component model, not from the file on disk.
        if (File.Exists(outputFilePath))
        {
            var existingFile = new FileInfo(outputFilePath);
            previousFileSize = existingFile.Length;
            previousLastWriteTime = existingFile.LastWriteTime;
            previousFileHash = !string.IsNullOrEmpty(component.ContentHash) ? component.ContentHash : null;
        }

        var result = await ExtractComponentAsync(component, session, outputFilePath, asDelete, cancellationToken);

        if (!result.Success)
        {
            return new WorkspaceExtractionResult
            {
                ComponentId = component.Id,
                ComponentName = component.Name,
                Category = component.Category,
                Success = false,
                ErrorMessage = result.Message,
                IsWarning = result.IsWarning,
                ComponentNotFound = result.ComponentNotFound
            };
        }

        // Determine if file content changed compared to previous extraction
        var fileChanged = true;
        // Local time, shared by ExtractedDate and, when content changed, UpdatedDate.
        var extractedDate = DateTime.Now;
        var fileInfo = new FileInfo(outputFilePath);
        // Same uppercase hex format as the stored ContentHash written below, so the next run
        // compares like with like.
        var fileHash = ComputeFileHash(outputFilePath);

        // Content counts as unchanged only when the file existed, its length is the same, a stored
        // hash was present and that hash matches. A first extraction or a component without a
        // stored hash always counts as changed.
        if (previousFileSize.HasValue &&
            fileInfo.Length == previousFileSize.Value &&
            previousFileHash != null &&
            fileHash == previousFileHash)
        {
            fileChanged = false;
            // Restore original LastWriteTime
            if (previousLastWriteTime.HasValue)
            {
                // Rewriting identical bytes bumped the timestamp, and restoring it keeps the
                // file's time tied to its last real content change.
                File.SetLastWriteTime(outputFilePath, previousLastWriteTime.Value);
            }
        }

        // Update model for the caller's batch-save to repository
        component.ExtractedDate = extractedDate;
        component.ExtractedFrom = session.ConnectionName;
        component.ContentHash = fileHash;
        component.ContentSize = fileInfo.Length;
        if (fileChanged)
        {
            component.UpdatedDate = extractedDate;
        }

        _logger.LogDebug("Extracted {Id} to workspace (fileChanged: {Changed})", component.Id, fileChanged);

        return new WorkspaceExtractionResult
        {
            ComponentId = component.Id,
            ComponentName = component.Name,
            Category = component.Category,
            Success = true,
            FileChanged = fileChanged
        };
    }
}
