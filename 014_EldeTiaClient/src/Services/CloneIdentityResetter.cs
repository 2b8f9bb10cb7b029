using System.Text;
using System.Text.RegularExpressions;
using EldeTia.Client.Contracts.Models;
using EldeTia.Templates;
using EldeTia.Templates.Model;

namespace EldeTia.Client.Services;

/// <summary>
/// Post-processing step for the Data Clone wizard:
/// (1) For every column flagged PrimaryKey with a Generator, or carrying
/// <c>OnCloneAction == Nulled</c>, replaces the literal value in any
/// generated INSERT statement with NULL so the target supplies a fresh key.
///
/// (2) For every column carrying <c>OnCloneAction == Regenerated</c>, or an
/// AlternativeKey column whose literal is GUID-shaped, rewrites the literal
/// to a freshly minted GUID in the column's declared format
/// (<see cref="Column.OnCloneGuidFormat"/>), falling back to the literal's
/// own format and then "D". Variable-backed columns get their bound
/// variable expression instead.
///
/// (3) Injects a key-generator block, adapted from one already present in
/// the script, for every nulled table that has none of its own.
///
/// Without this step, the cloned rows can collide with existing rows in the
/// target DB (which keeps its rows untouched by design).
/// </summary>
internal static class CloneIdentityResetter
{
    /// <summary>
    /// Pure rewriter. The <paramref name="template"/> argument is the source
    /// of truth for which tables and columns to inspect; passing null is the
    /// safe default and disables every pass.
    /// </summary>
    public static ResetOutcome Reset(string script, IEldeTiaTemplate template)
        => Reset(script, template, fieldOverrides: null, variableColumnValues: null);

    /// <summary>
    /// Overload that additionally applies user-edited per-cell values from
    /// the wizard's Edit dialog. Each override is matched against the
    /// rendered INSERT statements by (table, row-index, column-name); the
    /// original literal type (string vs numeric) is preserved by re-quoting
    /// only when the literal already carried quotes (or was NULL).
    ///
    /// A non-null override REPLACES whatever else the resetter would do
    /// (variable-backed write, GUID regeneration, NULL) - the user's
    /// explicit choice always wins.
    /// </summary>
    public static ResetOutcome Reset(
        string script,
        IEldeTiaTemplate template,
        IReadOnlyList<EditableFieldOverride>? fieldOverrides)
        => Reset(script, template, fieldOverrides, variableColumnValues: null);

    /// <summary>
    /// Variable-bound overload. The <paramref name="variableColumnValues"/>
    /// dictionary maps column-name (case-insensitive) to a raw value string
    /// (e.g. <c>@myvar</c> or a chained <c>:__seq</c>) that is emitted into
    /// the INSERT literals of variable-backed columns whose clone action
    /// resolves to Regenerated, in place of a fresh GUID. The literal keeps
    /// its quoting shape, so an unquoted expression stays unquoted and is
    /// evaluated by the SQL engine at deploy time.
    ///
    /// Pass <c>null</c> (or use the 2-arg overload) for no
    /// variable-backed substitution.
    /// </summary>
    public static ResetOutcome Reset(
        string script,
        IEldeTiaTemplate template,
        IReadOnlyList<EditableFieldOverride>? fieldOverrides,
        IReadOnlyDictionary<string, string>? variableColumnValues)
    {
        List<string> diagnostics = [];

        if (string.IsNullOrEmpty(script))
        {
            diagnostics.Add("identity-resetter: skipped, empty script");
            return new ResetOutcome(script, diagnostics);
        }

        if (template is not DataTemplate dt)
        {
            diagnostics.Add($"identity-resetter: skipped, template is {template?.GetType().Name ?? "null"} (not DataTemplate)");
            return new ResetOutcome(script, diagnostics);
        }
        if (dt.Tables is not { Count: > 0 })
        {
            diagnostics.Add("identity-resetter: skipped, template has no Tables");
            return new ResetOutcome(script, diagnostics);
        }

        var overrideMap = BuildOverrideMap(dt, fieldOverrides);

        var tableInfo = BuildTableInfo(dt);
        // Even with no key or clone-action columns, Edit overrides alone are enough to continue.
        if (tableInfo.Count == 0 && overrideMap.Count == 0)
        {
            diagnostics.Add($"identity-resetter: skipped, no Generator-PK or AlternativeKey columns and no Edit overrides across {dt.Tables.Count} table(s)");
            return new ResetOutcome(script, diagnostics);
        }

        var variableBackedColumns = ComputeVariableBackedColumns(dt);
        // The caller's map is copied with a case-insensitive comparer, so bindings match column
        // names in any case.
        var variableColumnMap = variableColumnValues is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(variableColumnValues, StringComparer.OrdinalIgnoreCase);
        if (variableBackedColumns.Count > 0)
        {
            diagnostics.Add($"identity-resetter: variable-backed columns: {string.Join(", ", variableBackedColumns.OrderBy(c => c))}");
        }
        if (variableColumnMap.Count > 0)
        {
            diagnostics.Add($"identity-resetter: writing variable-bound values for: {string.Join(", ", variableColumnMap.Keys.OrderBy(c => c))}");
        }
        diagnostics.Add($"identity-resetter: scanning {tableInfo.Count} candidate table(s): {string.Join(", ", tableInfo.Keys.OrderBy(k => k))}");

        var (afterInserts, nulledTables) = RewriteInsertLiterals(script, tableInfo, variableBackedColumns, variableColumnMap, overrideMap, diagnostics);
        // Generator blocks are added only after the INSERT rewrite, because only that pass knows
        // which tables actually had a key replaced with NULL.
        var afterGenerators = nulledTables.Count > 0
            ? EnsureGeneratorBlocks(afterInserts, dt, tableInfo, nulledTables, diagnostics)
            : afterInserts;

        return new ResetOutcome(afterGenerators, diagnostics);
    }

