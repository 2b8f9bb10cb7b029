using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;

namespace EldeTia.Client.Services.Interfaces;

/// <summary>
/// Reads components either from a live database or from the workspace folder for one category.
/// </summary>
public interface IComponentQueryService
{
    /// <summary>
    /// Gets components from database for specified category.
    /// </summary>
    Task<List<SqlComponent>> GetComponentsFromDatabaseAsync(
        string category, IDatabaseSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Gets components from file system for specified category.
    /// </summary>
    Task<List<SqlComponent>> GetComponentsFromFileSystemAsync(
        string category, string componentsDirectory, CancellationToken cancellationToken);

    /// <summary>
    /// Finds a specific component by category and name.
    /// </summary>
    SqlComponent FindComponent(string category, string name);

    /// <summary>
    /// Finds a specific component by category and name using the given database session.
    /// </summary>
    Task<SqlComponent> FindComponentAsync(string category, string name,
        IDatabaseSession session, CancellationToken cancellationToken);
}
