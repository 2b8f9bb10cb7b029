using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json;

using EldeTia.Common;
using EldeTia.Database.Model;
using EldeTia.Database.Utils;

using EldeTia.Templates.Model;

namespace EldeTia.Database.Helper;

/// <summary>
/// Decides what identifies a row of a table across environments. Identity is
/// not always the primary key: a key generated or looked up at deploy time
/// takes a different value in every environment. The alternate key, or the
/// columns standing in for such a key, identifies the row; the primary key
/// stays the identity only where nothing else applies.
/// </summary>
public static partial class ChangesetRowIdentity
{
    /// <summary>
    /// The key changes in <paramref name="changeset" /> that change nothing
    /// but case or trailing blanks: a deleted row and an inserted row whose
    /// identities agree once every identity column is folded, but differ as
    /// the vendor compares them. Each is described by the table name and the
    /// identity before and after.
    /// </summary>
    public static IReadOnlyList<string> CaseOnlyKeyChanges(
        EldeTia.Templates.Model.DataTemplate template,
        EldeTia.Database.Model.DataDocument changeset,
        DatabaseVendor                        vendor)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(changeset);

        List<string> list = [];

        foreach (EldeTia.Database.Model.DataDocumentTable table in changeset.Tables)
        {
            List<EldeTia.Database.Model.DataDocumentChange> changes = table.Changes   ?? [];

            if (changes.Count == 0)
                continue;

            // Tables the template does not declare are skipped here, before Columns would throw
            // for them.
            if (FindTable(template, table) == null)
                continue;

            IReadOnlyList<string> columns;

            // A table whose rows cannot be identified is skipped rather than failing the whole
            // report.
            try
            {
                columns = Columns(template, table, vendor);
            }
            catch (InvalidOperationException)
            {
                continue;
            }

            // Every identity column is folded here, whatever the vendor would do, so a deleted and
            // an inserted row pair up when their identities differ only in case or trailing
            // blanks. Whether the change is real is then judged by the unfolded comparison.
            IdentityColumns identity = IdentityColumns.AllFolded(columns, TrimsTrailingSpaces(vendor));

            // Ordinal keys are enough because the identity strings are already folded; folding
            // again at lookup would add nothing.
            Dictionary<string, JsonObject> deleted = new(StringComparer.Ordinal);

            foreach (EldeTia.Database.Model.DataDocumentChange change in changes)
            {
                if (change == null)
                    continue;

                if (change.Kind != EldeTia.Database.Model.DataDocumentChangeKind.Delete)
                    continue;

                JsonObject? before = change.Before;
                if (before == null)
                    continue;

                // TryAdd keeps the first deleted row for an identity. A second delete with the
                // same folded identity is never paired with any insert.
                deleted.TryAdd(Of(before, identity), before);
            }

            foreach (EldeTia.Database.Model.DataDocumentChange change in changes)
            {
                if (change == null || change.Kind != EldeTia.Database.Model.DataDocumentChangeKind.Insert)
                    continue;

                JsonObject? after = change.After;

                if (after == null || !deleted.TryGetValue(Of(after, identity), out JsonObject? before))
                    continue;

                // These use the plain column list rather than the folded identity, so the values
                // are encoded as they stand and the strings differ exactly where case or trailing
                // blanks differ.
                string previous = Of(before, columns);
                string current  = Of(after, columns);

                // Equal raw encodings mean the delete and insert share an identity outright, so
                // there is no case-only key change to report.
                if (previous == current)
                    continue;

                list.Add($"{table.Name}: {Readable(previous)} to {Readable(current)}");
            }
        }