    /// <summary>
    /// Computes the set of column names that are bound to a variable, as
    /// determined by <see cref="CompositeVariableParser.GetVariableBackedColumns"/>,
    /// so the resetter and the wizard agree on which columns are variable-backed.
    /// </summary>
    private static HashSet<string> ComputeVariableBackedColumns(IEldeTiaTemplate template)
        => CompositeVariableParser.GetVariableBackedColumns(template);

    // Returns Dictionary<TableName, TableResetInfo> for tables that have at
    // least one Generator-PK column, alternative-key column or explicit
    // clone action. Other tables are skipped entirely - the rewriter never
    // touches their INSERTs.
    private static Dictionary<string, TableResetInfo> BuildTableInfo(DataTemplate dt)
    {
        var dict = new Dictionary<string, TableResetInfo>(StringComparer.OrdinalIgnoreCase);

        foreach (var table in dt.Tables)
        {
            if (string.IsNullOrEmpty(table.TableName)) continue;

            TableResetInfo info = new() { TableName = table.TableName };

            foreach (var col in table.Columns)
            {
                if (string.IsNullOrEmpty(col.Name)) continue;

                if (col.PrimaryKey && !string.IsNullOrEmpty(col.Generator))
                {
                    info.GeneratorPkColumns.Add(col.Name);
                    // The first Generator-PK column's generator is kept; later ones do not
                    // overwrite it.
                    info.PrimaryGenerator ??= col.Generator;
                }

                if (col.AlternativeKey)
                {
                    info.AltKeyColumns.Add(col.Name);
                }

                if (col.OnCloneAction != CloneAction.Keep)
                {
                    // An explicit action overrides both the Generator-PK and alternative-key
                    // defaults in ResolveColumnAction.
                    info.ExplicitActions[col.Name] = (col.OnCloneAction, col.OnCloneGuidFormat);
                }
            }

            if (info.GeneratorPkColumns.Count > 0 || info.AltKeyColumns.Count > 0 || info.ExplicitActions.Count > 0)
            {
                dict[table.TableName] = info;
            }
        }

        return dict;
    }

    private static readonly Regex InsertRegex = CloneRegexes.Insert;

    /// <summary>
    /// Walks every INSERT statement targeting a table we have reset info
    /// for and rewrites its values: per-cell edit overrides first, then the
    /// column's resolved clone action (NULL for Nulled, fresh GUID or bound
    /// variable expression for Regenerated).
    /// </summary>
    private static (string Script, HashSet<string> NulledTables) RewriteInsertLiterals(
        string script,
        Dictionary<string, TableResetInfo> tableInfo,
        HashSet<string> variableBackedColumns,
        Dictionary<string, string> variableColumnMap,
        Dictionary<(string Table, int RowIndex, string Column), string> overrideMap,
        List<string> diagnostics)
    {
        var nulledTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var insertMatches = InsertRegex.Matches(script);
        diagnostics.Add($"identity-resetter: regex matched {insertMatches.Count} INSERT statement(s) in script");
        var rowIndexByTable = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        var rewritten = InsertRegex.Replace(script, m =>
        {
            var tableName = m.Groups["table"].Value;
            var info = MatchTemplateTable(tableName, tableInfo);
            if (info is null) return m.Value;

            var cols = SplitTopLevel(m.Groups["cols"].Value).Select(s => UnquoteIdentifier(s.Trim())).ToList();
            var vals = SplitTopLevel(m.Groups["vals"].Value).ToList();

            // A column and value count mismatch means the split could not be trusted, so the
            // statement is left exactly as matched.
            if (cols.Count != vals.Count || cols.Count == 0) return m.Value;

            // Track the per-table row index so per-cell edit overrides land
            // on the RIGHT INSERT when a table has multiple rows. The index
            // increments per top-level INSERT statement for that table.
            rowIndexByTable.TryGetValue(info.TableName, out var rowIndex);
            rowIndexByTable[info.TableName] = rowIndex + 1;

            var changed = false;
            for (var i = 0; i < cols.Count; i++)
            {
                var col = cols[i];

                // Per-cell edit overrides win first. The wizard's Edit dialog
                // builds an overrideMap keyed by (table, row-index, column);
                // when the current cell matches one, splice the user's value
                // in and skip every other action.
                if (overrideMap.Count > 0 &&
                    overrideMap.TryGetValue((info.TableName, rowIndex, col), out var overrideValue))
                {
                    var rewrittenLit = FormatLiteralPreservingShape(vals[i], overrideValue);
                    // Leading whitespace is ignored when comparing, so an override equal to the
                    // current value marks no change and writes no diagnostic.
                    if (!string.Equals(vals[i].TrimStart(), rewrittenLit.TrimStart(), StringComparison.Ordinal))
                    {
                        vals[i] = rewrittenLit;
                        changed = true;
                        diagnostics.Add($"applied edit override to {info.TableName}.{col} row #{rowIndex + 1}");
                    }
                    // An override cell skips action resolution entirely, so a Nulled PK the user
                    // edited is not added to nulledTables and gets no injected generator.
                    continue;
                }

                // Resolve the column's effective clone action. Explicit
                // action wins. Otherwise: AltKey + GUID-shaped literal -> auto
                // Regenerate; Generator-PK -> Nulled (lets the target DB
                // sequence fill in); the rest fall through unchanged.
                var (action, guidFormat) = ResolveColumnAction(info, col, vals[i]);

                if (action == CloneAction.Null)
                {
                    // A literal that is already NULL is left unchanged and does not mark the table
                    // as nulled, so no generator block is injected for it.
                    if (!string.Equals(vals[i].Trim(), "NULL", StringComparison.OrdinalIgnoreCase))
                    {
                        // The leading space matches the single space after the comma that the
                        // rejoin at the end of this lambda relies on.
                        vals[i] = " NULL";
                        changed = true;
                        nulledTables.Add(info.TableName);
                    }
                    continue;
                }

                if (action == CloneAction.NewGuid)
                {
                    // Variable-bound columns get the user-chosen variable
                    // expression written verbatim - NOT formatted as a GUID
                    // string - so the SQL can evaluate it at deploy time.
                    if (variableBackedColumns.Contains(col))
                    {
                        if (variableColumnMap.TryGetValue(col, out var binding) &&
                            !string.IsNullOrEmpty(binding))
                        {
                            var rewrittenLit = FormatLiteralPreservingShape(vals[i], binding);
                            if (!string.Equals(vals[i].TrimStart(), rewrittenLit.TrimStart(), StringComparison.Ordinal))
                            {
                                vals[i] = rewrittenLit;
                                changed = true;

                                diagnostics.Add($"wrote variable-bound value into {info.TableName}.{col}");
                            }
                        }
                    }
                    else if (TryRegenerateGuidLiteral(vals[i], guidFormat, out var newLit))
                    {
                        vals[i] = newLit;
                        changed = true;
                        diagnostics.Add($"regenerated {info.TableName}.{col} as new GUID");
                    }
                }
            }

            // Unchanged statements are returned exactly as matched, keeping their original
            // formatting.
            if (!changed) return m.Value;

            var valuesGroup = m.Groups["vals"];
            // Only the values group is rebuilt; the text before it and after it in the match is
            // copied through unchanged.
            var prefix = m.Value.Substring(0, valuesGroup.Index - m.Index);
            var trailingContext = m.Value.Substring(valuesGroup.Index - m.Index + valuesGroup.Length);
            // Values are joined with a bare comma because each split value keeps its own leading
            // whitespace.
            return prefix + string.Join(",", vals) + trailingContext;
        });

        if (nulledTables.Count > 0)
            diagnostics.Add($"NULLed generator-driven PK literals for {nulledTables.Count} table(s): {string.Join(", ", nulledTables.OrderBy(t => t))}");

        return (rewritten, nulledTables);
    }

