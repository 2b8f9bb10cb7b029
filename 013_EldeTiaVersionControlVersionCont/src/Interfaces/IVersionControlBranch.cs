namespace EldeTia.VersionControl.VersionControl.Interfaces;

public interface IVersionControlBranch
{
    string BranchName { get; }
    bool IsRemote { get; }
    string RemoteBranchName { get; }
}
