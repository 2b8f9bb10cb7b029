/*
 * Holds the state of a clone wizard that can be saved: the source item, the current step, the new
 * identity, and a list of dependencies. Every property is settable and starts with a non-null
 * string or collection default, so a fresh instance has no null lists; Column is the only string
 * that starts as null.
 */
using System;
using System.Collections.Generic;

namespace EldeTia.Client.Contracts.Models;

/// <summary>
/// Persisted snapshot of an in-progress clone wizard, so the user can
/// resume where they left off.
///
/// Only stores serializable identifying info — no live objects, no file
/// content, no PropertyGrid trees.
/// </summary>
public sealed class CloneDraft
{
    public int Version { get; set; } = 1;
    public string SourceCategory { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string CurrentStep { get; set; } = string.Empty;
    public CloneDraftIdentity Identity { get; set; } = new();
    public List<CloneDraftDependency> Dependencies { get; set; } = new();
    /// <summary>
    /// Both timestamps stay at DateTime.MinValue until they are assigned; Version starts at 1.
    /// </summary>
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

public sealed class CloneDraftIdentity
{
    public string NewName { get; set; } = string.Empty;
    public string NewCategory { get; set; } = string.Empty;
    /// <summary>
    /// Variable names use ordinal, case-sensitive comparison, so "Name" and "name" are two
    /// different keys.
    /// </summary>
    public Dictionary<string, string> Variables { get; set; } = new(StringComparer.Ordinal);
    public List<CloneDraftToken> NameTokens { get; set; } = new();
    public List<CloneDraftFieldOverride> FieldOverrides { get; set; } = new();
}

public sealed class CloneDraftDependency
{
    /// <summary>
    /// Each dependency repeats the identity fields of CloneDraftIdentity and adds its own source
    /// and the CloneThis flag.
    /// </summary>
    public bool CloneThis { get; set; }
    public string SourceCategory { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string NewName { get; set; } = string.Empty;
    public string NewCategory { get; set; } = string.Empty;
    public Dictionary<string, string> Variables { get; set; } = new(StringComparer.Ordinal);
    public List<CloneDraftToken> NameTokens { get; set; } = new();
    public List<CloneDraftFieldOverride> FieldOverrides { get; set; } = new();
}

public sealed class CloneDraftToken
{
    /// <summary>
    /// Column may be null, while NewValue defaults to an empty string.
    /// </summary>
    public string? Column { get; set; }
    public string NewValue { get; set; } = string.Empty;
}

public sealed class CloneDraftFieldOverride
{
    public string TableName { get; set; } = string.Empty;
    /// <summary>
    /// Each override targets one cell, found by table name, row index and column name.
    /// </summary>
    public int RowIndex { get; set; }
    public string ColumnName { get; set; } = string.Empty;
    public string NewValue { get; set; } = string.Empty;
}
