namespace EldeTia.Tools.Services;

/// <summary>
/// IBuild service
/// </summary>
public interface IBuildService
{
    /// <summary>
    /// Executes the service asynchronously.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<int> Execute(CancellationToken cancellationToken);
}
