/*
 * Compares a component's text from two sources and reports whether they differ, together with a
 * line diff when they do. Database state is written by the extraction service into a temporary
 * file, read back from disk, and that file is deleted in a finally block. Each comparison passes
 * both sides through NormalizeContent, checks them with an ordinal equality test, and calls
 * GenerateUnifiedDiff only when that test fails. Extraction failures come back as HasDifferences
 * true with an ErrorMessage and no diff.
 */
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Repository.Model;
using EldeTia.Repository.Model.LiteDB;
using EldeTia.Foundation.Database.Interfaces;
using DiffPlex;
using DiffPlex.DiffBuilder;
using Microsoft.Extensions.Logging;
using MCPR = ModelContextProtocol;

namespace EldeTia.Client.Services;

/// <summary>
/// Compares MCP component state against the workspace, a draft, another database or another file.
/// Database state is extracted to a temp file and diffed after line-ending normalization.
/// </summary>
public sealed class ComponentComparisonService : IComponentComparisonService
{
    /// <summary>
    /// Writes a component's current database definition to a given file path; only the two database
    /// comparisons use it.
    /// </summary>
    private readonly IComponentExtractionService _extractionService;
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public ComponentComparisonService(IComponentExtractionService extractionService)
    {
        _extractionService = extractionService;
    }

    public async Task<ComparisonResult> CompareWithDatabaseAsync(
        SqlComponent component,
        IDatabaseSession session,
        string componentsDirectory,
        CancellationToken cancellationToken)
    {
        // Step 1: Get workspace content
        var localPath = Path.Combine(componentsDirectory, component.RelativeFileName!);
        // A missing workspace file is read as empty text, so a component that exists only in the
        // database still produces a diff instead of an exception.
        var workspaceContent = File.Exists(localPath)
            ? await File.ReadAllTextAsync(localPath, cancellationToken)
            : string.Empty;

        // Step 2: Extract current state from database using ComponentExtractionService
        var tempPath = Path.GetTempFileName();
        // The temporary file is created before the try, so the finally below removes it on every
        // exit path, including the early return after a failed extraction and any thrown
        // exception.
        try
        {
            // The extracted definition is written into tempPath, and its content is read back from
            // that file below rather than taken from the result object.
            var extractResult = await _extractionService.ExtractComponentAsync(
                component, session, tempPath, false, cancellationToken);

            if (!extractResult.Success)
            {
                // A failed extraction is reported as a difference carrying the extractor's message
                // and no diff, so a caller that checks only HasDifferences sees it as a mismatch.
                return new ComparisonResult
                {
                    HasDifferences = true,
                    ErrorMessage = extractResult.Message,
                };
            }

            var extractedContent = await File.ReadAllTextAsync(tempPath, cancellationToken);

            // Both sides are normalized the same way, so line-ending style and leading or trailing
            // whitespace are ignored; for example "a\r\nb\r\n" and "a\nb" compare equal.
            var normalizedWorkspace = NormalizeContent(workspaceContent);
            var normalizedDatabase = NormalizeContent(extractedContent);
            var hasDifferences = !string.Equals(normalizedWorkspace, normalizedDatabase, StringComparison.Ordinal);

            return new ComparisonResult
            {
                HasDifferences = hasDifferences,
                Diff = hasDifferences
                    ? GenerateUnifiedDiff(normalizedWorkspace, normalizedDatabase, "workspace", session.ConnectionName)
                    : string.Empty,
            };
        }
        finally
        {
            // A failed deletion is logged at debug level and swallowed, so it cannot replace the
            // comparison result or an exception that is already propagating.
            try { File.Delete(tempPath); }
            catch (Exception ex)
            {
                // Best-effort cleanup of temp files
                _logger.LogDebug(ex, "Best-effort cleanup failed for temp file: {Path}", tempPath);
            }
        }
    }

