using System.Data;
using System.Text;
using EldeTia.Common;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Helper;
using EldeTia.Repository.Model;
using EldeTia.SqlServer.Scripting.Extensions;
using EldeTia.SqlServer.Scripting.Helpers;
using EldeTia.Database;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;

namespace EldeTia.SqlServer.Scripting;

public partial class MicrosoftDataScript : IScript
{
    private void ProcessDelete(int tableId, ISqlWriter writer, bool deleteMode)
    {
        var tableDefinition = TableFor(tableId);
        // deleteMode writes the DELETE even when the definition does not enable deletes.
        if (!tableDefinition.DeleteEnabled && !deleteMode) return;

        var str = new StringBuilder();

        str.Append("-- DELETE : ");
        str.Append(GetTableName(tableDefinition));
        writer.WriteLine(str.ToString());
        str.Clear();

        // Removes the target rows the change summary marks DELETE, matched by the merge keys. The
        // summary must be filled first, or nothing is deleted.
        str.Append("DELETE [TGT] FROM ");
        str.Append(GetTableName(tableDefinition));
        str.Append(" [TGT]");
        writer.WriteLine(str.ToString());
        str.Clear();

        str.Append("INNER JOIN ");
        str.Append(GetTempChangeSummaryTableName(tableDefinition));
        str.Append(" [SRC] ON ");
        str.Append(MicrosoftGeneralScript.GetMergeOnJoin(tableDefinition, "SRC", "TGT"));
        writer.WriteLine(str.ToString());
        str.Clear();

        str.Append("WHERE [SRC].[CHANGE] = 'DELETE';");
        writer.WriteLine(str.ToString());
        str.Clear();
    }

