using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using EldeTia.Common;
using EldeTia.Database.Model;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Helper;

/// <summary>
/// Compares three documents of the same template row by row: the base a changeset was made
/// against, the branch document, and what the database holds now. Every row that changed is
/// offered, and the rows the user ticks are written into a new document: from the changed side
/// where ticked, as the base has them where not.
/// Two refusals hold rather than offer nonsense: a change whose every column the template never
/// updates, since deploying it would change nothing; and a kept row whose parent is not in the
/// output, or a removed row whose children remain in it.
/// </summary>
public static class ChangesetPull
{
    /// <summary>
    /// Every row that differs between the base and the branch, or between the branch and the
    /// database, with what it becomes. A row the base, the branch and the database all agree on
    /// is not shown.
    /// <para>Where <paramref name="mineDocument"/> is given, a row counts as ours when the branch
    /// differs from that document's base rather than from <paramref name="baseDocument"/>.</para>
    /// </summary>
    public static IReadOnlyList<PulledRow> Compare(DataTemplate template, DataDocument baseDocument, DataDocument branchDocument, DataDocument databaseDocument, DataDocument? mineDocument = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(baseDocument);
        ArgumentNullException.ThrowIfNull(branchDocument);
        ArgumentNullException.ThrowIfNull(databaseDocument);

        // The mine document is passed in the base's place. Its Base side is therefore its rows
        // indexed by the branch's identity columns. The same column and stray-row checks apply to
        // it as to the base.
        var mineById = mineDocument is null ? null : Tables(template, mineDocument, branchDocument, databaseDocument).ToDictionary(s => s.Table.Id, s => s.Base);
        var rows = new List<PulledRow>();
        foreach (var sides in Tables(template, baseDocument, branchDocument, databaseDocument))
        {
            var uncompared = ChangesetTargetCheck.Uncompared(template, sides.Table, null);
            foreach (var key in sides.Keys)
            {
                sides.Base.TryGetValue(key, out var before);
                sides.Branch.TryGetValue(key, out var onBranch);
                sides.Database.TryGetValue(key, out var onDevelopment);

                // A row is skipped only when the branch matches both the base and the database,
                // environment columns aside.
                var inChangeset = !ChangesetRowIdentity.SameRow(before, onBranch, sides.Environment);
                // Where a mine document is given, a table or row it lacks is compared as absent.
                var mine = !ChangesetRowIdentity.SameRow(
                    mineById is null ? before : mineById.GetValueOrDefault(sides.Table.Id)?.GetValueOrDefault(key),
                    onBranch, sides.Environment);
                var theirsChanged = !ChangesetRowIdentity.SameRow(onBranch, onDevelopment, sides.Environment);
                if (!inChangeset && !theirsChanged)
                {
                    continue;
                }

                // The database's version wins wherever it has moved from the base.
                var databaseMoved = !ChangesetRowIdentity.SameRow(before, onDevelopment, sides.Environment);
                // The database's copy wins wherever it has moved from the base, even over a branch
                // edit. For example, with a = 1 in the base, a = 2 on the branch and a = 1 in the
                // database, the database has not moved, so the branch's a = 2 is offered. With a =
                // 3 in the database instead, a = 3 is offered, and the branch's a = 2 is kept as
                // the Workspace copy.
                var after = databaseMoved ? onDevelopment : onBranch;
                // Insert is decided from the base alone, so a row the base lacks is an insert even
                // where the output would drop it.
                var kind = before is null ? DataDocumentChangeKind.Insert
                    : after is null ? DataDocumentChangeKind.Delete : DataDocumentChangeKind.Update;
                // Every key comes from one of the three sides. A row with neither a before nor an
                // after state cannot be shown, so it is reported rather than skipped.
                var shown = after ?? before ?? throw new InvalidOperationException("A pulled row has neither side");
                // Inserts and deletes list no changed columns, so NeverUpdated never refuses them.
                var columns = kind == DataDocumentChangeKind.Update && before is not null && after is not null
                    ? ChangedColumns(before, after, sides.Environment) : [];
                // Workspace is set only for a true conflict: both the branch and the database
                // moved from the base, and they disagree. Only the first refusal found is kept:
                // the template's refusal of the kind comes before the never-updated one.
                rows.Add(new PulledRow
                {
                    TableId = sides.Table.Id,
                    TableName = sides.Table.TableName,
                    Key = key,
                    KeyText = string.Join(", ", sides.Identity.Select(column => column + " = " + Text(shown, column))),
                    Kind = kind,
                    Before = before,
                    After = after,
                    ChangedColumns = columns,
                    InChangeset = inChangeset,
                    Mine = mine,
                    // The branch's own copy where both the branch and the database moved apart.
                    Workspace = inChangeset && databaseMoved && theirsChanged ? onBranch : null,
                    WorkspaceColumns = inChangeset && databaseMoved && onBranch is not null && after is not null
                        ? ChangedColumns(onBranch, after, sides.Environment) : [],
                    Refusal = Refusal(template, sides.Table, kind) ?? NeverUpdated(sides.Table, columns, uncompared),
                });
            }
        }

        return rows;
    }

    /// <summary>
    /// Writes the output document: every offered row the user left unticked as the base has
    /// it, every ticked row as it was offered. Ticked rows the template refuses are reported
    /// first and nothing is written.
    /// <para>A ticked row whose parent is not in the output, or a ticked removal that leaves
    /// children naming the row, is refused, its message given in the second element of the
    /// result.</para>
    /// </summary>
    public static (DataDocument?, IReadOnlyList<string>)
        Apply(DataTemplate template, DataDocument baseDocument, DataDocument branchDocument, DataDocument databaseDocument, IReadOnlyCollection<PulledRow> offered, IReadOnlyCollection<PulledRow> ticked, bool fromBase = false)
    {
        ArgumentNullException.ThrowIfNull(offered);
        ArgumentNullException.ThrowIfNull(ticked);

        // Refused ticks are reported before anything is built, so a refusal leaves no partial
        // output.
        var refusals = ticked.Where(row => row.Refusal is not null)
            .Select(row => $"{row.TableName} {row.KeyText}: {row.Refusal}").ToList();
        if (refusals.Count > 0)
        {
            return (null, refusals);
        }

        var taken = new HashSet<PulledRow>(ticked);
        var revised = Build(template, baseDocument, branchDocument, databaseDocument, fromBase, offered, taken.Contains);
        // Relatives are checked in the built output, so a parent already there counts even when it
        // is not ticked.
        refusals.AddRange(MissingRelatives(template, VendorOf(branchDocument, databaseDocument), revised, ticked));
        // The message list is returned either way and is empty on success. The document is null
        // whenever there is any message.
        return refusals.Count > 0 ? (null, refusals) : (revised, refusals);
    }

