/*
 * Represents a template variable with an editable value, revert, and GUID regeneration, and
 * optionally linked to other variables that share its original value through a VariableLinkGroup.
 * While linked, setting Value on one member pushes the same value to every other linked member,
 * and changing IsLinked on one member changes it for the whole group. While linked, only the
 * group's first member shows a row, and that row is labelled with every member's key. Once
 * unlinked, each variable shows its own row and key.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Text.RegularExpressions;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class EditableVariable : ReactiveObject
{
    private static readonly Regex GuidDRegex = new(
        "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$", RegexOptions.Compiled);

    private static readonly Regex GuidNRegex = new(
        "^[0-9a-fA-F]{32}$", RegexOptions.Compiled);

    private static readonly Regex GuidBRegex = new(
        "^\\{[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\\}$", RegexOptions.Compiled);

    private static readonly Regex GuidPRegex = new(
        "^\\([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\\)$",
        RegexOptions.Compiled);

    private string _value;

    public string Key { get; }

    public string Value
    {
        get => _value;
        set
        {
            // This equality check is what stops link propagation from recursing. A partner's
            // setter tries to assign back to this variable, and the assignment stops here because
            // the value already matches.
            if (string.Equals(_value, value, StringComparison.Ordinal))
                return;

            this.RaiseAndSetIfChanged(ref _value, value);
            this.RaisePropertyChanged(nameof(IsGuid));
            this.RaisePropertyChanged(nameof(HasChanged));

            // Both link flags default to true, so a variable with no group enters this block but
            // finds an empty member list.
            if (_isLinked)
            {
                foreach (var member in LinkGroup?.Members ?? [])
                {
                    if (!ReferenceEquals(member, this) && member._isLinked)
                        member.Value = value;
                }
            }
        }
    }

    /// <summary>
    /// Unlike EditableField, this depends on the current text, which is why every Value change also
    /// raises IsGuid.
    /// </summary>
    public bool IsGuid => DetectGuidFormat(_value) != null;


    /// <summary>
    /// Returns the first matching format letter, or null for empty or non-GUID text.
    /// </summary>
    internal static string? DetectGuidFormat(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return null;
        if (GuidDRegex.IsMatch(value)) return "D";
        if (GuidNRegex.IsMatch(value)) return "N";
        if (GuidBRegex.IsMatch(value)) return "B";
        if (GuidPRegex.IsMatch(value)) return "P";
        return null;
    }

    public ReactiveCommand<Unit, Unit> RegenerateGuidCommand { get; }
    public ReactiveCommand<Unit, Unit> RevertCommand { get; }
    public string OriginalValue { get; }

    public bool HasChanged => !string.Equals(_value, OriginalValue, StringComparison.Ordinal);

    private VariableLinkGroup? _linkGroup;

    public VariableLinkGroup? LinkGroup
    {
        get => _linkGroup;
        internal set
        {
            this.RaiseAndSetIfChanged(ref _linkGroup, value);
            this.RaisePropertyChanged(nameof(HasLinkPartners));
            this.RaisePropertyChanged(nameof(IsRowVisible));
            this.RaisePropertyChanged(nameof(DisplayLabel));
        }
    }

    /// <summary>
    /// True only when at least one other variable shares this one's group.
    /// </summary>
    public bool HasLinkPartners => LinkGroup is not null && LinkGroup.Members.Count > 1;

    private bool _isExposed = true;
    private bool _isLinked = true;

    public bool IsExposed
    {
        get => _isExposed;
        internal set
        {
            this.RaiseAndSetIfChanged(ref _isExposed, value);
            this.RaisePropertyChanged(nameof(IsRowVisible));
        }
    }

    public bool IsLinked
    {
        get => _isLinked;
        set
        {
            if (_isLinked == value) return;
            _isLinked = value;
            this.RaisePropertyChanged(nameof(IsLinked));
            NotifyLinkVisualsChanged();

            // The link state is shared by every member of the group.
            foreach (var member in LinkGroup?.Members ?? [])
            {
                if (!ReferenceEquals(member, this) && member._isLinked != value)
                {
                    // The field is written directly instead of through the property, so each
                    // partner does not loop over the group again.
                    member._isLinked = value;
                    member.RaisePropertyChanged(nameof(IsLinked));
                    member.NotifyLinkVisualsChanged();
                }
            }
        }
    }

    private void NotifyLinkVisualsChanged()
    {
        this.RaisePropertyChanged(nameof(IsRowVisible));
        this.RaisePropertyChanged(nameof(DisplayLabel));
    }

    public bool IsRowVisible
    {
        get
        {
            // Example: for a linked group [A, B], only A is visible. After unlinking, A and B are
            // both visible. Any variable that is not exposed stays hidden in every case.
            if (!_isExposed)
                return false;
            if (LinkGroup is null || LinkGroup.Members.Count <= 1)
                return true;
            if (!_isLinked)
                return true;
            // The first member is the one that stands for the whole linked group.
            return ReferenceEquals(LinkGroup.Members[0], this);
        }
    }

    public string DisplayLabel
    {
        get
        {
            if (LinkGroup is null || LinkGroup.Members.Count <= 1)
                return Key;
            if (!_isLinked)
                return Key;
            // Keys "A" and "B" become "A" and "B" on separate lines, joined with
            // Environment.NewLine.
            return string.Join(Environment.NewLine, LinkGroup.Members.Select(m => m.Key));
        }
    }

    public EditableVariable(string key, string value)
    {
        Key = key;
        // A null value becomes empty. OriginalValue copies the normalized text, so a new variable
        // starts with HasChanged false.
        _value = value ?? string.Empty;
        OriginalValue = _value;
        RegenerateGuidCommand = ReactiveCommand.Create(RegenerateGuid);
        RevertCommand = ReactiveCommand.Create(() => { Value = OriginalValue; });
    }

    /// Re-detect the format from the current value (used when the user clicks
    /// the chip — preserves whatever format the row already uses).
    internal void RegenerateGuid() => RegenerateGuid(null);

    /// Regenerate using a specific format letter (D/N/B/P). Invalid or null
    /// hint falls back to detect-from-value; nothing happens if the current
    /// value is not a GUID.
    internal void RegenerateGuid(string? formatHint)
    {
        // A hint of "n" becomes "N". A hint such as "X" falls through to detection, and a non-GUID
        // value then leaves everything unchanged.
        var fmt = formatHint?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(fmt) || !(fmt is "D" or "N" or "B" or "P"))
        {
            fmt = DetectGuidFormat(_value);
            if (fmt == null)
                return;
        }
        var newGuid = Guid.NewGuid().ToString(fmt);
        // Inherit the case of the existing value: uppercase hex -> uppercase
        // output, anything else (lowercase / digits only) -> lowercase output.
        bool hadUpper = false;
        foreach (var c in _value)
        {
            if (c is >= 'A' and <= 'F') { hadUpper = true; break; }
        }
        // Assigning through Value means linked partners receive the same new GUID.
        Value = hadUpper ? newGuid.ToUpperInvariant() : newGuid;
    }
}
