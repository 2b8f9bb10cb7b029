namespace EldeTia.Tools.Services;

/// <summary>
/// Definitions service interface
/// </summary>
public interface IDefinitionsService
{
    /// <summary>
    /// Executes the service asynchronously.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<int> Execute(CancellationToken cancellationToken);
}
