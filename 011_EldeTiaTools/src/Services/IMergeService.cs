namespace EldeTia.Tools.Services;

/// <summary>
/// IMerge service
/// </summary>
public interface IMergeService
{
    /// <summary>
    /// Executes the service asynchronously.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<int> Execute(CancellationToken cancellationToken);
}
