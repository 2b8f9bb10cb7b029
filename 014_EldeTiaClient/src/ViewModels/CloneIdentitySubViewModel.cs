using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reactive;
using System.Reactive.Linq;

using ReactiveUI;
using EldeTia.Client.Contracts;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services;
using EldeTia.Repository;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Model;

namespace EldeTia.Client.ViewModels
{
    /// <summary>
    /// Screen model for the clone's identity. In pattern-driven mode NewName and NewCategory are
    /// always recomputed from the variables; otherwise they start as the source's values and are
    /// set directly.
    /// </summary>
    public class CloneIdentitySubViewModel : ViewModelBase
    {
        private readonly EldeTia.Foundation.Database.Interfaces.IDatabaseSession? _sourceSession;
        private EditableVariable? _patternNameVariable;
        private string _newName = string.Empty;
        private string _newCategory = string.Empty;

        #region  "Properties" 
        public ObservableCollection<EditableVariable> Variables { get; } = new();
        public ObservableCollection<EditableField> EditableFields { get; } = new();
        public ObservableCollection<NameTokenViewModel> NameTokens { get; } = new();

        /// <summary>
        /// Maps source column names to the variables that carry those column values.
        /// When a NameToken is edited, all bound variables are kept in sync.
        /// </summary>
        private readonly Dictionary<string, List<EditableVariable>> _columnToVariables = new(StringComparer.OrdinalIgnoreCase);

        public SqlComponent Source { get; }
        public IEldeTiaTemplate? Template { get; }

        /// <summary>
        /// True when the target template has a name token (${Var}) whose source
        /// column matches the current name.  In this case the user edits the
        /// name via the bound variable, and NewName becomes read-only.
        /// </summary>
        public bool IsPatternDriven { get; }

        /// <summary>True when the identity header Name textbox should be editable.</summary>
        public bool IsNameEditable => !IsPatternDriven;

        /// <summary>
        /// The raw name token pattern from the template, e.g. "${AppId}/${AppName}/Deploy ${DepType}".
        /// Always available for display regardless of whether the user chose a freeform or structured name.
        /// </summary>
        public string? NamePattern => Template?.Name;

        /// <summary>The raw category pattern from the template, e.g. "application/${AppId}/${Env}/Deploy".</summary>
        public string? CategoryPattern => Template?.Category;

        /// <summary>True when the name has more than one part and we can show individual token fields.</summary>
        public bool IsCompositeName => NameTokens.Count > 1;

        /// <summary>
        /// True when the user can type a freeform name (IsNameEditable AND name doesn't decompose
        /// into a composite structure). False when they should use the structured token fields instead.
        /// </summary>
        public bool ShowFreeformNewName => IsNameEditable && !IsCompositeName;

        public string NewName
        {
            get => _newName;
            set
            {
                // Each dependent property is raised here because NewFileName, NewId, IsValid and
                // NameMatchesSource are computed getters with no change notification of their own.
                this.RaiseAndSetIfChanged(ref _newName, value);
                this.RaisePropertyChanged(nameof(NewFileName));
                this.RaisePropertyChanged(nameof(NewId));
                this.RaisePropertyChanged(nameof(IsValid));
                this.RaisePropertyChanged(nameof(NameMatchesSource));
            }
        }

        /// <summary>
        /// The resolved category for this clone. Read-only for pattern-driven
        /// templates (auto-computed from category pattern + variables), and
        /// freely editable for non-pattern-driven templates.
        /// </summary>
        public string NewCategory
        {
            get => _newCategory;
            private set
            {
                this.RaiseAndSetIfChanged(ref _newCategory, value);
                this.RaisePropertyChanged(nameof(NewId));
                this.RaisePropertyChanged(nameof(IsValid));
                this.RaisePropertyChanged(nameof(NameMatchesSource));
            }
        }

        public string SourceCategory => Source.Category;
        public string SourceName => Source.Name;
        public string SourceFileName => Source.FileName;

        public string NewFileName => string.IsNullOrWhiteSpace(NewName)
            ? string.Empty
            : EldeTia.Common.Utils.FileNameFormatter.Instance.Format(NewName) + ".sql";