    /// <summary>
    /// What the output would hold, built from the base, if every offered row were taken.
    /// </summary>
    public static DataDocument Proposed(DataTemplate template, DataDocument baseDocument, DataDocument branchDocument, DataDocument databaseDocument, IReadOnlyCollection<PulledRow> offered)
    {
        ArgumentNullException.ThrowIfNull(offered);

        // fromBase is true here, so the proposal is the base with every offered row taken.
        return Build(template, baseDocument, branchDocument, databaseDocument, true, offered, _ => true);
    }

    /// <summary>
    /// The output document: the branch's rows, or the base's where <paramref name="fromBase"/>,
    /// with each row <paramref name="offered"/> names replaced by what it becomes where
    /// <paramref name="take"/> returns true and by how the base has it where not, in the
    /// database's order.
    /// </summary>
    private static DataDocument Build(DataTemplate template, DataDocument baseDocument, DataDocument branchDocument, DataDocument databaseDocument, bool fromBase, IReadOnlyCollection<PulledRow> offered, Func<PulledRow, bool> take)
    {
        var taken = CopyHeader(branchDocument);

        foreach (var sides in Tables(template, baseDocument, branchDocument, databaseDocument))
        {
            // Rows not offered are carried from the side chosen here. The offered rows then
            // overwrite or clear their own keys.
            var finalById = (fromBase ? sides.Base : sides.Branch).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            foreach (var row in offered.Where(r => r.TableId == sides.Table.Id))
            {
                // A null entry marks a row for the output to drop: an untaken row the base lacks,
                // or a taken removal. The key stays in the dictionary so Order can still place it,
                // and the loop below skips it.
                finalById[row.Key] = take(row) ? row.After : sides.Base.GetValueOrDefault(row.Key);
            }

            DataDocumentTable table = new()
            {
                Id = sides.BranchTable.Id,
                Schema = sides.BranchTable.Schema,
                Name = sides.BranchTable.Name,
                Columns = sides.BranchTable.Columns,
                SchemaOnlyColumns = sides.BranchTable.SchemaOnlyColumns,
            };

            // The database's order comes first. Rows the database lacks follow their predecessor
            // in the order of the side final was built from.
            foreach (var key in Order(sides.DatabaseOrder, fromBase ? sides.BaseOrder : sides.BranchOrder, finalById))
            {
                if (finalById[key] is { } row)
                {
                    // A JsonNode can belong to only one parent, and adding one that already has a
                    // parent throws. Cloning also keeps the output from sharing nodes with the
                    // input documents.
                    table.Rows.Add((JsonObject)row.DeepClone());
                }
            }

            // The branch table's substitutions, with those of the base and the database that the
            // output's rows still reference.
            table.XmlSubstitutions = MergeSubstitutions(MergeSubstitutions(sides.BranchTable.XmlSubstitutions, Referenced(sides.BaseTable?.XmlSubstitutions, table.Rows)), Referenced(sides.DatabaseTable?.XmlSubstitutions, table.Rows));
            taken.Tables.Add(table);
        }

        return taken;
    }

    /// <summary>
    /// The rows a workspace can pull from <paramref name="source"/>, followed by the rows it
    /// changed since <paramref name="before"/> that the source does not change again. Those
    /// earlier rows are offered already ticked, so that unticking one undoes it.
    /// </summary>
    public static WorkspacePull CompareWithWorkspace(DataTemplate template, DataDocument before, DataDocument workspace, DataDocument source, DataDocument? changeset, DataDocument? orderLike = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(source);

        // Using the workspace as both the base and the branch means only differences with the
        // source are offered.
        var fresh = Compare(template, workspace, workspace, source, null);
        var freshKeys = fresh.Select(row => (row.TableId, row.Key)).ToHashSet();
        // Compared with before as the base and the workspace as both other sides, these are the
        // workspace's own changes. A row the source also changes is left out, so each key is
        // offered once. Kept clears any refusal, so keeping or undoing an earlier change is never
        // blocked by the template.
        var earlier = Compare(template, before, workspace, workspace, null)
            .Where(row => row.InChangeset && !freshKeys.Contains((row.TableId, row.Key)))
            .Select(row => Kept(row))
            .ToList();
        var deleted = earlier.Where(row => row.Kind == DataDocumentChangeKind.Delete)
            .Select(row => (row.TableId, row.Key))
            .ToHashSet();
        // The left document is rebuilt only when earlier deletes can be undone from a changeset.
        // Then the removed rows show there again. Otherwise it is the workspace as it stands.
        var left = deleted.Count > 0 && changeset is not null
            ? Unapply(template, workspace, DeletesOnly(template, changeset, workspace, deleted), orderLike ?? before)
            : workspace;
        var right = Proposed(template, workspace, workspace, source, fresh);
        // ApplyToWorkspace tells earlier rows from fresh ones by membership in this set. Callers
        // must pass back the row objects offered here, or equal ones.
        return new WorkspacePull([.. fresh, .. earlier], earlier.ToHashSet(), left, right);
    }

