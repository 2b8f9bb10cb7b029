/*
 * Contract that lists DependencyInfo entries for one SqlComponent, read through a caller-supplied
 * database session and cancellable by the token.
 */
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;

namespace EldeTia.Client.Services.Interfaces;

public interface IComponentDependencyService
{
    /// <summary>
    ///     Retrieves dependencies for the specified component.
    /// </summary>
    Task<List<DependencyInfo>> GetDependenciesAsync(
        SqlComponent component, IDatabaseSession session, CancellationToken cancellationToken);
}