        /// <summary>
        /// The category and file name are joined and lowercased. With NewCategory "app/x" and
        /// NewFileName "Deploy.sql", NewId is "app/x_deploy.sql". An empty or blank NewName gives
        /// an empty id even when a category is set.
        /// </summary>
        public string NewId => string.IsNullOrWhiteSpace(NewName)
            ? string.Empty
            : ($"{NewCategory}_{NewFileName}").ToLowerInvariant();

        public bool HasVariables => Variables.Count > 0;
        public bool HasEditableFields => EditableFields.Count > 0;

        /// <summary>
        /// Ordinal comparison against Source.Id. NewId is already lowercased, so a source id with
        /// capitals never matches here.
        /// </summary>
        public bool NameMatchesSource => string.Equals(NewId, Source.Id, StringComparison.Ordinal);
        /// <summary>
        /// A clone is only valid when it has a name and its id differs from the source's id, so an
        /// unchanged identity cannot be saved over the source.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(NewName) && !NameMatchesSource;
        #endregion 

        public CloneIdentitySubViewModel(
            SqlComponent source,
            IEldeTiaTemplate? template = null,
            EldeTia.Foundation.Database.Interfaces.IDatabaseSession? sourceSession = null,
            IEnumerable<EditableField>? initialFields = null)
        {
            ArgumentNullException.ThrowIfNull(source);
            Source = source;
            Template = template;
            _sourceSession = sourceSession;

            // Seed EditableFields from prefetched query results (or default to empty)
            if (initialFields != null)
            {
                foreach (var field in initialFields)
                    EditableFields.Add(field);
            }

            // Materialize source variables as EditableVariables so their
            // IsPrime / IsPlural flags can drive computed variable selection.
            var sourceVars = new List<EditableVariable>(source.Variables.Count);
            // Each variable is subscribed before link groups are built and before the identity is
            // resolved. That way later value changes, including GUID regeneration, recompute the
            // identity.
            foreach (var kvp in source.Variables)
            {
                var variable = new EditableVariable(kvp.Key, kvp.Value);
                variable.PropertyChanged += OnVariableChanged;
                sourceVars.Add(variable);
            }
            VariableLinkGroup.BuildLinkGroups(sourceVars);
            foreach (var v in sourceVars)
                Variables.Add(v);

            // Determine if the name follows a name pattern (the name is driven
            // by a ${Name} variable whose value matches the source name)
            IsPatternDriven = CloneIdentityResolver.IsPatternDriven(
                template,
                Variables.Select(v => v.Key));

            // IsPatternDriven must be set before RecomputeIdentityFromVariables runs, because
            // OnVariableChanged checks it.
            if (IsPatternDriven)
            {
                // The name must be resolved before tokens are built, because
                // BuildNameTokensForPatternDriven decomposes NewName and returns early when it is
                // empty.
                RecomputeIdentityFromVariables();
                // Decompose the resolved name into editable parts where possible.
                BuildNameTokensForPatternDriven();
            }
            else
            {
                // Not pattern-driven: name is independent of variables
                NewName = source.Name;
                // NewCategory is written exactly once here. In this mode nothing else changes it
                // except ApplyDraft.
                NewCategory = source.Category;
                // No source column is passed, so only the two-part separator scan can split this
                // name.
                BuildNameTokens(source.Name, null);
            }

            // Hide variables whose column is populated by the clone action itself
            HideVariablesBackedByCloneAction();
        }

        /// <summary>
        /// Marks variables bound to columns whose OnCloneAction is neither CopyFromSource
        /// nor Null as non-exposed in the normal variables list, since they will be
        /// populated by the clone action. For CreateGuid, the variable stays visible and
        /// its GUID value is regenerated with the specified OnCloneGuidFormat.
        /// </summary>
        private void HideVariablesBackedByCloneAction()
        {
            if (Template is not DataTemplate dt)
                return;

            if (dt.Tables.Count == 0)
                return;

            // Build a column-name → Column lookup
            var columnLookup = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);
            foreach (var table in dt.Tables)
            {
                foreach (var column in table.Columns)
                {
                    if (string.IsNullOrEmpty(column.Name))
                        continue;

                    // Pass-through columns (CopyFromSource / Null) keep their variables visible.
                    var isPassThrough = column.OnCloneAction is CloneAction.Keep or CloneAction.Null;
                    // Only columns with a non-pass-through clone action go into the lookup.
                    // Variables bound to the other columns are never hidden or changed. For a
                    // duplicate column name across tables, the first one wins.
                    if (!isPassThrough)
                    {
                        columnLookup.TryAdd(column.Name, column);
                    }
                }
            }