    /// <summary>
    /// Applies the ticked rows of a <see cref="WorkspacePull"/>: the source's rows onto the
    /// workspace, then the earlier rows left unticked are undone back to how
    /// <paramref name="before"/> has them.
    /// </summary>
    public static (DataDocument?, IReadOnlyList<string>)
        ApplyToWorkspace(DataTemplate template, DataDocument before, DataDocument workspace, DataDocument source, WorkspacePull pull, IReadOnlyCollection<PulledRow> ticked, DataDocument? orderLike = null)
    {
        ArgumentNullException.ThrowIfNull(pull);
        ArgumentNullException.ThrowIfNull(ticked);

        var fresh = pull.Offered.Where(row => !pull.Earlier.Contains(row)).ToList();
        var earlier = pull.Offered.Where(pull.Earlier.Contains).ToList();
        // Fresh rows go onto the workspace, which also serves as the base. A fresh row left
        // unticked therefore keeps the workspace's version.
        var (pulled, messages) = Apply(template, workspace, workspace, source, fresh, [.. ticked.Where(row => !pull.Earlier.Contains(row))], false);
        if (pulled is null)
        {
            return (null, messages);
        }

        // If every earlier row stays ticked, the pulled document is the answer. Otherwise a second
        // Apply runs with before as the base and pulled as both other sides. Ticked earlier rows
        // keep their workspace copy, and unticked ones go back to how before has them. Rows not
        // offered come from pulled.
        var dropped = earlier.Where(row => !ticked.Contains(row)).ToList();
        if (dropped.Count == 0)
        {
            return (pulled, messages);
        }

        (var kept, messages) = Apply(template, before, pulled, pulled, earlier, [.. ticked.Where(pull.Earlier.Contains)], false);
        if (kept is null)
        {
            return (null, messages);
        }

        // An undone row counts as the opposite change when relatives are checked.
        var all = ticked.Concat(dropped.Select(Reversed)).ToList();
        // The full set is checked again against the final document. Undoing an earlier row can
        // take away a parent that a freshly pulled row needs, and the first check ran before that
        // undo. The same message can come from more than one check, hence Distinct.
        var refusals = MissingRelatives(template, VendorOf(workspace, source), kept, all).Distinct().ToList();
        if (refusals.Count > 0)
        {
            return (null, refusals);
        }

        // Rows restored by an undone delete are in neither pulled order, so Build appends them
        // last. Ordering like the reference puts them back near where they were.
        if (orderLike is not null && dropped.Any(row => row.Kind == DataDocumentChangeKind.Delete))
        {
            OrderLike(template, kept, orderLike, VendorOf(workspace, source));
        }

        foreach (var table in kept.Tables)
        {
            // Substitutions no remaining row references are dropped first. The reference's set is
            // adopted only when the remaining hashes match it exactly.
            table.XmlSubstitutions = Referenced(table.XmlSubstitutions, table.Rows);
            if (orderLike?.Tables.FirstOrDefault(t => t.Id == table.Id) is { } reference)
            {
                AdoptSubstitutions(table, reference);
            }
        }

        return (kept, messages);
    }

    /// <summary>
    /// The refusal and the workspace copy are not carried over. Before and after swap, so an undone
    /// insert is checked as a delete, and the reverse.
    /// </summary>
    private static PulledRow Reversed(PulledRow row) => new()
    {
        TableId = row.TableId,
        TableName = row.TableName,
        Key = row.Key,
        KeyText = row.KeyText,
        Kind = row.Kind switch
        {
            DataDocumentChangeKind.Insert => DataDocumentChangeKind.Delete,
            DataDocumentChangeKind.Delete => DataDocumentChangeKind.Insert,
            _ => DataDocumentChangeKind.Update,
        },
        Before = row.After,
        After = row.Before,
        ChangedColumns = row.ChangedColumns,
        InChangeset = row.InChangeset,
        Mine = row.Mine,
    };

    private static void OrderLike(DataTemplate template, DataDocument document, DataDocument reference, DatabaseVendor vendor)
    {
        foreach (var table in document.Tables)
        {
            if (reference.Tables.FirstOrDefault(t => t.Id == table.Id) is { } referenceTable)
            {
                OrderLike(table, referenceTable, ChangesetRowIdentity.Columns(template, table, vendor, comparesEnvironments: true));
            }
        }
    }

    private static PulledRow Kept(PulledRow row) => new()
    {
        TableId = row.TableId,
        TableName = row.TableName,
        Key = row.Key,
        KeyText = row.KeyText,
        Kind = row.Kind,
        Before = row.Before,
        After = row.After,
        ChangedColumns = row.ChangedColumns,
        InChangeset = true,
        Mine = true,
        Refusal = null,
    };

    /// <summary>
    /// The changeset cut down to its deletes of the rows <paramref name="keys"/> names.
    /// </summary>
    private static DataDocument DeletesOnly(DataTemplate template, DataDocument changeset, DataDocument workspace, IReadOnlySet<(int, string)> keys)
    {
        // Passing the workspace twice only requires that it records a known vendor.
        var vendor = VendorOf(workspace, workspace);
        var deletes = CopyHeader(changeset);
        deletes.Operation = changeset.Operation;
        deletes.Changeset = changeset.Changeset;
        foreach (var table in changeset.Tables)
        {
            // Identity columns are looked up only for tables holding a delete with a before state.
            // Other tables keep no changes.
            var identity = (table.Changes ?? []).Any(c => c is not null && c.Kind == DataDocumentChangeKind.Delete && c.Before is not null)
                ? ChangesetRowIdentity.Columns(template, table, vendor, comparesEnvironments: true)
                : null;
            deletes.Tables.Add(new DataDocumentTable
            {
                Id = table.Id,
                Schema = table.Schema,
                Name = table.Name,
                Columns = table.Columns,
                SchemaOnlyColumns = table.SchemaOnlyColumns,
                XmlSubstitutions = table.XmlSubstitutions,
                Changes = (table.Changes ?? [])
                    .Where(change => change.Kind == DataDocumentChangeKind.Delete && change.Before is { } gone && identity is not null
                        && keys.Contains((table.Id, ChangesetRowIdentity.Of(gone, identity))))
                    .ToList(),
            });
        }

        return deletes;
    }

