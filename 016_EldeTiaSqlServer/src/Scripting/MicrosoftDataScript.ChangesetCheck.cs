/*
 * Generates the T-SQL guard that a deployment script runs before applying a staged changeset. A
 * banner prints per-table change counts. For each table, a table variable collects each staged
 * insert, update, delete and cascade with the status Apply, Applied or Conflict, and any conflict
 * aborts the script. A separate pre-check fails when an alternative key matches more than one
 * target row. Key text, literal quoting and XML column substitution support these generators.
 */
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Extensions;
using EldeTia.Database.Helper;
using EldeTia.Common.Logging;
using EldeTia.SqlServer.Scripting.Extensions;
using EldeTia.SqlServer.Scripting.Helpers;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace EldeTia.SqlServer.Scripting;

public partial class MicrosoftDataScript : IScript
{
    private void WriteChangesetBanner(ISqlWriter writer, ISqlComponent component, ChangesetStaging changeset)
    {
        writer.WriteLine($"PRINT 'INFO: Changeset : {SqlText(changeset.WorkItem)} : {SqlText(component.Category)}.{SqlText(component.Name)}';");

        // Iterates the component's own tables, not the parameter's, and skips any table with no
        // staged change or with no entry in the table dictionary.
        foreach (var table in _component.Tables)
        {
            var counts = changeset.CountsFor(table.Id);
            if (counts.Total == 0 || !_tableDictionary.TryGetValue(table.Id, out var tableDef))
            {
                continue;
            }

            writer.WriteLine($"PRINT 'INFO: Changeset : {SqlText(GetTableName(tableDef))} : " +
                $"Inserts {counts.Inserts} : Updates {counts.Updates} : Deletes {counts.Deletes}';");
        }
    }

    /// <summary>
    /// Columns whose values decide whether a target row equals a staged row; under exact
    /// comparison, included and non-excluded alternative key columns are appended unless already
    /// present, with names matched case-insensitively.
    /// </summary>
    private ColumnDefinition[] UpdatedColumns(TableDefinition tableDef)
    {
        var updated = tableDef.GetUpdateColumnDefinitions();

        if (!_component.ExactComparison)
        {
            return updated;
        }

        var columns = new List<ColumnDefinition>();
        columns.AddRange(updated);
        columns.AddRange(tableDef.GetAlternativeKeyDefinitions().Where(key =>
            key.Include && !key.UpdateExclude &&
            !updated.Any(u => string.Equals(u.Name, key.Name, StringComparison.OrdinalIgnoreCase))));
        return columns.ToArray();
    }

    /// <summary>
    /// Serialising both column lists with FOR XML RAW and INTERSECTing them yields a row only when
    /// every value matches, with NULLs treated as equal; exact comparison adds a binary collation
    /// so case and accent differences count as changes.
    /// </summary>
    private string SameValues(string left, string right, ColumnDefinition[] compared)
    {
        var leftColumns = MicrosoftGeneralScript.GenerateUpdateColumnCriteria(left, compared);
        var rightColumns = MicrosoftGeneralScript.GenerateUpdateColumnCriteria(right, compared);
        if (!_component.ExactComparison)
        {
            return $"SELECT (SELECT {leftColumns} FOR XML RAW) INTERSECT SELECT (SELECT {rightColumns} FOR XML RAW)";
        }
        return $"SELECT (SELECT {leftColumns} FOR XML RAW) COLLATE Latin1_General_BIN2 " +
            $"INTERSECT SELECT (SELECT {rightColumns} FOR XML RAW) COLLATE Latin1_General_BIN2";
    }