    /// <summary>
    /// Writes the join tables, the key criteria against [TGT], the filters and the join filters.
    /// Dependent references to lower-Id tables then get an OR EXISTS arm on those tables' change
    /// summaries.
    /// </summary>
    private static void AddMergeDeleteLogic(ISqlWriter writer, TableDefinition tableDef, ColumnDefinition[] keyDefinitions)
    {
        var str = new StringBuilder();

        foreach (var joinTable in tableDef.RequireTable.JoinTables)
            if (!joinTable.FilterOnly)
                MicrosoftGeneralScript.WriteJoinTable(writer, tableDef, joinTable);

        // criteria records whether a WHERE has been written, and is passed on so later criteria
        // join with AND rather than starting a second WHERE.
        var criteria = false;
        for (var i = 0; i < keyDefinitions.Length; i++)
        {
            if (i > 0) str.Append(" AND ");
            else
            {
                str.Append("WHERE ");
                criteria = true;
            }

            str.Append('[');
            str.Append(tableDef.Alias);
            str.Append(']');
            str.Append('.');
            str.Append('[');
            str.Append(keyDefinitions[i].Name);
            str.Append(']');
            str.Append(" = [TGT].");
            str.Append('[');
            str.Append(keyDefinitions[i].Name);
            str.Append(']');
            writer.WriteLine(str.ToString());
            str.Clear();
        }
        foreach (var filter in tableDef.RequireTable.Filters)
        {
            var (criterion, result) = MicrosoftQueryHelper.GetFilterCriterion(tableDef, filter, criteria);
            criteria = result;
            str.Append(criterion);

            writer.WriteLine(str.ToString());
            str.Clear();
        }

        foreach (var joinTable in tableDef.RequireTable.JoinTables)
            if (!joinTable.FilterOnly)
                MicrosoftGeneralScript.WriteJoinFilter(writer, tableDef, joinTable, criteria);

        var hasDeleteTables = false;
        foreach (var joinTable in tableDef.RequireTable.JoinTables)
        {
            // Only references to tables with a lower Id that are not Independent can cascade here.
            if (!(tableDef.RequireTable.Id > joinTable.RequireReferenceTable.RequireTable.Id)) continue;
            if (joinTable.Relationship.Equals(Relationship.None)) continue;
            // The closing parenthesis and OR EXISTS ( are written once, before the first
            // qualifying reference.
            if (!hasDeleteTables)
            {
                writer.Indentation(false);
                writer.WriteLine(")");
                hasDeleteTables = true;
                str.Append("OR EXISTS (");
                writer.WriteLine(str.ToString());
                str.Clear();
                writer.Indentation(true);
            }
            else
            {
                writer.WriteLine(str.ToString());
                str.Clear();
                writer.WriteLine("UNION");
            }

            str.Append("SELECT 1 FROM ");
            if (!string.IsNullOrEmpty(tableDef.Schema))
            {
                str.Append('[');
                str.Append(tableDef.Schema);
                str.Append(']');
                str.Append('.');
            }
            str.Append('[');
            str.Append(tableDef.Name);
            str.Append(']');
            str.Append(" [");
            str.Append(tableDef.Alias);
            str.Append(']');
            writer.WriteLine(str.ToString());
            str.Clear();

            str.Append("INNER JOIN @");
            str.Append(joinTable.RequireReferenceTable.TableAlias);
            str.Append("_CHANGE_SUMMARY ");
            str.Append(joinTable.RequireReferenceTable.Alias);
            str.Append(" ON ");
            var count = 0;
            foreach (var joinColumn in joinTable.JoinColumns)
            {
                if (count > 0)
                    str.Append(" AND ");
                str.Append('[');
                str.Append(joinTable.RequireReferenceTable.Alias);
                str.Append(']');
                str.Append('.');
                str.Append('[');
                str.Append(joinColumn.ReferenceColumn);
                str.Append(']');
                str.Append(" = ");
                str.Append('[');
                str.Append(tableDef.Alias);
                str.Append(']');
                str.Append('.');
                str.Append('[');
                str.Append(joinColumn.Column);
                str.Append(']');
                count++;
            }
            writer.WriteLine(str.ToString());
            str.Clear();

            str.Append("WHERE ");
            str.Append('[');
            str.Append(joinTable.RequireReferenceTable.Alias);
            str.Append(']');
            str.Append(".[CHANGE] = 'DELETE'");
            for (var i = 0; i < keyDefinitions.Length; i++)
            {
                str.Append(" AND ");
                str.Append('[');
                str.Append(tableDef.Alias);
                str.Append(']');
                str.Append('.');
                str.Append('[');
                str.Append(keyDefinitions[i].Name);
                str.Append(']');
                str.Append(" = [TGT].");
                str.Append('[');
                str.Append(keyDefinitions[i].Name);
                str.Append(']');
            }
        }

        if (hasDeleteTables)
        {
            writer.WriteLine(str.ToString());
            str.Clear();
        }
    }