            if (columnLookup.Count == 0)
                return;

            // Walk all projections (main + child tables) so child-table variables
            // bound to clone-action columns are also handled.
            var hiddenVariableKeys = new HashSet<string>(StringComparer.Ordinal);

            foreach (var (variableKey, sourceColumn) in CompositeVariableParser.GetAllVariableColumnBindings(dt))
            {
                if (!columnLookup.TryGetValue(sourceColumn, out var column))
                    continue; // Column source doesn't need cloning

                // Each variable key is handled once, even when several bindings point at it.
                if (!hiddenVariableKeys.Add(variableKey))
                    continue; // Already processed

                var editableVar = Variables.FirstOrDefault(v =>
                    string.Equals(v.Key, variableKey, StringComparison.Ordinal));

                if (editableVar == null)
                    continue;

                // A CreateGuid variable stays exposed and only gets a new value when it holds a
                // GUID. Every other action hides the variable.
                if (column.OnCloneAction == CloneAction.NewGuid)
                {
                    // Always regenerate GUID on clone
                    if (editableVar.IsGuid)
                    {
                        editableVar.RegenerateGuid(column.OnCloneGuidFormat);
                    }
                }
                else
                {
                    editableVar.IsExposed = false;
                }
            }
        }

        #region  "Name Token Decomposition" 
        /// <summary>
        /// Builds name tokens for a pattern-driven clone. When the name decomposes into
        /// several parts, the driving variable and the variables bound to the individual
        /// part columns are hidden and kept in sync with the tokens instead.
        /// </summary>
        private void BuildNameTokensForPatternDriven()
        {
            if (string.IsNullOrEmpty(NewName))
                return;

            _patternNameVariable = ResolveNameDrivingVariable();
            BuildNameTokens(NewName, _patternNameVariable?.Key);

            // With zero or one token the driving variable stays visible, and no column bindings
            // are recorded.
            if (NameTokens.Count <= 1)
                return;

            if (_patternNameVariable is not null)
                _patternNameVariable.IsExposed = false;

            // The mapping is rebuilt from scratch so column-to-variable bindings from an earlier
            // build are not carried over.
            _columnToVariables.Clear();
            foreach (var projection in CompositeVariableParser.GetAllProjections(Template))
            {
                if (!CompositeVariableParser.IsSingleColumn(projection, out var column))
                    continue;

                var variable = Variables.FirstOrDefault(v =>
                    string.Equals(v.Key, projection.VariableKey, StringComparison.Ordinal));
                if (variable is null)
                    continue;

                var token = NameTokens.FirstOrDefault(t =>
                    string.Equals(t.Column, column, StringComparison.OrdinalIgnoreCase));
                // A variable is bound only when its current value equals the token's value. A
                // variable for the same column holding a different value stays visible and is not
                // synced.
                if (token is null || !string.Equals(variable.Value, token.NewValue, StringComparison.Ordinal))
                    continue;

                if (!_columnToVariables.TryGetValue(column, out var boundVars))
                {
                    boundVars = new List<EditableVariable>();
                    _columnToVariables[column] = boundVars;
                }
                boundVars.Add(variable);
                // A bound variable is hidden because it is edited through its token.
                // OnNameTokenChanged copies token edits into it.
                variable.IsExposed = false;
            }
        }

        /// <summary>
        /// Returns the variable that drives the whole name when the template's name
        /// pattern consists of a single ${Variable} token, otherwise null.
        /// </summary>
        private EditableVariable? ResolveNameDrivingVariable()
        {
            var namePattern = Template?.Name;
            if (string.IsNullOrEmpty(namePattern))
                return null;

            // The pattern must be exactly one ${...} placeholder of word characters or dots. For
            // example, "${AppName}" matches, while "${A}/${B}" does not.
            var match = Regex.Match(namePattern, @"^\$\{([\w.]+)\}$");
            if (!match.Success)
                return null;

            // The key is rebuilt in its ${...} form because the variable keys are compared with
            // that form, ordinally.
            var key = "${" + match.Groups[1].Value + "}";
            return Variables.FirstOrDefault(v => string.Equals(v.Key, key, StringComparison.Ordinal));
        }

