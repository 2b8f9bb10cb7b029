/*
 * Builds a changeset document from a base and a branch capture of one component: `Build` checks
 * its inputs, copies the branch's header, then diffs each branch table against its base
 * counterpart. Tables whose rows already match position by position get no changes. Any other
 * table goes through `Diff`. `Diff` uses `Index` to pair rows by identity columns and emits
 * deletions, edits and insertions. `SubstitutionsFor` then keeps only the XML substitutions whose
 * values appear in the emitted rows. Every failed check throws `InvalidOperationException` before
 * a result is returned, so callers get either a whole changeset or none.
 */
using EldeTia.Database.Model;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Helper;

/// <summary>
/// Works out what changed between two captures of the same component and writes the answer
/// as a changeset document.
///
/// It refuses material it cannot account for instead of producing a plausible answer,
/// and names why.
/// </summary>
public static class ChangesetBuilder
{
    public static DataDocument Build(DataTemplate template,
        DataDocument baseDocument,
        DataDocument branchDocument,
        DataDocumentChangeset changeset)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(baseDocument);
        ArgumentNullException.ThrowIfNull(branchDocument);
        ArgumentNullException.ThrowIfNull(changeset);

        // The work item is checked before the documents, so a changeset without one is rejected
        // even when the captures themselves are valid.
        if (string.IsNullOrWhiteSpace(changeset.WorkItem))
            throw new InvalidOperationException("A changeset must name the work item it belongs to");

        // This runs before the vendor is parsed, so the base and branch vendors are already known
        // to be equal ignoring case when only the branch's value is read below.
        RequireSameComponent(baseDocument, branchDocument);

        if (!Enum.TryParse<EldeTia.Common.DatabaseVendor>(
                branchDocument.SourceVendor,
                ignoreCase: true,
                out var vendor))
        {
            throw new InvalidOperationException(
                $"'{branchDocument.Category}/{branchDocument.Name}' does not record the vendor it was captured from");
        }

        // Every refusal for this template and vendor is collected first and reported together,
        // joined by "; ", so one run shows all reasons rather than only the first.
        var refusals = ChangesetSupport.Refusals(template, vendor);

        if (refusals.Count > 0)
            throw new InvalidOperationException(string.Join("; ", refusals));

        // The header comes entirely from the branch, so the changeset describes the component as
        // it stands after the change; `Variables` gets a new dictionary of its own.
        var result = new DataDocument
        {
            Operation = DataDocumentOperation.Changeset,
            Changeset = changeset,
            Template = branchDocument.Template,
            TemplateVersion = branchDocument.TemplateVersion,
            StructuralFingerprint = branchDocument.StructuralFingerprint,
            TemplateScript = branchDocument.TemplateScript,
            Category = branchDocument.Category,
            Name = branchDocument.Name,
            FileName = branchDocument.FileName,
            SourceVendor = branchDocument.SourceVendor,
            LicensedTo = branchDocument.LicensedTo,
            TargetDatabaseExpression = branchDocument.TargetDatabaseExpression,
            DatabaseContextName = branchDocument.DatabaseContextName,
            Variables = new Dictionary<string, string>(branchDocument.Variables),
            LookupSchemas = branchDocument.LookupSchemas
        };

        // A table present only in the base has no place in a changeset, so it throws. The opposite
        // case is allowed: a table present only in the branch is diffed against an empty base
        // below.
        foreach (var baseTable in baseDocument.Tables)
        {
            if (branchDocument.Tables.All(t => t.Id != baseTable.Id))
            {
                throw new InvalidOperationException(
                    $"The branch document has no table '{baseTable.Name}' (id {baseTable.Id}), " +
                    "which the base document has; both must be extracts of the same template");
            }
        }

