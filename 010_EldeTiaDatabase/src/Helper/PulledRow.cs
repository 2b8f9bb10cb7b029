using EldeTia.Database.Model;

using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace EldeTia.Database.Helper;

/// <summary>One row a data pull brought into the workspace: its table and key, the kind of change, the recorded before and after, the columns that
/// kind carries, whether a changeset on it is applied already and whose it is, the workspace row, and — when set — why the row can't be brought in.</summary>
public sealed class PulledRow
{
    /// <summary>
    /// Identifies the row's table by number; TableName is the readable name for the same table.
    /// </summary>
    public required int TableId { get; init; }
    public required string TableName { get; init; }
    /// <summary>
    /// Key and KeyText are both required; the two names are taken as they stand.
    /// </summary>
    public required string Key { get; init; }
    public required string KeyText { get; init; }

    /// <summary>The kind of change the pull recorded for the row.</summary>
    public required DataDocumentChangeKind Kind { get; init; }
    /// <summary>
    /// Before and After are optional and may be null, for example on a change kind that carries
    /// only one side.
    /// </summary>
    public JsonObject? Before { get; init; }
    public JsonObject? After { get; init; }

    /// <summary>The columns the kind of change carries.</summary>
    public required IReadOnlyList<string> ChangedColumns { get; init; }

    /// <summary>True when a changeset on the row is applied in the workspace already.</summary>
    public required bool InChangeset { get; init; }

    /// <summary>True when the applied changeset is this account's own.</summary>
    public required bool Mine { get; init; }

    /// <summary>The row as it stands in the workspace, when known; null otherwise.</summary>
    public JsonObject? Workspace { get; init; }

    /// <summary>The workspace-side columns the row's own changeset carries; empty otherwise.</summary>
    public IReadOnlyList<string> WorkspaceColumns { get; init; } = [];

    /// <summary>
    /// Null unless the row cannot be brought in, in which case it holds the reason.
    /// </summary>
    public string? Refusal { get; init; }
}
