/*
 * Holds the form fields for a Git repository connection and serializes it as a '~'-separated
 * key=value string.
 */
using ReactiveUI.SourceGenerators;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Foundation;
using EldeTia.Git;

namespace EldeTia.Client.ViewModels;

public partial class VersionControlConnectionGitViewModel : ViewModelBase, IVersionControlConnectionContent
{
    [Reactive]
    public partial string RepositoryPath { get; set; }

    [Reactive]
    public partial string CurrentBranch { get; set; }

    [Reactive]
    public partial string RemoteUrl { get; set; }

    [Reactive]
    public partial bool HasExistingRemote { get; internal set; }

    public string? OriginalRemoteUrl { get; set; }

    public VersionControlSystem VersionControlSystem => VersionControlSystem.GIT;

    /// <summary>
    /// Only the path is written, not branch or remote; a path of C:\repo gives
    /// System=GIT~Path=C:\repo~.
    /// </summary>
    public string BuildConnectionString() => $"System=GIT~Path={RepositoryPath}~";
}