    /// <summary>
    /// The branch document with the changeset's changes undone: each changed row the branch
    /// holds is put back as it was before the change, or dropped where the change inserted it,
    /// and earlier copies of changed rows the branch no longer holds are appended. Tables the
    /// changeset does not change are carried whole. Where <paramref name="orderLike"/> is given,
    /// each changed table is ordered like it.
    /// </summary>
    public static DataDocument? Unapply(DataTemplate template, DataDocument branchDocument, DataDocument? changeset, DataDocument? orderLike = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(branchDocument);

        var taken = CopyHeader(branchDocument);

        var vendor = VendorOf(branchDocument, branchDocument);
        foreach (var branchTable in branchDocument.Tables)
        {
            DataDocumentTable output = new()
            {
                Id = branchTable.Id,
                Schema = branchTable.Schema,
                Name = branchTable.Name,
                Columns = branchTable.Columns,
                SchemaOnlyColumns = branchTable.SchemaOnlyColumns,
                XmlSubstitutions = branchTable.XmlSubstitutions,
            };

            // Changes are matched to tables by id. A changeset table the branch document lacks is
            // ignored.
            var changes = changeset?.Tables.FirstOrDefault(t => t.Id == branchTable.Id)?.Changes ?? [];
            if (changes.Count == 0)
            {
                // A table the changeset does not change is carried whole.
                output.Rows.AddRange(branchTable.Rows.Select(row => (JsonObject)row.DeepClone()));
                taken.Tables.Add(output);
                continue;
            }

            var identity = ChangesetRowIdentity.Columns(template, branchTable, vendor, comparesEnvironments: true);
            // A change is keyed on its after state, or its before state for a delete. A change
            // with neither is keyed on an empty row. Two changes with the same key make
            // ToDictionary throw.
            var inverted = changes.Select(change => (
                Key: ChangesetRowIdentity.Of(change.After ?? change.Before ?? new JsonObject(), identity),
                Before: change.Before)).ToDictionary(c => c.Key, c => c.Before, StringComparer.Ordinal);
            foreach (var row in branchTable.Rows)
            {
                var key = ChangesetRowIdentity.Of(row, identity);
                // Remove matches each change at most once, so what remains is changes to rows the
                // branch no longer holds. Those left with a null before state were inserts, and
                // OfType skips them when the remainder is appended.
                if (!inverted.Remove(key, out var before))
                {
                    output.Rows.Add((JsonObject)row.DeepClone());
                }
                else if (before is not null)
                {
                    // The row as it was before the change; a row the change inserted is dropped.
                    output.Rows.Add((JsonObject)before.DeepClone());
                }
            }

            // Earlier copies of changed rows the branch no longer holds.
            output.Rows.AddRange(inverted.Values.OfType<JsonObject>().Select(row => (JsonObject)row.DeepClone()));
            // The changeset's substitutions overwrite the branch's for the same hash. The result
            // is then pruned to the hashes the output's rows still use.
            output.XmlSubstitutions = Referenced(MergeSubstitutions(branchTable.XmlSubstitutions, changeset?.Tables.FirstOrDefault(t => t.Id == branchTable.Id)?.XmlSubstitutions), output.Rows);
            if (orderLike?.Tables.FirstOrDefault(t => t.Id == branchTable.Id) is { } reference)
            {
                OrderLike(output, reference, identity);
            }

            taken.Tables.Add(output);
        }

        return taken;
    }

    /// <summary>
    /// Reorders a table's rows to match the reference table's, rows being matched across the two
    /// by their identity columns. A row the reference does not have follows the matched row it
    /// came after. The sort is stable, so order within a run of unmatched rows is kept.
    /// </summary>
    /// <remarks>
    /// The reference's substitutions are adopted where they name exactly the same hashes.
    /// </remarks>
    private static void OrderLike(DataDocumentTable table, DataDocumentTable reference, IReadOnlyList<string> identity)
    {
        AdoptSubstitutions(table, reference);

        // TryAdd keeps a duplicated reference identity at its first position.
        var placed = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < reference.Rows.Count; i++)
        {
            placed.TryAdd(ChangesetRowIdentity.Of(reference.Rows[i], identity), i);
        }

        var anchor = -1;
        var rows = new List<(int, int, int, JsonObject)>(table.Rows.Count);
        for (var i = 0; i < table.Rows.Count; i++)
        {
            var row = table.Rows[i];
            if (placed.TryGetValue(ChangesetRowIdentity.Of(row, identity), out var place))
            {
                anchor = place;
                rows.Add((place, 0, i, row));
            }
            else
            {
                rows.Add((anchor, 1, i, row));
            }
        }

