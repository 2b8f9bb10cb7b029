using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using EldeTia.Client.Services;
using EldeTia.Foundation.Database;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Per-category presenter row for the Step 4 sub-view. Wraps a
/// <see cref="GeneratedClone"/> with the workspace-relative path the user sees,
/// the per-row commands (Open / Compare / Deploy), and the strictly-latest-per-target
/// deploy history.
/// </summary>
/// <remarks>
/// Per-row history is bounded: a new run for the same target replaces the prior entry, never accumulates.
/// </remarks>
internal sealed class GeneratedClonePresenter : ReactiveObject
{
    /// <summary>
    /// The owning sub-VM. Held as a backreference so the per-row commands can
    /// dispatch into the parent.
    /// </summary>
    private readonly CloneReviewSubViewModel _parent;

    /// <summary>
    /// Initializes a per-row presenter for a single generated clone.
    /// </summary>
    /// <param name="source">The clone to wrap.</param>
    /// <param name="parent">The owning sub-VM.</param>
    /// <param name="workspaceRoot">The workspace root for relative-path computation.</param>
    public GeneratedClonePresenter(GeneratedClone source, CloneReviewSubViewModel parent, string workspaceRoot)
    {
        Source = source;
        _parent = parent;
        // An empty or null root shows the absolute on-disk path. For root "C:\ws" and path
        // "C:\ws\tables\T1.sql" the row shows "tables\T1.sql"; a path outside the root comes back
        // with ".." segments or unchanged.
        FilePath = string.IsNullOrEmpty(workspaceRoot)
            ? source.OnDiskPath
            : Path.GetRelativePath(workspaceRoot, source.OnDiskPath);

        // Commands capture the parent, so this row lives as long as the parent's command
        // observables reference it.
        OpenCommand = ReactiveCommand.Create(() => _parent.OpenClone(Source));
        CompareCommand = ReactiveCommand.CreateFromTask(() => _parent.CompareCloneWithSourceAsync(Source));
        // Deploy is gated on the parent's shared IsDeploying flag, so one row's run disables
        // Deploy on every row; Open and Compare stay enabled.
        DeployCommand = ReactiveCommand.CreateFromTask(
            () => _parent.DeploySingleAsync(this),
            _parent.WhenAnyValue(x => x.IsDeploying, deploying => !deploying));

        // When history transitions from empty to non-empty (or non-empty to empty),
        // raise HasDeployHistory so templates that hide the inline panel respond without polling.
        DeployHistory.CollectionChanged += (_, _) => this.RaisePropertyChanged(nameof(HasDeployHistory));
    }

    /// <summary>
    /// Gets the wrapped <see cref="GeneratedClone"/> record.
    /// </summary>
    public GeneratedClone Source { get; }

    /// <summary>
    /// Gets the per-row breadcrumb label rendered in the parent row text column, in the
    /// <c>{Category}/{Name}</c> form.
    /// </summary>
    public string DisplayLabel => $"{Source.Component.Category}/{Source.Component.Name}";

    /// <summary>
    /// Gets the workspace-relative path of the clone artifact.
    /// </summary>
    public string FilePath { get; }

    /// <summary>
    /// Gets the per-row deploy history: kept one-entry-per-target (strictly latest), driven
    /// by <see cref="SetRunningOutcome"/> and <see cref="FinalizeOutcome"/>.
    /// </summary>
    public ObservableCollection<ComponentDeployOutcome> DeployHistory { get; } = new();

    /// <summary>
    /// Gets a value indicating whether the history panel should be visible — collapses
    /// to <see langword="false"/> when results clear.
    /// </summary>
    public bool HasDeployHistory => DeployHistory.Count > 0;

    /// <summary>
    /// Gets the per-row Open command — opens this clone through the parent.
    /// </summary>
    public ReactiveCommand<Unit, Unit> OpenCommand { get; }

    /// <summary>
    /// Gets the per-row Compare command — compares this clone with its source through the parent.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CompareCommand { get; }

    /// <summary>
    /// Gets the per-row Deploy command, enabled while the parent is not deploying.
    /// </summary>
    public ReactiveCommand<Unit, Unit> DeployCommand { get; }

    /// <summary>
    /// Internal seam: optimistic update for the start of a deploy run.
    /// Removes any prior entry with the same TargetLabel (case-insensitive) regardless of
    /// mode, then appends a fresh <see cref="ComponentDeployStatus.Running"/> entry.
    /// </summary>
    /// <param name="targetLabel">The target connection display name.</param>
    /// <param name="mode">The deployment commit mode.</param>
    internal void SetRunningOutcome(string targetLabel, CommitMode mode)
    {
        // Matching is case-insensitive and ignores mode, so "Prod" and "prod" share one slot and a
        // Validate run followed by a Commit run on the same target leaves a single entry.
        var current = DeployHistory.FirstOrDefault(o => string.Equals(o.TargetLabel, targetLabel, StringComparison.OrdinalIgnoreCase));
        // Removing before adding keeps the one-entry-per-target rule; if duplicates ever got in,
        // only the first match is removed here, so the rule depends on every insertion going
        // through these two methods.
        if (current is not null) DeployHistory.Remove(current);
        // The replacement is appended rather than inserted in place, so the most recently touched
        // target always moves to the end of the list.
        DeployHistory.Add(new ComponentDeployOutcome(
            targetLabel,
            mode,
            ComponentDeployStatus.Running,
            Detail: null,
            DateTime.UtcNow));
    }

    /// <summary>
    /// Internal seam: completes a previously-<see cref="ComponentDeployStatus.Running"/>
    /// entry with the terminal status. Removes any prior entry with the same TargetLabel
    /// (the running row), then appends the completed row.
    /// </summary>
    /// <param name="targetLabel">The target connection display name.</param>
    /// <param name="mode">The deployment commit mode.</param>
    /// <param name="status">The terminal status — Validated, Committed, or Failed.</param>
    /// <param name="detail">The optional detail string.</param>
    internal void FinalizeOutcome(string targetLabel, CommitMode mode, ComponentDeployStatus status, string? detail)
    {
        // There is no check that the matched entry is Running; a finalize without a prior
        // SetRunningOutcome still adds a row, and a late finalize overwrites whatever is there for
        // that target.
        var current = DeployHistory.FirstOrDefault(o => string.Equals(o.TargetLabel, targetLabel, StringComparison.OrdinalIgnoreCase));
        if (current is not null) DeployHistory.Remove(current);
        // The timestamp is taken at finalize time, so it records completion rather than the start
        // of the run.
        DeployHistory.Add(new ComponentDeployOutcome(
            targetLabel,
            mode,
            status,
            Detail: detail,
            DateTime.UtcNow));
    }
}