        return list;
    }

    /// <summary>
    /// An identity as a message shows it: its fields separated by commas and
    /// without the JSON quotes.
    /// </summary>
    private static string Readable(string identity)
        => identity.Replace('\u001F', ',')
                   .Replace("\"", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// The document columns a row of <paramref name="table" /> is identified
    /// by: the alternate key where the table is identified by it, otherwise
    /// the primary key, with each key column the environment supplies for
    /// itself replaced by its stand-ins. Each column records whether the
    /// vendor compares it case-blind.
    /// <para />
    /// Throws <see cref="InvalidOperationException" /> where the rows cannot
    /// be identified.
    /// </summary>
    public static IReadOnlyList<string> Columns(
        EldeTia.Templates.Model.DataTemplate template,
        EldeTia.Database.Model.DataDocumentTable table,
        DatabaseVendor vendor,
        bool comparesEnvironments = true)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(table);

        EldeTia.Templates.Model.Table? found = FindTable(template, table);

        if (found == null)
            throw new InvalidOperationException(
                $"Table '{table.Name}' (id {table.Id}) is not declared by template '{template.FileName ?? template.Name}'"
            );

        EldeTia.Templates.Model.Table templateTable = found;

        HashSet<string> documentColumns = new(table.Columns?.Keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        IReadOnlySet<string> environment = EnvironmentColumns(
            template, templateTable
        );

        List<string> primaryKeys = [.. PrimaryKeys(templateTable, table)];

        List<EldeTia.Templates.Model.Column> alternateKeys = [.. templateTable.Columns.Where(c => c.AlternativeKey)];

        if(IdentifiesByAlternateKey(template, templateTable, primaryKeys))
        {
            // Without a primary-key merge the alternate key is matched outright, so FoldsCase
            // treats its columns as case-blind unless they are marked case sensitive. With a merge
            // a column folds only when it is declared case-insensitive.
            bool matchedByMerge = templateTable.PrimaryKeyMerge;

            // A key that keeps its own value beside a lookup holds a different value in each
            // environment, so comparing environments on it is refused outright.
            if (comparesEnvironments)
                foreach (EldeTia.Templates.Model.Column key in alternateKeys)
                    RefuseLookedUpKey(
                        table, key
                    );

            // Every alternate key column must be present in the document; Require throws for the
            // first one missing and returns the spelling the document uses.
            List<string> usableKeys = [.. alternateKeys.Select(
                key => Require(
                    table, documentColumns, key.Name ?? ""
                )
            )];

            return new IdentityColumns(
                usableKeys,
                [.. alternateKeys.Select(key => FoldsCase(vendor, key, matchedByMerge))],
                TrimsTrailingSpaces(vendor)
            );
        }

        List<string> columns      = [];
        List<bool>   foldsCaseFor = [];

        foreach (string key in primaryKeys)
        {
            EldeTia.Templates.Model.Column? column = templateTable.Columns.FirstOrDefault(c => string.Equals(c.Name, key, StringComparison.OrdinalIgnoreCase));

            // A key column the environment does not supply for itself is usable as it stands.
            if (!environment.Contains(key))
            {
                if (comparesEnvironments && column != null)
                    RefuseLookedUpKey(
                        table, column
                    );

                columns.Add(Require(table, documentColumns, key));
                // Primary key columns are passed as matched by merge, so they fold only when
                // declared case-insensitive.
                foldsCaseFor.Add(FoldsCase(vendor, column, true));

                continue;
            }

            List<string> substitutes = StandIns(template, templateTable, key, column, vendor, documentColumns);

            // A key generated or resolved at deploy time has no value in the
            // source to carry across; it is only useful as an identity once a
            // lookup or an alternate key stands in for it.
            if (substitutes.Count == 0)
                throw new InvalidOperationException(
                    $"Rows of table '{table.Name}' cannot be identified: its key '{key}' is generated or resolved at " +
                    "deploy time, and the template declares no alternate key or lookup to identify it by"
                );

            foreach (string stand in substitutes)
            {
                columns.Add(Require(table, documentColumns, stand));
                foldsCaseFor.Add(FoldsCase(vendor, null, false));
            }
        }

        if (columns.Count == 0)
            throw new InvalidOperationException(
                $"Rows of table '{table.Name}' cannot be identified: it has neither an alternate key nor a primary key"
            );

        return new IdentityColumns(columns, foldsCaseFor, TrimsTrailingSpaces(vendor));
    }

    /// <summary>
    /// Only PostgreSQL keeps trailing blanks significant when comparing strings; on every other
    /// vendor, "ab " and "ab" compare equal.
    /// </summary>
    private static bool TrimsTrailingSpaces(DatabaseVendor vendor)
        => vendor is DatabaseVendor.Microsoft or DatabaseVendor.Oracle;

    /// <summary>
    /// Whether <paramref name="column" /> keeps a value of its own while also
    /// being looked up: it has lookups and is not transient. The lookup
    /// resolves against the target, so the same value can name a different
    /// row in each environment.
    /// </summary>
    internal static bool KeepsValueBesideLookup(EldeTia.Templates.Model.Column column)
        => column.Lookups.Count > 0 && !IsTransient(column);

    private static void RefuseLookedUpKey(EldeTia.Database.Model.DataDocumentTable table, EldeTia.Templates.Model.Column column)
    {
        if (!KeepsValueBesideLookup(column))
            return;

        throw new InvalidOperationException(
            $"Rows of table '{table.Name}' cannot be identified: its key '{column.Name}' keeps its own value beside a lookup, " +
            "so a looked-up row holds a different value in each environment"
        );
    }

    /// <summary>
    /// True where a row of <paramref name="templateTable" /> is identified by
    /// its alternate key. A table with no alternate key never is. Where a
    /// primary-key merge applies, the alternate key identifies the row only
    /// where the primary key is empty or includes a column the environment
    /// supplies for itself.
    /// </summary>
    public static bool IdentifiesByAlternateKey(EldeTia.Templates.Model.DataTemplate template, EldeTia.Templates.Model.Table templateTable, IReadOnlyCollection<string> primaryKeys)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(templateTable);
        ArgumentNullException.ThrowIfNull(primaryKeys);

        if (!templateTable.Columns.Any(c => c.AlternativeKey))
            return false;

        IReadOnlySet<string> environment = EnvironmentColumns(
            template, templateTable
        );

        // With a merge, an alternate key is used only when the primary key is empty or holds a
        // column the environment supplies. Otherwise the primary key is comparable across
        // environments and stays the identity.
        return !templateTable.PrimaryKeyMerge || (primaryKeys.Count == 0 || primaryKeys.Any(key => environment.Contains(key)));
    }

    /// <summary>
    /// True where the vendor compares a key column's values case-blind, so
    /// the identity folds them. PostgreSQL never does, and a column with a
    /// collation of its own never folds. Otherwise a column folds unless it
    /// is case sensitive, or, where its rows are matched by merge, only where
    /// it is declared case-insensitive.
    /// </summary>
    private static bool FoldsCase(DatabaseVendor vendor, EldeTia.Templates.Model.Column? column, bool matchedByMerge)
    {
        if (vendor is not (DatabaseVendor.Microsoft or DatabaseVendor.Oracle))
            return false;

        // A collation of its own decides how the column compares, so the identity never folds such
        // a column.
        bool collated = !string.IsNullOrWhiteSpace(column?.Collation);

        if (!matchedByMerge)
            return column?.CaseSensitive != true && !collated;

        return column?.CaseSensitive == false && !collated;
    }

    /// <summary>
    /// How a row reads under <paramref name="columns" />: each value as JSON,
    /// in order, joined with the ASCII unit separator, and "null" for a value
    /// the row lacks.
    /// <para />
    /// Where <paramref name="columns" /> is an identity, a string value is
    /// encoded in its compared form: without trailing blanks where the vendor
    /// ignores them, and upper-cased where the column folds case.
    /// </summary>
    public static string Of(JsonObject row, IReadOnlyList<string> columns)
    {
        IdentityColumns? identity = columns as IdentityColumns;

        return string.Join(
            '\u001f',
            columns.Select((column, index) => row.TryGetPropertyValue(column, out JsonNode? value) && value != null
                ? identity != null && value.GetValueKind() == JsonValueKind.String && (identity.Folds(index) || identity.TrimsTrailingSpaces)
                    ? JsonValue.Create(identity.Comparable(index, value.GetValue<string>())).ToJsonString()
                    : value.ToJsonString()
                : "null"
            )
        );
    }

    /// <summary>
    /// The columns an environment supplies for itself, so two environments
    /// cannot be compared on them: transient and unscripted columns, and the
    /// columns a join fills from a transient column of its parent.
    /// <para />
    /// Where <paramref name="table" /> is given, the set also records the
    /// stand-ins of the columns kept beside a lookup.
    /// </summary>
    public static IReadOnlySet<string> EnvironmentColumns(EldeTia.Templates.Model.DataTemplate template, EldeTia.Templates.Model.Table templateTable, EldeTia.Database.Model.DataDocumentTable? table = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(templateTable);

        // Unnamed columns are dropped so an empty name never enters the set.
        ComparedColumns columns = new(
            templateTable.Columns.Where(c => IsTransient(c) || UnscriptedColumns.IsUnscripted(c)).Select(c => c.Name ?? "").Where(n => n.Length > 0),
            StandInsOfKeptColumns(templateTable, table)
        );

        foreach (EldeTia.Templates.Model.JoinTable join in templateTable.JoinTables)
        {
            EldeTia.Templates.Model.Table? parent = template.Tables.FirstOrDefault(t => t.Id == join.ReferenceId);

            foreach (EldeTia.Templates.Model.JoinColumn joinColumn in join.JoinColumns)
            {
                EldeTia.Templates.Model.Column? referenced = parent?.Columns.FirstOrDefault(c => string.Equals(c.Name, joinColumn.ReferenceColumn, StringComparison.OrdinalIgnoreCase));

                // Only a join to a transient parent column makes the child column
                // environment-supplied. A parent that cannot be found is skipped.
                if (referenced == null || !IsTransient(referenced))
                    continue;

                string? holder = joinColumn.Column;

                if (holder != null && holder.Length > 0)
                    columns.Add(holder);
            }
        }

        return columns;
    }

    /// <summary>
    /// For each column of <paramref name="templateTable" /> that keeps a
    /// value beside a lookup, the document columns its transient lookups
    /// bring in as stand-ins.
    /// </summary>
    private static Dictionary<string, List<string>> StandInsOfKeptColumns(EldeTia.Templates.Model.Table templateTable, EldeTia.Database.Model.DataDocumentTable? table)
    {
        Dictionary<string, List<string>> standIns = new(StringComparer.OrdinalIgnoreCase);

        if (table == null)
            return standIns;

        HashSet<string> documentColumns = new(table.Columns?.Keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        foreach (EldeTia.Templates.Model.Column column in templateTable.Columns.Where(c => KeepsValueBesideLookup(c) && !string.IsNullOrEmpty(c.Name)))
        {
            List<string> established = [];

            foreach (EldeTia.Templates.Model.Lookup lookup in column.Lookups.Where(l => l.Transient))
            {
                string? alias = LookupAlias(templateTable, lookup, documentColumns);

                if (alias == null)
                    continue;

                established.AddRange(
                    lookup.Criterias.Select(criteria => alias + "_" + criteria.Column)
                );
            }

            if (established.Count > 0)
                standIns[column.Name ?? ""] = established;
        }

        return standIns;
    }

    /// <summary>
    /// Clears each column kept beside a conditional transient lookup in every
    /// row that holds any of that lookup's stand-ins, so the row is written
    /// by the lookup rather than by its own value.
    /// </summary>
    public static void ClearLookedUpValues(EldeTia.Templates.Model.Table templateTable, EldeTia.Database.Model.DataDocumentTable table)
    {
        ArgumentNullException.ThrowIfNull(templateTable);
        ArgumentNullException.ThrowIfNull(table);

        HashSet<string> documentColumns = new(table.Columns?.Keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        foreach (EldeTia.Templates.Model.Column column in templateTable.Columns.Where(c => !string.IsNullOrEmpty(c.Name) && KeepsValueBesideLookup(c)))
        foreach (EldeTia.Templates.Model.Lookup lookup in column.Lookups.Where(l => l.Transient && !string.IsNullOrWhiteSpace(l.When)))
        {
            string? alias = LookupAlias(templateTable, lookup, documentColumns);

            if (alias == null)
                continue;

            List<string> standIns = [.. lookup.Criterias.Select(criteria => alias + "_" + criteria.Column)];

            foreach (JsonObject row in table.Rows.Where(row => HoldsAny(row, standIns)))
                row[column.Name ?? ""] = null;
        }
    }

    /// <summary>
    /// True where <paramref name="ignore" /> records stand-ins for
    /// <paramref name="column" /> and both <paramref name="a" /> and
    /// <paramref name="b" /> hold one of them, so the column is compared by
    /// its stand-ins instead of its own value.
    /// </summary>
    public static bool ReplacedOnBoth(IReadOnlySet<string> ignore, string column, JsonObject a, JsonObject b)
    {
        ArgumentNullException.ThrowIfNull(ignore);
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        return ignore is ComparedColumns compared
            && compared.StandIns.TryGetValue(column, out List<string>? columns)
            && HoldsAny(a, columns)
            && HoldsAny(b, columns);
    }

    private static bool HoldsAny(JsonObject row, List<string> columns)
        => columns.Any(column => row.TryGetPropertyValue(column, out JsonNode? value) && value != null);

    public static bool SameRow(JsonObject? a, JsonObject? b, IReadOnlySet<string> ignore, bool ignoreCase = false)
    {
        if (a == null || b == null)
            return a == null && b == null;

        foreach (string name in
            a.Select(p => p.Key)
             .Union(b.Select(p => p.Key), StringComparer.Ordinal))
        {
            // Names are matched ordinally here, even though the set built by EnvironmentColumns
            // uses its own comparer for membership.
            if (ignore.Contains(name))
                continue;

            if (ReplacedOnBoth(ignore,
                name, a, b
            ))
                continue;

            a.TryGetPropertyValue(name, out JsonNode? av);
            b.TryGetPropertyValue(name, out JsonNode? bv);

            if (!JsonNode.DeepEquals(av, bv))
            {
                // Case is ignored only when both values are JSON strings; for every other kind of
                // value a mismatch fails.
                if (ignoreCase)
                    if (av is JsonValue left && left.GetValueKind() == JsonValueKind.String)
                        if (bv is JsonValue right && right.GetValueKind() == JsonValueKind.String)
                            if (string.Equals(
                                left.GetValue<string>(), right.GetValue<string>(),
                                StringComparison.OrdinalIgnoreCase
                            ))
                                continue;

                return false;
            }
        }

        return true;
    }

    internal static EldeTia.Templates.Model.Table? FindTable(EldeTia.Templates.Model.DataTemplate template, EldeTia.Database.Model.DataDocumentTable table)
    {
        // An id of zero or below is treated as absent, so the table is matched by name, ignoring
        // case.
        EldeTia.Templates.Model.Table? found = table.Id > 0
            ? template.Tables.FirstOrDefault(t => t.Id == table.Id)
            : null;

        return found ?? template.Tables.FirstOrDefault(
            t => string.Equals(t.TableName, table.Name, StringComparison.OrdinalIgnoreCase)
        );
    }

    /// <summary>
    /// The primary key columns: the document's columns, and its schema-only
    /// columns that are unscripted, in the document's order, where either the
    /// document or the template marks them as key; then the template's
    /// remaining key columns.
    /// </summary>
    private static IEnumerable<string> PrimaryKeys(EldeTia.Templates.Model.Table templateTable, EldeTia.Database.Model.DataDocumentTable table)
    {
        HashSet<string> declared = new(
            templateTable.Columns.Where(c => c.PrimaryKey).Select(c => c.Name ?? ""),
            StringComparer.OrdinalIgnoreCase
        );

        HashSet<string> unscripted = new(
            templateTable.Columns.Where(UnscriptedColumns.IsUnscripted).Select(c => c.Name ?? ""),
            StringComparer.OrdinalIgnoreCase
        );

        IEnumerable<(string Name, bool PrimaryKey)> documented = (table.Columns ?? new Dictionary<string, EldeTia.Database.Model.LogicalColumnType>())
            .Select(c => (Name: c.Key, c.Value.PrimaryKey))
            .Concat(
                (table.SchemaOnlyColumns ?? [])
                    .Where(c => unscripted.Contains(c.Name))
                    .Select(c => (Name: c.Name, c.PrimaryKey))
            );

        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        foreach ((string name, bool documentKey) in documented)
        {
            // A schema-only column that repeats a document column is skipped, so the document's
            // own entry decides.
            if (!seen.Add(name))
                continue;

            // Removing the name here means the trailing loop yields only the template keys the
            // document never mentions, each once.
            bool templateKey = declared.Remove(name);

            if (documentKey || templateKey)
                yield return name;
        }

        foreach (string key in declared)
            yield return key;
    }

    internal static bool IsTransient(EldeTia.Templates.Model.Column column)
        // Where `Transient` is unset, whether the column carries a generator
        // decides.
        => column.Transient ?? !string.IsNullOrEmpty(column.Generator);

    private static List<string> StandIns(
        EldeTia.Templates.Model.DataTemplate template,
        EldeTia.Templates.Model.Table templateTable,
        string key,
        EldeTia.Templates.Model.Column? column,
        DatabaseVendor vendor,
        HashSet<string> documentColumns)
    {
        List<string> standIns = [];

        foreach (EldeTia.Templates.Model.JoinTable join in templateTable.JoinTables)
            if (join.JoinColumns.Any(jc => string.Equals(jc.Column, key, StringComparison.OrdinalIgnoreCase)))
            {
                EldeTia.Templates.Model.Table? parent = template.Tables.FirstOrDefault(t => t.Id == join.ReferenceId);

                if (parent != null)
                {
                    // The parent row is identified by its alternate keys,
                    // brought into the document under the parent's alias.
                    string alias = ParentAlias(template, parent, vendor);

                    standIns.AddRange(parent.Columns
                        .Where(c => c.AlternativeKey)
                        .Select(c => alias + "_" + c.Name));
                }
            }

        foreach (EldeTia.Templates.Model.Lookup lookup in column?.Lookups ?? [])
        {
            string? alias = LookupAlias(templateTable, lookup, documentColumns);

            if (alias == null)
                continue;

            standIns.AddRange(
                lookup.Criterias.Select(criteria => alias + "_" + criteria.Column)
            );
        }

        return standIns;
    }

    /// <summary>
    /// The alias a lookup's columns are brought into the document under: the
    /// lookup's own alias, or else the single prefix under which the document
    /// holds every criterion column and that no other lookup of the table
    /// declares. Null where there is none, or more than one.
    /// </summary>
    private static string? LookupAlias(EldeTia.Templates.Model.Table templateTable, EldeTia.Templates.Model.Lookup lookup, HashSet<string> documentColumns)
    {
        // An alias that is set explicitly wins without any check against the document.
        if (!string.IsNullOrWhiteSpace(lookup.Alias))
            return lookup.Alias;

        List<string> criteria = [.. lookup.Criterias.Select(c => c.Column ?? "").Where(c => c.Length > 0)];

        if (criteria.Count == 0)
            return null;

        // A prefix that another lookup claims as its alias is excluded, so the inferred alias is
        // never one declared for another lookup.
        HashSet<string> declared = new(templateTable.Columns.SelectMany(c => c.Lookups).Select(l => l.Alias).Where(a => !string.IsNullOrWhiteSpace(a)), StringComparer.OrdinalIgnoreCase);

        string suffix = "_" + criteria[0];

        // Candidates are found through the first criterion's suffix, and each must hold every
        // criterion; with criteria A and B, the prefix "x" needs both "x_A" and "x_B" in the
        // document.
        List<string> prefixes = [.. documentColumns
            .Where(c => c.Length > suffix.Length && c.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            .Select(c => c[..^suffix.Length])
            .Where(prefix => !declared.Contains(prefix) && criteria.All(name => documentColumns.Contains(prefix + "_" + name))).Distinct(StringComparer.OrdinalIgnoreCase)];

        if (prefixes.Count != 1)
            return null;

        return prefixes[0];
    }

    /// <summary>
    /// The alias a parent row's columns are brought through: on SQL Server
    /// the alias of the parent's position among the template's tables, on
    /// other vendors the parent's own alias.
    /// </summary>
    internal static string ParentAlias(EldeTia.Templates.Model.DataTemplate template, EldeTia.Templates.Model.Table parent, DatabaseVendor vendor)
        => vendor != DatabaseVendor.Microsoft
            ? parent.Alias
            : TableAliasUtil.IntToAA(template.Tables.IndexOf(parent) + 1);

    private static string Require(EldeTia.Database.Model.DataDocumentTable table, HashSet<string> documentColumns, string column)
    {
        // The column is returned as the document spells it.
        if (!documentColumns.TryGetValue(column, out string? found))
            throw new InvalidOperationException(
                $"Rows of table '{table.Name}' cannot be identified: the document has no column '{column}'"
            );

        return found;
    }

    /// <summary>
    /// The identity columns of a table, with whether each is compared
    /// case-blind and whether trailing blanks are ignored.
    /// </summary>
    private sealed class IdentityColumns : IReadOnlyList<string>
    {
        private readonly IReadOnlyList<string> _names;
        private readonly IReadOnlyList<bool>   _folded;
        private readonly bool                  _trimsTrailingSpaces;

        public IdentityColumns(IReadOnlyList<string> names, IReadOnlyList<bool> folded, bool trimsTrailingSpaces)
        {
            _names               = names;
            _folded              = folded;
            _trimsTrailingSpaces = trimsTrailingSpaces;
        }

        public static IdentityColumns AllFolded(IReadOnlyList<string> names, bool trimsTrailingSpaces)
            => new(names, [.. names.Select(_ => true)], trimsTrailingSpaces);

        public bool TrimsTrailingSpaces => _trimsTrailingSpaces;

        public bool Folds(int index) => _folded[index];

        public string Comparable(int index, string text)
        {
            // Only blanks are trimmed; tabs and other trailing whitespace stay.
            string comparable = _trimsTrailingSpaces ? text.TrimEnd(' ') : text;

            if (!_folded[index])
                return comparable;

            // Upper-casing uses invariant culture, so the result does not depend on the current
            // culture.
            return comparable.ToUpperInvariant();
        }

        public string this[int index] => _names[index];

        public int Count => _names.Count;

        public IEnumerator<string> GetEnumerator() => _names.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The columns environments are not compared on, with the stand-ins a
    /// column kept beside a lookup is compared by instead.
    /// </summary>
    private sealed partial class ComparedColumns : HashSet<string>
    {
        public ComparedColumns(IEnumerable<string> names, Dictionary<string, List<string>> standIns)
            : base(names, StringComparer.OrdinalIgnoreCase) => StandIns = standIns;

        public Dictionary<string, List<string>> StandIns { get; }
    }
}