        foreach (var branchTable in branchDocument.Tables)
        {
            var baseTable = baseDocument.Tables.FirstOrDefault(t => t.Id == branchTable.Id);

            // With no base table, every branch row lacks a base partner and `Diff` reports each
            // one as an insertion.
            var baseRows = baseTable?.Rows ?? [];
            var branchRows = branchTable.Rows;

            var templateTable = ChangesetRowIdentity.FindTable(template, branchTable);
            // The same set is handed to every `SameRow` call for this table, both in the quick
            // check and inside `Diff`; it is empty when the template has no matching table.
            IReadOnlySet<string> environment = templateTable == null
                ? new HashSet<string>()
                : ChangesetRowIdentity.EnvironmentColumns(template, templateTable, branchTable);

            // Quick path: equal counts and pairwise equal rows mean no changes, and `Diff` and its
            // duplicate-identity check are skipped. Order matters here: base [A, B] against branch
            // [B, A] fails the pairwise check, and `Diff` then pairs the rows by identity and may
            // still emit nothing.
            var changes = baseRows.Count == branchRows.Count &&
                          baseRows.Zip(branchRows).All(pair => ChangesetRowIdentity.SameRow(
                                  pair.First,
                                  pair.Second,
                                  environment,
                                  false))
                ? []
                : Diff(branchTable,
                    baseRows,
                    branchRows,
                    ChangesetRowIdentity.Columns(template, branchTable, vendor, true),
                    environment);

            result.Tables.Add(new DataDocumentTable
            {
                Id = branchTable.Id,
                Schema = branchTable.Schema,
                Name = branchTable.Name,
                Columns = branchTable.Columns,
                SchemaOnlyColumns = branchTable.SchemaOnlyColumns,
                Changes = changes,
                // Only the substitutions whose values occur in one of the changes flow through.
                XmlSubstitutions = SubstitutionsFor(
                    changes,
                    baseTable?.XmlSubstitutions,
                    branchTable.XmlSubstitutions)
            });
        }