    private void WriteIdentifyDeletes(ISqlWriter writer, TableDefinition tableDef, ISqlComponent component, bool changeset = false)
    {
        var str = new StringBuilder();
        str.Append("-- Identify Deletes : ");
        str.Append(tableDef.Name);
        writer.WriteLine(str.ToString());
        str.Clear();

        // Ordinal, so the generated column list does not move with the machine culture
        var columnNames = new List<string>();
        str.Append("INSERT INTO ");
        str.Append(GetTempChangeSummaryTableName(tableDef));
        str.Append(" (");
        // A column that is both a primary and an alternative key is listed once.
        foreach (var pkDef in tableDef.GetPrimaryKeyDefinitions())
            if (!columnNames.Contains(pkDef.Name))
                columnNames.Add(pkDef.Name);
        foreach (var altDef in tableDef.GetAlternativeKeyDefinitions())
            if (!columnNames.Contains(altDef.Name))
                columnNames.Add(altDef.Name);
        // first stays true until a column has been written. The comma goes before each later
        // column, and before [CHANGE] only when at least one key column precedes it.
        var first = true;
        // This one sorted list drives the INSERT column list and every SELECT arm. INSERT ...
        // SELECT, EXCEPT, INTERSECT and UNION all pair columns by position, so every arm must walk
        // the list in this order.
        columnNames.Sort(StringComparer.OrdinalIgnoreCase);
        foreach (var col in columnNames)
        {
            if (!first)
                str.Append(", ");
            str.Append('[');
            str.Append(col);
            str.Append(']');
            first = false;
        }

        if (!first)
            str.Append(", ");

        str.Append('[');
        str.Append("CHANGE");
        str.Append(']');
        str.Append(')');
        writer.WriteLine(str.ToString());
        str.Clear();
        str.Append("SELECT ");
        first = true;
        foreach (var col in columnNames)
        {
            if (!first)
                str.Append(", ");
            str.Append('[');
            str.Append(tableDef.Alias);
            str.Append("].[");
            str.Append(col);
            str.Append(']');
            first = false;
        }

        if (!first)
            str.Append(", ");
        str.Append("'DELETE'");
        writer.WriteLine(str.ToString());
        str.Clear();
        str.Append("FROM ");
        str.Append(GetTableName(tableDef));
        str.Append(" [");
        str.Append(tableDef.Alias);
        str.Append(']');
        writer.WriteLine(str.ToString());
        str.Clear();

        // Independent joins are skipped both here and in the join filters below.
        foreach (var joinTable in tableDef.RequireTable.JoinTables)
        {
            if (joinTable.Relationship.Equals(Relationship.None)) continue;
            MicrosoftGeneralScript.WriteJoinTable(writer, tableDef, joinTable);
        }

        var count = false;
        var table = tableDef.Table;
        // A definition with no Table writes no table filters.
        if (table != null)
            foreach (var filter in table.Filters)
            {
                var (criterion, result) = MicrosoftQueryHelper.GetFilterCriterion(tableDef, filter, count);
                count = result;
                str.Append(criterion.Trim());
                if (component.Variables != null)
                    foreach (var variable in component.Variables)
                        if (variable.Value != null)
                            str.Replace(variable.Key, variable.Value.Replace("'", "''"));

                writer.WriteLine(str.ToString());
                str.Clear();
            }

        foreach (var joinTable in tableDef.RequireTable.JoinTables)
        {
            if (joinTable.Relationship.Equals(Relationship.None)) continue;
            count = MicrosoftGeneralScript.WriteJoinFilter(writer, tableDef, joinTable, count);
        }

        if (str.Length > 0)
        {
            writer.WriteLine(str.ToString());
            str.Clear();
        }

        // INTERSECT binds tighter than EXCEPT and UNION in T-SQL, and EXCEPT and UNION run left to
        // right. The cascade arms below are therefore added after the subtraction, so a row taken
        // with a deleted parent is marked DELETE even if the source still holds it.
        writer.WriteLine(changeset ? "INTERSECT" : "EXCEPT");
        // When anchored, the EXCEPT arm reads the key columns from the target row that each staged
        // row joins to by the merge keys. The values subtracted are then spelled as the target
        // stores them, not as the staging table holds them.
        var anchored = !changeset && MicrosoftGeneralScript.IdentifiedByOwnKey(_component, tableDef);
        str.Append($"SELECT ");
        first = true;
        foreach (var col in columnNames)
        {
            if (!first)
                str.Append(", ");
            str.Append(anchored ? "[DS_KEPT].[" : "[");
            str.Append(col);
            str.Append(']');
            first = false;
        }

        if (!first)
            str.Append(", ");
        str.Append("'DELETE'");
        writer.WriteLine(str.ToString());
        str.Clear();
        str.Append("FROM ");
        if (anchored)
        {
            str.Append(GetTableName(tableDef));
            str.Append(" [DS_KEPT] INNER JOIN ");
            str.Append(_component.GetTempTableName(tableDef));
            str.Append(" [SRC] ON ");
            str.Append(MicrosoftGeneralScript.GetMergeOnJoin(tableDef, "SRC", "DS_KEPT"));
        }
        else
            str.Append(_component.GetTempTableName(tableDef));

        // ChangesetDeletes starts with the alias, so it must follow the staging table name
        // directly. The INTERSECT then keeps only the target rows the changeset records as
        // deleted.
        if (changeset)
        {
            str.Append(' ');
            str.Append(ChangesetDeletes(tableDef));
        }

        // Each cascade arm adds target rows that reference a row already marked DELETE in a
        // lower-Id table's change summary. That summary must be filled before this table is
        // identified.
        var joins = CascadeJoins(tableDef);

        foreach (var jtb in joins)
        {
            // Flush the previous arm's last line before opening a UNION arm.
            if (str.Length > 0)
            {
                writer.WriteLine(str.ToString());
                str.Clear();
            }

            writer.WriteLine("UNION");
            str.Append("SELECT ");

            first = true;
            foreach (var col in columnNames)
            {
                if (!first)
                    str.Append(", ");
                str.Append('[');
                str.Append(tableDef.Alias);
                str.Append("].[");
                str.Append(col);
                str.Append(']');
                first = false;
            }

            if (!first)
                str.Append(", ");

            str.Append("'DELETE'");

            writer.WriteLine(str.ToString());
            str.Clear();


            str.Append("FROM ");
            str.Append(GetTableName(tableDef));
            str.Append(" [");
            str.Append(tableDef.Alias);
            str.Append(']');
            writer.WriteLine(str.ToString());
            str.Clear();

            WriteCascadeJoin(writer, tableDef, jtb);
            str.Append("WHERE ");
            str.Append('[');
            str.Append(jtb.RequireReferenceTable.Alias);
            str.Append(']');
            str.Append(".[CHANGE] = 'DELETE'");
        }

        // The last pending line takes the semicolon that ends the whole INSERT ... SELECT.
        if (str.Length > 0)
        {
            str.Append(';');
            writer.WriteLine(str.ToString());
            str.Clear();
        }
    }

