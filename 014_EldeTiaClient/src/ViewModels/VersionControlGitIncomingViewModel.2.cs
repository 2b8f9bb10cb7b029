using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using DynamicData;
using FluentResults;

using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;

using ReactiveUI;
using ReactiveUI.SourceGenerators;

using Splat;
using EldeTia.VersionControl.VersionControl;
using EldeTia.Foundation;
using EldeTia.Client.Extensions;
using EldeTia.Client.Services;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// The view model for the Incoming commits view.
/// </summary>
public partial class VersionControlGitIncomingViewModel : PanelViewModelBase
{
#pragma warning disable 169, 649, 8618, 8605
    /// <summary>Gets or sets if the commits are tracking or other branch.</summary>
    [Reactive] public partial bool IsTrackingBranch { get; set; }

    /// <summary>
    /// Text search filter string entered by the user in the filter textbox.
    /// </summary>
    [Reactive] public partial string? IncomingFilter { get; set; }
    /// <summary>Command to clear the <see cref="IncomingFilter"/>.</summary>
    public ReactiveCommand<Unit, Unit>? ClearIncomingFilterCommand { get; private set; }
    /// <summary>
    /// The filtered/current, original, readonly list of <see cref="VersionControlCommitEntry"/> to process.
    /// </summary>
    public ReadOnlyObservableCollection<VersionControlCommitEntry>? IncomingEntries { get; private set; }
    /// <summary>
    /// The currently-selected incoming commit.
    /// </summary>
    [Reactive] public partial VersionControlCommitEntry? SelectedIncomingEntry { get; set; }
    /// <summary>Command to view the currently-selected commit.</summary>
    public ReactiveCommand<Unit, Unit>? ViewSelectedCommitCommand { get; private set; }
    /// <summary>Command to show the diff pane.</summary>
    public ReactiveCommand<Unit, Unit>? ShowDiffCommand { get; private set; }

    /// <summary>Command to fetch from the remote.</summary>
    public ReactiveCommand<Unit, Unit>? FetchCommand { get; private set; }
    /// <summary>Command to pull from the remote.</summary>
    public ReactiveCommand<Unit, Unit>? PullCommand { get; private set; }

    /// <summary>Whether or not there are incoming conflicts.</summary>
    [Reactive] public partial bool HasConflicts { get; set; }
    /// <summary>
    /// The filtered/current, original, readonly list of <see cref="VersionControlConflict"/> to process.
    /// </summary>
    public ReadOnlyObservableCollection<VersionControlConflict>? ConflictEntries { get; private set; }

    /// <summary>Whether or not there's a merge pending.</summary>
    [Reactive] public partial bool HasMergePending { get; set; }
    /// <summary>
    /// Text search filter string for the conflict list.
    /// </summary>
    [Reactive] public partial string? ConflictFilter { get; set; }
    /// <summary>Command to clear the <see cref="ConflictFilter"/>.</summary>
    public ReactiveCommand<Unit, Unit>? ClearConflictFilterCommand { get; private set; }
    /// <summary>
    /// The currently-selected conflict.
    /// </summary>
    [Reactive] public partial VersionControlConflict? SelectedConflictEntry { get; set; }
    /// <summary>Command to merge the currently-selected conflict.</summary>
    public ReactiveCommand<Unit, Unit>? MergeConflictCommand { get; private set; }
    /// <summary>Command to view the currently-selected conflict's diff.</summary>
    public ReactiveCommand<Unit, Unit>? ViewConflictDiffCommand { get; private set; }
    /// <summary>Command to keep their version of the conflicting file.</summary>
    public ReactiveCommand<Unit, Unit>? KeepTheirsCommand { get; private set; }
    /// <summary>Command to keep our version of the conflicting file.</summary>
    public ReactiveCommand<Unit, Unit>? KeepOursCommand { get; private set; }
    /// <summary>Command to rollback the current merge attempt.</summary>
    public ReactiveCommand<Unit, Unit>? AbortMergeCommand { get; private set; }
    /// <summary>Command to complete the merge after resolving the conflicting files.</summary>
    public ReactiveCommand<Unit, Unit>? CompleteMergeCommand { get; private set; }
#pragma warning restore 169, 649, 8618, 8605
}
