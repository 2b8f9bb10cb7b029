using System.Text.Json.Nodes;
using EldeTia.Database.Model;

namespace EldeTia.Database.Helper;

/// <summary>
/// What the target holds for the keys a changeset names, computable without changing a
/// row — the basis of both the dry run and the read behind the apply button.
/// </summary>
public sealed record ChangesetRowState(
    int TableId,
    string Table,
    string Key,
    DataDocumentChangeKind Kind,
    ChangesetRowVerdict Verdict,
    JsonObject Wanted,
    JsonObject InTarget,
    JsonObject? Before = null,
    bool Cascade = false);

/// <summary>
/// The rows a changeset holds, the rows its target holds for those keys, and the deltas
/// the two disagree on — the shape both a dry run and a caller's own report carry.
/// </summary>
public sealed class ChangesetTargetState
{
    /// <summary>
    /// Rows must be set when constructed; every count below is recomputed from it on each read.
    /// </summary>
    public required IReadOnlyList<ChangesetRowState> Rows { get; init; }

    public string? WorkItem { get; init; }

    /// <summary>The column-level report.</summary>
    public string Report { get; init; } = string.Empty;

    /// <summary>The changeset's own headline rows, unmanipulated.</summary>
    public string ChangesetSide { get; init; } = string.Empty;

    /// <summary>The target's own headline rows, unmanipulated.</summary>
    public string TargetSide { get; init; } = string.Empty;

    /// <summary>
    /// Each row has one verdict, so it counts in at most one of these figures.
    /// </summary>
    public int ApplyCount => Rows.Count(r => r.Verdict is ChangesetRowVerdict.Apply);
    public int AppliedCount => Rows.Count(r => r.Verdict is ChangesetRowVerdict.Applied);
    public int ConflictCount => Rows.Count(r => r.Verdict is ChangesetRowVerdict.Conflict);

    /// <summary>True when running the changeset would change nothing: no change pending, no standing conflict.</summary>
    public bool WouldChangeNothing => ApplyCount is 0 && ConflictCount is 0;

    /// <summary>
    /// With 2 rows to apply, 5 applied and none in conflict this reads "2 would change, 5 already
    /// applied, 0 conflict(s)".
    /// </summary>
    public string Summary => $"{ApplyCount} would change, {AppliedCount} already applied, {ConflictCount} conflict(s)";
}