    /// <summary>
    /// Builds a (Table, RowIndex, Column) -> NewValue-literal map from the
    /// wizard's per-cell edits. Table names are matched case-insensitively
    /// AND by suffix (so an owner-prefixed override such as
    /// "DEMO.ORDERS" matches a template table declared as
    /// "ORDERS"), using the same rule as <see cref="MatchTemplateTable"/>.
    /// </summary>
    private static Dictionary<(string Table, int RowIndex, string Column), string> BuildOverrideMap(
        DataTemplate dt,
        IReadOnlyList<EditableFieldOverride>? overrides)
    {
        // The comparer ignores case in table and column names, which matches the case-insensitive
        // column lookups in the rewriter.
        var map = new Dictionary<(string, int, string), string>(new OverrideKeyComparer());
        if (overrides is null || overrides.Count == 0) return map;

        var templateNames = dt.Tables.Where(t => !string.IsNullOrEmpty(t.TableName)).Select(t => t.TableName!).ToList();

        foreach (var ov in overrides)
        {
            var matched = MatchEditableTable(ov.TableName, templateNames);
            // An override whose table matches no template table keeps its own name and can only be
            // applied by an exact or case-insensitive match.
            var canonicalName = matched ?? ov.TableName;
            // For duplicate (table, row, column) keys, the later override in the list wins.
            map[(canonicalName, ov.RowIndex, ov.ColumnName)] = ov.NewValue;
        }
        return map;
    }

    /// <summary>
    /// Converts a plain-text edit value into the SQL literal shape the
    /// originating script uses for that cell:
    /// <list type="bullet">
    /// <item>An empty value becomes <c>NULL</c>.</item>
    /// <item>If the original literal was single-quoted (<c>'abc'</c>) or
    /// <c>NULL</c>, the new value is single-quoted with embedded quotes
    /// doubled.</item>
    /// <item>Otherwise (numeric, expression, function call) the raw value is
    /// spliced in unquoted, so SQL evaluates it as written.</item>
    /// </list>
    /// A single leading space keeps the rendered statement readable.
    /// </summary>
    private static string FormatLiteralPreservingShape(string originalRawLiteral, string newDisplayValue)
    {
        // An empty edit always becomes NULL, even for a quoted text column, so an empty string
        // cannot be written through this path.
        if (string.IsNullOrEmpty(newDisplayValue))
        {
            return " NULL";
        }

        var trimmed = originalRawLiteral.Trim();
        var wasQuoted = trimmed.Length >= 2 && trimmed[0] == '\'' && trimmed[^1] == '\'';
        var wasNull = string.Equals(trimmed, "NULL", StringComparison.OrdinalIgnoreCase);

        // A NULL original is treated as a string column because its real type cannot be seen from
        // the literal.
        if (wasQuoted || wasNull)
        {
            // Doubling embedded quotes keeps the literal closed: O'Brien becomes 'O''Brien'.
            return " '" + newDisplayValue.Replace("'", "''", StringComparison.Ordinal) + "'";
        }
        return " " + newDisplayValue;
    }

