using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Database;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Helpers;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.LicenseManager;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Oracle.Scripting.Extensions;
using Microsoft.Extensions.Logging;
using EldeTia.Common.Helpers;
using EldeTia.Database.Providers;

namespace EldeTia.Oracle.Scripting.Helpers;

/// <summary>
/// Generates general-purpose Oracle script framework elements shared across extract and changeset patterns.
/// Covers header/footer directives, END blocks, variable declarations, and table naming.
/// </summary>
public static class OracleGeneralScript
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Writes the standard script header comment block containing version info, metadata, and licensing text.
    /// </summary>
    /// <param name="writer">The SQL writer to append content to.</param>
    /// <param name="environment">The target environment.</param>
    /// <param name="metadata">Script metadata to embed in the header.</param>
    /// <param name="isRollbackScript">Whether this is a rollback script.</param>
    /// <param name="licensedTo">Optional licensee text; defaults to the <see cref="License"/> instance when null.</param>
    private static void WriteNotice(ISqlWriter writer, string environment, ScriptMetadata metadata, bool isRollbackScript, string? licensedTo)
    {
        // A null licensedTo falls back to the License instance; an empty result is then reported
        // as a demo licence below.
        string licenseText = licensedTo ?? License.Instance.LicensedTo;
        // Relaxed escaping keeps characters such as quotes and '+' readable in the one-line
        // metadata comment.
        string metadataJson = JsonSerializer.Serialize(metadata, new JsonSerializerOptions
        {
            WriteIndented = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });

        if (isRollbackScript)
        {
            writer.WriteLine("-- ================================ REVERSAL SCRIPT ================================");
            // The metadata line is written raw, so it bypasses any processing the writer applies
            // to WriteLine.
            writer.WriteRawLine("-- Metadata: " + metadataJson);
            writer.WriteLine("-- Generated: " + DateTime.UtcNow.ToString(CultureInfo.InvariantCulture.DateTimeFormat.UniversalSortableDateTimePattern));
            writer.WriteLine("-- Environment: " + environment);
        }
        else
        {
            writer.WriteLine("-- =================================================================================");
            writer.WriteRawLine("-- Metadata: " + metadataJson);
        }

        writer.WriteLine("-- Copyright: Example Software Co, All rights reserved");

        if (string.IsNullOrEmpty(licenseText))
        {
            writer.WriteLine("-- License: Demo - Not permitted for commercial use");
        }
        else
        {
            writer.WriteLine("-- License: " + licenseText);
        }

        writer.WriteLine("-- =================================================================================");
    }

    /// <summary>
    /// Writes the script notice and optional SET options.
    /// </summary>
    public static void BeginScript(ISqlWriter writer, DataTemplate component, string environment, ScriptMetadata metadata, bool isRollbackScript, string licensedTo)
    {
        WriteNotice(writer, environment, metadata, isRollbackScript, licensedTo);

        // The blank line after the SET options is written only when at least one option exists.
        if (component.Options.Any())
        {
            foreach (Option option in component.Options)
            {
                writer.WriteLine($"SET {option.Name} {option.Value};");
            }

            writer.WriteLine();
        }
    }

    /// <summary>
    /// Writes PL/SQL variable declarations for row count and report summary of a table.
    /// </summary>
    public static void WriteVariableDeclarations(ISqlWriter writer, TableDefinition tableDef)
    {
        StringBuilder stringBuilder = new();
        stringBuilder.Append(OracleVariableHelper.GetTableRowCountVariableName(tableDef));
        stringBuilder.Append(" NUMBER;");
        writer.WriteLine(stringBuilder.ToString());

        stringBuilder.Clear();
        stringBuilder.Append(OracleVariableHelper.GetTableReportSummaryVariableName(tableDef));
        stringBuilder.Append(" VARCHAR2(100);");
        writer.WriteLine(stringBuilder.ToString());
    }

    /// <summary>
    /// Writes DROP TABLE statements for each private temporary table (PTT) used by the component.
    /// Only emitted when the component has a <c>PttTablePrefix</c> configured.
    /// </summary>
    /// <param name="writer">The SQL writer to append content to.</param>
    /// <param name="component">The data template component.</param>
    /// <param name="tableDictionary">Map from table ID to its <see cref="TableDefinition"/>.</param>
    public static void DropPrivateTemporaryTablesScript(ISqlWriter writer, DataTemplate component, Dictionary<int, TableDefinition> tableDictionary)
    {
        // Private temporary tables are dropped only in PTT mode; GTT tables are dropped in their
        // own creation block.
        if (!string.IsNullOrWhiteSpace(component.PttTablePrefix))
        {
            writer.WriteLine();

            foreach (Table tbl in component.Tables)
            {
                // Every component table must be in tableDictionary, or the indexer throws
                // KeyNotFoundException.
                TableDefinition tableDef = tableDictionary[tbl.Id];
                StringBuilder stringBuilder = new();
                stringBuilder.Append("EXECUTE IMMEDIATE 'DROP TABLE ");
                stringBuilder.Append(component.GetTempTableName(tableDef));
                stringBuilder.Append("';");
                writer.WriteLine(stringBuilder.ToString());
            }

            writer.WriteLine();
        }
    }

    /// <summary>
    /// Writes the optional script hash placeholder and the closing END block.
    /// </summary>
    /// <param name="writer">The SQL writer to append content to.</param>
    /// <param name="includeHash">When <c>true</c>, emits the ELDETIA_HASHCODE placeholder line.</param>
    public static void EndScript(ISqlWriter writer, bool includeHash)
    {
        if (includeHash)
        {
            writer.WriteLine("dbms_output.put_line('INFO: Script Hash : ${ELDETIA_HASHCODE}');");
        }

        // Indentation is reduced before END so the closing line lines up with its BEGIN.
        writer.Indentation(false);
        writer.WriteLine("END;");
    }

    /// <summary>
    /// Writes a DBMS_OUTPUT statement indicating that a script section or table operation has started.
    /// </summary>
    public static void WriteStartedScriptMessage(ISqlWriter writer, string category, string filename)
    {
        StringBuilder stringBuilder = new();
        stringBuilder.Append("dbms_output.put_line('INFO: Started Script : ");
        stringBuilder.Append(category);
        stringBuilder.Append('.');
        stringBuilder.Append(filename);
        // The mask writes minutes with 'mm', which Oracle formats as the month, not 'MI'.
        stringBuilder.Append(" : ' || TO_CHAR(SYSTIMESTAMP, 'YYYY-MM-DD HH24:mm:ss.FF3'));");
        writer.WriteLine(stringBuilder.ToString());
    }

    /// <summary>
    /// Writes a DBMS_OUTPUT statement indicating that a script section or table operation has finished.
    /// </summary>
    public static void WriteFinishedScriptMessage(ISqlWriter writer, string category, string name)
    {
        StringBuilder stringBuilder = new();
        stringBuilder.Append("dbms_output.put_line('INFO: Finished Script : ");
        stringBuilder.Append(category);
        stringBuilder.Append('.');
        stringBuilder.Append(name);
        stringBuilder.Append(" : ' || TO_CHAR(SYSTIMESTAMP, 'YYYY-MM-DD HH24:mm:ss.FF3'));");
        writer.WriteLine(stringBuilder.ToString());
    }

    /// <summary>
    /// Writes a table header block (divider lines and table name) before an individual table's PL/SQL section.
    /// </summary>
    public static void WriteTableTitle(ISqlWriter writer, string? schema, string table)
    {
        writer.WriteLine("-- =================================================================================");
        StringBuilder stringBuilder = new();
        stringBuilder.Append("-- TABLE : \"");
        if (!string.IsNullOrEmpty(schema))
        {
            stringBuilder.Append(schema);
            stringBuilder.Append("\".\"");
        }

        stringBuilder.Append(table);
        stringBuilder.Append('"');
        writer.WriteLine(stringBuilder.ToString());
        writer.WriteLine("-- =================================================================================");
    }

    /// <summary>
    /// Builds a comma-separated list of key column references for a table's identifying columns,
    /// using the supplied prefix as a table alias or schema qualifier.
    /// </summary>
    public static string GetKeyColumns(TableDefinition tableDef, string? prefix)
    {
        StringBuilder stringBuilder = new();
        ColumnDefinition[] alternativeKeys = tableDef.GetAlternativeKeyDefinitions();
        // The alternative key takes precedence; the primary key is used only when no alternative
        // key is defined. A table with neither gives an empty string.
        if (alternativeKeys.Length > 0)
        {
            for (int i = 0; i < alternativeKeys.Length; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append(", ");
                }

                if (!string.IsNullOrEmpty(prefix))
                {
                    stringBuilder.Append('"');
                    stringBuilder.Append(prefix);
                    stringBuilder.Append("\".");
                }

                stringBuilder.Append('"');
                stringBuilder.Append(alternativeKeys[i].Name);
                stringBuilder.Append('"');
            }
        }
        else
        {
            ColumnDefinition[] primaryKeys = tableDef.GetPrimaryKeyDefinitions();
            for (int i = 0; i < primaryKeys.Length; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append(", ");
                }

                if (!string.IsNullOrEmpty(prefix))
                {
                    stringBuilder.Append('"');
                    stringBuilder.Append(prefix);
                    stringBuilder.Append("\".");
                }

                stringBuilder.Append('"');
                stringBuilder.Append(primaryKeys[i].Name);
                stringBuilder.Append('"');
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Whether the component uses only the table's own (transient / alternative) key,
    /// so the primary key is <b>not</b> kept as a key column in the loaded schema. In that
    /// case the primary key is supplied lookup-only and never appears among the identity columns.
    /// </summary>
    public static bool IdentifiedByOwnKey(DataTemplate component, TableDefinition tableDef)
    {
        // With no alternative key the table can never be identified by its own key.
        if (tableDef.GetAlternativeKeyDefinitions().Length == 0)
        {
            return false;
        }

        Table table = tableDef.RequireTable;
        IReadOnlyCollection<string> tablePks = [.. tableDef.GetPrimaryKeyDefinitions().Select(k => k.Name)];

        return !ChangesetRowIdentity.IdentifiesByAlternateKey(
            component,
            table,
            tablePks);
    }

    /// <summary>
    /// Columns that uniquely identify a row: the component's own key, or the primary key when the
    /// table is identified by its own key (alternative / transient). Used by the load (MERGE/WHERE).
    /// </summary>
    public static string GetIdentityColumns(DataTemplate component, TableDefinition tableDef, string? prefix)
    {
        // The two paths differ: when identified by its own key the primary key is listed,
        // otherwise GetKeyColumns prefers the alternative key.
        return IdentifiedByOwnKey(component, tableDef)
            ? Columns(tableDef.GetPrimaryKeyDefinitions(), prefix)
            : GetKeyColumns(tableDef, prefix);
    }

    /// <summary>
    /// Identity-matching join between a source and target alias. Mirrors <see cref="GetIdentityColumns"/>.
    /// </summary>
    public static string GetIdentityJoined(DataTemplate component, TableDefinition tableDef, string? srcPrefix, string? tgtPrefix)
    {
        // Joins by its own key go through GetMergeOnJoin, so PrimaryKeyMerge can switch them to
        // the primary key.
        return IdentifiedByOwnKey(component, tableDef)
            ? GetMergeOnJoin(tableDef, srcPrefix, tgtPrefix)
            : GetKeyColumnJoined(tableDef, srcPrefix, tgtPrefix);
    }

    /// <summary>
    /// Renders a column list, optionally qualified/aliased by <paramref name="prefix"/>.
    /// </summary>
    private static string Columns(IEnumerable<ColumnDefinition> columns, string? prefix)
    {
        return string.Join(", ", columns.Select(c => string.IsNullOrEmpty(prefix) ? "\"" + c.Name + "\"" : $"\"{prefix}\".\"{c.Name}\""));
    }

    /// <summary>
    /// Builds a join predicate (equality chain) between key columns of two prefixed source/target
    /// references for use in MERGE <c>ON</c> or <c>WHERE</c> subcategory clauses.
    /// </summary>
    public static string GetKeyColumnJoined(TableDefinition tableDef, string? srcPrefix, string? tgtPrefix)
    {
        StringBuilder stringBuilder = new();
        ColumnDefinition[] alternativeKeys = tableDef.GetAlternativeKeyDefinitions();
        if (alternativeKeys.Length > 0)
        {
            for (int i = 0; i < alternativeKeys.Length; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append(" AND ");
                }

                stringBuilder.Append('"');
                // A null or empty prefix still gets quotes here, giving "".col, unlike
                // GetKeyColumns which leaves the qualifier out.
                stringBuilder.Append(srcPrefix);
                stringBuilder.Append("\".\"");
                stringBuilder.Append(alternativeKeys[i].Name);
                stringBuilder.Append('"');
                stringBuilder.Append(" = ");
                stringBuilder.Append('"');
                stringBuilder.Append(tgtPrefix);
                stringBuilder.Append("\".\"");
                stringBuilder.Append(alternativeKeys[i].Name);
                stringBuilder.Append('"');
            }
        }
        else
        {
            ColumnDefinition[] primaryKeys = tableDef.GetPrimaryKeyDefinitions();
            for (int i = 0; i < primaryKeys.Length; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append(" AND ");
                }

                stringBuilder.Append('"');
                stringBuilder.Append(srcPrefix);
                stringBuilder.Append("\".\"");
                stringBuilder.Append(primaryKeys[i].Name);
                stringBuilder.Append('"');
                stringBuilder.Append(" = ");
                stringBuilder.Append('"');
                stringBuilder.Append(tgtPrefix);
                stringBuilder.Append("\".\"");
                stringBuilder.Append(primaryKeys[i].Name);
                stringBuilder.Append('"');
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Builds the join predicate used by MERGE <c>ON</c> and UPDATE <c>WHERE</c> clauses.
    /// </summary>
    /// <remarks>
    /// Unless the table is configured with PrimaryKeyMerge flag set, an alternative key is preferred over the
    /// primary key for the join criteria only where one exists, this improves the chances of an index
    /// being used. However when the target column is a primary key column, the primary key is always
    /// used to avoid potential constraint violations with oracle due to this being a primary key column
    /// that cannot be changed without dropping and recreating the constraint.
    /// </remarks>
    public static string GetMergeOnJoin(TableDefinition tableDef, string? srcPrefix, string? tgtPrefix)
    {
        StringBuilder stringBuilder = new();
        ColumnDefinition[] alternativeKeys = tableDef.GetAlternativeKeyDefinitions();
        // The alternative key is used only when PrimaryKeyMerge is false; otherwise the primary
        // key join is used.
        if (alternativeKeys.Length > 0 && tableDef.RequireTable.PrimaryKeyMerge == false)
        {
            for (int i = 0; i < alternativeKeys.Length; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append(" AND ");
                }

                stringBuilder.Append('"');
                stringBuilder.Append(srcPrefix);
                stringBuilder.Append("\".\"");
                stringBuilder.Append(alternativeKeys[i].Name);
                stringBuilder.Append('"');
                stringBuilder.Append(" = ");
                stringBuilder.Append('"');
                stringBuilder.Append(tgtPrefix);
                stringBuilder.Append("\".\"");
                stringBuilder.Append(alternativeKeys[i].Name);
                stringBuilder.Append('"');
            }
        }
        else
        {
            ColumnDefinition[] primaryKeys = tableDef.GetPrimaryKeyDefinitions();
            for (int i = 0; i < primaryKeys.Length; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append(" AND ");
                }

                stringBuilder.Append('"');
                stringBuilder.Append(srcPrefix);
                stringBuilder.Append("\".\"");
                stringBuilder.Append(primaryKeys[i].Name);
                stringBuilder.Append('"');
                stringBuilder.Append(" = ");
                stringBuilder.Append('"');
                stringBuilder.Append(tgtPrefix);
                stringBuilder.Append("\".\"");
                stringBuilder.Append(primaryKeys[i].Name);
                stringBuilder.Append('"');
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Returns the double-quoted, optionally schema-qualified name of a table for use in SQL statements.
    /// </summary>
    public static string GetQualifiedName(TableDefinition tableDef)
    {
        ArgumentNullException.ThrowIfNull(tableDef, nameof(tableDef));

        StringBuilder stringBuilder = new();
        if (!string.IsNullOrEmpty(tableDef.Schema))
        {
            stringBuilder.Append('"');
            stringBuilder.Append(tableDef.Schema);
            stringBuilder.Append('"');
            stringBuilder.Append('.');
        }

        stringBuilder.Append('"');
        stringBuilder.Append(tableDef.Name);
        stringBuilder.Append('"');

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Generates the WHERE OR clause for change detection.
    /// </summary>
    public static string GetUpdateColumnCriteria(ColumnDefinition[] updateDefinitions, string alias, bool staged)
    {
        ArgumentNullException.ThrowIfNull(updateDefinitions, nameof(updateDefinitions));

        StringBuilder stringBuilder = new();

        for (int i = 0; i < updateDefinitions.Length; ++i)
        {
            // Computed columns and columns that do not trigger updates are never compared.
            if (updateDefinitions[i].IsComputed || !updateDefinitions[i].UpdateTrigger)
            {
                continue;
            }

            // Entries are joined with ", " and skipped columns add no separator, so a list with no
            // qualifying columns returns an empty string.
            if (stringBuilder.Length > 0)
            {
                stringBuilder.Append(", ");
            }

            bool isClobLike = "CLOB".Equals(updateDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase)
                || "NCLOB".Equals(updateDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase);
            bool isXml = "XMLTYPE".Equals(updateDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase);
            // DBMS_CRYPTO.HASH only takes RAW, BLOB, CLOB or NCLOB — a non-character (VARCHAR2/
            // NUMBER/DATE…) overridden type must be converted to a string first.
            bool needsStringConversion = staged && updateDefinitions[i].OverrideDataType != updateDefinitions[i].DataType;

            // LOB columns are hashed before comparison (a LOB column can never be a column in a
            // composite index or can key in to another column of a different size)
            if (isClobLike || isXml)
            {
                stringBuilder.Append("CASE WHEN ");
                stringBuilder.Append('"');
                stringBuilder.Append(alias);
                stringBuilder.Append("\".\"");
                stringBuilder.Append(updateDefinitions[i].Name);
                stringBuilder.Append("\" IS NULL THEN NULL ELSE ");
                // Convert the XML value to a CLOB before hashing. Same for each string type being
                // overridden - DBMS_CRYPTO.HASH will not produce accurate results in some cases when overridden to string
                stringBuilder.Append("dbms_crypto.HASH(");

                // TO_CLOB is opened here only for CLOB or NCLOB columns, and the branch below that
                // closes it uses the same condition so the parentheses always balance.
                if (isClobLike && needsStringConversion)
                {
                    stringBuilder.Append("TO_CLOB(");
                }
            }

            stringBuilder.Append('"');
            stringBuilder.Append(alias);
            stringBuilder.Append("\".\"");
            stringBuilder.Append(updateDefinitions[i].Name);
            stringBuilder.Append('"');

            // XMLTYPE is hashed through getClobVal(), which needs no TO_CLOB wrapper.
            if (isXml)
            {
                stringBuilder.Append(".getClobVal(), dbms_crypto.hash_sh256) END");
            }
            else if (isClobLike)
            {
                // Close any TO_CLOB parenthesis opened when staged
                if (needsStringConversion)
                {
                    stringBuilder.Append(')');
                }

                stringBuilder.Append(", dbms_crypto.hash_sh256) END");
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Writes the session-specific global temporary table (GTT) or private temporary table (PTT) DDL for a table definition.
    /// </summary>
    public static void WriteTempTable(ISqlWriter writer, DataTemplate component, TableDefinition tableDefinition)
    {
        // An empty or whitespace PttTablePrefix selects global temporary tables; otherwise private
        // temporary tables are used.
        bool isGttMode = string.IsNullOrWhiteSpace(component.PttTablePrefix);

        // --- GTT MODE (Wrapped in EXECUTE IMMEDIATE) ---
        StringBuilder stringBuilder = new();

        // In GTT mode the drop is wrapped in its own block that ignores only ORA-00942, so a rerun
        // after an aborted run does not fail when the table is already gone.
        if (isGttMode)
        {
            // 1. Drop the GTT if it already exists (e.g., from a prior aborted run)
            writer.WriteLine("BEGIN");
            writer.Indentation(true);
            stringBuilder.Append("EXECUTE IMMEDIATE 'DROP TABLE ");
            stringBuilder.Append(component.GetTempTableName(tableDefinition));
            stringBuilder.Append("';");
            writer.WriteLine(stringBuilder.ToString());

            writer.WriteLine("EXCEPTION");
            writer.WriteLine("WHEN OTHERS THEN");
            writer.WriteLine("IF SQLCODE <> -942 THEN"); // -942 is 'table or view does not exist'
            writer.Indentation(true);
            writer.WriteLine("RAISE;"); // If it's a different error, we actually want to know
            writer.Indentation(false);
            writer.WriteLine("END IF;");
            writer.Indentation(false);
            writer.WriteLine("END;");
            writer.WriteLine("/");
            writer.WriteLine();
            stringBuilder.Clear();
        }

        if (isGttMode)
        {
            writer.WriteLine("BEGIN");
            writer.Indentation(true);

            // 2. Create the GTT table
            stringBuilder.Append("EXECUTE IMMEDIATE 'CREATE GLOBAL TEMPORARY TABLE ");
        }
        else
        {
            // 2 Create the PTT table
            stringBuilder.Append("CREATE PRIVATE TEMPORARY TABLE ");
        }

        stringBuilder.Append(component.GetTempTableName(tableDefinition));
        stringBuilder.Append(" (");

        // In GTT mode every column is written on its own line and the buffer cleared; in PTT mode
        // the whole statement builds up in one buffer and is written once at the end.
        if (isGttMode)
        {
            // 3 Create the tables columns
            writer.WriteLine(stringBuilder.ToString());
            stringBuilder.Clear();
            writer.Indentation(true);
        }

        // Output all columns from the target table.
        foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
        {
            // Excluded and computed columns get no staging column.
            if (columnDefinition.Include && !columnDefinition.IsComputed)
            {
                stringBuilder.Append('"');
                stringBuilder.Append(columnDefinition.Name);
                stringBuilder.Append("\" ");
                stringBuilder.Append(GetDataTypeSql(columnDefinition, true));
                stringBuilder.Append(", ");
                if (isGttMode)
                {
                    writer.WriteLine(stringBuilder.ToString());
                    stringBuilder.Clear();
                }
            }
        }

        foreach (JoinTable joinTable in tableDefinition.RequireTable.JoinTables)
        {
            foreach (var columns in joinTable.GetJoinColumns())
            {
                ColumnDefinition foreignColumnDef = columns.Value;
                // Transient foreign columns are staged as the referenced table's alternative key
                // columns, named Alias_Column.
                if (foreignColumnDef.Transient)
                {
                    foreach (ColumnDefinition referenceTable in joinTable.RequireReferenceTable.GetAlternativeKeyDefinitions())
                    {
                        stringBuilder.Append('"');
                        stringBuilder.Append(joinTable.RequireReferenceTable.Alias);
                        stringBuilder.Append('_');
                        stringBuilder.Append(referenceTable.Name);
                        stringBuilder.Append("\" ");
                        stringBuilder.Append(GetDataTypeSql(referenceTable, false));
                        stringBuilder.Append(", ");
                        if (isGttMode)
                        {
                            writer.WriteLine(stringBuilder.ToString());
                            stringBuilder.Clear();
                        }
                    }
                }
            }
        }

        foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
        {
            if (columnDefinition.HasLookup)
            {
                foreach (Lookup lookup in columnDefinition.Lookups)
                {
                    TableDefinition? referenceTable = lookup.RequireLookupTableDefinition;

                    foreach (Criteria criteria in lookup.Criterias)
                    {
                        stringBuilder.Append('"');
                        stringBuilder.Append(lookup.TableAlias);
                        stringBuilder.Append('_');
                        stringBuilder.Append(criteria.Column);
                        stringBuilder.Append("\" ");
                        // With no lookup table definition, the type comes from the lookup's own
                        // type fields; otherwise the referenced column's base type is used. A
                        // missing column there would pass null, and the helper would then fall
                        // back to VARCHAR(30).
                        if (referenceTable is not null)
                        {
                            ColumnDefinition? refColumnDef = referenceTable.GetColumnDefinition(criteria.Column);
                            stringBuilder.Append(GetDataTypeSql(refColumnDef!));
                        }
                        else
                        {
                            stringBuilder.Append(GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                        }

                        stringBuilder.Append(", ");
                        if (isGttMode)
                        {
                            writer.WriteLine(stringBuilder.ToString());
                            stringBuilder.Clear();
                        }
                    }
                }
            }
        }

        // Write the action column, described as a varchar2(6), and terminate the statement.
        stringBuilder.Append('"');
        stringBuilder.Append(component.GttActionColumn);
        stringBuilder.Append("\" ");
        stringBuilder.Append("VARCHAR2(6)");

        // ✅ CLOSE THE TABLE DEFINITION AND THE PL/SQL BLOCK
        if (isGttMode)
        {
            writer.WriteLine(stringBuilder.ToString());
            stringBuilder.Clear();
            writer.Indentation(false);
            writer.WriteLine(")");
            // In GTT mode rows are removed on commit while the table definition stays; in PTT mode
            // the definition itself is dropped on commit.
            writer.WriteLine("ON COMMIT DELETE ROWS");
            writer.WriteLine("';");
            writer.Indentation(false);
            writer.WriteLine("END;");
            writer.WriteLine("/");
            writer.WriteLine();
        }
        else
        {
            stringBuilder.Append(") ON COMMIT DROP DEFINITION;");
            writer.WriteLine(stringBuilder.ToString());
            stringBuilder.Clear();
        }
    }

    /// <summary>
    /// Builds an Oracle SQL data type specification from a column definition.
    /// </summary>
    /// <param name="column">The column definition defining the data type.</param>
    /// <returns>An Oracle-specific data type string.</returns>
    public static string GetDataTypeSql(ColumnDefinition column, bool overrideType = false)
    {
        string? type;
        int length;
        decimal precision;
        decimal scale;

        // The override type is used only when overrideType is requested and an override is set;
        // otherwise the base type is used.
        if (overrideType && !string.IsNullOrEmpty(column?.OverrideDataType))
        {
            // We want to build the override data type (exports to stage use the overrides)
            type = column.OverrideDataType;
            length = column.OverrideLength;
            precision = column.OverridePrecision;
            scale = column.OverrideScale;
        }
        else if (column is not null)
        {
            // We want to build the base data type (loads to target and bk_records)
            type = column.DataType;
            length = column.Length;
            precision = column.Precision;
            scale = column.Scale;
        }
        else
        {
            // A null column falls back to VARCHAR(30).
            type = "VARCHAR";
            length = 30;
            precision = 0;
            scale = 0;
        }

        // A blank type is logged and then raised as a ScriptingException, not passed on to the
        // type builder.
        if (string.IsNullOrWhiteSpace(type))
        {
            string message = "Unable to determine the data type for column " + column?.Name;
            Log.LogError(message);
            throw new ScriptingException(message);
        }

        return GetDataTypeSql(type, length, precision, scale);
    }

    /// <summary>
    /// Builds an Oracle data type string from raw type components.
    /// </summary>
    public static string GetDataTypeSql(string dataType, int length, decimal precision, decimal scale)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataType, nameof(dataType));
        StringBuilder stringBuilder = new();

        // Handle Oracle specific data types
        if (dataType.StartsWith("INTERVAL YEAR", StringComparison.OrdinalIgnoreCase))
        {
            return dataType.ToUpper();
        }
        else if (dataType.StartsWith("INTERVAL DAY", StringComparison.OrdinalIgnoreCase))
        {
            return dataType.ToUpper();
        }
        else if (dataType.StartsWith("TIMESTAMP", StringComparison.OrdinalIgnoreCase))
        {
            return dataType.ToUpper();
        }

        // Handle data types with length and decimals.
        switch (dataType.ToUpper())
        {
            case "VARCHAR":
            {
                stringBuilder.Append("VARCHAR(");
                // A length below 1 gives the 4000 default here; the CHAR, NCHAR and RAW cases
                // below use 2000.
                stringBuilder.Append(length < 1 ? "4000" : Convert.ToString(length));
                stringBuilder.Append(')');
                break;
            }

            case "VARCHAR2":
            {
                stringBuilder.Append("VARCHAR2(");
                stringBuilder.Append(length < 1 ? "4000" : Convert.ToString(length));
                stringBuilder.Append(')');
                break;
            }

            case "NVARCHAR2":
            {
                stringBuilder.Append("NVARCHAR2(");
                stringBuilder.Append(length < 1 ? "4000" : Convert.ToString(length));
                stringBuilder.Append(')');
                break;
            }

            case "CHAR":
            {
                stringBuilder.Append("CHAR(");
                stringBuilder.Append(length < 1 ? "2000" : Convert.ToString(length));
                stringBuilder.Append(')');
                break;
            }
            
            case "NCHAR":
            {
                stringBuilder.Append("NCHAR(");
                stringBuilder.Append(length < 1 ? "2000" : Convert.ToString(length));
                stringBuilder.Append(')');
                break;
            }

            case "RAW":
            {
                stringBuilder.Append("RAW(");
                stringBuilder.Append(length < 1 ? "2000" : Convert.ToString(length));
                stringBuilder.Append(')');
                break;
            }

            case "DECIMAL":
            {
                // DECIMAL, DEC and NUMERIC always write both precision and scale, even when they
                // are zero.
                stringBuilder.Append("DECIMAL(");
                stringBuilder.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
                stringBuilder.Append(',');
                stringBuilder.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
                stringBuilder.Append(')');
                break;
            }

            case "DEC":
            {
                stringBuilder.Append("DEC(");
                stringBuilder.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
                stringBuilder.Append(',');
                stringBuilder.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
                stringBuilder.Append(')');
                break;
            }

            case "NUMBER":
            {
                stringBuilder.Append("NUMBER");
                // NUMBER with a precision of 0 or less is written bare; a scale of -1 or less
                // leaves out the scale, so precision 10 with scale -1 gives NUMBER(10).
                if (precision > 0)
                {
                    stringBuilder.Append('(');
                    stringBuilder.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
                    if (scale > -1)
                    {
                        stringBuilder.Append(',');
                        stringBuilder.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
                    }
                
                    stringBuilder.Append(')');
                }

                break;
            }

            case "NUMERIC":
            {
                stringBuilder.Append("NUMERIC(");
                stringBuilder.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
                stringBuilder.Append(',');
                stringBuilder.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
                stringBuilder.Append(')');
                break;
            }

            case "DATE":
            {
                stringBuilder.Append("DATE");
                break;
            }

            // In oracle all LOBs contain their data inline by default, contain no fixed length
            // property and can contain 128tb per LOB.
            // As such we don't support setting them to be 'STORE OUT OF ROW'.
            case "CLOB":
            {
                stringBuilder.Append("CLOB");
                break;
            }

            case "NCLOB":
            {
                stringBuilder.Append("NCLOB");
                break;
            }

            case "XMLTYPE":
            {
                stringBuilder.Append("XMLType");
                break;
            }

            case "INTEGER" or "SMALLINT" or "FLOAT" or "ROWID" or "INT" or "DOUBLE" or "UROWID" or "BINARY_FLOAT" or "BINARY_DOUBLE":
            {
                stringBuilder.Append(dataType.ToUpper());
                break;
            }

            default:
            {
                // Unlisted types such as REAL throw here, even though the literal and numeric
                // checks accept them.
                throw new InvalidOperationException("OracleDialect : Type Not Supported : " + dataType.ToUpper());
            }
        }

        return stringBuilder.ToString();
    }


    /// <summary>
    /// Handles the conversion of an object to its SQL-safe string representation based on its column definition.
    /// </summary>
    /// <param name="obj">The object to convert.</param>
    /// <param name="columnDefinition">The column definition for type and length info.</param>
    /// <returns>The SQL-safe string representation of the object.</returns>
    private static string HandleLargeValue(object obj, ColumnDefinition? columnDefinition)
    {
        // The chunk size is 4000 characters unless the override length is larger, so an override
        // below 4000 never shrinks the chunks.
        int size = 4000;

        if (columnDefinition is not null)
        {
            if (columnDefinition.OverrideLength > 4000)
            {
                size = columnDefinition.OverrideLength;
            }
        }

        // Single quotes are doubled before the length check and before splitting, so the length
        // compared against size includes the added quote characters.
        string value = (Convert.ToString(obj, CultureInfo.InvariantCulture) ?? string.Empty).Replace("'", "''");
        // Values shorter than size are written as a plain quoted literal; a value whose escaped
        // length equals size is already chunked.
        if (value.Length < size)
        {
            return "'" + value + "'";
        }
        else
        {
            StringBuilder stringBuilder = new();
            bool first = true;
            // Each chunk becomes its own TO_CLOB literal joined with ||, so a 9000-character value
            // with size 4000 becomes three pieces of 4000, 4000 and 1000 characters. A chunk is cut
            // one character short when it would otherwise split a doubled quote.
            foreach (string chunk in SplitEscaped(value, size))
            {
                if (!first)
                {
                    stringBuilder.Append(" || ");
                }

                stringBuilder.Append("TO_CLOB('");
                stringBuilder.Append(chunk);
                stringBuilder.Append("')");
                first = false;
            }

            return stringBuilder.ToString();
        }
    }

    /// <summary>
    /// Splits an already escaped value into chunks of at most <paramref name="size"/> characters
    /// without separating the two characters of a doubled quote.
    /// </summary>
    private static IEnumerable<string> SplitEscaped(string value, int size)
    {
        int start = 0;
        while (start < value.Length)
        {
            int length = Math.Min(size, value.Length - start);
            int quotes = 0;
            while (quotes < length && value[start + length - 1 - quotes] == '\'')
            {
                quotes++;
            }

            if (quotes % 2 == 1 && length > 1 && start + length < value.Length)
            {
                length--;
            }

            yield return value.Substring(start, length);
            start += length;
        }
    }

    /// <summary>
    /// Converts an object to its Oracle SQL-safe string representation based on its column definition.
    /// </summary>
    /// <param name="value">The object to convert.</param>
    /// <param name="columnDefinition">The column definition for type and precision.</param>
    /// <returns>An Oracle SQL-safe string representation of the value.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the data type is not supported.</exception>
    public static string ToEscapedString(object? value, ColumnDefinition? columnDefinition)
    {
        if (columnDefinition is null)
        {
            // Without a column definition the value is always handled as a string, whatever its
            // runtime type.
            return ToEscapedString(value, typeof(string), null);
        }

        // A null value becomes the SQL keyword NULL, never a quoted empty string.
        if (value is null)
        {
            return "NULL";
        }

        // DataType is upper-cased before the switch, so the case labels only need upper-case
        // spellings.
        string dataType = columnDefinition.DataType.ToUpper();

        // Handle Oracle specific data types
        if (dataType.StartsWith("INTERVAL YEAR", StringComparison.OrdinalIgnoreCase))
        {
            dataType = "INTERVAL YEAR";
        }
        else if (dataType.StartsWith("INTERVAL DAY", StringComparison.OrdinalIgnoreCase))
        {
            dataType = "INTERVAL DAY";
        }
        else if (dataType.StartsWith("TIMESTAMP", StringComparison.OrdinalIgnoreCase))
        {
            dataType = "TIMESTAMP";
        }

        switch (dataType)
        {
            case "VARCHAR":
            case "VARCHAR2":
            case "NVARCHAR2":
            case "CHAR":
            case "CLOB":
            case "NCHAR":
            case "NCLOB":
            case "RAW":
            {
                return HandleLargeValue(value, columnDefinition);
            }

            case "XMLTYPE":
            {
                // The XML text is quoted and chunked like a string first, then wrapped so Oracle
                // builds an XMLTYPE from it.
                return "XMLTYPE.createXML(" + HandleLargeValue(value, columnDefinition) + ")";
            }

            case "INTERVAL YEAR":
            {
                return "TO_YMINTERVAL('" + Convert.ToString(value, CultureInfo.InvariantCulture) + "')";
            }

            case "INTERVAL DAY":
            {
                return "TO_DSINTERVAL('" + Convert.ToString(value, CultureInfo.InvariantCulture) + "')";
            }

            case "NUMERIC":
            case "DECIMAL":
            case "INTEGER":
            case "SMALLINT":
            case "REAL":
            case "FLOAT":
            case "DEC":
            case "INT":
            case "BINARY_DOUBLE":
            case "BINARY_FLOAT":
            case "NUMBER":
            case "DOUBLE":
            {
                // Numbers use the invariant culture so the decimal separator is always '.', as
                // Oracle numeric literals need.
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }

            case "DATE":
            {
                // The value must be a boxed DateTime; any other runtime type throws
                // InvalidCastException here.
                DateTime dt = (DateTime)value;
                return "TO_DATE('" + dt.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) + "', 'YYYY/MM/DD HH24:MI:SS')";
            }

            case "TIMESTAMP":
            {
                // Create mask for the fractional seconds.
                DateTime dt = (DateTime)value;
                StringBuilder stringBuilder = new();
                // The loop adds ':' once, before the first 'f', so Scale 3 yields ":fff" and Scale
                // 0 yields an empty suffix.
                for (int i = 0; i < columnDefinition.Scale; i++)
                {
                    if (i == 0)
                    {
                        stringBuilder.Append(':');
                    }

                    stringBuilder.Append('f');
                }

                StringBuilder oracleFormattedValue = new();
                oracleFormattedValue.Append("TO_TIMESTAMP('");
                // The .NET pattern writes Scale fractional digits (Scale 3 gives "2024/01/02
                // 03:04:05:123"), separated by ':' to match the ':FF' in the Oracle mask; with
                // Scale 0 no fractional part or separator is written while the mask still ends in
                // ':FF'.
                oracleFormattedValue.Append(dt.ToString("yyyy/MM/dd HH:mm:ss" + stringBuilder, CultureInfo.InvariantCulture));
                oracleFormattedValue.Append("', 'YYYY/MM/DD HH24:MI:SS:FF");

                oracleFormattedValue.Append("')");

                return oracleFormattedValue.ToString();
            }

            default:
            {
                throw new InvalidOperationException("OracleDialect : Type Not Supported : " + dataType);
            }
        }
    }

    /// <summary>
    /// Converts a .NET runtime type to its Oracle SQL-safe string representation.
    /// </summary>
    /// <param name="value">The object to convert.</param>
    /// <param name="type">The .NET type to use for conversion.</param>
    /// <param name="columnDefinition">The column definition for large value handling.</param>
    /// <returns>An Oracle SQL-safe string representation of the value.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the data type is not supported.</exception>
    public static string ToEscapedString(object? value, Type type, ColumnDefinition? columnDefinition)
    {
        if (value is null)
        {
            return "NULL";
        }

        switch (type.FullName)
        {
            case "System.String":
            case "System.Char":
            case "System.Guid":
            {
                return HandleLargeValue(value, columnDefinition);
            }

            case "System.UInt16":
            case "System.UInt32":
            case "System.UInt64":
            case "System.Single":
            case "System.Double":
            case "System.Byte":
            case "System.SByte":
            case "System.Int16":
            case "System.Int32":
            case "System.Int64":
            case "System.Decimal":
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }

            case "System.DateTime":
            {
                // The date text is quoted and wrapped so Oracle builds a timestamp from it.
                DateTime dt = (DateTime)value;
                return "TO_TIMESTAMP('" + dt.ToString("yyyy/MM/dd HH:mm:ss:fff", CultureInfo.InvariantCulture) + "', 'YYYY/MM/DD HH24:MI:SS:FF')";
            }

            case "System.TimeSpan":
            {
                TimeSpan ts = (TimeSpan)value;
                return "TO_DSINTERVAL('" + (ts < TimeSpan.Zero ? "-" : string.Empty) + ts.ToString("d\\ hh\\:mm\\:ss\\.fffffff", CultureInfo.InvariantCulture) + "')";
            }

            default:
            {
                throw new InvalidOperationException("Oracle : Type Not Supported : " + type.FullName);
            }
        }
    }

    /// <summary>
    /// Determines whether the column definition represents a numeric type in Oracle.
    /// </summary>
    /// <param name="columnDefinition">The column definition to check.</param>
    /// <returns><c>true</c> if the column is a numeric type; otherwise, <c>false</c>.</returns>
    public static bool IsNumericType(ColumnDefinition columnDefinition)
    {
        switch (columnDefinition.DataType.ToUpper())
        {
            case "NUMBER":
            case "DOUBLE":
            case "NUMERIC":
            case "DECIMAL":
            case "INTEGER":
            case "BINARY_FLOAT":
            case "BINARY_DOUBLE":
            case "FLOAT":
            case "DEC":
            case "INT":
            case "SMALLINT":
            case "REAL":
            {
                return true;
            }

            default:
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Recursively writes an inner join table clause and any nested join tables to the SQL output.
    /// </summary>
    /// <param name="writer">The SQL writer to append content to.</param>
    /// <param name="tableDef">The parent table definition providing join key column references.</param>
    /// <param name="jtb">The join table to write.</param>
    public static void WriteJoinTable(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb)
    {
        // Filter-only joins are not written and their nested joins are skipped as well.
        if (!jtb.FilterOnly)
        {
            StringBuilder stringBuilder = new();
            stringBuilder.Append("INNER JOIN ");
            if (!string.IsNullOrEmpty(jtb.RequireReferenceTable.Schema))
            {
                stringBuilder.Append('"');
                stringBuilder.Append(jtb.RequireReferenceTable.Schema);
                stringBuilder.Append('"');
                stringBuilder.Append('.');
            }

            stringBuilder.Append('"');
            stringBuilder.Append(jtb.RequireReferenceTable.Name);
            stringBuilder.Append('"');
            stringBuilder.Append(' ');
            stringBuilder.Append('"');
            stringBuilder.Append(jtb.RequireReferenceTable.Alias);
            stringBuilder.Append('"');
            stringBuilder.Append(" ON ");
            int i = 0;
            foreach (var js in jtb.GetJoinColumns())
            {
                if (i > 0)
                {
                    stringBuilder.Append(" AND ");
                }

                stringBuilder.Append('"');
                stringBuilder.Append(jtb.RequireReferenceTable.Alias);
                stringBuilder.Append('"');
                stringBuilder.Append('.');
                stringBuilder.Append('"');
                stringBuilder.Append(js.Value.Name);
                stringBuilder.Append('"');
                stringBuilder.Append(" = ");
                stringBuilder.Append('"');
                stringBuilder.Append(tableDef.Alias);
                stringBuilder.Append('"');
                stringBuilder.Append('.');
                stringBuilder.Append('"');
                stringBuilder.Append(js.Key.Name);
                stringBuilder.Append('"');
                i++;
            }

            writer.WriteLine(stringBuilder.ToString());

            TableDefinition referenceTableDef = jtb.RequireReferenceTable;

            // The recursion follows nested join tables of the reference table, skipping
            // many-to-many joins, which are handled by the lookup step.
            foreach (JoinTable jt in referenceTableDef.RequireTable.JoinTables)
            {
                // Ignore many to many table reference as they are processed in the lookup operation.
                if (!jt.Relationship.Equals(Relationship.ManyToMany))
                {
                    WriteJoinTable(writer, referenceTableDef, jt);
                }
            }
        }
    }

    /// <summary>
    /// Recursively writes an inner join table clause as part of a filter-only join chain, emitting WHERE conditions.
    /// </summary>
    /// <param name="writer">The SQL writer to append content to.</param>
    /// <param name="tableDef">The parent table definition providing join key column references.</param>
    /// <param name="jtb">The join table to write.</param>
    /// <param name="haswhereClause">Whether a WHERE clause has already been emitted.</param>
    /// <remarks>
    ///  This is used by the table filter output generation.
    /// </remarks>
    public static void WriteJoinFilter(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb, ref bool haswhereClause)
    {
        StringBuilder stringBuilder = new();

        TableDefinition referenceTableDef = jtb.RequireReferenceTable;

        foreach (Filter filter in jtb.RequireReferenceTable.RequireTable.Filters)
        {
            // WHERE is added only before the first criterion; later criteria are written on their
            // own line, prefixed with AND.
            stringBuilder.Clear();
            if (!haswhereClause)
            {
                stringBuilder.Append("WHERE ");

                haswhereClause = true;
            }
            else
            {
                stringBuilder.Append("AND ");
            }

            stringBuilder.Append(OracleQueryHelper.GetFilterCriterion(referenceTableDef, filter));
            writer.WriteLine(stringBuilder.ToString());
        }

        foreach (JoinTable jt in referenceTableDef.RequireTable.JoinTables)
        {
            // The recursion depends on jtb.FilterOnly, not on the nested jt, so every nested join
            // is skipped when the current join is filter-only.
            if (!jtb.FilterOnly)
            {
                WriteJoinFilter(writer, referenceTableDef, jt, ref haswhereClause);
            }
        }
    }

    /// <summary>
    /// Generates the WHERE OR clause for change detection.
    /// </summary>
    /// <param name="prefix">The table prefix.</param>
    /// <param name="columnDefinitions">The column definitions.</param>
    /// <returns>The change detection criteria string.</returns>
    public static string GenerateUpdateColumnCriteria(string? prefix, ColumnDefinition[] columnDefinitions)
    {
        StringBuilder stringBuilder = new();
        bool first = true;

        for (int i = 0; i < columnDefinitions.Length; ++i)
        {
            if (columnDefinitions[i].IsComputed || !columnDefinitions[i].UpdateTrigger)
            {
                continue;
            }

            if (!first)
            {
                stringBuilder.Append(", ");
            }
            else
            {
                first = false;
            }

            bool needsConversion = false;

            bool hasOverride = false;
            string sourceDataType = columnDefinitions[i].DataType;
            string? targetDataType = columnDefinitions[i].OverrideDataType;

            // An override counts only when it is non-empty and differs from the base type by an
            // ordinal, case-sensitive comparison, so "number" against "NUMBER" counts as an
            // override.
            if (targetDataType is not null && targetDataType.Length > 0 && !targetDataType.Equals(sourceDataType))
            {
                sourceDataType = targetDataType;
                hasOverride = true;
            }

            // Date-time and date checks run on the override type when one applies, and they take
            // priority over a plain CAST.
            if (OracleDataTypeHelper.IsDateTimeType(sourceDataType))
            {
                stringBuilder.Append("TO_CHAR(");
                needsConversion = true;
            }
            else if (OracleDataTypeHelper.IsDateType(sourceDataType))
            {
                stringBuilder.Append("TO_CHAR(");
                needsConversion = true;
            }
            else if (hasOverride)
            {
                stringBuilder.Append("CAST(");
                needsConversion = true;
            }

            stringBuilder.Append('"');
            // The prefix is always written inside quotes; a null prefix gives an empty quoted
            // identifier.
            stringBuilder.Append(prefix);
            stringBuilder.Append("\".\"");
            stringBuilder.Append(columnDefinitions[i].Name);
            stringBuilder.Append('"');

            if (OracleDataTypeHelper.IsDateTimeType(sourceDataType))
            {
                stringBuilder.Append(",'YYYY/MM/DD HH24:MI:SS:FF')");
            }
            else if (OracleDataTypeHelper.IsDateType(sourceDataType))
            {
                stringBuilder.Append(",'YYYY/MM/DD HH24:MI:SS')");
            }
            else if (hasOverride)
            {
                stringBuilder.Append(" AS ");
                stringBuilder.Append(GetDataTypeSql(columnDefinitions[i], true));
                stringBuilder.Append(')');
            }

            // Only converted expressions get an alias; plain columns keep their qualified
            // reference.
            if (needsConversion)
            {
                // Alias the converted expression back to the bare column name so callers can
                // reference r."<column>" regardless of whether the source was unqualified
                // (extract: bare names) or target-qualified (loads: tgt.<column>).
                stringBuilder.Append(" AS \"");
                stringBuilder.Append(columnDefinitions[i].Name);
                stringBuilder.Append('"');
            }
        }

        return stringBuilder.ToString();
    }
}