        table.Rows.Clear();
        // Each row sorts on (the reference position it follows, 0 for a matched row or 1 for an
        // unmatched one, its own position). Example: reference A B C and rows B X A Y become A Y B
        // X. X follows B, and Y follows A. Unmatched rows ahead of any matched row keep anchor -1
        // and come first.
        table.Rows.AddRange(rows.OrderBy(r => r.Item1).ThenBy(r => r.Item2).ThenBy(r => r.Item3).Select(r => r.Item4));
    }

    /// <summary>
    /// The offered row shown on each line of <paramref name="serialized"/>, by line.
    /// </summary>
    public static IReadOnlyDictionary<int, PulledRow> RowsOnLines(DataTemplate template, DataDocument document, string serialized, IReadOnlyCollection<PulledRow> offered)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(offered);

        var vendor = VendorOf(document, document);
        // Offered rows must be unique by table and key, or ToDictionary throws.
        var byKey = offered.ToDictionary(row => (row.TableId, row.Key));
        var identities = new Dictionary<int, IReadOnlyList<string>>();
        var rows = new Dictionary<int, PulledRow>();
        foreach (var (line, (tableId, index)) in DataDocumentRowLines.Map(document, serialized))
        {
            var table = document.Tables.First(t => t.Id == tableId);
            if (!identities.TryGetValue(tableId, out var identity))
            {
                identity = ChangesetRowIdentity.Columns(template, table, vendor, comparesEnvironments: true);
                identities.Add(tableId, identity);
            }

            if (byKey.TryGetValue((tableId, ChangesetRowIdentity.Of(table.Rows[index], identity)), out var row))
            {
                rows[line] = row;
            }
        }

        return rows;
    }

    private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DataDocumentSubstitutionKey>>>>? Referenced(System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DataDocumentSubstitutionKey>>>>? substitutions, System.Collections.Generic.IReadOnlyCollection<System.Text.Json.Nodes.JsonObject> rows)
    {
        if (substitutions is null)
        {
            return null;
        }

        var kept = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DataDocumentSubstitutionKey>>>>();
        foreach (var (column, byXPath) in substitutions)
        {
            // Each hash is looked up as a substring of the column's JSON text across all rows.
            // JSON escapes newlines, so a match cannot span two rows unless the hash itself holds
            // one. A missing value joins as empty.
            var values = string.Join('\n', rows.Select(row => row[column]?.ToJsonString()));
            var referenced = byXPath.ToDictionary(
                p => p.Key,
                p => p.Value.Where(hash => values.Contains(hash.Key, System.StringComparison.Ordinal)).ToDictionary(h => h.Key, h => h.Value, System.StringComparer.Ordinal),
                System.StringComparer.Ordinal);
            // A column is kept whole, including paths left with no hashes, as long as any one of
            // its paths still has a hash.
            if (referenced.Values.Any(hashes => hashes.Count > 0))
            {
                kept.Add(column, referenced);
            }
        }

        // An empty result is given as null, as absent substitutions are.
        return kept.Count <= 0 ? null : kept;
    }

    private static void AdoptSubstitutions(DataDocumentTable table, DataDocumentTable reference)
    {
        // MergeSubstitutions with one source gives new dictionaries holding the reference's
        // entries.
        if (reference.XmlSubstitutions is not null && HashesOf(table.XmlSubstitutions).SetEquals(HashesOf(reference.XmlSubstitutions)))
        {
            table.XmlSubstitutions = MergeSubstitutions(reference.XmlSubstitutions, null);
        }
    }

    private static HashSet<(string Column, string XPath, string Hash)> HashesOf(System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DataDocumentSubstitutionKey>>>>? substitutions)
        => (from column in substitutions ?? new()
            from xpath in column.Value
            from hash in xpath.Value
            select (column.Key, xpath.Key, hash.Key)).ToHashSet();

    /// <summary>
    /// Later sources overwrite earlier ones for the same column, path and hash. The key lists are
    /// shared with the sources, not copied. When one source is given, even an empty one, the result
    /// is never null.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DataDocumentSubstitutionKey>>>>? MergeSubstitutions(System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DataDocumentSubstitutionKey>>>>? branch, System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DataDocumentSubstitutionKey>>>>? database)
    {
        if (branch is null && database is null)
        {
            return null;
        }

        var taken = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DataDocumentSubstitutionKey>>>>();
        foreach (var source in new[] { branch, database })
        {
            foreach (var (column, hashes) in source ?? [])
            {
                if (!taken.TryGetValue(column, out var byXPath))
                {
                    byXPath = new();
                    taken.Add(column, byXPath);
                }

                foreach (var (xpath, byHash) in hashes)
                {
                    if (!byXPath.TryGetValue(xpath, out var seen))
                    {
                        seen = new();
                        byXPath.Add(xpath, seen);
                    }

                    foreach (var (hash, keys) in byHash)
                    {
                        seen[hash] = keys;
                    }
                }
            }
        }

        return taken;
    }

    /// <summary>
    /// The three sides' rows of each table of the branch document, each indexed by the table's
    /// identity columns. The database's and the base's columns must agree with the branch's, and
    /// neither may hold rows in a table the branch document does not have.
    /// </summary>
    private static IEnumerable<TableSides> Tables(DataTemplate template, DataDocument baseDocument, DataDocument branchDocument, DataDocument databaseDocument)
    {
        var vendor = VendorOf(branchDocument, databaseDocument);
        foreach (var document in new[] { baseDocument, branchDocument, databaseDocument })
        {
            // Uncarried columns are stripped before the column lists are compared, so they never
            // cause a mismatch.
            UnscriptedColumns.StripUncarried(document, template);
        }

        foreach (var (document, label) in new[] { (databaseDocument, "database"), (baseDocument, "base") })
        {
            // A table the branch lacks is refused only if it has rows. An empty one is ignored.
            if (document.Tables.FirstOrDefault(t => t.Rows.Count > 0 && branchDocument.Tables.All(b => b.Id != t.Id)) is { } stray)
            {
                throw new System.InvalidOperationException(
                    $"The {label} has rows in table '{stray.Name}' (id {stray.Id}), which the branch document does not have, so " +
                    "they could be neither offered nor kept; the template or schema has changed, so take a full extract instead");
            }
        }

        foreach (var branchTable in branchDocument.Tables)
        {
            var table = ChangesetRowIdentity.FindTable(template, branchTable) ?? throw new System.InvalidOperationException(
                $"Table '{branchTable.Name}' (id {branchTable.Id}) is not declared by template '{template.FileName ?? template.Name}'");
            DataDocumentTable? databaseTable = databaseDocument.Tables.FirstOrDefault(t => t.Id == branchTable.Id);
            DataDocumentTable? baseTable = baseDocument.Tables.FirstOrDefault(t => t.Id == branchTable.Id);
            if (databaseTable is not null && !SameColumns(branchTable, databaseTable))
            {
                throw new System.InvalidOperationException(
                    $"The database's columns for table '{branchTable.Name}' differ from the branch document's; " +
                    "the template or schema has changed, so take a full extract instead");
            }

            if (baseTable is not null && !SameColumns(branchTable, baseTable))
            {
                throw new System.InvalidOperationException(
                    $"The base's columns for table '{branchTable.Name}' differ from the branch document's, so rows taken from it " +
                    "would lose the columns it does not have. Choose a base captured under the same schema, or take a full extract instead");
            }

            // All three sides are keyed with the branch table's identity columns.
            var identity = ChangesetRowIdentity.Columns(template, branchTable, vendor, comparesEnvironments: true);
            var (branchById, branchOrder) = Index(branchTable, branchTable.Rows, identity, "branch document");
            var (databaseById, databaseOrder) = Index(branchTable, databaseTable?.Rows ?? new(), identity, "database");
            var (baseById, baseOrder) = Index(branchTable, baseTable?.Rows ?? new(), identity, "base document");
            yield return new TableSides
            {
                Table = table,
                BranchTable = branchTable,
                DatabaseTable = databaseTable,
                BaseTable = baseTable,
                Identity = identity,
                // The columns whose differences are those of environments, not changes.
                Environment = ChangesetRowIdentity.EnvironmentColumns(template, table, branchTable),
                Base = baseById,
                Branch = branchById,
                Database = databaseById,
                BranchOrder = branchOrder,
                BaseOrder = baseOrder,
                DatabaseOrder = databaseOrder,
            };
        }
    }

    private static (Dictionary<string, JsonObject>, List<string>)
        Index(DataDocumentTable table, List<JsonObject> rows, IReadOnlyList<string> identity, string side)
    {
        Dictionary<string, JsonObject> byId = new(StringComparer.Ordinal);
        List<string> order = [];
        foreach (var row in rows)
        {
            var key = ChangesetRowIdentity.Of(row, identity);
            if (!byId.TryAdd(key, row))
            {
                // The key's part separators are shown as spaces.
                throw new System.InvalidOperationException(
                    $"The {side} has two rows in table '{table.Name}' with the same {string.Join(", ", identity)}: {key.Replace('\u001F', ' ')}");
            }

            order.Add(key);
        }

        return (byId, order);
    }

    /// <summary>
    /// The keys of <paramref name="final"/> in the database's order, each key the database does
    /// not hold placed after the key that precedes it in <paramref name="branchOrder"/>.
    /// </summary>
    private static List<string> Order(List<string> databaseOrder, List<string> branchOrder, Dictionary<string, JsonObject> final)
    {
        // Example: database order A C, branch order A B C D, with all four keys in final. B has no
        // node, so it goes after A. D goes after C. The result is A B C D. A key the database
        // lacks that comes first in the branch order goes to the front. Every key of branchOrder
        // must be in final, because Build indexes final by each key returned. Build passes the
        // order of the side it started final from, which keeps this true.
        var order = new LinkedList<string>(databaseOrder.Where(final.ContainsKey));
        var nodes = new Dictionary<string, LinkedListNode<string>>(StringComparer.Ordinal);
        for (var node = order.First; node is not null; node = node.Next)
        {
            nodes[node.Value] = node;
        }

        LinkedListNode<string>? previous = null;
        // Keys only in final come after the branch order is exhausted, so they follow its last
        // key.
        foreach (var key in branchOrder.Concat(final.Keys).Distinct(StringComparer.Ordinal))
        {
            if (!nodes.TryGetValue(key, out var node))
            {
                node = previous is null ? order.AddFirst(key) : order.AddAfter(previous, key);
                nodes[key] = node;
            }

            previous = node;
        }

        return order.ToList();
    }

    /// <summary>
    /// Refusals for ticked rows whose parent row the output does not hold, and for ticked
    /// removals that leave rows of a child table in the output still naming the removed row.
    /// A ticked row whose table the template no longer declares is skipped.
    /// </summary>
    private static IEnumerable<string> MissingRelatives(DataTemplate template, DatabaseVendor vendor, DataDocument result, IReadOnlyCollection<PulledRow> ticked)
    {
        // Both caches live for one call and are shared by every ticked row.
        Dictionary<(int, string), HashSet<string>> parentsBy = [];
        Dictionary<(int, JoinTable), Dictionary<string, (IReadOnlyList<string> Values, int Rows)>> childrenBy = [];
        foreach (var row in ticked)
        {
            var table = template.Tables.FirstOrDefault(t => t.Id == row.TableId);
            if (table is null)
            {
                continue;
            }

            // Any row that stays in the output, whether inserted or updated, needs its parents.
            // Only removals are checked for children.
            if (row.After is { } onFile)
            {
                foreach (var join in table.JoinTables)
                {
                    if (template.Tables.FirstOrDefault(t => t.Id == join.ReferenceId) is not { } parent)
                    {
                        continue;
                    }

                    if (ParentMatch(template, vendor, table, parent, join, onFile) is not { } match)
                    {
                        continue;
                    }

                    if (result.Tables.FirstOrDefault(t => t.Id == parent.Id) is { } parentRows && ParentIn(parentRows, match, ref parentsBy))
                    {
                        continue;
                    }

                    yield return $"{row.TableName} {row.KeyText}: its {parent.TableName} row ({match.Text}) would not be in the " +
                        "workspace file, so this row cannot be kept without it; tick the parent row too";
                }
            }

            if (row.Kind != DataDocumentChangeKind.Delete || row.Before is not { } gone)
            {
                continue;
            }

            foreach (var childTable in template.Tables.Where(t => t.JoinTables.Any(j => j.ReferenceId == table.Id)))
            {
                if (result.Tables.FirstOrDefault(t => t.Id == childTable.Id) is not { } childRows)
                {
                    continue;
                }

                foreach (var join in childTable.JoinTables.Where(j => j.ReferenceId == table.Id))
                {
                    var remaining = ChildrenOf(template, vendor, childTable, childRows, table, join, gone, ref childrenBy);
                    if (remaining <= 0)
                    {
                        continue;
                    }

                    yield return $"{row.TableName} {row.KeyText}: removing it leaves {remaining} of its {childTable.TableName} " +
                        "row(s) in the workspace file without it; remove those rows too";
                }
            }
        }
    }

    /// <summary>
    /// The parent key a child row names through a join, or null where the row lacks a join
    /// column, a join column has no name, or every value found is null.
    /// <para>A transient parent key is named by the parent's alternative-key columns, which the
    /// child row carries under the parent's alias.</para>
    /// </summary>
    private static ParentKey? ParentMatch(DataTemplate template, DatabaseVendor vendor, Table child, Table parent, JoinTable join, JsonObject childRow)
    {
        List<(string Column, JsonNode? Value)> values = [];
        foreach (var joinColumn in join.JoinColumns)
        {
            // A transient parent column is matched by the parent's alternative-key columns,
            // carried by the child under the parent's alias. For example, alias P and column Code
            // give P_Code. If one is missing, nothing is checked.
            if (parent.Columns.FirstOrDefault(c => string.Equals(c.Name, joinColumn.ReferenceColumn, StringComparison.OrdinalIgnoreCase)) is { } column && ChangesetRowIdentity.IsTransient(column))
            {
                var alias = ChangesetRowIdentity.ParentAlias(template, parent, vendor);
                foreach (var declared in parent.Columns.Where(c => c.AlternativeKey))
                {
                    if (!childRow.TryGetPropertyValue(alias + '_' + declared.Name, out var value))
                    {
                        return null;
                    }

                    values.Add((declared.Name ?? string.Empty, value));
                }

                continue;
            }

            if (joinColumn.Column is not { Length: > 0 } name || joinColumn.ReferenceColumn is not { Length: > 0 } reference)
            {
                // A join column missing either of its names cannot be matched.
                return null;
            }

            if (!childRow.TryGetPropertyValue(name, out var childValue))
            {
                return null;
            }

            values.Add((reference, childValue));
        }

        // A row whose join values are all null names no parent, so it is not checked.
        return values.Count > 0 && !values.All(v => v.Value is null) ? new(values) : null;
    }

    /// <summary>
    /// Whether the output's rows of the parent table hold the parent key, each table's keys
    /// being cached per set of key columns.
    /// </summary>
    private static bool ParentIn(DataDocumentTable parentRows, ParentKey match, ref Dictionary<(int, string), HashSet<string>> parentsBy)
    {
        var columns = match.Values.Select(v => v.Column).ToArray();
        // Parent keys are cached per table and column set. A parent row lacking any of the columns
        // is not indexed.
        var key = (parentRows.Id, string.Join('\x1F', columns));
        if (!parentsBy.TryGetValue(key, out var keyed))
        {
            keyed = new(StringComparer.Ordinal);
            foreach (var row in parentRows.Rows)
            {
                if (RelativeKey(row, columns) is { } value)
                {
                    keyed.Add(value);
                }
            }

            parentsBy.Add(key, keyed);
        }

        return keyed.Contains(match.Key);
    }

    /// <summary>
    /// How many rows of <paramref name="childTable"/> in the output name the deleted row through
    /// <paramref name="join"/>. The child rows are counted once per table and join, by the
    /// parent key each names.
    /// </summary>
    private static int ChildrenOf(DataTemplate template, DatabaseVendor vendor, Table childTable, DataDocumentTable childRows, Table parent, JoinTable join, JsonObject deleted, ref Dictionary<(int, JoinTable), Dictionary<string, (IReadOnlyList<string> Values, int Rows)>> childrenBy)
    {
        if (!childrenBy.TryGetValue((childTable.Id, join), out var byParent))
        {
            byParent = new(StringComparer.Ordinal);
            foreach (var row in childRows.Rows)
            {
                if (ParentMatch(template, vendor, childTable, parent, join, row) is not { } match)
                {
                    continue;
                }

                // Column names and the key are kept apart by a separator, so matches on different
                // column sets never collide.
                var key = string.Join('\x1F', match.Values.Select(v => v.Column)) + "\u001E" + match.Key;
                byParent[key] = byParent.TryGetValue(key, out var counted) ? (counted.Values, counted.Rows + 1) : ([.. match.Values.Select(v => v.Column)], 1);
            }

            childrenBy.Add((childTable.Id, join), byParent);
        }

        var remaining = 0;
        // The deleted row is keyed once for each column set its children use. If it lacks one of
        // those columns, those children are not counted.
        foreach (var columns in byParent.Values.Select(c => c.Values).DistinctBy(c => string.Join('\x1F', c)))
        {
            if (RelativeKey(deleted, columns) is { } value
                && byParent.TryGetValue(string.Join('\x1F', columns) + "\u001E" + value, out var named))
            {
                remaining += named.Rows;
            }
        }

        return remaining;
    }

    /// <summary>
    /// Why the template refuses a change of this kind to <paramref name="table"/>, or null.
    /// </summary>
    private static string? Refusal(DataTemplate template, Table table, DataDocumentChangeKind kind)
    {
        // The table's own delete setting overrides the template's only where it is specified.
        // Insert and update are set per table only.
        var delete = table.DeleteEnabledSpecified ? table.DeleteEnabled : template.DeleteEnabled;
        return kind switch
        {
            DataDocumentChangeKind.Insert when !table.InsertEnabled => $"the template does not insert into {table.TableName}",
            DataDocumentChangeKind.Update when !table.UpdateEnabled => $"the template does not update {table.TableName}",
            DataDocumentChangeKind.Delete when !delete => $"the template does not delete from {table.TableName}",
            _ => null,
        };
    }

    /// <summary>
    /// The refusal for an update whose every changed column is one the template never
    /// updates, so that deploying it would change nothing.
    /// </summary>
    private static string? NeverUpdated(Table table, IReadOnlyList<string> changedColumns, IReadOnlySet<string> uncompared)
        => changedColumns.Count > 0 && changedColumns.All(uncompared.Contains)
            ? $"the template never updates {string.Join(", ", changedColumns)} in {table.TableName}, so deploying it would change nothing"
            : null;

    private static IReadOnlyList<string> ChangedColumns(JsonObject before, JsonObject after, IReadOnlySet<string> environment)
    {
        List<string> changed = [];
        changed.AddRange(before.Select(p => p.Key).Union(after.Select(p => p.Key), StringComparer.Ordinal)
            .Where(column => !environment.Contains(column) && !ChangesetRowIdentity.ReplacedOnBoth(environment, column, before, after))
            .Where(column =>
            {
                // An absent property and a JSON null both read as null, so they count as equal.
                before.TryGetPropertyValue(column, out var a);
                after.TryGetPropertyValue(column, out var b);
                return !JsonNode.DeepEquals(a, b);
            }));
        return changed;
    }

    private static string? RelativeKey(JsonObject row, System.Collections.Generic.IReadOnlyList<string> columns)
    {
        var parts = new string[columns.Count];
        for (var i = 0; i < columns.Count; i++)
        {
            if (!row.TryGetPropertyValue(columns[i], out var value))
            {
                return null;
            }

            parts[i] = RelativeValue(value);
        }

        return string.Join('\x1F', parts);
    }

    /// <summary>
    /// A key value as text: a number by its decimal value in the invariant culture, so that two
    /// spellings of the same number agree; anything else as its JSON; a missing value as "null".
    /// </summary>
    private static string RelativeValue(JsonNode? value)
        => value is JsonValue number && number.GetValueKind() == JsonValueKind.Number && number.TryGetValue<decimal>(out var exact)
            ? exact.ToString("0.############################", CultureInfo.InvariantCulture)
            : value?.ToJsonString() ?? "null";

    /// <summary>
    /// This is for display only: matching uses RelativeValue.
    /// </summary>
    private static string Text(JsonObject row, string column)
        => row.TryGetPropertyValue(column, out var value) && value is not null ? value.ToString() : "null";

    /// <summary>
    /// Column names are compared in order and case-sensitively. A null column list counts as empty.
    /// </summary>
    private static bool SameColumns(DataDocumentTable a, DataDocumentTable b)
        => (a.Columns?.Keys ?? Enumerable.Empty<string>()).SequenceEqual(b.Columns?.Keys ?? Enumerable.Empty<string>(), StringComparer.Ordinal);

    /// <summary>
    /// The vendor both documents were captured from; documents of different vendors, or one
    /// that records no known vendor, are refused.
    /// </summary>
    private static DatabaseVendor VendorOf(DataDocument branchDocument, DataDocument databaseDocument)
    {
        // Two documents that both record no vendor pass this check but then fail the parse below.
        if (!string.Equals(branchDocument.SourceVendor, databaseDocument.SourceVendor, System.StringComparison.OrdinalIgnoreCase))
        {
            throw new System.InvalidOperationException(
                "The branch's document was captured from " + branchDocument.SourceVendor + " and the database is " + databaseDocument.SourceVendor);
        }

        return System.Enum.TryParse<DatabaseVendor>(branchDocument.SourceVendor, ignoreCase: true, out var vendor)
            ? vendor
            : throw new System.InvalidOperationException(
                $"'{branchDocument.Category}/{branchDocument.Name}' does not record the vendor it was captured from");
    }

    /// <summary>
    /// Variables gets its own dictionary. Every other member is assigned as it is.
    /// </summary>
    private static DataDocument CopyHeader(DataDocument document) => new()
    {
        FormatVersion = document.FormatVersion,
        Operation = document.Operation,
        Template = document.Template,
        TemplateVersion = document.TemplateVersion,
        StructuralFingerprint = document.StructuralFingerprint,
        TemplateScript = document.TemplateScript,
        Category = document.Category,
        Name = document.Name,
        FileName = document.FileName,
        SourceVendor = document.SourceVendor,
        LicensedTo = document.LicensedTo,
        TargetDatabaseExpression = document.TargetDatabaseExpression,
        DatabaseContextName = document.DatabaseContextName,
        Variables = new Dictionary<string, string>(document.Variables),
        LookupSchemas = document.LookupSchemas,
    };

    /// <summary>
    /// The rows a workspace pull offers, those of them the workspace changed earlier, and the
    /// two documents shown side by side.
    /// </summary>
    public sealed record WorkspacePull(IReadOnlyList<PulledRow> Offered, IReadOnlySet<PulledRow> Earlier, DataDocument? Left, DataDocument Right);

    /// <summary>
    /// Keys lists database rows first, then branch-only rows, then rows only the base holds.
    /// </summary>
    private sealed class TableSides
    {
        /// <summary>The columns whose differences are those of environments, not changes.</summary>
        public required IReadOnlySet<string> Environment { get; init; }
        public required Table Table { get; init; }
        public required DataDocumentTable BranchTable { get; init; }
        public DataDocumentTable? DatabaseTable { get; init; }
        public DataDocumentTable? BaseTable { get; init; }
        public required IReadOnlyList<string> Identity { get; init; }
        public required Dictionary<string, JsonObject> Base { get; init; }
        public required Dictionary<string, JsonObject> Branch { get; init; }
        public required Dictionary<string, JsonObject> Database { get; init; }
        public required List<string> BranchOrder { get; init; }
        public required List<string> BaseOrder { get; init; }
        public required List<string> DatabaseOrder { get; init; }

        /// <summary>The keys of all three sides: the database's order, then the branch's, then the base's.</summary>
        public IEnumerable<string> Keys => DatabaseOrder.Concat(BranchOrder).Concat(Base.Keys).Distinct(StringComparer.Ordinal);
    }

    /// <summary>
    /// A parent row's key values, one for each column the join matches on.
    /// </summary>
    private sealed record ParentKey(IReadOnlyList<(string Column, JsonNode? Value)> Values)
    {
        public string Text => string.Join(", ", Values.Select(v => $"{v.Column} = {v.Value?.ToJsonString() ?? "null"}"));
        /// <summary>
        /// Numbers are compared by decimal value, so 1, 1.0 and 1.50 against 1.5 agree. A number
        /// outside decimal's range is compared by its JSON text.
        /// </summary>
        public string Key => string.Join('\x1F', Values.Select(v => RelativeValue(v.Value)));
    }
}
