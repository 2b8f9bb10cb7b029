using EldeTia.VersionControl.VersionControl.Interfaces;

namespace EldeTia.VersionControl.VersionControl;

/// <summary>
/// A local or remote branch; a remote one is named "remote/branch". Equal by name and side.
/// </summary>
public class VersionControlBranch(string branchName, bool isRemote) : IVersionControlBranch
{
    public string BranchName { get; } = branchName;
    public bool IsRemote { get; } = isRemote;
    public string RemoteBranchName => IsRemote && BranchName.IndexOf('/') is var i and > 0 ? BranchName[(i + 1)..] : BranchName;

    public override bool Equals(object? obj) => obj is IVersionControlBranch other && other.IsRemote == IsRemote && other.BranchName == BranchName;
    public override int GetHashCode() => HashCode.Combine(BranchName, IsRemote);
    public override string ToString() => BranchName;
}