    /// <summary>
    /// Walks every INSERT statement in the rewritten script and emits one
    /// <see cref="EditableFieldSeed"/> per (table, row, column) cell that
    /// the wizard's Edit dialog should expose. Only tables declared in
    /// <paramref name="template"/> are scanned, and within a table only
    /// columns whose clone action is <see cref="CloneAction.Edit"/>, or
    /// <see cref="CloneAction.NewGuid"/> without a variable binding.
    /// Called by the wizard AFTER <see cref="Reset(string, IEldeTiaTemplate)"/>
    /// so the seed values reflect any rewrite the resetter already applied.
    /// </summary>
    internal static IReadOnlyList<EditableFieldSeed> ExtractEditableSeeds(
        string script,
        IEldeTiaTemplate template)
    {
        if (string.IsNullOrEmpty(script))
        {
            return Array.Empty<EditableFieldSeed>();
        }
        if (template is not DataTemplate dt)
        {
            return Array.Empty<EditableFieldSeed>();
        }

        var variableBacked = ComputeVariableBackedColumns(dt);

        // Build the per-table set of "editable" columns and the per-table
        // alt-key column list. The alt-key list is ordered as declared on
        // the Table; the row label uses the first one with a value.
        var editableColumnsByTable = new Dictionary<string, Dictionary<string, (CloneAction Action, string? GuidFormat)>>(
            StringComparer.OrdinalIgnoreCase);
        var altKeysByTable = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var table in dt.Tables)
        {
            if (string.IsNullOrEmpty(table.TableName)) continue;

            var editable = new Dictionary<string, (CloneAction, string?)>(StringComparer.OrdinalIgnoreCase);
            var altKeys = new List<string>();

            foreach (var col in table.Columns)
            {
                if (string.IsNullOrEmpty(col.Name)) continue;

                if (col.AlternativeKey)
                {
                    altKeys.Add(col.Name);
                }

                // Variable takes precedence; the continue skips the Regenerated check for the same
                // column.
                if (col.OnCloneAction == CloneAction.Edit)
                {
                    editable[col.Name] = (CloneAction.Edit, null);
                    continue;
                }
                // A Regenerated column bound to a variable is not exposed for editing, since the
                // rewriter writes the bound expression into it.
                if (col.OnCloneAction == CloneAction.NewGuid && !variableBacked.Contains(col.Name))
                {
                    editable[col.Name] = (CloneAction.NewGuid, col.OnCloneGuidFormat);
                }
            }

            if (editable.Count > 0)
            {
                editableColumnsByTable[table.TableName] = editable;
                altKeysByTable[table.TableName] = altKeys;
            }
        }

        if (editableColumnsByTable.Count == 0)
        {
            return Array.Empty<EditableFieldSeed>();
        }