    /// <summary>
    /// Emits the checks for one table into a table variable, then code that prints the
    /// already-applied count and, when any conflict exists, lists them, raises an error and
    /// returns.
    /// </summary>
    private void WriteChangesetCheck(ISqlWriter writer, TableDefinition tableDef, ChangesetStaging changeset)
    {
        var table = tableDef.RequireTable;
        var counts = changeset.CountsFor(table.Id);
        var cascades = tableDef.DeleteEnabled
            ? CascadeJoins(tableDef).ToList()
            : new List<JoinTable>();
        // Cascades are gathered first because a table with no staged rows can still lose rows
        // through a cascading delete, so it needs a check too.
        if (counts.Total == 0 && cascades.Count == 0)
        {
            return;
        }

        var tempTableName = _component.GetTempTableName(tableDef);
        var check = tempTableName + "_CHANGESET";
        var target = GetTableName(tableDef);
        var compared = UpdatedColumns(tableDef);
        var hasCompared = compared.Any(u => !u.IsComputed && u.UpdateTrigger);
        var alternateKeys = tableDef.GetAlternativeKeyDefinitions();
        var byAlternateKey = ChangesetRowIdentity.IdentifiesByAlternateKey(_component, tableDef.RequireTable,
            [.. tableDef.GetPrimaryKeyDefinitions().Select(k => k.Name)]);

        var context = new ChangesetContext { Target = target, TableDef = tableDef, HasCompared = hasCompared, Compared = compared,
            ByAlternateKey = byAlternateKey, AlternateKeys = alternateKeys, Writer = writer, Check = check };

        writer.WriteLine($"-- Changeset Check : {tableDef.Name}");
        writer.WriteLine($"DECLARE {check} TABLE([ID] INT IDENTITY(1, 1), [CHANGE] VARCHAR(20), [STATUS] VARCHAR(20), [KEY] NVARCHAR(MAX));");
        writer.WriteLine();

        // An AFTER row with no BEFORE row in the same change is an insert; this suffix keeps
        // updates out of the insert pass.
        var beforeUnmodified = $"AND NOT EXISTS (SELECT 1 FROM {tempTableName} [{ChangesetBeforeAlias}] WHERE " +
            $"{ChangesetRows(ChangesetBeforeAlias, "BEFORE")} AND " +
            $"{ChangesetSameChange(ChangesetBeforeAlias, ChangesetAfterAlias)})";

        if (counts.Inserts > 0)
        {
            // The CASE takes the first WHEN that matches, so a duplicated key is a conflict before
            // anything else; an insert whose key is absent is Apply, one already matching the
            // staged values is Applied.
            WriteChangeset("Insert", ChangesetAfterAlias, new[]
            {
                $"WHEN {SameKeysCountGreaterThanOne(ChangesetAfterAlias, ref context)} THEN 'Conflict'",
                $"WHEN NOT {ExistsInTarget(ChangesetAfterAlias, null, ref context)} THEN 'Apply'",
                $"WHEN {ExistsInTarget(ChangesetAfterAlias, ChangesetAfterAlias, ref context)} THEN 'Applied'",
                "ELSE 'Conflict'"
            }, $"FROM {tempTableName} [{ChangesetAfterAlias}]",
                $"WHERE {ChangesetRows(ChangesetAfterAlias, "AFTER")} {beforeUnmodified}", ref context);
        }

        if (counts.Updates > 0)
        {
            // Updates pair each AFTER row with its BEFORE row; a target equal to AFTER is Applied,
            // one still equal to BEFORE is Apply, and a missing or otherwise changed row is
            // Conflict.
            WriteChangeset("Update", ChangesetAfterAlias, new[]
            {
                $"WHEN {SameKeysCountGreaterThanOne(ChangesetAfterAlias, ref context)} THEN 'Conflict'",
                $"WHEN NOT {ExistsInTarget(ChangesetAfterAlias, null, ref context)} THEN 'Conflict'",
                $"WHEN {ExistsInTarget(ChangesetAfterAlias, ChangesetAfterAlias, ref context)} THEN 'Applied'",
                $"WHEN {ExistsInTarget(ChangesetAfterAlias, ChangesetBeforeAlias, ref context)} THEN 'Apply'",
                "ELSE 'Conflict'"
            }, $"FROM {tempTableName} [{ChangesetAfterAlias}]" +
                $" INNER JOIN {tempTableName} [{ChangesetBeforeAlias}] ON {ChangesetSameChange(ChangesetBeforeAlias, ChangesetAfterAlias)}" +
                $" AND {ChangesetRows(ChangesetBeforeAlias, "BEFORE")}",
                $"WHERE {ChangesetRows(ChangesetAfterAlias, "AFTER")}", ref context);
        }

        if (counts.Deletes > 0)
        {
            // A delete whose row is already gone counts as Applied; the row is deleted only while
            // it still equals the BEFORE image.
            WriteChangeset("Delete", ChangesetBeforeAlias, new[]
            {
                $"WHEN {SameKeysCountGreaterThanOne(ChangesetBeforeAlias, ref context)} THEN 'Conflict'",
                $"WHEN NOT {ExistsInTarget(ChangesetBeforeAlias, null, ref context)} THEN 'Applied'",
                $"WHEN {ExistsInTarget(ChangesetBeforeAlias, ChangesetBeforeAlias, ref context)} THEN 'Apply'",
                "ELSE 'Conflict'"
            }, $"FROM {tempTableName} {ChangesetDeletes(tableDef)}",
                string.Empty, ref context);
        }

        // Target rows reached through a cascade from a deleted parent are recorded as conflicts
        // unless the changeset itself stages their delete.
        foreach (var cascade in cascades)
        {
            writer.WriteLine($"INSERT INTO {check} ([CHANGE], [STATUS], [KEY])");
            writer.WriteLine($"SELECT 'Cascade', 'Conflict', {ChangesetKeyText(tableDef, tableDef.Alias, false)}");
            writer.WriteLine($"FROM {target} [{tableDef.Alias}]");
            WriteCascadeJoin(writer, tableDef, cascade);
            writer.WriteLine($"WHERE [{cascade.RequireReferenceTable.Alias}].[CHANGE] = 'DELETE'");
            writer.WriteLine($"AND NOT EXISTS (SELECT 1 FROM {tempTableName} {ChangesetDeletes(tableDef)} " +
                $"AND {MicrosoftGeneralScript.GetMergeOnJoin(tableDef, ChangesetBeforeAlias, tableDef.Alias)});");
            writer.WriteLine();
        }

        var applied = check + "_APPLIED";
        var conflicts = check + "_CONFLICTS";
        var conflict = check + "_CONFLICT";
        var cursor = tableDef.TableAlias + "_CHANGESET_CURSOR";
        var errorText = $"PRINT 'ERROR: Changeset Conflict : {SqlText(target)} : ' + ";

        // How many of the changes were found already applied, so a changeset redeployed
        // over its own earlier partial run says so rather than reads as all fresh.
        writer.WriteLine($"DECLARE {applied} INT = (SELECT COUNT(1) FROM {check} WHERE [STATUS] = 'Applied');");
        writer.WriteLine($"PRINT 'INFO: {tempTableName} : Changeset Changes Already Applied : ' + CAST({applied} AS VARCHAR);");

        writer.WriteLine($"DECLARE {conflicts} INT = (SELECT COUNT(1) FROM {check} WHERE [STATUS] = 'Conflict');");
        writer.WriteLine($"IF ({conflicts} > 0)");
        writer.WriteLine("BEGIN");
        writer.Indentation(true);
        writer.WriteLine($"DECLARE {conflict} NVARCHAR(MAX);");
        writer.WriteLine($"DECLARE {cursor} CURSOR LOCAL FAST_FORWARD FOR");
        writer.WriteLine($"SELECT TOP ({ChangesetConflictsListed}) [CHANGE] + ' : ' + [KEY] FROM {check} WHERE [STATUS] = 'Conflict' ORDER BY [ID];");
        writer.WriteLine($"OPEN {cursor};");
        writer.WriteLine($"FETCH NEXT FROM {cursor} INTO {conflict};");
        writer.WriteLine("WHILE @@FETCH_STATUS = 0");
        writer.WriteLine("BEGIN");
        writer.Indentation(true);
        writer.WriteLine($"{errorText}{conflict};");
        writer.WriteLine($"FETCH NEXT FROM {cursor} INTO {conflict};");
        writer.Indentation(false);
        writer.WriteLine("END");
        writer.WriteLine($"CLOSE {cursor};");
        writer.WriteLine($"DEALLOCATE {cursor};");
        writer.WriteLine($"IF ({conflicts} > {ChangesetConflictsListed})");
        writer.Indentation(true);
        writer.WriteLine($"{errorText}CAST({conflicts} - {ChangesetConflictsListed} AS VARCHAR) + ' more';");
        writer.Indentation(false);
        // RAISERROR reads % as a format marker, so literal percent signs are doubled; %d takes the
        // conflict count, and severity 16 with the RETURN that follows stops the rest of the
        // batch.
        writer.WriteLine($"RAISERROR(N'Error: %d Changeset Conflicts for Table [{SqlText(tableDef.Name).Replace("%", "%%")}]: the target no longer holds " +
            $"what changeset {SqlText(changeset.WorkItem).Replace("%", "%%")} changed', 16, 1, {conflicts});");
        writer.WriteLine("RETURN;");
        writer.Indentation(false);
        writer.WriteLine("END");
        writer.WriteLine();
    }

