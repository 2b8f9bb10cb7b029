using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using EldeTia.Common;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Templates.Model;
using Relationship = EldeTia.Templates.Model.Relationship;

namespace EldeTia.Database.Helper;

/// <summary>
/// Measures a changeset against one target's own copy of the data, read-only: how many of
/// its rows the target disagrees with, which of them are changes it already holds, and a
/// single file of the rows to send, the remainder to set back, and a report.
/// <para>
/// A row whose delete would reach further than its own table -- one held by a table whose
/// foreign key declares a cascading delete and whose rows join to the deleted one -- is
/// named here as well, as a conflict the caller decides on.
/// </para>
/// </summary>
/// <remarks>
/// When <c>asTheTargetCompares</c> is set, the target is not PostgreSQL and the template's
/// <see cref="DataTemplate.ExactComparison"/> is off, text cells are matched without regard
/// to case.
/// </remarks>
public static class ChangesetTargetCheck
{
    /// <summary>
    /// Works out the rows of <paramref name="changeset"/> for a target whose own copy of
    /// the data is <paramref name="current"/>: the verdict on each, the
    /// <see cref="ChangesetTargetState.WorkItem"/> they came from, the report -- a
    /// header saying how many are to be applied, already applied, and conflicted, and then
    /// one line per change -- and the two files, <see cref="ChangesetTargetState.ChangesetSide"/>
    /// and <see cref="ChangesetTargetState.TargetSide"/>, the latter of which is what the
    /// target still holds.
    /// </summary>
    /// <param name="template">
    /// The template the changeset was synthesized against, which decides whether a data
    /// comparison is made exactly and which environment columns it leaves out.
    /// </param>
    /// <param name="asTheTargetCompares">
    /// <see langword="true"/> when rows are to be matched the way the target's own
    /// comparison would match them.
    /// </param>
    /// <exception cref="InvalidOperationException">
    /// When <paramref name="changeset"/> is not a synthesized changeset.
    /// </exception>
    public static ChangesetTargetState Check(
        DataTemplate template,
        DataDocument changeset,
        DataDocument current,
        DatabaseVendor vendor,
        bool asTheTargetCompares = false)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(changeset);
        ArgumentNullException.ThrowIfNull(current);
        if (changeset.Operation != DataDocumentOperation.Changeset)
            throw new InvalidOperationException(
                $"'{changeset.Category}/{changeset.Name}' is not a changeset");

        var states = new List<ChangesetRowState>();
        var cascades = new CascadeIndex(template, changeset, current, vendor);

        // Text is matched without regard to case when the target's own comparison would do
        // so: not on PostgreSQL and not on a template that compares exactly.
        var ignoreCase =
            asTheTargetCompares
            && (vendor is DatabaseVendor.Microsoft or DatabaseVendor.Oracle)
            && !template.ExactComparison;

        foreach (var changes in changeset.Tables)
        {
            // A table with no changes contributes no rows and is not checked against the template.
            if (changes.Changes == null || changes.Changes.Count == 0) continue;

            var table = ChangesetRowIdentity.FindTable(template, changes);
            if (table == null)
            {
                // The changes name a table the template does not have: neither applied
                // nor applying them is known to do right.
                states.AddRange(changes.Changes.Select(change => new ChangesetRowState(
                    changes.Id,
                    Label(changes),
                    "(a table the template does not declare)",
                    change.Kind,
                    ChangesetRowVerdict.Conflict,
                    change.After,
                    null,
                    change.Before)));
                continue;
            }

            // When the target holds no such table, the index is empty. Every insert then reads as
            // Apply, every delete as Applied, and every update as Conflict.
            var targetTable = current.Tables.FirstOrDefault(t => t.Id == changes.Id);
            var identity = ChangesetRowIdentity.Columns(template, changes, vendor, true);
            var environment = Uncompared(template, table, changes);
            var (rowsByKey, ambiguous) = Index(targetTable, identity);

            foreach (var change in changes.Changes)
            {
                var wantedRow = change.Before;
                var wantedAfter = change.After;
                // Inserts and updates are matched by their after image, and a delete by its before
                // image. A change with neither image yields no row state at all.
                var rowToMatch = wantedAfter ?? wantedRow;
                if (rowToMatch == null) continue;

                var key = ChangesetRowIdentity.Of(rowToMatch, identity);
                var inTarget = rowsByKey.GetValueOrDefault(key);
                var kind = change.Kind;

                // Ambiguity is checked before the verdict, so a key held twice in the target is
                // never reported as Apply or Applied, whatever the rows contain.
                var verdict =
                    ambiguous.Contains(key)
                        ? ChangesetRowVerdict.Conflict
                        : Verdict(kind, wantedRow, wantedAfter, inTarget, environment, ignoreCase);

                states.Add(new ChangesetRowState(
                    changes.Id, Label(changes), key, kind, verdict, wantedAfter, inTarget, wantedRow));

                // A row the changeset deletes and the target still holds takes with it any
                // the cascade reaches, which the changeset names nowhere.
                if (kind == DataDocumentChangeKind.Delete
                    && verdict == ChangesetRowVerdict.Apply
                    && inTarget != null)
                {
                    states.AddRange(cascades.RowsTakenWith(table, inTarget));
                }
            }
        }

