using System.Reactive;

using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace EldeTia.Client.ViewModels;

public partial class VersionControlGitCheckInViewModel
{
#pragma warning disable 169, 649, 8618, 8605
    /// <summary>
    /// Whether comment find processing is currently underway.
    /// </summary>
    [Reactive] public partial bool IsFindingTask { get; set; }
    /// <summary>Command to cancel a background lookup.</summary>
    public ReactiveCommand<Unit, Unit>? CancelFindTaskCommand { get; private set; }
#pragma warning restore 169, 649, 8618, 8605
}
