namespace EldeTia.Tools.Services;

/// <summary>
/// Inflate service interface
/// </summary>
public interface IInflateService
{
    /// <summary>
    /// Executes the service asynchronously.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<int> Execute(CancellationToken cancellationToken);
}