        // Group INSERTs by their resolved table name. The row index is
        // positional within the script and tags along into every
        // EditableFieldSeed so EditableFieldOverride entries can be matched
        // back in the rewriter.
        var perTableInserts = new Dictionary<string, List<(List<string> Cols, List<string> Vals)>>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in InsertRegex.Matches(script))
        {
            // Seeds resolve table names with the same suffix rule BuildOverrideMap uses, so
            // override keys map back to the same template name.
            var matchedName = MatchEditableTable(m.Groups["table"].Value, editableColumnsByTable.Keys);
            if (matchedName is null) continue;

            var cols = SplitTopLevel(m.Groups["cols"].Value).Select(s => UnquoteIdentifier(s.Trim())).ToList();
            // Values are trimmed here, so RawLiteral in a seed has no surrounding whitespace.
            var vals = SplitTopLevel(m.Groups["vals"].Value).Select(v => v.Trim()).ToList();
            if (cols.Count != vals.Count || cols.Count == 0) continue;

            if (!perTableInserts.TryGetValue(matchedName, out var list))
            {
                list = new List<(List<string>, List<string>)>();
                perTableInserts[matchedName] = list;
            }
            list.Add((cols, vals));
        }

        var seeds = new List<EditableFieldSeed>();
        foreach (var (tableName, inserts) in perTableInserts)
        {
            var editableCols = editableColumnsByTable[tableName];
            var altKeysForTable = altKeysByTable[tableName];
            // Row indexes count only the statements that split cleanly, the same ones the rewriter
            // counts, so each row keeps its position.
            var totalForTable = inserts.Count;

            for (var rowIx = 0; rowIx < inserts.Count; rowIx++)
            {
                var (cols, vals) = inserts[rowIx];

                // Compute a per-row identity by walking the table's alt-keys
                // in declared order and picking the first one whose literal
                // is non-empty for THIS INSERT. Falls back to "#1"-"#N".
                var rowIdentity = $"#{rowIx + 1}";
                foreach (var akCol in altKeysForTable)
                {
                    var ix = cols.FindIndex(c => string.Equals(c, akCol, StringComparison.OrdinalIgnoreCase));
                    if (ix >= 0)
                    {
                        // A NULL alternative key strips to empty and is skipped in favour of the
                        // next key or the "#n" label.
                        var stripped = StripStringLiteral(vals[ix]);
                        if (!string.IsNullOrEmpty(stripped))
                        {
                            rowIdentity = stripped;
                            break;
                        }
                    }
                }

                foreach (var (col, info) in editableCols)
                {
                    var cIx = cols.FindIndex(c => string.Equals(c, col, StringComparison.OrdinalIgnoreCase));
                    if (cIx < 0) continue;
                    var rawLiteral = vals[cIx];
                    var stripped = StripStringLiteral(rawLiteral);

                    seeds.Add(new EditableFieldSeed(
                        TableName: tableName,
                        ColumnName: col,
                        RowIndex: rowIx,
                        RowCount: totalForTable,
                        RowIdentifier: rowIdentity,
                        DisplayValue: stripped,
                        RawLiteral: rawLiteral,
                        Action: info.Action,
                        GuidFormatHint: info.GuidFormat));
                }
            }
        }

        return seeds;
    }

    /// <summary>
    /// Best-effort table-name matcher used by
    /// <see cref="ExtractEditableSeeds"/> - resolves a SQL INSERT's table
    /// reference to one of the template-declared table names. Tries exact
    /// case-insensitive match first, then a suffix match (so
    /// "DEMO.ORDERS" matches template "ORDERS"). Returns the
    /// matched template name (preserving its original casing) or null.
    /// </summary>
    private static string? MatchEditableTable(string sqlTable, IEnumerable<string> templateTableNames)
        => ResolveTemplateNameBySuffix(sqlTable, templateTableNames);

    /// <summary>
    /// Strips a SQL single-quoted string literal down to its inner value,
    /// unescaping <c>''</c> to <c>'</c>. NULL and non-quoted literals
    /// round-trip as empty / as-is respectively, so the editor renders
    /// NUMBER-typed columns as plain text.
    /// </summary>
    private static string StripStringLiteral(string literal)
    {
        var trimmed = literal.Trim();
        if (string.Equals(trimmed, "NULL", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }
        if (trimmed.Length >= 2 && trimmed[0] == '\'' && trimmed[^1] == '\'')
        {
            return trimmed[1..^1].Replace("''", "'", StringComparison.Ordinal);
        }
        return trimmed;
    }

    /// <summary>
    /// Matches a SQL table reference (e.g. <c>DEMO.ORDERS</c>,
    /// <c>CLONE_ORDERS</c>, <c>ORDERS</c>) back to one of the template's
    /// declared table names. Exact case-insensitive match wins; otherwise
    /// <see cref="ResolveTemplateNameBySuffix"/> picks the longest template
    /// name the SQL name ends with, so a short generic name like
    /// <c>ADDRESS</c> can't steal matches from <c>CUSTOMER_ADDRESS</c>.
    /// </summary>
    private static TableResetInfo? MatchTemplateTable(
        string sqlTable,
        Dictionary<string, TableResetInfo> tableInfo)
    {
        // An exact key lookup is tried first and is case-insensitive through the dictionary's
        // comparer.
        if (tableInfo.TryGetValue(sqlTable, out var exact)) return exact;

        var matchedName = ResolveTemplateNameBySuffix(sqlTable, tableInfo.Keys);
        if (matchedName is null) return null;
        return tableInfo[matchedName];
    }

    /// <summary>
    /// Resolves a SQL table reference back to a template-declared table
    /// name using a 3-step strategy:
    ///   1. Exact case-insensitive match.
    ///   2. Suffix-with-underscore match <c>sqlTable.EndsWith("_" + name)</c>
    ///      - longest wins. Catches prefixed clone targets such as
    ///      <c>{Prefix}_{Original}</c>.
    ///   3. Bare suffix match <c>sqlTable.EndsWith(name)</c> - longest wins.
    ///      Catches the no-underscore separator policy.
    /// </summary>
    internal static string? ResolveTemplateNameBySuffix(string sqlTable, IEnumerable<string> candidates)
    {
        // An IReadOnlyCollection is used as it is; any other sequence is copied once, so it can be
        // scanned up to three times.
        var candidateList = candidates as IReadOnlyCollection<string> ?? candidates.ToList();

        foreach (var candidate in candidateList)
        {
            if (string.Equals(candidate, sqlTable, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        // The longest name wins, so for "CLONE_CUSTOMER_ADDRESS" the template "CUSTOMER_ADDRESS"
        // beats "ADDRESS".
        var underscoreMatch = candidateList
            .Where(name => sqlTable.EndsWith("_" + name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(name => name.Length)
            .FirstOrDefault();

        if (underscoreMatch is not null)
        {
            return underscoreMatch;
        }

        // A bare suffix also matches names with no separator, such as "XORDERS" for "ORDERS".
        return candidateList
            .Where(name => sqlTable.EndsWith(name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(name => name.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// Splits a comma-separated value/column list, ignoring commas inside
    /// quoted string literals and parentheses (function calls, expressions).
    /// </summary>
    private static List<string> SplitTopLevel(string input)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var depth = 0;
        var inString = false;

        for (var i = 0; i < input.Length; i++)
        {
            var c = input[i];

            if (c == '\'')
            {
                // A doubled quote inside a string is an escaped quote; both characters are kept
                // and the string stays open.
                if (inString && i + 1 < input.Length && input[i + 1] == '\'')
                {
                    current.Append("''");
                    i++;
                    continue;
                }
                inString = !inString;
                current.Append(c);
                continue;
            }

            // Parenthesis depth is tracked only outside strings, so "(" inside a literal does not
            // hide a later comma.
            if (!inString && c == '(') { depth++; current.Append(c); continue; }
            if (!inString && c == ')') { depth--; current.Append(c); continue; }
            if (!inString && depth == 0 && c == ',')
            {
                result.Add(current.ToString());
                current.Clear();
                continue;
            }
            current.Append(c);
        }

        // A trailing empty segment is dropped, so "a," gives one item and "" gives none.
        if (current.Length > 0) result.Add(current.ToString());

        return result;
    }

    private static string UnquoteIdentifier(string s)
    {
        var t = s.Trim();
        if (t.Length >= 2 && t[0] == '"' && t[^1] == '"') return t[1..^1];
        if (t.Length >= 2 && t[0] == '[' && t[^1] == ']') return t[1..^1];
        if (t.Length >= 2 && t[0] == '`' && t[^1] == '`') return t[1..^1];
        return t;
    }

    /// <summary>
    /// Each pattern allows surrounding whitespace but needs the single quotes, so an unquoted GUID
    /// is never detected.
    /// </summary>
    private static readonly Regex QuotedGuidD = new("^\\s*'(?<g>[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})'\\s*$", RegexOptions.Compiled);
    private static readonly Regex QuotedGuidN = new("^\\s*'(?<g>[0-9A-Fa-f]{32})'\\s*$", RegexOptions.Compiled);
    private static readonly Regex QuotedGuidB = new("^\\s*'\\{(?<g>[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})\\}'\\s*$", RegexOptions.Compiled);
    private static readonly Regex QuotedGuidP = new("^\\s*'\\((?<g>[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})\\)'\\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Combined action+format lookup:
    ///   - explicit <see cref="Column.OnCloneAction"/> wins outright.
    ///   - else if the column is AlternativeKey AND its current literal is
    ///     GUID-shaped, auto-Regenerate (the format is then inferred from
    ///     the literal when the GUID is minted).
    ///   - else if the column is a Generator-PK, Nulled (let target
    ///     sequence/PK-trigger populate at deploy).
    ///   - else None (preserve the source's cloned value).
    /// </summary>
    private static (CloneAction Action, string? GuidFormat) ResolveColumnAction(TableResetInfo info, string colName, string literal)
    {
        if (info.ExplicitActions.TryGetValue(colName, out var explicitAction))
        {
            return explicitAction;
        }

        // Auto-regeneration needs the current literal to be a quoted GUID; a NULL or numeric
        // alternative key falls through to the Generator-PK check.
        if (info.AltKeyColumns.Any(a => string.Equals(a, colName, StringComparison.OrdinalIgnoreCase)))
        {
            var detectedFormat = DetectGuidFormat(literal);
            if (detectedFormat is not null)
            {
                // The format is left null so TryRegenerateGuidLiteral detects it again from the
                // literal and keeps the original shape.
                return (CloneAction.NewGuid, null);
            }
        }

        if (info.GeneratorPkColumns.Any(g => string.Equals(g, colName, StringComparison.OrdinalIgnoreCase)))
        {
            return (CloneAction.Null, null);
        }

        return (CloneAction.Keep, null);
    }

    /// <summary>
    /// Inspects a quoted GUID literal and returns the matching .NET
    /// <see cref="Guid.ToString(string?)"/> format specifier
    /// (<c>"D"</c>, <c>"N"</c>, <c>"B"</c>, or <c>"P"</c>), or null when
    /// the literal is not a recognisable GUID.
    /// </summary>
    private static string? DetectGuidFormat(string literal)
    {
        if (QuotedGuidD.IsMatch(literal)) return "D";
        if (QuotedGuidN.IsMatch(literal)) return "N";
        if (QuotedGuidB.IsMatch(literal)) return "B";
        if (QuotedGuidP.IsMatch(literal)) return "P";
        return null;
    }

    /// <summary>
    /// Replaces a single literal with <c>'&lt;newGuid&gt;'</c>, preserving
    /// any leading/trailing whitespace so column alignment in the rendered
    /// INSERT stays stable. Returns false when the format hint is unknown.
    ///
    /// <paramref name="formatHint"/> accepts any of the canonical
    /// <see cref="Guid.ToString(string?)"/> specifiers (D/N/B/P); null /
    /// empty means "use the literal's own format, falling back to D".
    /// </summary>
    private static bool TryRegenerateGuidLiteral(string literal, string? formatHint, out string newLiteral)
    {
        // The hint is trimmed and uppercased, so " n " is accepted as "N".
        var normalisedHint = formatHint?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(normalisedHint))
        {
            normalisedHint = DetectGuidFormat(literal) ?? "D";
        }

        if (normalisedHint is not ("D" or "N" or "B" or "P"))
        {
            newLiteral = literal;
            return false;
        }

        // The new GUID is uppercased in every format, whatever the case of the original literal.
        var newValue = Guid.NewGuid().ToString(normalisedHint).ToUpperInvariant();
        // Leading and trailing whitespace are kept only as their lengths and rebuilt as spaces, so
        // a tab or newline around the literal becomes spaces.
        var leading = literal.Length - literal.TrimStart().Length;
        var trailing = literal.Length - literal.TrimEnd().Length;
        newLiteral = new string(' ', leading) + "'" + newValue + "'" + new string(' ', trailing);
        return true;
    }

    /// <summary>
    /// Inspects the script for every nulled table; if a nulled table is missing
    /// its key-generator block, takes the first existing block in the script
    /// (any table) and adapts it as a template - swaps PK column, source table
    /// and cursor/variable names - then injects it after the table's INSERTs.
    /// </summary>
    private static string EnsureGeneratorBlocks(
        string script,
        DataTemplate dt,
        Dictionary<string, TableResetInfo> tableInfo,
        HashSet<string> nulledTables,
        List<string> diagnostics)
    {
        // One pattern block, the first one in the script, serves every nulled table that lacks its
        // own block.
        var anyBlock = FindAnyGeneratorBlock(script);
        if (anyBlock is null)
        {
            diagnostics.Add("could not find any existing key-generator block in the script to use as a pattern - the deploy will fail with NOT NULL violations on the cloned sub-table PKs. Re-extract the source so its top-level table has a generator block, or add one to the template's parent table.");
            return script;
        }

        var current = script;
        // Each injection feeds into the next pass, so later existence checks and insertion points
        // see blocks added for earlier tables.
        foreach (var tableName in nulledTables)
        {
            if (HasGeneratorBlockForTable(current, tableName))
            {
                continue;
            }

            // A table nulled only through an explicit Nulled action, with no Generator-PK column,
            // has no PK to name in a block and is skipped.
            if (!tableInfo.TryGetValue(tableName, out var info) || info.GeneratorPkColumns.Count == 0)
            {
                continue;
            }

            // When a table has several Generator-PK columns, only the first declared one gets a
            // block.
            var pkCol = info.GeneratorPkColumns[0];

            var synthesizedBlock = SynthesizeBlockForTable(anyBlock, tableName, pkCol, current);

            if (synthesizedBlock is null)
            {
                diagnostics.Add($"could not adapt the generator block pattern for {tableName}.{pkCol} - the cloned rows will fail to acquire fresh IDs.");
                continue;
            }

            current = InsertAfterTableInsertBlock(current, tableName, synthesizedBlock);
            diagnostics.Add($"injected key-generator block for {tableName}.{pkCol}");
        }

        return current;
    }

    private static GeneratorBlock? FindAnyGeneratorBlock(string script)
    {
        // The double-quoted cursor form (CURSOR name IS SELECT "pk" FROM "owner"."table" ... END;)
        // is tried first; the bracketed T-SQL form is used only when it finds nothing.
        var cursorRx = new Regex(
            @"(?<body>DECLARE\b[\s\S]*?CURSOR\s+\w+\s+IS\s+SELECT\s+""(?<pk>[^""]+)""\s+FROM\s+""[^""]+""\s*\.\s*""(?<table>[^""]+)""[\s\S]*?END\s*;)",
            RegexOptions.IgnoreCase);
        var cursorMatch = cursorRx.Match(script);
        if (cursorMatch.Success)
        {
            return new GeneratorBlock(cursorMatch.Groups["body"].Value, cursorMatch.Groups["pk"].Value, cursorMatch.Groups["table"].Value);
        }

        var tsqlRx = new Regex(
            @"(?<body>DECLARE\s+(?<cur>\w+)\s+CURSOR\s+FOR\s+SELECT\s+\[(?<pk>[^\]]+)\]\s+FROM\s+\[?[^\]]*\]?\s*\.?\s*\[(?<table>[^\]]+)\][\s\S]*?DEALLOCATE\s+\k<cur>\s*;)",
            RegexOptions.IgnoreCase);
        var tsqlMatch = tsqlRx.Match(script);
        if (tsqlMatch.Success)
        {
            return new GeneratorBlock(tsqlMatch.Groups["body"].Value, tsqlMatch.Groups["pk"].Value, tsqlMatch.Groups["table"].Value);
        }

        return null;
    }

    /// <summary>
    /// Looks for an existing generator block targeting <paramref name="tableName"/>:
    /// a <c>FROM</c> clause naming a table that ends with the table name,
    /// followed within 400 characters by an <c>IS NULL</c> check, in either
    /// double-quoted or bracketed identifier style.
    /// </summary>
    private static bool HasGeneratorBlockForTable(string script, string tableName)
    {
        // The table name is escaped and may be preceded by any characters, so a prefixed clone
        // table such as "CLONE_ORDERS" counts as already covered for "ORDERS".
        var pattern = $@"FROM\s+""[^""]+""\s*\.\s*""[^""]*{Regex.Escape(tableName)}""[\s\S]{{0,400}}IS\s+NULL";
        if (Regex.IsMatch(script, pattern, RegexOptions.IgnoreCase)) return true;

        var tsqlPattern = $@"FROM\s+\[?[^\]]*\]?\s*\.?\s*\[[^\]]*{Regex.Escape(tableName)}\][\s\S]{{0,400}}IS\s+NULL";

        return Regex.IsMatch(script, tsqlPattern, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Adapts another table's generator block to <paramref name="targetTableName"/>:
    /// resolves the destination's table name out of the script's existing
    /// INSERT statements, swaps the quoted PK column and table identifiers,
    /// renames the <c>&lt;pk&gt;_cur</c> cursor and <c>v_&lt;pk&gt;</c>
    /// variable, then frames the result with a "-- Key Generator" comment header.
    /// </summary>
    private static string? SynthesizeBlockForTable(GeneratorBlock pattern, string targetTableName, string targetPkColumn, string fullScript)
    {
        // The block must name the table as the script's INSERTs spell it, which may carry a clone
        // prefix; with no such INSERT there is nothing to adapt to, and null is returned.
        var templateGttName = ResolveGttTableInScript(fullScript, targetTableName);
        if (templateGttName is null) return null;

        var body = pattern.Body;
        // Identifiers are swapped only in their quoted or bracketed form, so a PK name that also
        // appears inside a longer unquoted word is left alone.
        body = ReplaceQuotedIdentifier(body, pattern.SourcePkColumn, targetPkColumn);
        body = ReplaceQuotedIdentifier(body, pattern.SourceGttTable, templateGttName);

        var sourcePkLower = pattern.SourcePkColumn.ToLowerInvariant();
        var targetPkLower = targetPkColumn.ToLowerInvariant();
        // The cursor and variable are renamed using the lowercased PK names, case-insensitively,
        // so a pattern built for PK "ID" with cursor "id_cur" and variable "v_id" becomes
        // "cust_id_cur" and "v_cust_id" for PK "CUST_ID".
        body = Regex.Replace(body, $@"\b{Regex.Escape(sourcePkLower)}_cur\b", targetPkLower + "_cur", RegexOptions.IgnoreCase);
        body = Regex.Replace(body, $@"\bv_{Regex.Escape(sourcePkLower)}\b", "v_" + targetPkLower, RegexOptions.IgnoreCase);

        return Environment.NewLine + "    -- Key Generator (clone wizard injection for " + targetTableName + ")" + Environment.NewLine +
               body + Environment.NewLine;
    }

    private static string ReplaceQuotedIdentifier(string text, string oldName, string newName)
    {
        // Identical names need no work; the comparison is ordinal, so names differing only in case
        // are still replaced.
        if (string.Equals(oldName, newName, StringComparison.Ordinal))
        {
            return text;
        }

        text = text.Replace("\"" + oldName + "\"", "\"" + newName + "\"", StringComparison.Ordinal);
        text = text.Replace("[" + oldName + "]", "[" + newName + "]", StringComparison.Ordinal);
        text = text.Replace("`" + oldName + "`", "`" + newName + "`", StringComparison.Ordinal);
        return text;
    }

    /// <summary>
    /// Resolves the table name used in the script for a template table by
    /// looking it up in the existing INSERT statements' table references.
    /// Tries exact-match first, then underscore-prefix, then bare-suffix
    /// (shortest wins for the latter two).
    /// </summary>
    internal static string? ResolveGttTableInScript(string script, string templateTableName)
    {
        string? exactMatch = null;
        List<string> underscorePrefix = [];
        List<string> bareSuffix = [];

        foreach (Match m in InsertRegex.Matches(script))
        {
            var sqlTable = m.Groups["table"].Value;
            if (string.Equals(sqlTable, templateTableName, StringComparison.OrdinalIgnoreCase))
            {
                exactMatch = sqlTable;
                // An exact match ends the scan at once; later INSERTs cannot replace it.
                break;
            }
            // The underscore test is checked before the bare suffix, so a name that passes it
            // never also lands in the bare-suffix list.
            if (sqlTable.EndsWith("_" + templateTableName, StringComparison.OrdinalIgnoreCase))
            {
                underscorePrefix.Add(sqlTable);
            }
            else if (sqlTable.EndsWith(templateTableName, StringComparison.OrdinalIgnoreCase))
            {
                bareSuffix.Add(sqlTable);
            }
        }

        if (exactMatch is not null) return exactMatch;
        // Unlike ResolveTemplateNameBySuffix, the shortest script name wins here: for template
        // "ORDERS", "CLONE_ORDERS" is chosen over "X_CLONE_ORDERS".
        if (underscorePrefix.Count > 0) return underscorePrefix.OrderBy(s => s.Length).First();
        if (bareSuffix.Count > 0) return bareSuffix.OrderBy(s => s.Length).First();
        return null;
    }

    private static string InsertAfterTableInsertBlock(string script, string templateTableName, string injection)
    {
        // Matches a whole counter line (a dbms_output.put_line or PRINT call mentioning "Table
        // Record Count"), including its line break, so the injection starts on a fresh line.
        var counterRx = new Regex(
            @"^[ \t]*(?:dbms_output\.put_line|PRINT)\s*\([^)]*?Table\s+Record\s+Count[^)]*?\)[ \t]*;[ \t]*\r?\n",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        foreach (Match count in counterRx.Matches(script))
        {
            // The lookback window is clamped at the script start: for a counter at index 400 it
            // covers characters 0 to 399, not a negative offset.
            var lookback = script.Substring(Math.Max(0, count.Index - 1500), Math.Min(1500, count.Index));
            // Only a counter line that follows an INSERT for this table within the 1500-character
            // lookback counts, so the block lands after that table's rows and not after a
            // neighbouring table's counter.
            if (!Regex.IsMatch(lookback,
                $@"INSERT\s+INTO\s+(?:""[^""]+""\s*\.\s*)?(?:""[^""]*" + Regex.Escape(templateTableName) + @"""|\[[^\]]*" + Regex.Escape(templateTableName) + @"\])",
                RegexOptions.IgnoreCase))
            {
                continue;
            }
            var insertIndex = count.Index + count.Length;
            return script.Substring(0, insertIndex) + injection + script.Substring(insertIndex);
        }

        // When no matching counter line is found, the block is appended at the end of the script
        // so it is never silently dropped.
        return script + Environment.NewLine + injection;
    }

    private sealed class TableResetInfo
    {
        public required string TableName { get; init; }
        public string? PrimaryGenerator { get; set; }
        public List<string> GeneratorPkColumns { get; } = [];
        public List<string> AltKeyColumns { get; } = [];

        /// <summary>
        /// Per-column override map: column-name -> (action, guidFormat).
        /// Sourced from <see cref="Column.OnCloneAction"/> +
        /// <see cref="Column.OnCloneGuidFormat"/>. Columns whose action is
        /// None are absent.
        /// </summary>
        public Dictionary<string, (CloneAction Action, string? GuidFormat)> ExplicitActions { get; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class OverrideKeyComparer : IEqualityComparer<(string Table, int RowIndex, string Column)>
    {
        public bool Equals((string Table, int RowIndex, string Column) x, (string Table, int RowIndex, string Column) y)
            => string.Equals(x.Table, y.Table, StringComparison.OrdinalIgnoreCase)
            && x.RowIndex == y.RowIndex
            && string.Equals(x.Column, y.Column, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((string Table, int RowIndex, string Column) k)
            => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(k.Table), k.RowIndex, StringComparer.OrdinalIgnoreCase.GetHashCode(k.Column));
    }

    private sealed record GeneratorBlock(string Body, string SourcePkColumn, string SourceGttTable);

    public sealed record ResetOutcome(string Script, IReadOnlyList<string> Diagnostics);
}
