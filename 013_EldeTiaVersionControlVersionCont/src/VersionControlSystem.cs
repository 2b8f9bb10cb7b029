namespace EldeTia.Foundation;

// Declared here rather than in 018: 018 references this assembly, and the entries below need it.
public enum VersionControlSystem
{
    Git,
    Tfs,
    SqliteNetwork,
    GIT = Git,
    TFS = Tfs,
    Tfvc = Tfs,
    Tfsvc = Tfs,
    TeamFoundation = Tfs,
    TeamFoundationServer = Tfs
}
