/*
 * Event data that carries the version-control branch a change refers to.
 */
using EldeTia.VersionControl.VersionControl.Interfaces;

namespace EldeTia.VersionControl.VersionControl;

public class BranchChangedEventArgs(IVersionControlBranch branch) : EventArgs
{
    public IVersionControlBranch Branch { get; } = branch;
}
