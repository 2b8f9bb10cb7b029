using EldeTia.Repository.Model;

namespace EldeTia.Client.Contracts.Models;

/// <summary>
/// Cross-cutting input describing every desired change to a clone before it lands.
/// Composed by the assistant + UI as the user picks options, then handed to the clone runner.
/// <para>No defaults are baked in here — every selection is an explicit property so the
/// runner can stay declarative and the UI / MCP layers can decide what to populate.</para>
/// </summary>
public sealed record CloneSpec(
    SqlComponent Source,
    string NewCategory,
    string NewName,
    string NewFileName,
    Dictionary<string, string> NewVariables,
    IReadOnlyList<(string TableName, string OriginalColumn, string NewColumn)> ColumnRenames,
    IReadOnlyList<EditableFieldOverride> FieldOverrides);
