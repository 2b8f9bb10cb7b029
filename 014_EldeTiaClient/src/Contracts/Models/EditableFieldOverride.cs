namespace EldeTia.Client.Contracts.Models;

/// <summary>
/// A user / agent request to change one cell of one metadata table row.
/// Tables are addressed by AML entity name (post-rename, e.g. "FieldMapItem") and
/// columns by their AML field name. <see cref="RowIndex" /> is 0-based.
/// </summary>
public sealed record EditableFieldOverride(
    string TableName,
    string ColumnName,
    int    RowIndex,
    string NewValue);