        /// <summary>
        /// Attempts to decompose the source name into parts, either by parsing the
        /// source column as a composite or by probing each candidate separator.
        /// </summary>
        private void BuildNameTokens(string name, string? sourceColumn)
        {
            // Clear previous tokens and their event subscriptions
            foreach (var t in NameTokens)
                t.PropertyChanged -= OnNameTokenChanged;
            // Tokens are removed with their handlers detached, so every exit below leaves an empty
            // list, which means a non-composite name.
            NameTokens.Clear();

            if (string.IsNullOrEmpty(name))
                return;

            // Try composite parsing on the source column to find the right separators.
            // Bail out when any of the composite parts maps to a transient column.
            IReadOnlyList<CompositeVariableParser.CompositePart>? compositeParts = null;
            if (!string.IsNullOrEmpty(sourceColumn))
            {
                compositeParts = CompositeVariableParser.Parse(Template, sourceColumn, name);

                // A name is left undecomposed when any of its parts maps to a transient column.
                if (compositeParts is { Count: > 1 }
                    && compositeParts.Any(p => CompositeVariableParser.IsTransientColumn(Template, p.Column ?? string.Empty)))
                {
                    return;
                }
            }

            // When DB-backed composite column values are available, use the
            // actual column values as token values and infer the separator
            // from the full name.
            string[] tokens;
            char? inferredSeparator;
            if (compositeParts is { Count: > 1 })
            {
                var columns = compositeParts.Select(p => p.Column).ToArray();
                var dbValues = CompositeColumnResolver.Resolve(Template, Source, _sourceSession);

                // If the DB provides matching column values, use those; otherwise
                // fall back to the decomposed name text directly.
                string[] tokenValues;
                // Values from the database are used only when every part has a column and the
                // database returned a value for each one. Otherwise all tokens come from the
                // parsed literals, so the two sources are never mixed.
                if (dbValues is not null && columns.All(c => c is not null && dbValues.ContainsKey(c)))
                {
                    tokenValues = columns.Select(c => dbValues[c!]).ToArray();
                }
                else
                {
                    // No DB values available — fall back to the decomposed name text.
                    tokenValues = compositeParts.Select(p => p.Literal).ToArray();
                }

                inferredSeparator = InferSeparator(name, tokenValues);
                tokens = tokenValues;
            }
            else if (compositeParts is { Count: 1 })
            {
                // A single part means there is no composite to expose.
                return;
            }
            else
            {
                // Fallback: separator scan, accepting the first separator that splits the name into exactly two parts
                (string[] Tokens, char? Separator)? match = null;
                // Candidates are tried in this order, and only an exact two-way split is accepted.
                // "A B_C" splits on the space; "a_b_c" fails on '_' and then tries the remaining
                // characters.
                foreach (var candidate in new[] { ' ', '_', '/', '.', '-' })
                {
                    var parts = name.Split(candidate);
                    if (parts.Length == 2)
                    {
                        match = (parts, candidate);
                        break;
                    }
                }

                if (match is null)
                    return;

                tokens = match.Value.Tokens;
                inferredSeparator = match.Value.Separator;
            }

            // With no separator the tokens could not be joined back into a name, so no tokens are
            // exposed.
            if (inferredSeparator is null)
                return;

            var sep = inferredSeparator.Value;
            for (int i = 0; i < tokens.Length; i++)
            {
                // Columns exist only for the composite path. Separator-scan tokens have no column,
                // so they never sync bound variables.
                var colName = compositeParts is not null && i < compositeParts.Count ? compositeParts[i].Column : null;
                var token = new NameTokenViewModel(tokens[i], sep, i + 1, tokens.Length, colName);
                token.PropertyChanged += OnNameTokenChanged;
                NameTokens.Add(token);
            }

            // These are raised only when tokens were added. The early returns do not raise them,
            // even though the list was cleared.
            this.RaisePropertyChanged(nameof(IsCompositeName));
            this.RaisePropertyChanged(nameof(ShowFreeformNewName));
        }