    private IEnumerable<JoinTable> CascadeJoins(TableDefinition tableDef)
    {
        var table = tableDef.RequireTable;
        // Only references to tables with a lower Id than this one are followed.
        foreach (var jtb in table.JoinTables.Where(jtb => table.Id > jtb.RequireReferenceTable.RequireTable.Id))
        {
            // Templates below version 2 cascade unless DeleteCascade says otherwise. From version
            // 2 on, a missing DeleteCascade means no cascade.
            var deleteCascade = _component.Version >= 2 || table.DeleteCascade.HasValue
                ? table.DeleteCascade.GetValueOrDefault()
                : true;
            if (!jtb.Relationship.Equals(Relationship.None) && deleteCascade)
                yield return jtb;
        }
    }

    /// <summary>
    /// Joins the referenced table's change summary on every join column pair, ANDed together.
    /// </summary>
    private static void WriteCascadeJoin(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb)
    {
        var str = new StringBuilder();
        str.Append("INNER JOIN ");
        str.Append(GetTempChangeSummaryTableName(jtb.RequireReferenceTable));
        str.Append($" [{jtb.RequireReferenceTable.Alias}]");
        str.Append(" ON ");
        var count = 0;
        foreach (var joinColumn in jtb.JoinColumns)
        {
            if (count > 0)
                str.Append(" AND ");
            str.Append($"[{jtb.RequireReferenceTable.Alias}].[{joinColumn.ReferenceColumn}] = [{tableDef.Alias}].[{joinColumn.Column}]");
            count++;
        }
        writer.WriteLine(str.ToString());
    }

