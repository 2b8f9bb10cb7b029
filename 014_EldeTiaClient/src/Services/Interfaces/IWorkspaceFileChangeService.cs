/*
 * Disposable service exposing Start, Suppress and Resume operations, none taking arguments.
 */
namespace EldeTia.Client.Services.Interfaces;

public interface IWorkspaceFileChangeService : IDisposable
{
    void Start();

    void Suppress();

    void Resume();
}
