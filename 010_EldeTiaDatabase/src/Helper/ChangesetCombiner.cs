using System.Text.Json.Nodes;
using EldeTia.Common;
using EldeTia.Database.Model;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Helper;

public static class ChangesetCombiner
{
    /// <summary>
    /// Folds the given changesets into one that, applied once, has the same effect on its
    /// database as applying the changesets in the order given (oldest first.)
    ///
    /// Combining is per row: each row the changesets change has a first before (the
    /// value it held when the earliest of them changed it) and a last after (the value
    /// the latest of them left it with). A row changed by two of the changesets only
    /// combines when the later one starts where the earlier one left it; otherwise the
    /// changesets are refused and have to be deployed separately.
    ///
    /// All changesets must be for the same component, captured against the same version
    /// of its template, from the same vendor — otherwise their rows do not line up.
    /// </summary>
    public static DataDocument Combine(DataTemplate template,
        IReadOnlyList<DataDocument> changesets)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(changesets);

        if (changesets.Count == 0)
        {
            throw new ArgumentException("There are no changesets to combine", nameof(changesets));
        }

        // A single changeset comes back as the very same instance, unstripped and unchecked; only
        // two or more go through the checks below.
        if (changesets.Count == 1)
        {
            return changesets[0];
        }

        // A column a later template version no longer declares is stripped before any of
        // these checks, so a combined changeset from before the removal neither trips
        // over its leftover, nor carries it on into the combined release.
        foreach (var changeset in changesets)
        {
            UnscriptedColumns.StripUncarried(changeset, template);
        }

        var first = changesets[0];
        var last = changesets[^1];

        RequireOneComponent(changesets);

        // The vendor is taken from the last changeset, which RequireOneComponent has already
        // matched to every other one, case-insensitively. The parse ignores case for the same
        // reason.
        if (!Enum.TryParse<DatabaseVendor>(last.SourceVendor, true, out var vendor))
        {
            throw new InvalidOperationException(
                $"'{last.Category}/{last.Name}' does not record the vendor it was " +
                "captured from");
        }

        var combined = new DataDocument
        {
            Operation = DataDocumentOperation.Changeset,
            Changeset = new DataDocumentChangeset
            {
                // The work items of all changesets folded here, joined with '+'.
                WorkItem = string.Join(
                    '+', changesets.Select(WorkItem).Distinct(StringComparer.OrdinalIgnoreCase)),
                // The base of the oldest changeset and the capture of the newest one.
                BaseKind = first.Changeset?.BaseKind ?? "document",
                BaseVersion = first.Changeset?.BaseVersion,
                Captured = last.Changeset?.Captured,
            },
            Template = last.Template,
            TemplateVersion = last.TemplateVersion,
            StructuralFingerprint = last.StructuralFingerprint,
            TemplateScript = changesets.Select(c => c.TemplateScript).FirstOrDefault(s => s is not null),
            Category = last.Category,
            Name = last.Name,
            FileName = last.FileName,
            SourceVendor = last.SourceVendor,
            LicensedTo = last.LicensedTo,
            TargetDatabaseExpression = last.TargetDatabaseExpression,
            DatabaseContextName = last.DatabaseContextName,
            Variables = new(last.Variables),
            LookupSchemas = last.LookupSchemas
        };

        // No changeset may hold a table the last changeset does not hold.
        foreach (var changeset in changesets)
        {
            // Together with the loop below, this makes every changeset hold exactly the last
            // changeset's set of table ids, compared in both directions.
            var added = changeset.Tables
                .FirstOrDefault(t => last.Tables.All(l => l.Id != t.Id));

            if (added is not null)
            {
                throw new InvalidOperationException(
                    $"Changeset {WorkItem(changeset)} has table '{added.Name}' (id {added.Id}), " +
                    $"which changeset {WorkItem(last)} has not");
            }
        }

