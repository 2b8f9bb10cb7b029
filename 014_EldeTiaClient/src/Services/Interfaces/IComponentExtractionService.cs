/*
 * Contract for writing SqlComponent definitions, read through an IDatabaseSession, to disk in
 * three forms. One form writes a single component to an explicit output file. Another writes one
 * or many components into a draft folder, with the components folder also given. The third writes
 * many components straight into the components folder. The batch members take a
 * maxDegreeOfParallelism and return a list of results, and the draft batch pairs each result with
 * its component.
 */
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;

namespace EldeTia.Client.Services.Interfaces;

public interface IComponentExtractionService
{
    // ── Single-file extraction ──────────────────────────────────────────────
    Task<ExtractionResult> ExtractComponentAsync(
        SqlComponent component,
        IDatabaseSession session,
        string outputFilePath,
        bool asDelete,
        CancellationToken cancellationToken);

    /// <summary>
    /// Same as the overload above, with an extra ExtractionOptions argument that comes after the
    /// CancellationToken in the parameter list.
    /// </summary>
    Task<ExtractionResult> ExtractComponentAsync(
        SqlComponent component,
        IDatabaseSession session,
        string outputFilePath,
        bool asDelete,
        CancellationToken cancellationToken,
        ExtractionOptions options);

    // ── Draft-area extraction ─────────────────────────────────────────────
    Task<DraftExtractionResult> ExtractToDraftAsync(
        SqlComponent component,
        IDatabaseSession session,
        string draftDirectory,
        string componentsDirectory,
        CancellationToken cancellationToken);

    /// <summary>
    ///     Extracts multiple components to draft in parallel.
    /// </summary>
    Task<List<(SqlComponent Component, DraftExtractionResult Result)>> ExtractToDraftBatchAsync(
        IReadOnlyList<SqlComponent> components,
        IDatabaseSession session,
        string draftDirectory,
        string componentsDirectory,
        int maxDegreeOfParallelism,
        CancellationToken cancellationToken);

    // ── Workspace extraction ──────────────────────────────────────────────
    /// <summary>
    ///     Extracts multiple components directly to the workspace on disk.
    /// </summary>
    Task<List<WorkspaceExtractionResult>> ExtractToWorkspaceAsync(
        IReadOnlyList<SqlComponent> components,
        IDatabaseSession session,
        string componentsDirectory,
        bool asDelete,
        int maxDegreeOfParallelism,
        CancellationToken cancellationToken);
}
