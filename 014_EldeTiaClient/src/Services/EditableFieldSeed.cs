using EldeTia.Templates.Model;

namespace EldeTia.Client.Services;

/// <summary>
/// One captured editable field: its table, column and row coordinates, the displayed value,
/// the raw SQL literal, the clone action to apply and an optional guid format hint.
/// </summary>
internal sealed record EditableFieldSeed(
    string TableName,
    string ColumnName,
    int RowIndex,
    int RowCount,
    string RowIdentifier,
    string DisplayValue,
    string RawLiteral,
    CloneAction Action = CloneAction.NewGuid,
    string? GuidFormatHint = null);
