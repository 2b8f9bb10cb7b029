using System.Collections.Generic;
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

using EldeTia.Common;
using EldeTia.Database.Exceptions;
using EldeTia.Foundation;
using EldeTia.VersionControl;
using EldeTia.VersionControl.VersionControl;
using EldeTia.Client.Extensions;
using EldeTia.Client.Services;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// The view model for the Outgoing changes view.
/// </summary>
public partial class VersionControlGitOutgoingViewModel : PanelViewModelBase
{
#pragma warning disable 169, 649, 8618, 8605
    /// <summary>
    /// Text search filter string entered by the user in the filter textbox.
    /// </summary>
    [Reactive] public partial string? UnstagedFilter { get; set; }
    /// <summary>Clear the <see cref="UnstagedFilter"/>'s string value.</summary>
    public ReactiveCommand<Unit, Unit>? ClearUnstagedFilterCommand { get; private set; }
    /// <summary>The list of Sort options available via the dropdown pull-down menu.</summary>
    [Reactive] public partial List<SortOption>? SortOptions { get; private set; }
    /// <summary>The selected value from the sort options dropdown menu.</summary>
    [Reactive] public partial SortOption? UnstagedSortOption { get; set; }
    /// <summary>
    /// The filtered/current, original, read-only, complete list of unstaged <see cref="VersionControlStatusEntry"/>'s.
    /// </summary>
    public ReadOnlyObservableCollection<VersionControlStatusEntry>? UnstagedEntries { get; private set; }
    /// <summary>The currently selected unStaged item in the unstaged data grid.</summary>
    [Reactive] public partial VersionControlStatusEntry? SelectedUnstagedEntry { get; set; }

    /// <summary>Command to add the selected file to the ignore list.</summary>
    public ReactiveCommand<Unit, Unit>? AddToIgnoreCommand { get; private set; }
    /// <summary>_git_ stage command for the currently selected unstaged item in the list.</summary>
    public ReactiveCommand<Unit, Unit>? StageSelectedUnstagedCommand { get; private set; }
    /// <summary>_git_ stage command for every item in the unstaged list.</summary>
    public ReactiveCommand<Unit, Unit>? StageAllUnstagedCommand { get; private set; }
    /// <summary>Command to undo the changes of the selected item in the unstaged list.</summary>
    public ReactiveCommand<Unit, Unit>? UndoSelectedUnstagedCommand { get; private set; }
    /// <summary>Shows the differences between the selected unstaged item and the working directory file.</summary>
    public ReactiveCommand<Unit, Unit>? ShowUnStagedDiffCommand { get; private set; }
    /// <summary>
    /// Whether the unstaged list shows only basket items. As a [Reactive] property, every
    /// assignment raises a change notification that bindings and observers of this flag receive. It
    /// defaults to false until something sets it.
    /// </summary>
    [Reactive] public partial bool UnstagedShowOnlyBasketItems { get; set; }

    /// <summary>
    /// Text search filter string entered by the user in the filter textbox.
    /// </summary>
    [Reactive] public partial string? StagedFilter { get; set; }
    /// <summary>Clear the <see cref="StagedFilter"/>'s string value.</summary>
    public ReactiveCommand<Unit, Unit>? ClearStagedFilterCommand { get; private set; }
    /// <summary>The selected value from the sort options dropdown menu.</summary>
    [Reactive] public partial SortOption? StagedSortOption { get; set; }
    /// <summary>
    /// The filtered, current, original, read-only, list of normal staged
    /// <see cref="VersionControlStatusEntry"/> to process.
    /// </summary>
    public ReadOnlyObservableCollection<VersionControlStatusEntry>? StagedEntries { get; private set; }
    /// <summary>The currently-selected staged item in the staged display.</summary>
    [Reactive] public partial VersionControlStatusEntry? SelectedStagedEntry { get; set; }
    /// <summary>_git_ unstage command for the currently selected staged item in the list.</summary>
    public ReactiveCommand<Unit, Unit>? UnstageSelectedStagedCommand { get; private set; }
    /// <summary>Unstage every _git_ staged item.</summary>
    public ReactiveCommand<Unit, Unit>? UnstageAllStagedCommand { get; private set; }
    /// <summary>Shows the differences between the selected staged item and the priot VCS committed file.</summary>
    public ReactiveCommand<Unit, Unit>? ShowStagedDiffCommand { get; set; }
#pragma warning restore 169, 649, 8618, 8605
}