    /// <summary>
    /// Builds a SQL expression that renders a row's identity for messages: the alternative keys, or
    /// the primary keys when none exist, giving for example "[Code] = A1, [Id] = NULL".
    /// </summary>
    private static string ChangesetKeyText(TableDefinition tableDef, string alias, bool staged)
    {
        var identity = tableDef.GetAlternativeKeyDefinitions();
        if (identity.Length == 0)
        {
            identity = tableDef.GetPrimaryKeyDefinitions();
        }
        var parts = new List<string>();
        foreach (var key in identity)
        {
            // Style 121 gives date and time values a fixed canonical form with fractional seconds,
            // and style 1 prints binary as 0x-prefixed hex; other types use the default
            // conversion.
            var style = SqlServerDataTypeHelper.IsDateTimeType(key.DataType)
                || SqlServerDataTypeHelper.IsDateTime2Type(key.DataType)
                || SqlServerDataTypeHelper.IsDateType(key.DataType)
                || SqlServerDataTypeHelper.IsTimeType(key.DataType)
                || SqlServerDataTypeHelper.IsDateTimeOffsetType(key.DataType)
                    ? ", 121"
                    : SqlServerDataTypeHelper.IsBinaryType(key.DataType)
                        ? ", 1"
                        : string.Empty;
            parts.Add($"N'[{SqlText(key.Name)}] = ' + ISNULL(CONVERT(NVARCHAR(MAX), [{alias}].[{key.Name}]{style}), N'NULL')");
        }

        var joined = parts.Count > 0 ? string.Join(" + N', ' + ", parts) : "N''";
        // Staged rows are prefixed with their change number so two changes touching the same key
        // can be told apart.
        return staged ? $"N'Change ' + CAST([{alias}].[DS_CHANGESET_CHANGE] AS NVARCHAR(10)) + N' : ' + {joined}" : joined;
    }

