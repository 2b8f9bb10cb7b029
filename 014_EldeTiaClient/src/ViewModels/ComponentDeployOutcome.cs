using System;
using EldeTia.Foundation.Database;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Immutable view-row record describing one deploy-target's result for one component
/// in the Step 4 sub-view's per-row history. One record per
/// (component, target) pair — repeat runs replace prior entries for the same target.
/// </summary>
/// <param name="TargetLabel">The label of the deploy target.</param>
/// <param name="Mode">The <see cref="CommitMode"/> the user selected for this run.</param>
/// <param name="Status">The current lifecycle status of this outcome row.</param>
/// <param name="Detail">Free-text detail. <see langword="null"/> when no detail applies.</param>
/// <param name="TimestampUtc">UTC moment the row was last updated.</param>
internal sealed record ComponentDeployOutcome(
    string TargetLabel,
    CommitMode Mode,
    ComponentDeployStatus Status,
    string? Detail,
    DateTime TimestampUtc)
{
    /// <summary>
    /// Display-only composite rendered in the per-row history line. Comparisons are
    /// made on <see cref="TargetLabel"/> and <see cref="Status"/>, never on this property.
    /// </summary>
    public string StatusLabel => Status switch
    {
        ComponentDeployStatus.Running => $"Running on {TargetLabel}",
        ComponentDeployStatus.Validated => $"Validated on {TargetLabel}",
        ComponentDeployStatus.Committed => $"Committed to {TargetLabel}",
        ComponentDeployStatus.Failed => $"Failed on {TargetLabel}",
        _ => TargetLabel,
    };
}
