/*
 * Holds a settable service provider on a lazily created locator, one per async execution flow.
 */
using System.Threading;

namespace EldeTia.Client.Utils;

internal sealed class ServiceLocator
{
    private static readonly AsyncLocal<ServiceLocator> LocalInstance = new();
    /// <summary>
    /// The first read in a flow creates the instance; one created inside an awaited call is not
    /// seen by its caller.
    /// </summary>
    public static ServiceLocator Instance => LocalInstance.Value ?? (LocalInstance.Value = new ServiceLocator());
    public IServiceProvider? ServiceProvider { get; set; }
}
