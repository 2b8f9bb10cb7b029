/*
 * A unit of work run asynchronously with cancellation that yields an integer result.
 */
namespace EldeTia.Common;

public interface IWorker
{
    Task<int> ExecuteAsync(CancellationToken cancellationToken);
}
