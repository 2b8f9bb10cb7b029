namespace EldeTia.Tools.Services
{
    /// <summary>
    /// Service for generating reversal (compensation) scripts.
    /// </summary>
    public interface IReversalService
    {
        /// <summary>
        /// Executes the service asynchronously.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        Task<int> Execute(CancellationToken cancellationToken);
    }
}
