namespace EldeTia.Tools.Services;

/// <summary>
/// Release service
/// </summary>
public  interface IReleaseService
{
    /// <summary>
    /// Executes the service asynchronously.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<int> Execute(CancellationToken cancellationToken);
}
