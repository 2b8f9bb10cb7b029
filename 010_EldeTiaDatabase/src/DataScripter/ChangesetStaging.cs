using System;
using System.Collections.Generic;


namespace EldeTia.Database.DataScripter;

/// <summary>
/// How the changeset scripter shaped the temporary table it wrote a changeset into:
/// how many rows it staged for each table, and which of them are update events.
/// </summary>
/// <remarks>
/// The journal is staged into a session temporary table with
/// <c>DS_CHANGESET_ROW</c> and <c>DS_CHANGESET_CHANGE</c> appended as key columns, and
/// the rows of each staged table are numbered within their own event type. The counts
/// the numbering was taken from are recorded here, and
/// <see cref="ChangesetRowIdentity"/> reads the rows back with them.
///
/// A table with no staged rows is absent, so its count here is zero.
/// </remarks>
public sealed class ChangesetStaging
{
    /// <summary>
    /// The tag columns appended to the temporary table.
    /// </summary>
    public const string RowColumn = "DS_CHANGESET_ROW";
    public const string ChangeColumn = "DS_CHANGESET_CHANGE";

    /// <summary>
    /// The change types as they are staged, upper case.
    /// </summary>
    public const string After = "AFTER";
    public const string Before = "BEFORE";

    /// <summary>
    /// Table ids with no staged rows have no entry; CountsFor supplies zero for them.
    /// </summary>
    readonly IReadOnlyDictionary<int, ChangesetTableCounts> _tables;

    /// <summary>
    /// <c>True</c> for the tag columns the builder staged and the apply restates.
    /// </summary>
    /// <remarks>
    /// Compared case-insensitively, since the spelling of column names rebuilt from the
    /// table map is not certain.
    /// </remarks>
    public static bool IsTag(string columnName) =>
        RowColumn.Equals(columnName, StringComparison.OrdinalIgnoreCase) ||
        ChangeColumn.Equals(columnName, StringComparison.OrdinalIgnoreCase);

    public ChangesetStaging(string workItem, IReadOnlyDictionary<int, ChangesetTableCounts> tables, IReadOnlyList<string> caseOnlyKeyChanges = null)
    {
        // A blank work item is refused because callers rely on this name to find the staging
        // table.
        ArgumentException.ThrowIfNullOrWhiteSpace(workItem);
        ArgumentNullException.ThrowIfNull(tables);

        WorkItem = workItem;
        _tables = tables;

        // Updates whose only key difference is the letter case; empty when there are none.
        CaseOnlyKeyChanges = caseOnlyKeyChanges ?? [];
    }

    /// <summary>
    /// The staging table's name, carried so that callers that cannot query the staging
    /// database still know the name the connector created.
    /// </summary>
    public string WorkItem { get; }

    /// <summary>
    /// The updates among them whose only key difference is the letter case, as the
    /// connector noticed (<c>ScriptDumpResultSet</c>).
    /// </summary>
    public IReadOnlyList<string> CaseOnlyKeyChanges { get; }

    /// <summary>
    /// The rows staged for a table, by event type, or zero when it staged none.
    /// </summary>
    public ChangesetTableCounts CountsFor(int tableId) =>
        _tables.TryGetValue(tableId, out var counts) ? counts : default;
}