        return result;
    }

    /// <summary>
    /// Both documents must be component captures of the same component from the same vendor.
    /// </summary>
    private static void RequireSameComponent(DataDocument baseDocument, DataDocument branchDocument)
    {
        // A changeset holds changes rather than tables of rows, so it cannot stand in as either
        // side.
        if (baseDocument.Operation == DataDocumentOperation.Changeset ||
            branchDocument.Operation == DataDocumentOperation.Changeset)
        {
            throw new InvalidOperationException(
                "A changeset is built from two component documents, not from a changeset");
        }

        // Template and category compare ignoring case, but the name compares exactly, so "Orders"
        // and "orders" count as different components.
        if (!string.Equals(baseDocument.Template, branchDocument.Template, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(baseDocument.Category, branchDocument.Category, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(baseDocument.Name, branchDocument.Name, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"The base document is '{baseDocument.Category}/{baseDocument.Name}' ({baseDocument.Template}) but the branch document is " +
                $"'{branchDocument.Category}/{branchDocument.Name}' ({branchDocument.Template}); a changeset compares one component with itself");
        }

        if (!string.Equals(baseDocument.SourceVendor, branchDocument.SourceVendor, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The base document was captured from {baseDocument.SourceVendor} and the branch document from {branchDocument.SourceVendor}");
        }
    }

    /// <summary>
    /// A row is edited (before beside after), deleted (before without after) or inserted
    /// (after without before) by identity.
    /// Two rows under one identity cannot be told apart in a diff, so that refuses rather
    /// than dropping one of them.
    /// </summary>
    private static List<DataDocumentChange> Diff(
        DataDocumentTable table,
        List<JsonObject> baseRows,
        List<JsonObject> branchRows,
        IReadOnlyList<string> identity,
        IReadOnlySet<string> environment)
    {
        // Both sides are indexed before any change is produced, so a duplicate identity on either
        // side throws before a partial list exists.
        var branchByIdentity = Index(table, branchRows, identity, "branch");
        var baseByIdentity = Index(table, baseRows, identity, "base");

        var changes = new List<DataDocumentChange>();

        // Deletions and edits come out in base row order; insertions follow in branch row order in
        // the second loop.
        foreach (var baseRow in baseRows)
        {
            var key = ChangesetRowIdentity.Of(baseRow, identity);

            if (!branchByIdentity.TryGetValue(key, out var branchRow))
            {
                changes.Add(new DataDocumentChange
                {
                    Before = (JsonObject) baseRow.DeepClone()
                });
                continue;
            }

            // Matching identity with differing content is an edit; matching identity with equal
            // content produces nothing.
            if (!ChangesetRowIdentity.SameRow(baseRow, branchRow, environment, false))
            {
                changes.Add(new DataDocumentChange
                {
                    Before = (JsonObject) baseRow.DeepClone(),
                    After = (JsonObject) branchRow.DeepClone()
                });
            }
        }

        foreach (var branchRow in branchRows)
        {
            // Only the key's presence matters here; rows present on both sides were already
            // handled in the first loop.
            if (!baseByIdentity.ContainsKey(ChangesetRowIdentity.Of(branchRow, identity)))
            {
                changes.Add(new DataDocumentChange
                {
                    After = (JsonObject) branchRow.DeepClone()
                });
            }
        }

        return changes;
    }

    private static Dictionary<string, JsonObject> Index(
        DataDocumentTable table,
        List<JsonObject> rows,
        IReadOnlyList<string> identity,
        string side)
    {
        var byIdentity = new Dictionary<string, JsonObject>(StringComparer.Ordinal);

        foreach (var row in rows)
        {
            var key = ChangesetRowIdentity.Of(row, identity);

            if (!byIdentity.TryAdd(key, row))
            {
                // The key is printed with its U+001F characters turned into spaces; the message
                // also names the identity columns.
                throw new InvalidOperationException(
                    $"The {side} document has two rows in table '{table.Name}' with the same {string.Join(", ", identity)}: {key.Replace('\u001F', ' ')}");
            }
        }

        return byIdentity;
    }

    /// <summary>
    /// Carries over, per column and hash, the substitutions of either capture whose value
    /// occurs in one of the changes; where both captures hold a value, the branch's entry wins.
    /// </summary>
    private static Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>?
        SubstitutionsFor(
            List<DataDocumentChange> changes,
            Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>?
                baseSubstitutions,
            Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>?
                branchSubstitutions)
    {
        // Neither capture has substitutions for this table, so none are carried.
        if (baseSubstitutions == null && branchSubstitutions == null)
            return null;

        // Every cell of every change is written as text, one per line (strings as their raw value,
        // anything else as JSON); a substitution value counts as used when it occurs anywhere in
        // this text, as a substring.
        var changeText = new StringBuilder();
        foreach (var change in changes)
            foreach (var row in new[] { change.Before, change.After })
                foreach (var cell in row ?? [])
                    changeText.Append(cell.Value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var text)
                        ? text
                        : cell.Value?.ToJsonString()).Append('\n');

        var changeValue = changeText.ToString();
        var result = new Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>();

        // Branch columns are listed before base columns, and `Distinct` drops repeats, so each
        // column is visited once.
        foreach (var column in (branchSubstitutions?.Keys ?? Enumerable.Empty<string>())
                     .Concat(baseSubstitutions?.Keys ?? Enumerable.Empty<string>())
                     .Distinct(StringComparer.Ordinal))
        {
            var carried = new Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>();

            // The branch capture comes first, so when both sides hold the same value under one
            // hash, the `TryAdd` below keeps the branch's list and ignores the base's.
            foreach (var capture in new[]
                     {
                         branchSubstitutions?.GetValueOrDefault(column),
                         baseSubstitutions?.GetValueOrDefault(column)
                     })
            {
                foreach (var (hash, detail) in capture ?? [])
                {
                    if (!carried.TryGetValue(hash, out var selections))
                    {
                        selections = new Dictionary<string, List<DataDocumentSubstitutionKey>>();
                        // The hash entry is created before any value is tested, so it can stay
                        // empty when none of its values is used.
                        carried.Add(hash, selections);
                    }

                    foreach (var (value, values) in detail)
                    {
                        // Matching is by substring: a value "12" counts as used if any cell holds
                        // "3124".
                        if (!changeValue.Contains(value, StringComparison.Ordinal)) continue;

                        selections.TryAdd(value, values);
                    }
                }
            }

            // A column is kept only if some hash selected a value; hashes left empty stay inside a
            // kept column.
            if (carried.Values.Any(hashes => hashes.Count > 0)) result.Add(column, carried);
        }

        // An empty result becomes null, the same as having no substitutions at all.
        return result.Count > 0 ? result : null;
    }
}