    /// <summary>
    /// Doubles single quotes so the text can sit inside a T-SQL string literal; null becomes an
    /// empty literal.
    /// </summary>
    private static string SqlText(string text) => (text ?? string.Empty).Replace("'", "''");

    /// <summary>
    /// Writes a guard that fails the deployment when a staged alternative key value matches several
    /// target rows, so a changeset keyed by it could not be applied unambiguously.
    /// </summary>
    private void WriteAlternativeKeyCheck(int tableId, ISqlWriter writer, ISqlComponent component, IRowDataSource rowSource,
        Dictionary<int, DataTable> readRows)
    {
        var tableDef = TableFor(tableId);
        if (!tableDef.RequireTable.InsertEnabled && !tableDef.RequireTable.UpdateEnabled && !tableDef.DeleteEnabled)
        {
            // A template carrying none of the changeset's operations for this table has no check to make.
            return;
        }

        var altKeys = tableDef.GetAlternativeKeyDefinitions();
        if (altKeys.Length == 0 || !tableDef.GetPrimaryKeyDefinitions().Any(pk => pk.Transient))
        {
            // No alternative key to duplicate, or a primary key already identifying the row.
            return;
        }

        var rows = rowSource.GetTableData(tableDef, component, false);
        // The rows read are stored for the caller even when a later check skips the guard.
        readRows[tableId] = rows;
        if (altKeys.Any(k => !rows.Columns.Contains(k.Name)))
        {
            return;
        }

        // Rows with a NULL in any alternative key column are left out, since an equality join
        // could not match them anyway.
        var keys = rows.Rows.Cast<DataRow>()
            .Where(row => altKeys.All(k => !row.IsNull(k.Name)))
            .Select(row => "(" + string.Join(", ", altKeys.Select(k => MicrosoftGeneralScript.ToEscapedString(row[k.Name], k))) + ")")
            .ToList();
        if (keys.Count == 0)
        {
            return;
        }

        var duplicateVariable = "@" + tableDef.TableAlias + "_DUPLICATE_KEY";
        var keyColumns = string.Join(", ", altKeys.Select(k => $"[TGT].[{k.Name}]"));
        var keyText = string.Join(", N', ', ", altKeys.Select(k => $"N'{SqlText(k.Name)} = ', [TGT].[{k.Name}]"));
        var joinOn = string.Join(" AND ", altKeys.Select(k => $"[{tableDef.Alias}].[{k.Name}] = [TGT].[{k.Name}]"));
        // The target name is bracketed, with the schema prefix only when a schema is set.
        var target = string.IsNullOrEmpty(tableDef.Schema)
            ? "[" + tableDef.Name + "]"
            : $"[{tableDef.Schema}].[{tableDef.Name}]";

        // A key value held by more than one target row cannot say which row a change means,
        // so this is raised before the Changeset Check runs.
        writer.WriteLine($"-- Check {_component.GetTempTableName(tableDef)} Alternative Keys Identify One Row");
        writer.WriteLine($"DECLARE {duplicateVariable} NVARCHAR(4000) = (");
        writer.Indentation(true);
        // The VALUES list LEFT JOINs the target and is grouped by key, so a key meeting two target
        // rows counts 2; a key listed twice in the data also counts 2, even with no match. TOP 1
        // reports just one such key.
        writer.WriteLine($"SELECT TOP 1 CONCAT({keyText})");
        writer.WriteLine("FROM (VALUES");
        writer.Indentation(true);
        for (var i = 0; i < keys.Count; i++)
        {
            writer.WriteLine(keys[i] + (i < keys.Count - 1 ? "," : string.Empty));
        }
        writer.Indentation(false);
        writer.WriteLine($") AS TGT({string.Join(", ", altKeys.Select(k => $"[{k.Name}]"))})");
        writer.WriteLine($"LEFT JOIN {target} [{tableDef.Alias}]");
        writer.WriteLine($"ON {joinOn}");
        writer.WriteLine($"GROUP BY {keyColumns}");
        writer.WriteLine("HAVING COUNT(1) > 1);");
        writer.Indentation(false);
        // A scalar subquery over an empty result gives NULL, so the variable stays NULL when no
        // key is duplicated.
        writer.WriteLine($"IF ({duplicateVariable} IS NOT NULL)");
        writer.WriteLine("BEGIN");
        writer.Indentation(true);
        writer.WriteLine($"RAISERROR(N'Error: Table [{SqlText(tableDef.Name).Replace("%", "%%")}]: more than one row holds %s, so which row each change means cannot be told. " +
            $"Make the key unique, or correct the template''s alternative key, then deploy again.', 16, 1, {duplicateVariable});");
        writer.WriteLine("RETURN;");
        writer.Indentation(false);
        writer.WriteLine("END");
        writer.WriteLine();
    }

    /// <summary>
    /// Applies each XPath substitution of the column's XML definition, in order, to the parsed
    /// value of that row, sharing the substitution dictionary across calls.
    /// </summary>
    private void ProcessXmlColumn(IRowDataSource rowSource, IDbConnection conn, string schema, ColumnDefinition columnDefinition,
        Dictionary<string, XmlSubstitutionResult> xmlSubstitutions, DataRow row, StringBuilder line = null)
    {
        // A column without an XML definition cannot be processed, so this throws rather than
        // passing the value through.
        var xmlColumn = columnDefinition.XmlColumn ?? throw new InvalidOperationException($"Column '{columnDefinition.Name}' has no Xml definition.");
        var xml = XDocument.Parse(row[columnDefinition.Name].ToString() ?? string.Empty);

        foreach (var xpath in xmlColumn.Xpaths)
        {
            ProcessXmlColumnXpath(rowSource, conn, schema, xmlSubstitutions, xml, xpath);
        }

        // When a line builder is given, the rewritten XML is appended unformatted as an escaped
        // SQL literal; without one, only the substitution calls take effect.
        line?.Append(MicrosoftGeneralScript.ToEscapedString(xml.ToString(SaveOptions.DisableFormatting), columnDefinition));
    }
}