    /// <summary>
    /// Extracts the same component from two sessions, in order A then B, and diffs A as the old
    /// side against B as the new side, labelled with the connection names.
    /// </summary>
    public async Task<ComparisonResult> CompareDatabasesAsync(
        SqlComponent component,
        IDatabaseSession sessionA,
        IDatabaseSession sessionB,
        CancellationToken cancellationToken)
    {
        var tempA = Path.GetTempFileName();
        var tempB = Path.GetTempFileName();

        try
        {
            var resultA = await _extractionService.ExtractComponentAsync(
                component, sessionA, tempA, false, cancellationToken);

            if (!resultA.Success)
            {
                return new ComparisonResult
                {
                    HasDifferences = true,
                    ErrorMessage = $"Failed to extract from '{sessionA.ConnectionName}': {resultA.Message}",
                };
            }

            // B is extracted only after A has succeeded, so a failure on A returns without
            // touching the second session.
            var resultB = await _extractionService.ExtractComponentAsync(
                component, sessionB, tempB, false, cancellationToken);

            if (!resultB.Success)
            {
                return new ComparisonResult
                {
                    HasDifferences = true,
                    ErrorMessage = $"Failed to extract from '{sessionB.ConnectionName}': {resultB.Message}",
                };
            }

            // Both texts are normalized before the ordinal check, so a CRLF file from one server
            // and an LF file from the other compare equal if nothing else differs.
            var contentA = NormalizeContent(await File.ReadAllTextAsync(tempA, cancellationToken));
            var contentB = NormalizeContent(await File.ReadAllTextAsync(tempB, cancellationToken));

            var hasDifferences = !string.Equals(contentA, contentB, StringComparison.Ordinal);

            return new ComparisonResult
            {
                HasDifferences = hasDifferences,
                Diff = hasDifferences
                    ? GenerateUnifiedDiff(contentA, contentB, sessionA.ConnectionName, sessionB.ConnectionName)
                    : string.Empty,
            };
        }
        finally
        {
            // Each deletion has its own try, so a failure to remove tempA does not skip the
            // removal of tempB.
            try { File.Delete(tempA); }
            catch (Exception ex)
            {
                // Best-effort cleanup of temp files
                _logger.LogDebug(ex, "Best-effort cleanup failed for temp file: {Path}", tempA);
            }
            try { File.Delete(tempB); }
            catch (Exception ex)
            {
                // Best-effort cleanup of temp files
                _logger.LogDebug(ex, "Best-effort cleanup failed for temp file: {Path}", tempB);
            }
        }
    }

    /// <summary>
    /// Diffs the workspace file (old side) against the draft file (new side); unlike an extraction
    /// failure, a missing draft is reported with HasDifferences false.
    /// </summary>
    public async Task<ComparisonResult> CompareWithDraftAsync(
        SqlComponent component,
        string componentsDirectory,
        string draftDirectory,
        CancellationToken cancellationToken)
    {
        // Step 1: Verify draft file exists
        var draftPath = Path.Combine(draftDirectory, component.RelativeFileName!);
        if (!File.Exists(draftPath))
        {
            return new ComparisonResult
            {
                HasDifferences = false,
                ErrorMessage = $"No draft exists for '{component.Category}.{component.Name}'",
            };
        }

        // Step 2: Read workspace file
        var localPath = Path.Combine(componentsDirectory, component.RelativeFileName!);
        // A missing workspace file counts as empty, so an existing draft for a new component shows
        // all of its lines as insertions.
        var workspaceContent = File.Exists(localPath)
            ? await File.ReadAllTextAsync(localPath, cancellationToken)
            : string.Empty;

        // Step 3: Read draft file
        var draftContent = await File.ReadAllTextAsync(draftPath, cancellationToken);

        // Step 4: Normalize and diff
        var normalizedWorkspace = NormalizeContent(workspaceContent);
        var normalizedDraft = NormalizeContent(draftContent);
        var hasDifferences = !string.Equals(normalizedWorkspace, normalizedDraft, StringComparison.Ordinal);

        return new ComparisonResult
        {
            HasDifferences = hasDifferences,
            Diff = hasDifferences
                ? GenerateUnifiedDiff(normalizedWorkspace, normalizedDraft, "workspace", "draft")
                : string.Empty,
        };
    }