        // Every changeset in the list holds the last one's tables: any table a changeset
        // newly adds or newly drops has to be deployed on its own, so it can never line
        // up with the rest of the list.
        foreach (var lastTable in last.Tables)
        {
            // ToList runs the lookup at once, so a missing table throws here before any column or
            // row of this table is examined.
            var tables = changesets.Select(changeset =>
                (changeset,
                    table: changeset.Tables.FirstOrDefault(t => t.Id == lastTable.Id)
                        ?? throw new InvalidOperationException(
                            $"Changeset {WorkItem(changeset)} has no table '{lastTable.Name}' " +
                            $"(id {lastTable.Id}), which changeset {WorkItem(last)} has"))).ToList();

            RequireSameColumns(tables, lastTable);

            // Chain every change on the row it changes. The first time a row is met gives
            // its before, and a later changeset that changes it again moves its after on.
            var identity = ChangesetRowIdentity.Columns(template, lastTable, vendor);
            var instruction = ChangesetRowIdentity.FindTable(template, lastTable);

            // Without a matching template instruction no column is treated as
            // environment-specific, so every column counts when two values are compared.
            var environment = instruction is null
                ? new HashSet<string>()
                : ChangesetRowIdentity.EnvironmentColumns(template, instruction, lastTable);

            // Ordinal keys mean two identities differing only in case are separate rows. The order
            // list keeps rows in the sequence they were first met, which a dictionary does not
            // promise.
            var chains = new Dictionary<string, Chain>(StringComparer.Ordinal);
            var order = new List<string>();

            foreach (var (changeset, table) in tables)
            {
                foreach (var change in table.Changes ?? [])
                {
                    // The key comes from the after when there is one and from the before
                    // otherwise, so a deleted row is keyed by its last value and an inserted row
                    // by its new one. Both must agree on the identity columns for a row to chain
                    // across changesets.
                    var key = ChangesetRowIdentity.Of(
                        change.After ?? change.Before ?? throw new InvalidOperationException(
                            $"Changeset {WorkItem(changeset)} has a change with neither a before " +
                            "nor an after"),
                        identity);

                    if (!chains.TryGetValue(key, out var chain))
                    {
                        // The change as it stands, starting the row's chain.
                        chains.Add(key, new Chain(change.Before, change.After, WorkItem(changeset)));
                        order.Add(key);
                        continue;
                    }

                    if (!ChangesetRowIdentity.SameRow(chain.Before, change.Before, environment) ||
                        !ChangesetRowIdentity.SameRow(chain.After, change.After, environment))
                    {
                        // The change differs from the chain at one end or both, so it is only
                        // accepted when its before equals the chain's current after, continuing
                        // the row where the previous changeset left it. A change identical to the
                        // chain on both ends is skipped, so the same change recorded twice folds
                        // into one.
                        if (!ChangesetRowIdentity.SameRow(chain.After, change.Before, environment))
                        {
                            // The later changeset started from a value other than the one
                            // the earlier changeset left the row with, so no target could
                            // match the combined changeset's before.
                            throw new InvalidOperationException(
                                $"Changesets {chain.WorkItem} and {WorkItem(changeset)} both " +
                                $"change row {key.Replace('\u001F', ' ')} of table '{lastTable.Name}' " +
                                $"in '{last.Category}/{last.Name}', and {WorkItem(changeset)} does not " +
                                $"start where {chain.WorkItem} left it; deploy them separately, or " +
                                $"rebase one on the other");
                        }

                        // The changeset starts where the last one of them left the row,
                        // so the row keeps both runs end to end.
                        chain.Extended = true;
                        chain.After = change.After;
                        chain.WorkItem = WorkItem(changeset);
                    }
                }
            }

            // A row a later changeset puts back as it was before an earlier one changed
            // it cannot be combined: the release could not both undo the earlier change on
            // a target that has it and leave alone a target that never had it.
            foreach (var key in order)
            {
                var chain = chains[key];

                // Extended is set only when a second changeset moved the row on, so a single
                // change whose before and after match is not refused here; it is only dropped when
                // the changes are built below.
                if (chain.Extended && ChangesetRowIdentity.SameRow(chain.Before, chain.After, environment))
                {
                    throw new InvalidOperationException(
                        $"Changesets {chain.FirstWorkItem} and {chain.WorkItem} both change row " +
                        $"{key.Replace('\u001F', ' ')} of table '{lastTable.Name}' in " +
                        $"'{last.Category}/{last.Name}', and {chain.WorkItem} puts it back as it was " +
                        $"before {chain.FirstWorkItem}. Combined, the release could not both put back a " +
                        $"target that already has {chain.FirstWorkItem} and roll back one that never had " +
                        $"it; deploy them separately");
                }
            }

            // What is left is the first value met against the last one held, for every
            // row whose chain does not end where it started.
            var changes = order.Select(key => chains[key])
                .Where(chain => !ChangesetRowIdentity.SameRow(chain.Before, chain.After, environment))
                .Select(chain => new DataDocumentChange
                {
                    Before = chain.Before?.DeepClone() as JsonObject,
                    After = chain.After?.DeepClone() as JsonObject
                }).ToList();

            combined.Tables.Add(new DataDocumentTable
            {
                Id = lastTable.Id,
                Schema = lastTable.Schema,
                Name = lastTable.Name,
                Columns = lastTable.Columns,
                SchemaOnlyColumns = lastTable.SchemaOnlyColumns,
                Changes = changes,

                // Merged instead of being carried only from the last changeset, since
                // the last changeset might have been blank where an earlier one took a
                // substitution.
                XmlSubstitutions = MergeSubstitutions(tables.Select(t => t.table))
            });
        }