        /// <summary>
        /// Given the full name and the parsed token values, infer the separator
        /// by checking the character after the first token.
        /// </summary>
        private static char? InferSeparator(string fullValue, string[] tokens)
        {
            // The separator is taken to be the single character right after the first token. For
            // "App1/Web" with first token "App1", the result is '/'. Later separators are assumed
            // to be the same.
            if (tokens.Length < 2)
                return null;

            var firstToken = tokens[0];
            if (string.IsNullOrEmpty(firstToken) || fullValue.Length <= firstToken.Length)
                return null;

            return fullValue[firstToken.Length];
        }

        /// <summary>
        /// Bridges NameToken edits into the variable model. When a token is
        /// edited in the wizard pattern editor, the underlying variable is updated so
        /// the resolver picks up the change. Also syncs all variables bound to the
        /// same source column so multi-variable scenarios stay consistent.
        /// </summary>
        private void OnNameTokenChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(NameTokenViewModel.NewValue))
                return;

            if (NameTokens.Count == 0)
                return;

            // Identify which token was edited — handles both pattern-driven and non-pattern-driven paths
            var editedToken = sender as NameTokenViewModel;

            // Sync all variables bound to the edited token's column
            if (editedToken is not null && !string.IsNullOrEmpty(editedToken.Column)
                && _columnToVariables.TryGetValue(editedToken.Column, out var boundVars))
            {
                foreach (var v in boundVars)
                {
                    if (!string.Equals(v.Value, editedToken.NewValue, StringComparison.Ordinal))
                        v.Value = editedToken.NewValue;
                }
            }

            // The name is rebuilt with the first token's separator. Every token of one build
            // shares it.
            var separator = NameTokens[0].Separator.ToString();
            var resolved = string.Join(separator, NameTokens.Select(t => t.NewValue));

            // When pattern-driven, setting the variable fires OnVariableChanged, and that
            // recomputes NewName through the resolver rather than using the joined text directly.
            if (_patternNameVariable is not null)
            {
                // Pattern-driven clone - push resolved name into the bound variable
                _patternNameVariable.Value = resolved;
            }
            else
            {
                // Non-pattern-driven path - update NewName directly
                NewName = resolved;
            }
        }
        #endregion 

        /// <summary>
        /// Fires when any variable value changes. For pattern-driven templates
        /// we recompute the full identity from the name pattern + updated values.
        /// </summary>
        private void OnVariableChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(EditableVariable.Value))
                return;

            // Outside pattern mode, variable edits never touch the name or category.
            if (!IsPatternDriven)
                return;

            RecomputeIdentityFromVariables();
        }

        /// <summary>
        /// Applies the name pattern and category pattern to the current variable
        /// values via <see cref="CloneIdentityResolver"/> and updates the read-only
        /// <see cref="NewName"/> and <see cref="NewCategory"/> properties.
        /// </summary>
        private void RecomputeIdentityFromVariables()
        {
            // ToDictionary throws on duplicate keys, so variable keys are assumed to be unique
            // under ordinal comparison.
            var variables = Variables.ToDictionary(
                v => v.Key,
                v => v.Value,
                StringComparer.Ordinal);

            var (newCategory, newName) = CloneIdentityResolver.Resolve(
                Template,
                variables,
                Source.Category,
                Source.Name);

            NewCategory = newCategory;
            NewName = newName;
        }

        /// <summary>
        /// Builds a flat dictionary of the current variable values.
        /// </summary>
        public Dictionary<string, string> BuildNewVariables()
        {
            return Variables.ToDictionary(
                v => v.Key,
                v => v.Value,
                StringComparer.Ordinal);
        }

        /// <summary>
        /// Captures the current wizard state in persisted form.
        /// </summary>
        public CloneDraftIdentity BuildSnapshot()
        {
            var snapshot = new CloneDraftIdentity
            {
                NewName = NewName,
                NewCategory = NewCategory,
                Variables = Variables.ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value,
                    StringComparer.Ordinal),
            };

            foreach (var token in NameTokens)
            {
                snapshot.NameTokens.Add(new CloneDraftToken
                {
                    Column = token.Column,
                    NewValue = token.NewValue
                });
            }

            // Only changed fields are saved. Unchanged fields keep whatever value is current when
            // the draft is applied.
            var editedFields = EditableFields.Where(f => f.HasChanged);
            foreach (var field in editedFields)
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
        /// Overlays persisted user edits onto the wizard's current state.
        /// </summary>
        public void ApplyDraft(CloneDraftIdentity snapshot)
        {
            ArgumentNullException.ThrowIfNull(snapshot);

            // Saved tokens are matched by position. When the columns on both sides are set and
            // differ, the token with the saved column is used instead. If there is no such token,
            // the positional token is overwritten anyway.
            if (snapshot.NameTokens.Count > 0 && NameTokens.Count > 0)
            {
                for (int i = 0; i < NameTokens.Count && i < snapshot.NameTokens.Count; i++)
                {
                    var saved = snapshot.NameTokens[i];
                    var current = NameTokens[i];

                    if (!string.IsNullOrEmpty(saved.Column)
                        && !string.IsNullOrEmpty(current.Column)
                        && !string.Equals(saved.Column, current.Column, StringComparison.OrdinalIgnoreCase))
                    {
                        var matchingToken = NameTokens.FirstOrDefault(t =>
                            string.Equals(t.Column, saved.Column, StringComparison.OrdinalIgnoreCase));
                        if (matchingToken is not null)
                            current = matchingToken;
                    }

                    // Setting a token runs OnNameTokenChanged, so variables and the name update
                    // before the saved variables below overwrite them.
                    current.NewValue = saved.NewValue;
                }
            }

            foreach (var variable in Variables)
            {
                if (snapshot.Variables.TryGetValue(variable.Key, out var savedValue)
                    && !string.Equals(variable.Value, savedValue, StringComparison.Ordinal))
                {
                    variable.Value = savedValue;
                }
            }

            // A pattern-driven name comes from the variables applied above, so a saved NewName is
            // ignored. The saved category, however, replaces the resolved one in both modes.
            if (!IsPatternDriven && !string.IsNullOrEmpty(snapshot.NewName))
            {
                NewName = snapshot.NewName;
            }

            if (!string.IsNullOrEmpty(snapshot.NewCategory))
            {
                NewCategory = snapshot.NewCategory;
            }

            foreach (var saved in snapshot.FieldOverrides)
            {
                var target = EditableFields.FirstOrDefault(f =>
                    string.Equals(f.TableName, saved.TableName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(f.ColumnName, saved.ColumnName, StringComparison.OrdinalIgnoreCase)
                    && f.RowIndex == saved.RowIndex);

                // Overrides with no matching table, column and row are ignored.
                if (target is not null && !string.Equals(target.Value, saved.NewValue, StringComparison.Ordinal))
                {
                    target.Value = saved.NewValue;
                }
            }
        }

        /// <summary>
        /// Builds the per-column rename list from the name tokens. Every token bound
        /// to a column is returned with its old and new value.
        /// </summary>
        public IReadOnlyList<(string Column, string OldValue, string NewValue)> BuildColumnRenames()
        {
            var renames = new List<(string Column, string OldValue, string NewValue)>();
            // Tokens with no column, such as those from the separator scan, produce no rename.
            foreach (var token in NameTokens.Where(t => !string.IsNullOrEmpty(t.Column)))
            {
                renames.Add((token.Column!, token.OldValue, token.NewValue));
            }
            return renames;
        }

        /// <summary>
        /// Snapshots the per-row field value overrides for the clone: every edited
        /// field and every GUID field.
        /// </summary>
        public IReadOnlyList<EditableFieldOverride> BuildFieldOverrides()
        {
            // GUID fields are included even when unedited, so their current values are always
            // carried into the clone.
            return EditableFields
                .Where(f => f.HasChanged || f.IsGuid)
                .Select(f => new EditableFieldOverride(f.TableName, f.ColumnName, f.RowIndex, f.Value))
                .ToList();
        }
    }
}
