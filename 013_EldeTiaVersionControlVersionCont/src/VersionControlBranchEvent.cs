using EldeTia.VersionControl.VersionControl.Interfaces;

namespace EldeTia.VersionControl.VersionControl;

/// <summary>
/// Published when the checked-out branch changed.
/// </summary>
public class VersionControlBranchEvent(IVersionControlBranch? branch)
{
    public IVersionControlBranch? Branch { get; } = branch;
}
