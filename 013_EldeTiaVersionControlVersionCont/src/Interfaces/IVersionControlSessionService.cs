using EldeTia.Foundation;
using EldeTia.Foundation.VersionControl;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.VersionControl.Interfaces;

public interface IVersionControlSessionService
{
    IVersionControlSessionModel VersionControlSessionModel { get; }
    IVersionControlSession? CurrentVersionControlSession { get; }
    VersionControlConnections VersionControlConnections { get; }
    List<VersionControlSystem> VersionControlSystems { get; }

    void SaveVersionControlPropertiesAsync();
    Task<bool> ShowVersionControlSessionDialogAsync();
    void CloseVersionControlSession(IVersionControlSession vcSession);
    Task<VersionControlSystem> DetectWorkspaceType(string workspacePath);
    Task<IVersionControlSession> CreateTfsSession(string workspacePath, string collectionUrl);
}
