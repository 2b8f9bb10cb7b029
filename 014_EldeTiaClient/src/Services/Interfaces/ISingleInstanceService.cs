/*
 * Listens per workspace path, signals an existing instance, and raises RestoreRequested.
 */
namespace EldeTia.Client.Services.Interfaces;

public interface ISingleInstanceService : IDisposable
{
    event EventHandler? RestoreRequested;

    void StartListening(string workspacePath);

    bool TrySignalExistingInstance(string workspacePath);
}
