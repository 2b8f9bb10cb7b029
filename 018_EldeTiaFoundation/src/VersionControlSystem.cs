/*
 * Lists the version-control systems; the later members are alias names for Git and Tfs.
 */
namespace EldeTia.Foundation;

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
