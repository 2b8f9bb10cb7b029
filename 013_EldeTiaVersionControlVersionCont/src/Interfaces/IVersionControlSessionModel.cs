using System.ComponentModel;
using EldeTia.VersionControl.VersionControl;
using EldeTia.VersionControl.VersionControl.Interfaces;

namespace EldeTia.VersionControl.Interfaces;

public interface IVersionControlSessionModel : INotifyPropertyChanged
{
    ICollection<IVersionControlSession> VersionControlSessionCollection { get; }
    ICollection<IVersionControlBranch> VersionControlSessionLocalBranches { get; }
    ICollection<IVersionControlBranch> VersionControlSessionRemoteBranches { get; }
    IVersionControlBranch? CurrentBranch { get; set; }
    IVersionControlSession? CurrentVersionControlSession { get; set; }
}