    /// <summary>
    /// Diffs two arbitrary files under caller-supplied labels; a missing file is read as empty
    /// text, and only the case where both are missing returns an error.
    /// </summary>
    public async Task<ComparisonResult> CompareFilesAsync(
        string pathA,
        string pathB,
        string labelA,
        string labelB,
        CancellationToken cancellationToken)
    {
        var contentA = File.Exists(pathA) ? await File.ReadAllTextAsync(pathA, cancellationToken) : string.Empty;
        var contentB = File.Exists(pathB) ? await File.ReadAllTextAsync(pathB, cancellationToken) : string.Empty;

        // The check runs after both reads, which already yielded empty strings for missing files;
        // for example, if only A exists and contains "x", the diff shows "- x".
        if (!File.Exists(pathA) && !File.Exists(pathB))
        {
            return new ComparisonResult
            {
                HasDifferences = false,
                ErrorMessage = "Neither file exists.",
            };
        }

        var normalizedA = NormalizeContent(contentA);
        var normalizedB = NormalizeContent(contentB);
        var hasDifferences = !string.Equals(normalizedA, normalizedB, StringComparison.Ordinal);

        return new ComparisonResult
        {
            HasDifferences = hasDifferences,
            Diff = hasDifferences
                ? GenerateUnifiedDiff(normalizedA, normalizedB, labelA, labelB)
                : string.Empty,
        };
    }

    /// <summary>
    /// Normalizes line endings and surrounding whitespace for comparison.
    /// </summary>
    private static string NormalizeContent(string content)
    {
        // "\r\n" must be replaced before lone "\r", otherwise every CRLF would become two
        // newlines; for example "a\r\nb\rc" becomes "a\nb\nc". Trim drops only outer whitespace
        // and blank lines, so trailing spaces on inner lines still count as differences.
        return content
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Trim();
    }

    /// <summary>
    /// Generates a unified diff between two text strings using DiffPlex.
    /// Uses line-level (InlineDiffBuilder) diffing for proper +/- output.
    /// </summary>
    private static string GenerateUnifiedDiff(string oldText, string newText, string oldLabel, string newLabel)
    {
        // InlineDiffBuilder returns a single sequence of lines from both texts, each tagged with a
        // change type, and the loop below prints them in that order.
        var builder = new DiffPlex.DiffBuilder.InlineDiffBuilder(new DiffPlex.Differ());
        var model = builder.BuildDiffModel(oldText, newText);

        var sb = new System.Text.StringBuilder();
        // The "---" and "+++" headers follow unified-diff style, but there are no "@@" hunk
        // headers, and unchanged lines are printed in full with two leading spaces.
        sb.AppendLine($"--- {oldLabel}");
        sb.AppendLine($"+++ {newLabel}");

        foreach (var line in model.Lines)
        {
            switch (line.Type)
            {
                case DiffPlex.DiffBuilder.Model.ChangeType.Inserted:
                    sb.AppendLine($"+ {line.Text}");
                    break;
                case DiffPlex.DiffBuilder.Model.ChangeType.Deleted:
                    sb.AppendLine($"- {line.Text}");
                    break;
                case DiffPlex.DiffBuilder.Model.ChangeType.Unchanged:
                    sb.AppendLine($"  {line.Text}");
                    break;
                // Modified lines get a "~" prefix.
                case DiffPlex.DiffBuilder.Model.ChangeType.Modified:
                    sb.AppendLine($"~ {line.Text}");
                    break;
            }
        }

        // TrimEnd removes the newline added by the last AppendLine, so the diff does not end with
        // a blank line.
        return sb.ToString().TrimEnd();
    }
}
