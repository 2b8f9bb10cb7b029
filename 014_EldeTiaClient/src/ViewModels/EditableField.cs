/*
 * Holds one editable table cell value, tracks whether it differs from its original, and offers
 * revert and, for NewGuid cells, GUID regeneration. The constructor fills in the starting value.
 * If the action is NewGuid and the original matches one of the four GUID shapes, a fresh uppercase
 * GUID replaces it; otherwise the original is kept. Regeneration takes its format from the
 * explicit hint if there is one, else from the shape of the current or original value, and
 * defaults to D.
 */
using System;
using System.Reactive;
using System.Text.RegularExpressions;
using EldeTia.Templates.Model;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class EditableField : ReactiveObject
{
    /// <summary>
    /// The four anchored patterns match the whole string in the D, N, B and P forms that
    /// Guid.ToString produces, with hex digits of either case.
    /// </summary>
    private static readonly Regex GuidD = new(
        "^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$", RegexOptions.Compiled);
    private static readonly Regex GuidN = new(
        "^[0-9A-Fa-f]{32}$", RegexOptions.Compiled);
    private static readonly Regex GuidB = new(
        @"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$",
        RegexOptions.Compiled);
    private static readonly Regex GuidP = new(
        @"^\([0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\)$",
        RegexOptions.Compiled);

    private string _value;

    public string TableName { get; }
    public string ColumnName { get; }
    public int RowIndex { get; }
    public int RowCount { get; }
    public string RowIdentifier { get; }
    public string OriginalValue { get; }
    public CloneAction Action { get; }
    public bool IsGuid => Action == CloneAction.NewGuid;

    /// Optional format letter (D/N/B/P) parsed from a GUID(N) / GUID(B) ::
    /// GUID(P) override. Null for the default GUID() form.
    public string? GuidFormatHint { get; }

    public string Value
    {
        get => _value;
        set
        {
            // Returning early here keeps HasChanged from being raised when an identical string is
            // assigned.
            if (string.Equals(_value, value, StringComparison.Ordinal))
                return;
            this.RaiseAndSetIfChanged(ref _value, value);
            this.RaisePropertyChanged(nameof(HasChanged));
        }
    }

    /// <summary>
    /// The comparison is ordinal, so a case-only difference counts as a change. A NewGuid cell
    /// whose original was GUID-shaped starts out changed, because the constructor already replaced
    /// its value.
    /// </summary>
    public bool HasChanged => !string.Equals(_value, OriginalValue, StringComparison.Ordinal);

    /// <summary>
    /// The row identifier is appended only when the table has more than one row, so single-row
    /// tables show the bare column name.
    /// </summary>
    public string DisplayLabel => RowCount > 1
        ? $"{ColumnName}  -  {RowIdentifier}"
        : ColumnName;

    public ReactiveCommand<Unit, Unit> RevertCommand { get; }
    public ReactiveCommand<Unit, Unit> RegenerateCommand { get; }

    public EditableField(
        string tableName,
        string columnName,
        int rowIndex,
        int rowCount,
        string rowIdentifier,
        string originalValue,
        CloneAction action = CloneAction.Null,
        string? guidFormatHint = null)
    {
        TableName = tableName ?? string.Empty;
        ColumnName = columnName ?? string.Empty;
        RowIndex = rowIndex;
        RowCount = rowCount;
        RowIdentifier = rowIdentifier ?? string.Empty;
        OriginalValue = originalValue ?? string.Empty;
        Action = action;
        // Whitespace-only hints become null, and " n " becomes "N". Any other letter is not
        // rejected here; GenerateGuidPreservingShape turns it into D.
        GuidFormatHint = string.IsNullOrWhiteSpace(guidFormatHint)
            ? null
            : guidFormatHint.Trim().ToUpperInvariant();

        // An original that is not GUID-shaped, such as an empty string, is kept as is even for
        // NewGuid. It is only replaced if the user regenerates.
        _value = action == CloneAction.NewGuid && IsGuidShaped(OriginalValue)
            ? GenerateGuidPreservingShape(OriginalValue, GuidFormatHint)
            : OriginalValue;

        RevertCommand = ReactiveCommand.Create(() => { Value = OriginalValue; });
        RegenerateCommand = ReactiveCommand.Create(() =>
        {
            // IsGuid depends on the clone action, not on the text, so regeneration does nothing
            // for any other action.
            if (!IsGuid)
                return;

            // Generate a fresh GUID shaped like the current edited value (so the
            // user's hyphens / braces / parens are preserved) or, if those have
            // been wiped, the original. Falls back to D-format if neither shape
            // is readable as a GUID.
            var shapeSource = IsGuidShaped(_value) ? _value : OriginalValue;
            Value = GenerateGuidPreservingShape(shapeSource, GuidFormatHint);
        });
    }

    private static bool IsGuidShaped(string? s)
        => !string.IsNullOrEmpty(s) && (GuidD.IsMatch(s) || GuidN.IsMatch(s) || GuidB.IsMatch(s) || GuidP.IsMatch(s));

    private static string DetectFormat(string s)
    {
        if (GuidD.IsMatch(s)) return "D";
        if (GuidN.IsMatch(s)) return "N";
        if (GuidB.IsMatch(s)) return "B";
        if (GuidP.IsMatch(s)) return "P";
        return "D";
    }

    private static string GenerateGuidPreservingShape(string? shapeSource, string? formatHint)
    {
        // A hint takes priority over the source shape. For example, hint "N" with a braced
        // original yields 32 bare hex digits.
        var fmt = string.IsNullOrEmpty(formatHint) ? DetectFormat(shapeSource ?? string.Empty) : formatHint;
        if (fmt is not ("D" or "N" or "B" or "P")) fmt = "D";
        // The output is always uppercase, whatever case the source used.
        return Guid.NewGuid().ToString(fmt).ToUpperInvariant();
    }
}
