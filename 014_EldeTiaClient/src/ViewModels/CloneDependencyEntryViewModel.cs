using System.Collections.ObjectModel;
using System.ComponentModel;
using EldeTia.Repository.Model;
using EldeTia.Common.Utils;
using EldeTia.Client.Services;
using EldeTia.Client.Contracts.Models;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using EldeTia.Foundation.Database.Interfaces;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class CloneDependencyEntryViewModel : ReactiveObject
{
    private bool _cloneThis;
    private string _newName = string.Empty;
    private string _newCategory = string.Empty;
    private readonly IDatabaseSession? _sourceSession;
    private EditableVariable? _patternNameVariable;

    public SqlComponent Source { get; }
    public IEldeTiaTemplate? Template { get; }

    /// <summary>
    /// True when the template's Name and/or Category are pure <c>${key}</c> patterns, i.e. the source
    /// name IS this dependency's identity (the common case). When false the identity is free-form and
    /// the clone form shows the original freeform New Name / New Category inputs.
    /// </summary>
    public bool IsPatternDriven { get; }

    public bool IsNameEditable => !IsPatternDriven;

    /// <summary>
    /// The bound template's <c>Name</c> (e.g. <c>${name}</c> for reference lists); null when unbound.
    /// </summary>
    public string? NamePattern => Template?.Name;

    /// <summary>
    /// The bound template's <c>Category</c> (e.g. <c>${category}</c>); null when unbound.
    /// </summary>
    public string? CategoryPattern => Template?.Category;

    /// <summary>
    /// False only when the bound data template explicitly opts out of cloning (<c>Cloneable: false</c>).
    /// Such a dependency is detected but has no actionable clone: it is shown unchecked/disabled with
    /// <see cref="NotCloneableReason"/>, so only template-driven dependencies are ever presented as cloneable.
    /// </summary>
    public bool IsCloneable => CloneIdentityResolver.IsCloneable(Template);

    /// <summary>
    /// Human-readable explanation for a non-cloneable dependency (shown under the disabled checkbox);
    /// empty when the dependency is cloneable.
    /// </summary>
    public string NotCloneableReason =>
        CloneIdentityResolver.GetEligibility(Template) switch
        {
            CloneIdentityResolver.CloneEligibility.Cloneable => string.Empty,
            CloneIdentityResolver.CloneEligibility.NotADataTemplate =>
                "Object component (function/procedure/trigger) - dependency will be re-used as-is.",
            _ => "Template marked Cloneable=\"false\" - dependency will be re-used as-is.",
        };

    public bool CloneThis
    {
        get => _cloneThis;
        set
        {
            // A non-cloneable dependency can never be checked (the checkbox is disabled; this
            // guards the binding).
            if (value && !IsCloneable)
            {
                return;
            }

            // The dependent notifications and CloneThisChanged below fire even when the value did
            // not change.
            this.RaiseAndSetIfChanged(ref _cloneThis, value);
            this.RaisePropertyChanged(nameof(IsValid));
            this.RaisePropertyChanged(nameof(ShowVariables));
            this.RaisePropertyChanged(nameof(ShowEditableFields));
            CloneThisChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Shown only when a dependency is checked for cloning AND has at least one discoverable
    /// variable. Lets the user edit the ${variable} substitutions that form the clone's
    /// new identity; the effective name/category reflect these values automatically.
    /// </summary>
    public bool ShowVariables => CloneThis && HasVariables;

    /// <summary>
    /// Raised when <see cref="CloneThis"/> changes so the parent dialog can refresh the
    /// per-dependency variable visibility.
    /// </summary>
    public event EventHandler? CloneThisChanged;

    public ObservableCollection<EditableVariable> Variables { get; } = new();

    /// <summary>
    /// Discrete token fields shown only when the name decomposes into multiple parts
    /// (e.g. <c>property_id</c> → <c>property</c> + <c>id</c>).
    /// </summary>
    public ObservableCollection<NameTokenViewModel> NameTokens { get; } = new();

    public bool IsCompositeName => NameTokens.Count > 1;

    /// <summary>
    /// True when the name is freeform and not split into tokens, so it is shown as a single
    /// editable text box.
    /// </summary>
    public bool ShowFreeformNewName => IsNameEditable && !IsCompositeName;

    /// <summary>
    /// The clone's (new) name, freeform for a non-pattern dependency, or derived deterministically
    /// from the variable values for a pattern-driven one.
    /// </summary>
    public string NewName
    {
        get => _newName;
        set
        {
            this.RaiseAndSetIfChanged(ref _newName, value);
            this.RaisePropertyChanged(nameof(NewFileName));
            this.RaisePropertyChanged(nameof(NewId));
            this.RaisePropertyChanged(nameof(IsValid));
        }
    }

    public string NewCategory
    {
        get => _newCategory;
        // The category can be changed only by derivation or by a draft.
        private set
        {
            this.RaiseAndSetIfChanged(ref _newCategory, value);
            this.RaisePropertyChanged(nameof(NewId));
            this.RaisePropertyChanged(nameof(IsValid));
        }
    }

    /// <summary>
    /// The source dependency's ORIGINAL category/name/filename, shown for comparison against
    /// the clone's <c>New*</c> fields.
    /// </summary>
    public string SourceCategory => Source.Category;
    public string SourceName => Source.Name;
    public string SourceFileName => Source.FileName;

    public string NewFileName => string.IsNullOrWhiteSpace(NewName)
        ? string.Empty
        : FileNameFormatter.Instance.Format(NewName) + ".sql";

    /// <summary>
    /// The id is "{NewCategory}_{NewFileName}" in lower case, where NewFileName is the formatted
    /// name plus ".sql". It is empty whenever NewName is blank, even if a category is set.
    /// </summary>
    public string NewId => string.IsNullOrWhiteSpace(NewName)
        ? string.Empty
        : $"{NewCategory}_{NewFileName}".ToLowerInvariant();

    public bool HasVariables => Variables.Count > 0;

    public ObservableCollection<EditableField> EditableFields { get; } = new();
    public bool HasEditableFields => EditableFields.Count > 0;
    public bool ShowEditableFields => CloneThis && HasEditableFields;

    /// <summary>
    /// An unchecked dependency is always valid. A checked one needs a non-blank name and an id
    /// different from the source id. NewId is lower-cased but the comparison is ordinal, so a
    /// source id with upper-case letters never equals it.
    /// </summary>
    public bool IsValid =>
        !CloneThis ||
        (!string.IsNullOrWhiteSpace(NewName) &&
         !string.Equals(NewId, Source.Id, StringComparison.Ordinal));

    // Back-reference: the variables backed by each name token's source column, so editing a
    // token can ripple into every identity variable backed by that column.
    private readonly Dictionary<string, List<EditableVariable>> _columnToVariables = new(StringComparer.OrdinalIgnoreCase);

    public CloneDependencyEntryViewModel(
        SqlComponent source,
        IEldeTiaTemplate? template = null,
        IDatabaseSession? sourceSession = null,
        IEnumerable<EditableField>? initialFields = null)
    {
        ArgumentNullException.ThrowIfNull(source);

        Source = source;
        Template = template;
        _sourceSession = sourceSession;

        if (initialFields is not null)
        {
            foreach (var field in initialFields)
            {
                EditableFields.Add(field);
            }
        }

        var newVariables = new List<EditableVariable>(source.Variables.Count);
        foreach (var kvp in source.Variables)
        {
            var editable = new EditableVariable(kvp.Key, kvp.Value);
            editable.PropertyChanged += OnVariableChanged;
            newVariables.Add(editable);
        }

        // Group variables that constrain each other (FK to PK) so changing one in the UI
        // automatically updates its partners after the user commits the edit.
        VariableLinkGroup.BuildLinkGroups(newVariables);

        foreach (var v in newVariables)
        {
            Variables.Add(v);
        }

        IsPatternDriven = CloneIdentityResolver.IsPatternDriven(
            template,
            Variables.Select(v => v.Key));

        if (IsPatternDriven)
        {
            // Pure-pattern template (reference list / lookup): the source name IS the identity.
            // Derive category and name from the variables, then split the name into tokens.
            RecomputeIdentityFromVariables(); // sets NewCategory first, then NewName
            // Tokens are built from the freshly derived NewName, so this must run after the
            // recompute.
            BuildNameTokensForPatternDriven();
        }
        else
        {
            // Freeform: keep the source name/category as editable input fields.
            NewName = source.Name;
            NewCategory = source.Category;
            // A freeform dependency can still split into tokens. It uses the template's whole-name
            // key when there is one, otherwise a separator split.
            BuildNameTokens(source.Name, ExtractTemplateNamePatternKey(template));
        }

        // Column-backed variables whose template column has an OnCloneAction are regenerated
        // (GUIDs) or hidden, so the user is not asked to edit them.
        HideVariablesBackedByCloneAction();
    }

    /// <summary>
    /// Applies each template column's OnCloneAction to the variables bound to that column.
    /// RegenerateGuid replaces the value, and any other action hides the variable.
    /// </summary>
    private void HideVariablesBackedByCloneAction()
    {
        // Constant/query/script templates carry no per-column metadata.
        if (Template is not DataTemplate data || data.Tables.Count == 0)
        {
            return;
        }

        // Index the template columns that opt into a clone action.
        var cloneColumns = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in data.Tables)
        {
            foreach (var column in table.Columns)
            {
                if (string.IsNullOrEmpty(column.Name) || column.OnCloneAction == CloneAction.Keep)
                {
                    continue;
                }

                // The first table's column of a given name wins, and later same-named columns are
                // ignored.
                cloneColumns.TryAdd(column.Name, column);
            }
        }

        if (cloneColumns.Count == 0)
        {
            return;
        }

        var backedVariableKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (variableKey, column) in CompositeVariableParser.GetAllVariableColumnBindings(data))
        {
            // Add returning false means the first binding of a variable decides its action, and
            // later bindings are ignored.
            if (cloneColumns.TryGetValue(column, out var matchedColumn) && backedVariableKeys.Add(variableKey))
            {
                var variable = Variables.FirstOrDefault(v => string.Equals(v.Key, variableKey, StringComparison.Ordinal));

                if (variable is not null)
                {
                    if (matchedColumn.OnCloneAction == CloneAction.NewGuid)
                    {
                        // A non-GUID variable on a RegenerateGuid column is left unchanged and
                        // still exposed.
                        if (variable.IsGuid)
                        {
                            variable.RegenerateGuid(matchedColumn.OnCloneGuidFormat);
                        }
                    }
                    else
                    {
                        variable.IsExposed = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Splits the derived name into tokens and links each single-column projection to its token.
    /// Linked variables then follow token edits and are hidden from the form.
    /// </summary>
    private void BuildNameTokensForPatternDriven()
    {
        if (string.IsNullOrEmpty(NewName))
        {
            return;
        }

        _patternNameVariable = ResolveNameDrivingVariable();
        BuildNameTokens(NewName, _patternNameVariable?.Key);

        // A name with one token or none is edited through the variables themselves.
        if (NameTokens.Count <= 1)
        {
            return;
        }

        // Composite name: edit via the per-token fields, not the raw ${name} value; link
        // each token to its source column's matching ${variable} occurrences (same value).
        if (_patternNameVariable is not null)
        {
            _patternNameVariable.IsExposed = false;
        }

        _columnToVariables.Clear();
        foreach (var projection in CompositeVariableParser.GetAllProjections(Template))
        {
            if (!CompositeVariableParser.IsSingleColumn(projection, out var column))
            {
                continue;
            }

            var variable = Variables.FirstOrDefault(v =>
                string.Equals(v.Key, projection.VariableKey, StringComparison.Ordinal));
            var token = NameTokens.FirstOrDefault(t =>
                string.Equals(t.Column, column, StringComparison.OrdinalIgnoreCase));

            // A variable is linked only when its current value equals the token's value, so
            // same-column variables holding other values stay independent.
            if (variable is not null && token is not null &&
                string.Equals(variable.Value, token.NewValue, StringComparison.Ordinal))
            {
                if (!_columnToVariables.TryGetValue(column, out var list))
                {
                    _columnToVariables[column] = list = new List<EditableVariable>();
                }

                list.Add(variable);
                variable.IsExposed = false;
            }
        }
    }

    private EditableVariable? ResolveNameDrivingVariable()
    {
        var key = ExtractTemplateNamePatternKey(Template);
        return key is not null
            ? Variables.FirstOrDefault(v => string.Equals(v.Key, key, StringComparison.Ordinal))
            : null;
    }

    /// <summary>
    /// The bound template's <c>Name</c> parameter key when the template name is a pure
    /// <c>${key}</c> pattern (the common reference-list binding); otherwise <c>null</c>.
    /// </summary>
    internal static string? ExtractTemplateNamePatternKey(IEldeTiaTemplate? template)
    {
        var name = template?.Name;

        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        // Strictly whole-name: the entire name must be the one ${key}.
        var match = System.Text.RegularExpressions.Regex.Match(name, @"^\$\{([\w.]+)\}$");

        // The result keeps the "${...}" wrapper. "${name}" returns "${name}", and "${name}_x"
        // returns null. Only letters, digits, underscore and '.' are allowed inside the braces.
        return match.Success
            ? "${" + match.Groups[1].Value + "}"
            : null;
    }

    /// <summary>
    /// Splits the name into per-source-column tokens using the template's composite variable
    /// parts, or, without such parts, on the first common separator that yields exactly two
    /// parts. Empty when no consistent split can be established.
    /// </summary>
    private void BuildNameTokens(string name, string? sourceColumn)
    {
        foreach (var token in NameTokens)
        {
            // Handlers are detached before the list is cleared, so rebuilding never leaves stale
            // tokens feeding this view model.
            token.PropertyChanged -= OnNameTokenChanged;
        }

        NameTokens.Clear();

        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        IReadOnlyList<CompositeVariableParser.CompositePart>? parts = null;
        if (!string.IsNullOrEmpty(sourceColumn))
        {
            parts = CompositeVariableParser.Parse(Template, sourceColumn, name);
        }

        char? separator = null;
        string[]? parsedValues = null;
        string[]? columnNames = null;

        if (parts is { Count: > 1 })
        {
            // A part backed by a transient column leaves the form as-is.
            if (parts.Any(p => CompositeVariableParser.IsTransientColumn(Template, p.Column ?? string.Empty)))
            {
                return;
            }

            columnNames = parts.Select(p => p.Column).ToArray();

            // Prefer the column values read from the source database; fall back to the parsed literals.
            var dbValues = CompositeColumnResolver.Resolve(Template, Source, _sourceSession);
            // Database values are used only when every part's column is present in the result. A
            // single missing column falls back to the parsed literals for all parts, so the two
            // sources are never mixed.
            parsedValues = dbValues is not null &&
                columnNames.All(c => c is not null && dbValues.ContainsKey(c))
                    ? columnNames.Select(c => dbValues[c!]).ToArray()
                    : parts.Select(p => p.Literal).ToArray();

            // The separator is the character that follows the first value in the source name.
            if (parsedValues.Length >= 2 &&
                !string.IsNullOrEmpty(parsedValues[0]) &&
                name.Length > parsedValues[0].Length)
            {
                // The separator is taken from the source name, not the parts. For "property_id"
                // with first value "property" (length 8), name[8] is '_'. If the first value is
                // empty or fills the whole name, no separator is found and no tokens are built.
                separator = name[parsedValues[0].Length];
            }
        }
        else if (parts is { Count: 1 })
        {
            // Exactly one projected composite-variable token peels to no useful internal split.
            return;
        }
        else
        {
            // No parsed parts: split on the first of the common separators that yields exactly
            // two parts. Three or more parts are too ambiguous to split.
            foreach (var candidate in new[] { ' ', '_', '/', '.', '-' })
            {
                // The candidates are tried in this order, and the first one that gives exactly two
                // pieces wins. "a b_c" splits on ' ' into "a" and "b_c". "a_b_c" gives three
                // pieces on '_' and is skipped.
                var partsSplit = name.Split(candidate);

                if (partsSplit.Length != 2)
                {
                    continue;
                }

                separator = candidate;
                parsedValues = partsSplit;
                // All entries are null, so these tokens have no column. BuildColumnRenames drops
                // them and they never link to variables.
                columnNames = new string?[partsSplit.Length];
                break;
            }
        }

        if (separator is null)
        {
            return;
        }

        for (var i = 0; i < parsedValues!.Length; i++)
        {
            // Positions are 1-based with the total count, so a token knows whether it is first or
            // last. A null column (the separator-split path) marks a token with no backing column.
            var token = new NameTokenViewModel(parsedValues[i], separator.Value, i + 1, parsedValues.Length, columnNames![i]);
            token.PropertyChanged += OnNameTokenChanged;
            NameTokens.Add(token);
        }

        this.RaisePropertyChanged(nameof(IsCompositeName));
        this.RaisePropertyChanged(nameof(ShowFreeformNewName));
    }

    /// <summary>
    /// Keeps the <c>${variable}</c> occurrences backed by a token's source column in sync with
    /// the edited token value, then composes the new name from all tokens.
    /// </summary>
    private void OnNameTokenChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NameTokenViewModel.NewValue))
        {
            return;
        }

        // Tokens are cleared while they are being rebuilt, and NameTokens[0] below needs at least
        // one.
        if (NameTokens.Count == 0)
        {
            return;
        }

        if (sender is NameTokenViewModel changed &&
            !string.IsNullOrEmpty(changed.Column) &&
            _columnToVariables.TryGetValue(changed.Column, out var occurrences))
        {
            // Replace every column-backed occurrence with the edited token value.
            foreach (var variable in occurrences)
            {
                if (!string.Equals(variable.Value, changed.NewValue, StringComparison.Ordinal))
                {
                    variable.Value = changed.NewValue;
                }
            }
        }

        // Every token is joined with the first token's separator. A two-token name "order" +
        // "line" joined with '_' gives "order_line".
        var composed = string.Join(
            NameTokens[0].Separator.ToString(),
            NameTokens.Select(t => t.NewValue));

        // Setting the variable raises its PropertyChanged, so OnVariableChanged recomputes the
        // whole identity, NewName included, through the resolver. NewName is therefore not
        // assigned directly here.
        if (_patternNameVariable is not null)
        {
            // Pattern-driven: the name is driven via the ${name} variable.
            _patternNameVariable.Value = composed;
        }
        else
        {
            NewName = composed;
        }
    }

    private void OnVariableChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Variable edits change the identity only for pattern-driven entries. A freeform name is
        // never overwritten by them.
        if (e.PropertyName != nameof(EditableVariable.Value) || !IsPatternDriven)
        {
            return;
        }

        RecomputeIdentityFromVariables();
    }

    /// <summary>
    /// Recomputes the clone's identity (category + name) from the current variable values via
    /// <see cref="CloneIdentityResolver.Resolve"/>, passing the source dependency's category and name.
    /// </summary>
    private void RecomputeIdentityFromVariables()
    {
        var values = Variables.ToDictionary(v => v.Key, v => v.Value, StringComparer.Ordinal);
        var (category, name) = CloneIdentityResolver.Resolve(
            Template, values, Source.Category, Source.Name);

        NewCategory = category;
        NewName = name;
    }

    public Dictionary<string, string> BuildNewVariables()
    {
        return Variables.ToDictionary(v => v.Key, v => v.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// (sourceColumn, oldValue, newValue) for each name token, so the clone can rename the
    /// matching columns inside the component's own tables.
    /// </summary>
    public IReadOnlyList<(string Column, string OldValue, string NewValue)> BuildColumnRenames()
    {
        // Tokens without a column have nothing to rename and are left out.
        return NameTokens
            .Where(t => !string.IsNullOrEmpty(t.Column))
            .Select(t => (t.Column!, t.OldValue, t.NewValue))
            .ToList();
    }

    /// <summary>
    /// Column content edits for this dependency: GUID columns always, plus any other
    /// changed field.
    /// </summary>
    public IReadOnlyList<EditableFieldOverride> BuildFieldOverrides()
    {
        // GUID fields are always sent, even if unchanged, along with every edited field.
        return EditableFields
            .Where(f => f.HasChanged || f.IsGuid)
            .Select(f => new EditableFieldOverride(f.TableName, f.ColumnName, f.RowIndex, f.Value))
            .ToList();
    }

    /// <summary>
    /// Snapshot of the user's edits (name tokens, variables, freeform names, field overrides)
    /// for persisting across sessions; reapplied by <see cref="ApplyDraft"/>.
    /// </summary>
    public CloneDraftDependency BuildSnapshot()
    {
        var snapshot = new CloneDraftDependency
        {
            SourceCategory = Source.Category,
            SourceName = Source.Name,
            CloneThis = CloneThis,
            NewName = NewName,
            NewCategory = NewCategory,
            Variables = Variables.ToDictionary(v => v.Key, v => v.Value, StringComparer.Ordinal)
        };

        foreach (var token in NameTokens)
        {
            snapshot.NameTokens.Add(new CloneDraftToken { Column = token.Column, NewValue = token.NewValue });
        }

        // Only changed fields are saved. Unchanged GUID fields are not, unlike
        // BuildFieldOverrides.
        foreach (var field in EditableFields.Where(f => f.HasChanged))
        {
            snapshot.FieldOverrides.Add(new CloneDraftFieldOverride
            {
                TableName = field.TableName,
                ColumnName = field.ColumnName,
                RowIndex = field.RowIndex,
                NewValue = field.Value
            });
        }

        return snapshot;
    }

    /// <summary>
    /// Reapplies a saved draft onto the freshly generated defaults. Entries that no longer
    /// match (renamed variable key, removed token column) are skipped, so a stale draft never
    /// breaks the form.
    /// </summary>
    public void ApplyDraft(CloneDraftDependency snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Name tokens first: editing one updates the variables linked to its column, so
        // any explicit variable value in the draft then wins over that ripple.
        if (snapshot.NameTokens.Count > 0 && NameTokens.Count > 0)
        {
            // Tokens are matched by position. Extra saved or current tokens beyond the shorter
            // list are ignored.
            for (var i = 0; i < NameTokens.Count && i < snapshot.NameTokens.Count; i++)
            {
                var saved = snapshot.NameTokens[i];
                var token = NameTokens[i];

                if (!string.IsNullOrEmpty(saved.Column) &&
                    !string.IsNullOrEmpty(token.Column) &&
                    !string.Equals(saved.Column, token.Column, StringComparison.OrdinalIgnoreCase))
                {
                    // Prefer a same-column match over a blind index.
                    var match = NameTokens.FirstOrDefault(t =>
                        string.Equals(t.Column, saved.Column, StringComparison.OrdinalIgnoreCase));

                    if (match is not null)
                    {
                        token = match;
                    }
                }

                // Token edits go through OnNameTokenChanged, so the linked variables and the name
                // update here.
                token.NewValue = saved.NewValue;
            }
        }

        foreach (var variable in Variables)
        {
            // Keys missing from the draft keep their generated defaults. The equality check avoids
            // a needless recompute.
            if (snapshot.Variables.TryGetValue(variable.Key, out var saved) &&
                !string.Equals(variable.Value, saved, StringComparison.Ordinal))
            {
                variable.Value = saved;
            }
        }

        // A pattern-driven name is derived from the variables, which are already restored above.
        if (!IsPatternDriven && !string.IsNullOrEmpty(snapshot.NewName))
        {
            NewName = snapshot.NewName; // re-derives NewFileName/NewId
        }

        // This is applied even for pattern-driven entries, so a saved category overrides the
        // derived one.
        if (!string.IsNullOrEmpty(snapshot.NewCategory))
        {
            NewCategory = snapshot.NewCategory; // re-derives NewId
        }

        foreach (var saved in snapshot.FieldOverrides)
        {
            var field = EditableFields.FirstOrDefault(f =>
                string.Equals(f.TableName, saved.TableName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(f.ColumnName, saved.ColumnName, StringComparison.OrdinalIgnoreCase) &&
                f.RowIndex == saved.RowIndex);

            if (field is not null && !string.Equals(field.Value, saved.NewValue, StringComparison.Ordinal))
            {
                field.Value = saved.NewValue;
            }
        }

        // Only a cloneable dependency can be checked; a non-cloneable draft
        // leaves the defaulted false untouched.
        if (IsCloneable && CloneThis != snapshot.CloneThis)
        {
            CloneThis = snapshot.CloneThis;
        }
    }
}
