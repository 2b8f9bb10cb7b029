/*
 * Base connection contract that only reports whether errors are present.
 */
namespace EldeTia.Client.ViewModels.Interfaces;

public interface IConnection
{
    bool HasErrors { get; }
}