        // The report and both files are built from the same list of states, so their counts and
        // rows agree.
        return new ChangesetTargetState
        {
            Rows = states,
            WorkItem = changeset.Changeset?.WorkItem,
            Report = Report(changeset, states),
            ChangesetSide = Side(changeset, states, wanted: true),
            TargetSide = Side(changeset, states, wanted: false),
        };
    }

    /// <summary>
    /// The columns of <paramref name="table"/> a comparison does not compare -- the
    /// environment columns <paramref name="template"/> leaves out, and every column that is
    /// excluded from an update or does not trigger one.
    /// </summary>
    internal static IReadOnlySet<string> Uncompared(
        DataTemplate template, Table table, DataDocumentTable? changes = null)
    {
        // The cast requires EnvironmentColumns to hand back a HashSet, otherwise it throws
        // InvalidCastException. The columns added below go into that same set.
        var environment = (HashSet<string>)ChangesetRowIdentity.EnvironmentColumns(
            template, table, changes);

        // Columns with no name are skipped, so the set never holds an empty or null name.
        foreach (var column in table.Columns.Where(c => c.UpdateExclude || !c.UpdateTrigger))
            if (!string.IsNullOrEmpty(column.Name)) environment.Add(column.Name);

        return environment;
    }

    private static ChangesetRowVerdict Verdict(
        DataDocumentChangeKind kind,
        JsonObject? before,
        JsonObject? after,
        JsonObject? inTarget,
        IReadOnlySet<string> environment,
        bool ignoreCase)
    {
        switch (kind)
        {
            case DataDocumentChangeKind.Insert:
                // Absent is the change to make; present as the wanted row, already made.
                return inTarget is null
                    ? ChangesetRowVerdict.Apply
                    : ChangesetRowIdentity.SameRow(inTarget, after, environment, ignoreCase)
                        ? ChangesetRowVerdict.Applied
                        : ChangesetRowVerdict.Conflict;

            case DataDocumentChangeKind.Delete:
                // Absent is the change already made.
                return inTarget is null
                    ? ChangesetRowVerdict.Applied
                    : ChangesetRowIdentity.SameRow(inTarget, before, environment, ignoreCase)
                        ? ChangesetRowVerdict.Apply
                        : ChangesetRowVerdict.Conflict;
        }

        // An update is judged against the row it is supposed to become: with it the change
        // was already made, and without it is a change.
        if (inTarget is null) return ChangesetRowVerdict.Conflict;
        // The after image is tested first. When before and after agree in every compared column,
        // the change counts as Applied, not Apply.
        if (ChangesetRowIdentity.SameRow(inTarget, after, environment, ignoreCase))
            return ChangesetRowVerdict.Applied;

        // The target holds the row as the changeset found it, and is owed the same change.
        return ChangesetRowIdentity.SameRow(inTarget, before, environment, ignoreCase)
            ? ChangesetRowVerdict.Apply
            : ChangesetRowVerdict.Conflict;
    }

    /// <summary>
    /// Whether deleting a row of <paramref name="parent"/> cascades to <paramref name="child"/>.
    /// A declared cascade flag decides; without one, a template before version 2 cascades
    /// unless the target is PostgreSQL. The child must join to the parent by a reference
    /// that is not a many-to-many one.
    /// </summary>
    private static bool Cascades(
        DataTemplate template, Table child, Table parent, DatabaseVendor vendor)
    {
        // Only a table with a higher id than the parent is treated as a child. This also keeps a
        // table from cascading into itself, so a self-referencing key never adds rows here.
        if (child.Id <= parent.Id) return false;

        // A child's own DeleteEnabled overrides the template's only when it is marked as
        // specified. A child that cannot be deleted from is never reported as cascaded.
        var enabled = child.DeleteEnabledSpecified ? child.DeleteEnabled : template.DeleteEnabled;
        if (!enabled) return false;

        // An explicit DeleteCascade value decides. Only when it is null does the older default
        // apply: a template below version 2 on any vendor other than PostgreSQL cascades.
        if (!((child.DeleteCascade ?? false)
              || ((vendor is DatabaseVendor.Microsoft or DatabaseVendor.Oracle)
                  && template.Version < 2
                  && child.DeleteCascade is null)))
            return false;

        return child.JoinTables.Any(
            j => j.ReferenceId == parent.Id);
    }

    private static (Dictionary<string, JsonObject> ByKey, HashSet<string> Ambiguous) Index(
        DataDocumentTable? table, IReadOnlyList<string> identity)
    {
        var byKey = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var ambiguous = new HashSet<string>(StringComparer.Ordinal);

        foreach (var row in table?.Rows ?? [])
        {
            var key = ChangesetRowIdentity.Of(row, identity);
            // A key that more than one target row shares is recorded as ambiguous. byKey keeps the
            // first such row, but the verdict for that key is then always Conflict.
            if (!byKey.TryAdd(key, row)) ambiguous.Add(key);
        }

        return (byKey, ambiguous);
    }

    /// <summary>
    /// The label the report refers to a table by: the schema-qualified name when it has
    /// one, so that two identically named tables do not look like one.
    /// </summary>
    private static string Label(DataDocumentTable changes) =>
        string.IsNullOrEmpty(changes.Schema) ? changes.Name : changes.Schema + "." + changes.Name;

    private static string Heading(DataDocument changeset, IReadOnlyList<ChangesetRowState> rows)
    {
        var apply = rows.Count(r => r.Verdict == ChangesetRowVerdict.Apply);
        var applied = rows.Count(r => r.Verdict == ChangesetRowVerdict.Applied);
        var conflicts = rows.Count(r => r.Verdict == ChangesetRowVerdict.Conflict);

        return $"-- Changeset {changeset.Changeset?.WorkItem} : {changeset.Category}/{changeset.Name}"
               + $"{Environment.NewLine}"
               + $"-- {apply} row(s) would change, {applied} already applied, {conflicts} conflict(s)";
    }

    private static string Report(DataDocument changeset, IReadOnlyList<ChangesetRowState> rows)
    {
        var report = new System.Text.StringBuilder(Heading(changeset, rows))
            .AppendLine()
            .AppendLine();

        foreach (var row in rows)
        {
            // Each verdict label is padded to 13 characters so the kind column lines up.
            report.Append(row.Verdict switch
                {
                    ChangesetRowVerdict.Apply => "would change ",
                    ChangesetRowVerdict.Applied => "applied      ",
                    _ => "CONFLICT     ",
                })
                .Append(row.Kind.ToString().ToLowerInvariant().PadRight(7))
                .Append(row.Table)
                .Append("  ")
                .AppendLine(row.Key.Replace('\u001F', ' '));
        }

        return report.ToString();
    }

    /// <summary>
    /// One of the two files -- the rows to send, or those the target holds to set back.
    /// </summary>
    private static string Side(
        DataDocument changeset, IReadOnlyList<ChangesetRowState> rows, bool wanted)
    {
        // A copy of the changeset, which itself is not altered.
        var document = DataDocumentSerializer.Deserialize(DataDocumentSerializer.Serialize(changeset));
        // Every table of the copy is rewritten. A table with no row states ends up with an empty
        // change list rather than its original changes.
        foreach (var table in document.Tables)
            table.Changes = rows.Where(r => r.TableId == table.Id)
                .Select(row =>
                    !wanted
                        ? row.Cascade
                            // The set-back under a cascade names what the target holds.
                            ? new DataDocumentChange { Before = row.InTarget, After = row.InTarget }
                            : new DataDocumentChange { Before = row.Before, After = row.InTarget }
                        : row.Cascade
                            // The copy that carries a deletion takes the whole row with it
                            // and needs no after.
                            ? new DataDocumentChange { Before = row.InTarget }
                            : new DataDocumentChange { Before = row.Before, After = row.Wanted })
                .ToList();

        // The shared form is tried first. Only an InvalidOperationException falls back to the
        // plain form, and any other exception propagates.
        try
        {
            return DataDocumentSerializer.SerializeShared(document).Document;
        }
        catch (InvalidOperationException)
        {
            // Without a shared form the file ships in the plain one.
            return DataDocumentSerializer.Serialize(document);
        }
    }

    /// <summary>
    /// Which rows the target holds along the child end of each declared foreign key, by the
    /// identity the child table is matched on, and which of them the changeset deletes itself.
    /// </summary>
    private sealed class CascadeIndex(
        DataTemplate template, DataDocument changeset, DataDocument current, DatabaseVendor vendor)
    {
        private readonly Dictionary<int, (
                DataDocumentTable Rows, IReadOnlyList<string> Identity, HashSet<string> Deleted)?>
            _children = new();

        private readonly Dictionary<(int Child, JoinTable Join), Dictionary<string, List<JsonObject>>>
            _byJoin = new();

        /// <summary>
        /// What deleting <paramref name="parentInTarget"/> takes with it, stated as rows
        /// the target holds that the changeset does not name.
        /// </summary>
        public IEnumerable<ChangesetRowState> RowsTakenWith(Table parentTable, JsonObject parentInTarget)
        {
            foreach (var childTable in template.Tables.Where(
                         t => Cascades(template, t, parentTable, vendor)))
            {
                var child = Child(childTable);
                // A null entry means the target holds no copy of the child table, so nothing can
                // be taken with the parent there.
                if (child is not (var rows, var identity, var deleted)) continue;

                // One row may hold the parent through more than one of the declared keys,
                // and is taken once.
                var seen = new HashSet<JsonObject>(ReferenceEqualityComparer.Instance);

                // Every join to the parent is followed here, including many-to-many ones. The
                // Cascades check above only requires that one qualifying join exists.
                foreach (var join in childTable.JoinTables.Where(j => j.ReferenceId == parentTable.Id))
                {
                    var key = JoinKey(join, parentInTarget, parent: true);
                    if (key is null) continue;

                    foreach (var byTheCascade in ByJoin(childTable, rows, join).GetValueOrDefault(key) ?? [])
                    {
                        if (!seen.Add(byTheCascade)) continue;

                        var childKey = ChangesetRowIdentity.Of(byTheCascade, identity);

                        // One the changeset deletes as well is already said.
                        if (deleted.Contains(childKey)) continue;

                        yield return new ChangesetRowState(
                            childTable.Id, Label(rows), childKey,
                            DataDocumentChangeKind.Delete, ChangesetRowVerdict.Conflict,
                            null, byTheCascade, null, true);
                    }
                }
            }
        }

        /// <summary>
        /// A child table's rows in the target, the columns a row of it is matched by, and
        /// the identities the changeset is deleting -- or nothing when the target holds no
        /// such table; remembered either way.
        /// </summary>
        private (DataDocumentTable Rows, IReadOnlyList<string> Identity, HashSet<string> Deleted)?
            Child(Table childTable)
        {
            // A null result is cached as well, so a missing child table is looked up in the target
            // only once.
            if (_children.TryGetValue(childTable.Id, out var known)) return known;

            (DataDocumentTable, IReadOnlyList<string>, HashSet<string>)? child = null;

            var rows = current.Tables.FirstOrDefault(t => t.Id == childTable.Id);
            if (rows is not null)
            {
                var identity = ChangesetRowIdentity.Columns(template, rows, vendor, true);

                // The changeset's own deletions of these rows.
                var changes = changeset.Tables.FirstOrDefault(t => t.Id == childTable.Id)
                              ?.Changes ?? [];

                var deleted = changes
                    .Where(c => c.Kind == DataDocumentChangeKind.Delete)
                    .Select(c => c.Before)
                    .OfType<JsonObject>()
                    .Select(before => ChangesetRowIdentity.Of(before, identity))
                    .ToHashSet(StringComparer.Ordinal);

                child = (rows, identity, deleted);
            }

            return _children[childTable.Id] = child;
        }

        private Dictionary<string, List<JsonObject>> ByJoin(
            Table childTable, DataDocumentTable rows, JoinTable join)
        {
            if (_byJoin.TryGetValue((childTable.Id, join), out var known)) return known;

            var index = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal);

            foreach (var row in rows.Rows)
            {
                var key = JoinKey(join, row, parent: false);
                if (key is null) continue;

                if (!index.TryGetValue(key, out var bucket))
                    index.Add(key, bucket = []);

                bucket.Add(row);
            }

            // Each index is built once per child table and join, then reused for every deleted
            // parent that reaches it.
            return _byJoin[(childTable.Id, join)] = index;
        }

        /// <summary>
        /// The key one side of a join matches rows by, in the columns the join says, or
        /// <c>null</c> when a cell is absent or <c>null</c> -- a join on that side matches
        /// nothing.
        /// </summary>
        private static string? JoinKey(JoinTable join, JsonObject row, bool parent)
        {
            var parts = new List<string>();

            foreach (var pair in join.JoinColumns)
            {
                row.TryGetPropertyValue((parent ? pair.ReferenceColumn : pair.Column) ?? string.Empty, out var cell);
                // A missing cell and a JSON null both give a null key. A row with any null join
                // column therefore neither reaches nor is reached by a parent.
                if (cell is null) return null;
                // Raw JSON text is used, so a number 1 and a string "1" give different keys and do
                // not join.
                parts.Add(cell.ToJsonString());
            }

            // Parts are joined with the U+001F unit separator. For example, columns holding 7 and
            // "ab" give 7, the separator, then "ab" with its quotes.
            return string.Join('\u001F', parts);
        }
    }
}