    /// <summary>
    /// Renames preserve the stored keys, so a changeset that only recapitalises a key names a
    /// matching row the MERGE's byte compare cannot reach: the row stays under its old key and a
    /// new one appears beside it. Respell those rows under the new key instead.
    /// </summary>
    private void WriteChangesetRespell(ISqlWriter writer, TableDefinition tableDef)
    {
        var keys = MicrosoftGeneralScript.GetMergeKeys(tableDef);
        // Only a case-sensitive key can leave a recapitalised row unmatched. With none, no
        // statement is written.
        if (!keys.Any(MicrosoftGeneralScript.JoinsCaseSensitively))
            return;

        var changeset = _component.GetTempTableName(tableDef);
        var summary = GetTempChangeSummaryTableName(tableDef);
        var target = GetTableName(tableDef);
        // Case-sensitive keys are compared under the database default collation on both sides, not
        // under the column's own collation.
        var joinOn = string.Join(" AND ", keys.Select(k =>
            MicrosoftGeneralScript.JoinsCaseSensitively(k)
                ? $"[{ChangesetAfterAlias}].[{k.Name}] COLLATE DATABASE_DEFAULT = [TGT].[{k.Name}] COLLATE DATABASE_DEFAULT"
                : $"[{ChangesetAfterAlias}].[{k.Name}] = [TGT].[{k.Name}]"));
        // The OUTPUT captures SummaryKeys, which can include an alternative key the changeset left
        // unset, so the summary row carries the target's full key.
        var captured = SummaryKeys(tableDef);

        writer.WriteLine("-- RESPELL : " + tableDef.Name + " : keys the changeset renames only in case");
        writer.WriteLine("UPDATE [TGT] SET " + string.Join(", ",
            keys.Select(k => $"[TGT].[{k.Name}] = [{ChangesetAfterAlias}].[{k.Name}]")));
        writer.WriteLine(
            $"OUTPUT 'UPDATE', {string.Join(", ", captured.Select(k => "[INSERTED].[" + k.Name + "]"))} " +
            $"INTO {summary} ([CHANGE], {string.Join(", ", captured.Select(k => "[" + k.Name + "]"))})");
        writer.WriteLine("FROM " + target + " [TGT]");
        writer.WriteLine($"INNER JOIN {changeset} [{ChangesetAfterAlias}] ON {joinOn}");
        writer.Indentation(true);
        // Only after-rows with no before-row under the same change id qualify, that is, rows the
        // changeset inserts.
        writer.WriteLine(
            $"WHERE {ChangesetRows(ChangesetAfterAlias, "AFTER")} AND NOT EXISTS (SELECT 1 FROM {changeset} [DS_OWN] " +
            $"WHERE {ChangesetRows("DS_OWN", "BEFORE")} AND {ChangesetSameChange("DS_OWN", ChangesetAfterAlias)})");
        // A row whose key already matches the target exactly has nothing to respell.
        writer.WriteLine("AND NOT (" + MicrosoftGeneralScript.GetMergeOnJoin(tableDef, ChangesetAfterAlias, "TGT") + ")");
        // Skip when another target row already holds the new spelling, which the update would
        // otherwise duplicate.
        writer.WriteLine(
            $"AND NOT EXISTS (SELECT 1 FROM {target} [DS_SPELLED] WHERE {MicrosoftGeneralScript.GetMergeOnJoin(tableDef, ChangesetAfterAlias, "DS_SPELLED")})");
        // The old spelling must be one the changeset deletes. Without this, a plain insert that
        // differs only in case would rewrite an existing row.
        writer.WriteLine(
            $"AND EXISTS (SELECT 1 FROM {changeset} {ChangesetDeletes(tableDef)} AND {MicrosoftGeneralScript.GetMergeOnJoin(tableDef, ChangesetBeforeAlias, "TGT")});");
        writer.Indentation(false);
        // The respelt row was a deletion and its new key was none of this changeset's: with its target gone the
        // MERGE will not see the DELETE, and the identification would name a row it left in place.
        writer.WriteLine("DELETE [DS_GONE] FROM " + summary + " [DS_GONE] WHERE [DS_GONE].[CHANGE] = 'DELETE' AND (");
        writer.Indentation(true);
        // A DELETE entry goes when its key no longer finds a target row, as after a respell, or
        // when no changeset delete names it.
        writer.WriteLine($"NOT EXISTS (SELECT 1 FROM {target} [TGT] WHERE {MicrosoftGeneralScript.GetMergeOnJoin(tableDef, "DS_GONE", "TGT")})");
        writer.WriteLine(
            $"OR NOT EXISTS (SELECT 1 FROM {changeset} {ChangesetDeletes(tableDef)} AND {MicrosoftGeneralScript.GetMergeOnJoin(tableDef, ChangesetBeforeAlias, "DS_GONE")}));");
        writer.Indentation(false);
        writer.WriteLine();
    }