        return combined;
    }

    private static string WorkItem(DataDocument changeset)
    {
        return changeset.Changeset?.WorkItem ?? "(no work item)";
    }

    private static void RequireOneComponent(IReadOnlyList<DataDocument> changesets)
    {
        var first = changesets[0];

        foreach (var changeset in changesets)
        {
            if (changeset.Operation != DataDocumentOperation.Changeset)
            {
                throw new InvalidOperationException(
                    $"'{changeset.Category}/{changeset.Name}' is a component's document, not a " +
                    "changeset; it cannot be combined with changesets");
            }

            // Template, category and vendor compare without case, while the component name must
            // match exactly.
            if (!string.Equals(changeset.Template, first.Template, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(changeset.Category, first.Category, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(changeset.Name, first.Name, StringComparison.Ordinal) ||
                !string.Equals(changeset.SourceVendor, first.SourceVendor, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Changeset {WorkItem(changeset)} is for '{changeset.Category}/{changeset.Name}' " +
                    $"and changeset {WorkItem(first)} for '{first.Category}/{first.Name}'; only one " +
                    "component's changesets combine");
            }

            // The fingerprint is compared exactly, after columns the template no longer declares
            // have been stripped above.
            if (!string.Equals(changeset.StructuralFingerprint, first.StructuralFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Changesets {WorkItem(first)} and {WorkItem(changeset)} for " +
                    $"'{first.Category}/{first.Name}' were captured " +
                    "with different versions of its template, so their rows cannot be combined");
            }
        }
    }

    /// <summary>
    /// Merges the substitutions each changeset in a list takes over a table's values,
    /// keyed the same way each table's own are: first by the name of the substituted
    /// column, then by name, and finally by key. Where several changesets carry the
    /// same key, the latest of them wins.
    /// </summary>
    private static Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>? MergeSubstitutions(
        IEnumerable<DataDocumentTable> tables)
    {
        var merged = new Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>();

        foreach (var table in tables)
        {
            foreach (var (column, names) in table.XmlSubstitutions ?? [])
            {
                if (!merged.TryGetValue(column, out var mergedTables))
                {
                    mergedTables = new Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>();
                    merged.Add(column, mergedTables);
                }

                foreach (var (name, keys) in names)
                {
                    if (!mergedTables.TryGetValue(name, out var mergedNames))
                    {
                        mergedNames = new Dictionary<string, List<DataDocumentSubstitutionKey>>();
                        mergedTables.Add(name, mergedNames);
                    }

                    foreach (var (nameKey, keyValues) in keys)
                    {
                        // The whole key list is replaced, not appended to, so a later changeset's
                        // list for a key fully supersedes an earlier one's. Keys only an earlier
                        // changeset carries survive.
                        mergedNames[nameKey] = keyValues;
                    }
                }
            }
        }

        // Null rather than an empty map when no changeset carried a substitution for this table.
        return merged.Count > 0 ? merged : null;
    }

    /// <summary>
    /// Tracks one row across changesets: its before is fixed by the first change met, while its
    /// after and work item follow the latest changeset that moved it on.
    /// </summary>
    private sealed class Chain
    {
        public Chain(JsonObject? before, JsonObject? after, string workItem)
        {
            Before = before;
            After = after;
            FirstWorkItem = workItem;
            WorkItem = workItem;
        }

        public JsonObject? Before { get; }

        public JsonObject? After { get; set; }

        public string FirstWorkItem { get; }

        public bool Extended { get; set; }

        public string WorkItem { get; set; }
    }

    private static void RequireSameColumns(
        List<(DataDocument changeset, DataDocumentTable table)> tables,
        DataDocumentTable lastTable)
    {
        var columns = lastTable.Columns?.Keys.ToList() ?? [];

        foreach (var (changeset, table) in tables)
        {
            // Column names must match in the same order as well as the same set, compared exactly;
            // a table without columns only matches another without columns.
            if (!(table.Columns?.Keys.ToList() ?? []).SequenceEqual(columns, StringComparer.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Changeset {WorkItem(changeset)} holds table '{table.Name}' with different " +
                    "columns from the others, so their rows cannot be combined");
            }
        }
    }
}
