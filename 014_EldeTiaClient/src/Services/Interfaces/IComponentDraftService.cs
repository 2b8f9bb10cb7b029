using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Repository.Model;

namespace EldeTia.Client.Services.Interfaces;

/// <summary>
/// Drafts live in a separate folder from the components directory until applied or discarded.
/// </summary>
public interface IComponentDraftService
{
    /// <summary>
    ///     Enumerates pending drafts in the draft folder.
    /// </summary>
    Task<List<DraftInfo>> ListDraftsAsync(
        string category,
        string draftDirectory,
        CancellationToken cancellationToken);

    /// <summary>
    ///     Reads the contents of the draft file for the given component.
    /// </summary>
    Task<string> GetDraftContentAsync(SqlComponent component, string draftDirectory, CancellationToken cancellationToken);

    /// <summary>
    ///     Applies drafts to the components folder.
    /// </summary>
    Task<List<DraftOperationResult>> ApplyDraftsAsync(
        IReadOnlyList<SqlComponent> components,
        string draftDirectory,
        string componentsDirectory,
        CancellationToken cancellationToken);

    /// <summary>
    ///     Discards drafts.
    /// </summary>
    Task<List<DraftOperationResult>> DiscardDraftsAsync(
        IReadOnlyList<SqlComponent> components,
        string draftDirectory,
        CancellationToken cancellationToken);
}