    /// <summary>
    /// The keys the target captures, including an alternative key the source holds but the changeset set nothing to.
    /// </summary>
    private static ColumnDefinition[] SummaryKeys(TableDefinition tableDef)
    {
        // For example, primary [Id] with alternatives [ID] and [Code] gives Id, Code, because the
        // name match ignores case.
        var primary = tableDef.GetPrimaryKeyDefinitions();
        var keys = new List<ColumnDefinition>();
        keys.AddRange(primary);
        keys.AddRange(tableDef.GetAlternativeKeyDefinitions()
            .Where(a => !primary.Any(p => p.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase))));

        return keys.ToArray();
    }

    /// <summary>
    /// A table nothing is ever done to still joins FROM clauses, so it keeps its type declaration - only the
    /// variables the changeset's writes fill are dropped.
    /// </summary>
    private static bool IsLeftOut(TableDefinition tableDef) =>
        !tableDef.RequireTable.InsertEnabled && !tableDef.RequireTable.UpdateEnabled && !tableDef.DeleteEnabled;

    private IEnumerable<string> DeclaredVariables(TableDefinition tableDef)
    {
        // For a staging name N this yields N, N_ROWCOUNT, then @Name for each generated column.
        if (IsLeftOut(tableDef)) yield break;

        var tempTableName = _component.GetTempTableName(tableDef);
        yield return tempTableName;
        yield return tempTableName + "_ROWCOUNT";
        foreach (var column in tableDef.ColumnDefinitions.Where(c => !string.IsNullOrEmpty(c.Generator)))
            yield return "@" + column.Name;
    }

    /// <summary>
    /// The generator can run in only one place per resolution, whatever it is asked: a
    /// changeset-backed table resolves every generated column at once over its staged rows,
    /// so a variable the changeset's own writes declared is assigned, not declared again.
    /// </summary>
    /// <param name="alreadyDeclared">On return: true when the type was already declared, so the writes find the value there.</param>
    private static string GeneratorVariable(TableDefinition tableDef, ColumnDefinition column, string type, MicrosoftDataScriptOptions scriptOptions, out bool alreadyDeclared)
    {
        var name = "@" + column.Name;
        if (!scriptOptions.GeneratorVariables.TryGetValue(name, out var declaredType))
        {
            scriptOptions.GeneratorVariables.Add(name, type);
            alreadyDeclared = false;
            return name;
        }

        // Types compare case-insensitively, so nvarchar(50) and NVARCHAR(50) share one variable.
        alreadyDeclared = string.Equals(declaredType, type, StringComparison.OrdinalIgnoreCase);
        if (alreadyDeclared)
            return name;

        // Two tables feeding one column with unlike types and no staging table to convert through:
        // give the later one its own variable rather than reusing a mismatched type.
        var ownerAlias = VariableNameText(tableDef.TableAlias ?? tableDef.Alias);
        var ownedName = $"{name}_{ownerAlias}";
        var count = 2;
        while (!scriptOptions.NotFoundVariables.Add(ownedName))
        {
            ownedName = $"{name}_{ownerAlias}{count}";
            count++;
        }

        return ownedName;
    }

    private static string NotFoundVariable(Lookup lookup, int criteriaCount, MicrosoftDataScriptOptions scriptOptions)
    {
        // For example, lookup table Country with 2 criteria gives @Country2_ROWCOUNT. A clash
        // under alias CTY gives @Country2_CTY_ROWCOUNT, then @Country2_CTY2_ROWCOUNT. Add reports
        // false for a taken name, so each name returned is new to scriptOptions.
        var tableName = $"@{VariableNameText(lookup.Table)}{criteriaCount}";
        var variable = $"{tableName}_ROWCOUNT";
        if (scriptOptions.NotFoundVariables.Add(variable))
            return variable;

        var aliasName = VariableNameText(lookup.TableAlias);
        variable = $"{tableName}_{aliasName}_ROWCOUNT";
        var count = 2;
        while (!scriptOptions.NotFoundVariables.Add(variable))
        {
            variable = $"{tableName}_{aliasName}{count}_ROWCOUNT";
            count++;
        }

        return variable;
    }

    /// <summary>
    /// The length is kept, and each character other than a letter, digit, _, @, # or $ becomes _.
    /// For example, "Order Line" becomes "Order_Line", which can sit inside a T-SQL variable name.
    /// </summary>
    private static string VariableNameText(string text) =>
        string.Create(text.Length, text, static (span, source) =>
        {
            for (var i = 0; i < source.Length; i++)
            {
                var character = source[i];
                span[i] = char.IsLetterOrDigit(character) || character is '_' or '@' or '#' or '$' ? character : '_';
            }
        });

    private static void WriteDefaultNotFoundWarning(
        ISqlWriter writer,
        TableDefinition tableDef,
        ColumnDefinition columnDefinition,
        IReadOnlyList<Lookup> lookups,
        MicrosoftDataScriptOptions scriptOptions)
    {
        // With no lookups, neither the count nor the warning is written.
        if (lookups.Count == 0)
            return;

        var lastLookup = lookups[^1];
        // The variable takes its name from the last lookup and its criteria count. It is made
        // unique so several counts can be DECLAREd in one batch.
        var defaultNotFoundVariable = NotFoundVariable(lastLookup, lastLookup.Criterias.Count, scriptOptions);
        var defaultNotFound = new StringBuilder();
        defaultNotFound.Append("DECLARE ").Append(defaultNotFoundVariable).Append(" INT = (SELECT COUNT(1) FROM @").Append(tableDef.TableAlias);
        defaultNotFound.Append(" WHERE [").Append(columnDefinition.Name).Append("] IS NULL");
        // Under a changeset, only the staged after-rows are counted.
        if (scriptOptions.Changeset != null)
            defaultNotFound.Append(" AND ").Append(ChangesetAfterRows());
        defaultNotFound.Append(" AND ")
            .Append(LookupCondition.DefaultNotFoundRows(lookups, columnName => "[" + columnName + "]"))
            .Append(')');

        writer.WriteLine(defaultNotFound.ToString());

        writer.WriteLine($"IF ({defaultNotFoundVariable} > 0)");
        // CAST to VARCHAR with no length allows 30 characters, enough for any INT count.
        writer.WriteLine($"PRINT 'WARN: ' + CAST({defaultNotFoundVariable} AS VARCHAR) + ' Lookups Not Found for Table [{tableDef.Name}] Column [{columnDefinition.Name}]';");
        writer.WriteLine();
    }

    private static string ChangesetAfterRows() =>
        "[DS_CHANGESET_ROW] = 'AFTER'";

    /// <summary>
    /// The not-found condition for one lookup, written for the script that resolves it.
    /// </summary>
    /// <remarks>
    /// A forward script must leave nothing behind: while a counted lookup is unresolved, any value the run was
    /// asked to set - a real value, the empty string, or zero - keeps the lookup open, so the value that wipes
    /// it is the resolved one.
    /// A rolling-back script takes the other side: a staged value may no longer name any target row and must
    /// not survive, but a non-default value is the original a deleted target had, and that is restored - not
    /// to do so would be to lose it.
    /// </remarks>
    private static string UnresolvedAtSource(ColumnDefinition column, Lookup lookup, MicrosoftDataScriptOptions scriptOptions)
    {
        // Rollback scripts and lookups not counted at source add nothing. Otherwise the text is
        // appended after an existing condition, hence the leading OR.
        if (scriptOptions.IsRollbackScript || !LookupCondition.CountsUnresolvedAtSource(lookup))
            return string.Empty;

        var unresolved = new StringBuilder(" OR (");
        if (scriptOptions.Changeset != null)
            unresolved.Append(ChangesetAfterRows()).Append(" AND ");
        unresolved.Append('(').Append(lookup.When).Append(") AND [").Append(column.Name).Append("] IS NOT NULL");

        // A key value projected is written to every matching staged row, so once the rows partition by the
        // lookup's criteria any one row still unresolved would carry that value alongside another row's
        // resolved one - which the MERGE then rejects. Only a value whose projection writes every staged row
        // keeps the simple form; partitioned columns have their own per-value WHEN.
        foreach (var criterionColumn in LookupCondition.StagedCriteriaWhenUnresolved(column, lookup))
            unresolved.Append(" AND [").Append(criterionColumn).Append("] IS NULL");

        var numeric = MicrosoftGeneralScript.IsNumericType(column);
        var guid = SqlServerDataTypeHelper.IsGuidType(column.DataType);
        // Non-numeric values are compared as NVARCHAR(MAX) text, so one list of N'' literals
        // serves every non-numeric type.
        var valueRef = numeric ? "[" + column.Name + "]" : "CAST([" + column.Name + "] AS NVARCHAR(MAX))";
        if (!numeric)
            unresolved.Append(" AND ").Append(valueRef).Append(" <> N''");

        var accepted = LookupCondition.AcceptedValues(column.Lookups, column.Default);
        var list = string.Join(", ", numeric
            ? LookupCondition.AsNumbers(accepted)
            : accepted.Select(text => "N'" + SqlText(guid ? text.ToUpperInvariant() : text) + "'"));
        // NOT IN with an empty list is not valid T-SQL, so the clause is left out when no value is
        // accepted.
        if (list.Length > 0)
            unresolved.Append(" AND ").Append(valueRef).Append(" NOT IN (").Append(list).Append(')');

        return unresolved.Append(')').ToString();
    }

    private static string ChangesetRows(string alias, string tag) => $"[{alias}].[DS_CHANGESET_ROW] = '{tag}'";

    private static string ChangesetSameChange(string alias, string other) =>
        $"[{alias}].[DS_CHANGESET_CHANGE] = [{other}].[DS_CHANGESET_CHANGE]";

    /// <summary>
    /// The changeset's row key is unique inside its staging table, so a delete is the row staged as before
    /// but not as after, under the same row id - whichever ways the two read.
    /// </summary>
    private string ChangesetDeletes(TableDefinition tableDef) =>
        $"[{ChangesetBeforeAlias}] WHERE {ChangesetRows(ChangesetBeforeAlias, "BEFORE")} " +
        $"AND NOT EXISTS (SELECT 1 FROM {_component.GetTempTableName(tableDef)} [{ChangesetAfterAlias}] " +
        $"WHERE {ChangesetRows(ChangesetAfterAlias, "AFTER")} AND {ChangesetSameChange(ChangesetAfterAlias, ChangesetBeforeAlias)})";

    /// <summary>
    /// A changeset can only act on a template that stages it: the sources must name its tables, the
    /// generator must be on where it stages, and nothing may be deleted there - a changeset deletes
    /// only the rows it recorded removing.
    /// The refusals are the template's, checked where the desktop checks as it is authored; the
    /// mismatches with the changeset are ours.
    /// </summary>
    private void RequireChangesetSupport(ChangesetStaging changeset, bool deleting)
    {
        var work = changeset.WorkItem;
        // A changeset never gets a delete script, whatever the template allows.
        if (deleting)
            throw new ScriptingException($"Changeset {work} has no delete script: it deletes only the rows it records as deletes");

        var refusals = ChangesetSupport.Refusals(_component, DatabaseVendor.Microsoft);
        if (refusals.Count > 0)
            throw new ScriptingException($"Changeset {work} cannot be applied: {string.Join("; ", refusals)}");

        var template = _component.FileName ?? _component.Name ?? "the template";
        foreach (var table in _component.Tables)
        {
            var counts = changeset.CountsFor(table.Id);
            // Tables the changeset leaves untouched, or that have no definition, are not checked.
            if (counts.Total == 0 || !_tableDictionary.TryGetValue(table.Id, out var definition))
                continue;

            // Insert and update are read from the table and delete from its definition, as in
            // IsLeftOut.
            if (!table.InsertEnabled && !table.UpdateEnabled && !definition.DeleteEnabled)
                throw new ScriptingException($"Changeset {work} changes table '{table.TableName}', which template '{template}' does not deploy");
            if (counts.Deletes > 0 && !definition.DeleteEnabled)
                throw new ScriptingException($"Changeset {work} deletes {counts.Deletes} row(s) of table '{table.TableName}', " +
                                             $"which template '{template}' does not delete from");
        }
    }
}
