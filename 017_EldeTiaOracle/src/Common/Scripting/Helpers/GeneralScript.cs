/*
 * Generates Oracle SQL and PL/SQL script text through an ISqlWriter, and builds SQL fragments as
 * strings for other code to place. The writing methods cover script headers with JSON metadata and
 * SET options, per-table variable declarations, creation and dropping of temporary tables,
 * progress messages and the closing END; of a block. The string builders produce key column lists
 * and join conditions, column type declarations mapped from column definitions, and literals
 * escaped by column type or CLR type. Key-based helpers use a table's alternative key columns when
 * there are any and its primary key columns otherwise. WriteJoinTable and WriteJoinFilter walk
 * nested join definitions recursively, and the class keeps no state apart from its logger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Catel;
using Catel.Logging;
using EldeTia.Core.Extensions;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Template;
using EldeTia.Foundation.Database;
using EldeTia.Oracle.Common.Scripting.Extensions;
using Newtonsoft.Json;
namespace EldeTia.Oracle.Common.Scripting.Helpers;

/// <summary>
/// Holds no instance state: each method works only on its arguments, the static logger and static
/// helper classes.
/// </summary>
public static class GeneralScript
{
    #region Private Methods

    private static void WriteNotice(ISqlWriter writer, string environment, ScriptMetadata metadata, bool isRollbackScript)
    {
        var license          = LicenseManager.License.Instance;
        // Default JsonConvert settings give unindented JSON with any line breaks inside strings
        // escaped, so the whole metadata object fits on the single "-- Metadata:" comment line.
        var metadataSerialised = JsonConvert.SerializeObject(metadata);

        if (isRollbackScript)
        {
            writer.WriteLine("-- ================================ REVERSAL SCRIPT ================================");
            writer.WriteRawLine($"-- Metadata: {metadataSerialised}");
            // The invariant universal sortable pattern gives a culture-independent date and time
            // ending in Z, matching the UtcNow value it formats.
            writer.WriteLine($"-- Generated: {DateTime.UtcNow.ToString(CultureInfo.InvariantCulture.DateTimeFormat.UniversalSortableDateTimePattern)}");
            writer.WriteLine($"-- Environment: {environment}");
        }
        else
        {
            writer.WriteLine("-- =================================================================================");
            writer.WriteRawLine($"-- Metadata: {metadataSerialised}");
        }

        writer.WriteLine("-- Copyright: Contoso Corporation, All rights reserved");

        // A missing license object and an empty licensee name both lead to the demo notice, so a
        // license without a name is reported the same as no license.
        if (license is null || string.IsNullOrEmpty(license.LicensedTo))
        {
            writer.WriteLine("-- License: Demo - Not permitted for commercial use");
        }
        else
        {
            writer.WriteLine($"-- License: {license.LicensedTo}");
        }

        writer.WriteLine("-- =================================================================================");
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Writes the banner, then one SET statement per component option in stored order; for example,
    /// an option named SERVEROUTPUT with value ON becomes "SET SERVEROUTPUT ON;". Name and value
    /// are written exactly as stored.
    /// </summary>
    public static void BeginScript(ISqlWriter writer, DataComponent component, string environment,
                                   ScriptMetadata metadata, bool isRollbackScript)
    {
        // Write header
        WriteNotice(writer, environment, metadata, isRollbackScript);

        // Write option settings
        if (component.Options.Any())
        {
            foreach (var option in component.Options)
            {
                writer.WriteLine($"SET {option.Name} {option.Value};");
            }

            writer.WriteLine();
        }
    }

    /// <summary>
    /// Declares two PL/SQL variables for one table: a NUMBER row counter and a VARCHAR2(100)
    /// summary text. The names come from VariableHelper, so any code that later refers to these
    /// variables has to take the names from the same helper for the script to compile.
    /// </summary>
    public static void WriteVariableDeclarations(ISqlWriter writer, TableDefinition tableDef)
    {
        var buf = new StringBuilder();

        // Row Count Variable
        buf.Append(VariableHelper.GetTableRowCountVariableName(tableDef));
        buf.Append(" NUMBER;");
        writer.WriteLine(buf.ToString());
        // The buffer is reused, so it is cleared here to keep the first declaration out of the
        // second line.
        buf.Clear();

        // Table Report Summary Variable
        buf.Append(VariableHelper.GetTableReportSummaryVariableName(tableDef));
        buf.Append(" VARCHAR2(100);");
        writer.WriteLine(buf.ToString());
    }

    /// <summary>
    /// Emits one dynamic DROP TABLE per component table, in the order of component.Tables, but only
    /// in private temporary table mode (PttTablePrefix set). In global mode nothing is written,
    /// because WriteTempTable drops a global temporary table itself just before recreating it.
    /// </summary>
    public static void DropPrivateTemporaryTablesScript(ISqlWriter writer, DataComponent component,
                                                        Dictionary<int, TableDefinition> tableDictionary)
    {
        if (string.IsNullOrWhiteSpace(component.PttTablePrefix))
        {
            return;
        }

        writer.WriteLine();

        foreach (var tableId in component.Tables)
        {
            // The indexer throws KeyNotFoundException when a component table id is absent from the
            // dictionary, so every table of the component must have been loaded into it first.
            var tableDef = tableDictionary[tableId.Id];
            var buf      = new StringBuilder();

            // DDL cannot appear directly in a PL/SQL block, so the drop goes through EXECUTE
            // IMMEDIATE with the temporary table name inside the quoted statement.
            buf.Append("EXECUTE IMMEDIATE 'DROP TABLE ");
            buf.Append(component.GetTempTableName(tableDef));
            buf.Append("';");

            writer.WriteLine(buf.ToString());
        }

        writer.WriteLine();
    }

    /// <summary>
    /// Optionally prints a line carrying the ${ELDETIA_HASHCODE} token; it is a plain string, not
    /// C# interpolation, so the token text goes into the script unchanged. Indentation is then
    /// stepped back one level before END; so the closing keyword lines up with its block's opening.
    /// </summary>
    public static void EndScript(ISqlWriter writer, bool includeHash)
    {
        if (includeHash)
        {
            writer.WriteLine("dbms_output.put_line('INFO: Script Hash : ${ELDETIA_HASHCODE}');");
        }

        writer.Indentation(false);

        writer.WriteLine("END;");
    }

    /// <summary>
    /// Prints "INFO: Started Script : " followed by category, a dot, the file name, " : " and the
    /// database timestamp at run time; category "Data" and file name "Load" give "INFO: Started
    /// Script : Data.Load : " plus the time.
    /// </summary>
    public static void WriteStartedScriptMessage(ISqlWriter writer, string category, string filename)
    {
        var buf = new StringBuilder();

        // Display start message
        buf.Append("dbms_output.put_line('INFO: Started Script : ");
        buf.Append(category);
        buf.Append(".");
        buf.Append(filename);
        buf.Append(" : ' || TO_CHAR(SYSTIMESTAMP, 'YYYY-MM-DD HH24:mm:ss.FF3'));");

        writer.WriteLine(buf.ToString());
    }

    /// <summary>
    /// Counterpart of WriteStartedScriptMessage with the same layout and timestamp expression, so
    /// start and finish lines for one script can be matched in the output by the category.name
    /// part.
    /// </summary>
    public static void WriteFinishedScriptMessage(ISqlWriter writer, string category, string name)
    {
        var buf = new StringBuilder();

        // Display finished message
        buf.Append("dbms_output.put_line('INFO: Finished Script : ");
        buf.Append(category);
        buf.Append(".");
        buf.Append(name);
        buf.Append(" : ' || TO_CHAR(SYSTIMESTAMP, 'YYYY-MM-DD HH24:mm:ss.FF3'));");

        writer.WriteLine(buf.ToString());
    }

    /// <summary>
    /// Writes a three-line banner naming the table with quoted identifiers: schema "S" and table
    /// "T" give -- TABLE : "S"."T", while a null or empty schema gives -- TABLE : "T".
    /// </summary>
    public static void WriteTableTitle(ISqlWriter writer, string schema, string table)
    {
        writer.WriteLine("-- =================================================================================");
        var builder = new StringBuilder();
        builder.Append("-- TABLE : \"");

        if (!string.IsNullOrEmpty(schema))
        {
            builder.Append(schema);
            builder.Append("\".\"");
        }

        builder.Append(table);
        builder.Append("\"");
        writer.WriteLine(builder.ToString());
        writer.WriteLine("-- =================================================================================");
    }

    /// <summary>
    /// Returns the quoted key columns as a comma-separated list, taken from the alternative key
    /// when it has any columns and from the primary key otherwise. With alternative key columns
    /// CODE and REGION and prefix "src" the result is "src"."CODE", "src"."REGION"; with an empty
    /// prefix the qualifier is left out. A table with neither key yields an empty string.
    /// </summary>
    public static string GetKeyColumns(TableDefinition tableDef, string prefix)
    {
        var keyColumns    = new StringBuilder();
        var keyColumnDefs = tableDef.GetAlternativeKeyDefinitions();

        if (keyColumnDefs.Count() > 0)
        {
            // Use the alternative key columns when defined
            for (var pos = 0; pos < keyColumnDefs.Length; pos++)
            {
                if (pos > 0)
                {
                    keyColumns.Append(", ");
                }

                if (!string.IsNullOrEmpty(prefix))
                {
                    keyColumns.Append("\"");
                    keyColumns.Append(prefix);
                    keyColumns.Append("\".");
                }

                keyColumns.Append("\"");
                keyColumns.Append(keyColumnDefs[pos].Name);
                keyColumns.Append("\"");
            }
        }
        else
        {
            var pkeyColumnDefs = tableDef.GetPrimaryKeyDefinitions();

            for (var pos = 0; pos < pkeyColumnDefs.Length; pos++)
            {
                if (pos > 0)
                {
                    keyColumns.Append(", ");
                }

                if (!string.IsNullOrEmpty(prefix))
                {
                    keyColumns.Append("\"");
                    keyColumns.Append(prefix);
                    keyColumns.Append("\".");
                }

                keyColumns.Append("\"");
                keyColumns.Append(pkeyColumnDefs[pos].Name);
                keyColumns.Append("\"");
            }
        }

        return keyColumns.ToString();
    }

    /// <summary>
    /// Builds an AND-joined equality condition over the key columns, choosing alternative key over
    /// primary key as GetKeyColumns does. Key ID with prefixes "s" and "t" gives "s"."ID" =
    /// "t"."ID"; two keys A and B give "s"."A" = "t"."A" AND "s"."B" = "t"."B". Both prefixes are
    /// always written, so an empty prefix becomes an empty quoted identifier.
    /// </summary>
    public static string GetKeyColumnJoined(TableDefinition tableDef, string srcPrefix, string tgtPrefix)
    {
        var keyColumns    = new StringBuilder();
        var keyColumnDefs = tableDef.GetAlternativeKeyDefinitions();

        if (keyColumnDefs.Count() > 0)
        {
            // Use the alternative key columns when defined
            for (var pos = 0; pos < keyColumnDefs.Length; pos++)
            {
                if (pos > 0)
                {
                    keyColumns.Append(" AND ");
                }

                keyColumns.Append("\"");
                keyColumns.Append(srcPrefix);
                keyColumns.Append("\".\"");
                keyColumns.Append(keyColumnDefs[pos].Name);
                keyColumns.Append("\"");
                keyColumns.Append(" = ");

                keyColumns.Append("\"");
                keyColumns.Append(tgtPrefix);
                keyColumns.Append("\".\"");
                keyColumns.Append(keyColumnDefs[pos].Name);
                keyColumns.Append("\"");
            }
        }
        else
        {
            var pkeyColumnDefs = tableDef.GetPrimaryKeyDefinitions();

            for (var pos = 0; pos < pkeyColumnDefs.Length; pos++)
            {
                if (pos > 0)
                {
                    keyColumns.Append(" AND ");
                }

                keyColumns.Append("\"");
                keyColumns.Append(srcPrefix);
                keyColumns.Append("\".\"");
                keyColumns.Append(pkeyColumnDefs[pos].Name);
                keyColumns.Append("\"");
                keyColumns.Append(" = ");

                keyColumns.Append("\"");
                keyColumns.Append(tgtPrefix);
                keyColumns.Append("\".\"");
                keyColumns.Append(pkeyColumnDefs[pos].Name);
                keyColumns.Append("\"");
            }
        }

        return keyColumns.ToString();
    }

    /// <summary>
    /// Same condition as GetKeyColumnJoined except that the table's PrimaryKeyMerge flag forces the
    /// primary key even when alternative keys exist. With alternative key CODE, primary key ID and
    /// the flag set, the result is "s"."ID" = "t"."ID"; with the flag clear it is "s"."CODE" =
    /// "t"."CODE".
    /// </summary>
    public static string GetMergeOnJoin(TableDefinition tableDef, string srcPrefix, string tgtPrefix)
    {
        var keyColumns    = new StringBuilder();
        var keyColumnDefs = tableDef.GetAlternativeKeyDefinitions();

        if (keyColumnDefs.Count() > 0 && !tableDef.Table.PrimaryKeyMerge)
        {
            // Use the alternative key columns when defined
            for (var pos = 0; pos < keyColumnDefs.Length; pos++)
            {
                if (pos > 0)
                {
                    keyColumns.Append(" AND ");
                }

                keyColumns.Append("\"");
                keyColumns.Append(srcPrefix);
                keyColumns.Append("\".\"");
                keyColumns.Append(keyColumnDefs[pos].Name);
                keyColumns.Append("\"");
                keyColumns.Append(" = ");

                keyColumns.Append("\"");
                keyColumns.Append(tgtPrefix);
                keyColumns.Append("\".\"");
                keyColumns.Append(keyColumnDefs[pos].Name);
                keyColumns.Append("\"");
            }
        }
        else
        {
            var pkeyColumnDefs = tableDef.GetPrimaryKeyDefinitions();

            for (var pos = 0; pos < pkeyColumnDefs.Length; pos++)
            {
                if (pos > 0)
                {
                    keyColumns.Append(" AND ");
                }

                keyColumns.Append("\"");
                keyColumns.Append(srcPrefix);
                keyColumns.Append("\".\"");
                keyColumns.Append(pkeyColumnDefs[pos].Name);
                keyColumns.Append("\"");
                keyColumns.Append(" = ");

                keyColumns.Append("\"");
                keyColumns.Append(tgtPrefix);
                keyColumns.Append("\".\"");
                keyColumns.Append(pkeyColumnDefs[pos].Name);
                keyColumns.Append("\"");
            }
        }

        return keyColumns.ToString();
    }

    /// <summary>
    /// Creates the staging table for one table definition, in one of two modes chosen by
    /// PttTablePrefix. Without a prefix it drops any existing global temporary table and recreates
    /// it through EXECUTE IMMEDIATE, one column per output line. With a prefix it writes a single
    /// CREATE PRIVATE TEMPORARY TABLE statement on one line. Columns come in a fixed order:
    /// included stored columns, alternative key columns of transient joins, lookup criteria
    /// columns, and the action column last.
    /// </summary>
    public static void WriteTempTable(ISqlWriter writer, DataComponent component, TableDefinition tableDefinition)
    {
        // Uses the same blank-prefix test as DropPrivateTemporaryTablesScript, so the two methods
        // agree on which kind of table exists.
        var          isGlobalTempTable = string.IsNullOrWhiteSpace(component.PttTablePrefix);
        StringBuilder sql;

        if (isGlobalTempTable)
        {
            // First attempt to DROP the table in case it already exists
            writer.WriteLine("BEGIN");
            writer.Indentation(true);
            sql = new StringBuilder();
            sql.Append("EXECUTE IMMEDIATE 'DROP TABLE ");
            sql.Append(component.GetTempTableName(tableDefinition));
            sql.Append("';");
            writer.WriteLine(sql.ToString());
            writer.WriteLine("EXCEPTION");
            writer.WriteLine("WHEN OTHERS THEN");
            // SQLCODE -942 is Oracle's "table or view does not exist", so a missing table on first
            // run is ignored and every other error is raised again.
            writer.WriteLine("IF SQLCODE <> -942 THEN");
            writer.Indentation(true);
            writer.WriteLine("RAISE;");
            writer.Indentation(false);
            writer.WriteLine("END IF;");
            writer.Indentation(false);
            writer.WriteLine("END;");
            // The slash on its own line tells SQL*Plus-style runners to execute the preceding
            // anonymous block.
            writer.WriteLine("/");
            writer.WriteLine();
            sql.Clear();
        }

        // Create new table
        if (isGlobalTempTable)
        {
            writer.WriteLine("BEGIN");
            writer.Indentation(true);
            sql = new StringBuilder();
            sql.Append("EXECUTE IMMEDIATE 'CREATE GLOBAL TEMPORARY TABLE ");
        }
        else
        {
            sql = new StringBuilder();
            sql.Append("CREATE PRIVATE TEMPORARY TABLE ");
        }

        sql.Append(component.GetTempTableName(tableDefinition));
        sql.Append(" (");

        // In global mode the statement head is flushed and indentation raised, so every column
        // that follows is written as its own line as soon as it is built; in private mode the
        // buffer keeps growing into one statement.
        if (isGlobalTempTable)
        {
            writer.WriteLine(sql.ToString());
            sql.Clear();
            writer.Indentation(true);
        }

        // Write columns for the main table
        foreach (var tableMeta in tableDefinition.ColumnDefinitions)
        {
            // Columns not included or computed get no storage in the staging table.
            if (!tableMeta.Include || tableMeta.IsComputed)
            {
                continue;
            }

            sql.Append("\"");
            sql.Append(tableMeta.Name);
            sql.Append("\" ");
            // Passing true lets a column's override data type, when set, replace its declared type
            // in the staging table.
            sql.Append(GetDataTypeSql(tableMeta, true));
            sql.Append(", ");

            if (isGlobalTempTable)
            {
                writer.WriteLine(sql.ToString());
                sql.Clear();
            }
        }

        // Create columns for truncated join tables
        foreach (var table in tableDefinition.Table.JoinTables)
        {
            foreach (var column in table.GetJoinColumns())
            {
                // Only join columns marked transient contribute; each one adds the referenced
                // table's alternative key columns, named alias_column, for example "d_CODE" for
                // alias d and key CODE.
                if (!column.Value.Transient)
                {
                    continue;
                }

                // Write all alternative key definitions
                foreach (var joinMeta in table.ReferenceTable.GetAlternativeKeyDefinitions())
                {
                    sql.Append("\"");
                    sql.Append(table.ReferenceTable.Alias);
                    sql.Append("_");
                    sql.Append(joinMeta.Name);
                    sql.Append("\" ");
                    // No override flag here, so the reference table's declared column type is
                    // used.
                    sql.Append(GetDataTypeSql(joinMeta));
                    sql.Append(", ");

                    if (isGlobalTempTable)
                    {
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                    }
                }
            }
        }

        // Create columns for lookups
        foreach (var tableMeta in tableDefinition.ColumnDefinitions)
        {
            if (!tableMeta.HasLookup)
            {
                continue;
            }

            foreach (var lookup in tableMeta.Lookups)
            {
                var tableDef = lookup.LookupTableDefinition;

                foreach (var criteria in lookup.Criterias)
                {
                    sql.Append("\"");
                    sql.Append(lookup.TableAlias);
                    sql.Append("_");
                    sql.Append(criteria.Column);
                    sql.Append("\" ");

                    // With a lookup table definition the type comes from its matching column; if
                    // GetColumnDefinition returns null, the column overload falls back to
                    // VARCHAR(30). Without a definition the lookup's own type, length, precision
                    // and scale are used.
                    if (tableDef is not null)
                    {
                        var column = tableDef.GetColumnDefinition(criteria.Column);
                        sql.Append(GetDataTypeSql(column));
                    }
                    else
                    {
                        sql.Append(GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                    }

                    sql.Append(", ");

                    if (isGlobalTempTable)
                    {
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                    }
                }
            }
        }

        // Create columns for import update action
        sql.Append("\"");
        // The action column is always last and is the only column without a trailing comma, which
        // is why every earlier column appends ", ".
        sql.Append(component.GttActionColumn);
        sql.Append("\" ");
        sql.Append("VARCHAR2(6)");

        // End of columns
        if (isGlobalTempTable)
        {
            writer.WriteLine(sql.ToString());
            sql.Clear();
            writer.Indentation(false);
            writer.WriteLine(")");
        }
        else
        {
            // ON COMMIT DROP DEFINITION removes the private table itself at commit.
            sql.Append(") ON COMMIT DROP DEFINITION;");
            writer.WriteLine(sql.ToString());
            sql.Clear();
        }

        if (isGlobalTempTable)
        {
            // ON COMMIT DELETE ROWS keeps the global table definition but empties it at each
            // commit; the following quote closes the EXECUTE IMMEDIATE string opened with the
            // CREATE line.
            writer.WriteLine("ON COMMIT DELETE ROWS");
            writer.WriteLine("';");
            writer.Indentation(false);
            writer.WriteLine("END;");
            writer.WriteLine("/");
            writer.WriteLine();
        }
    }

    /// <summary>
    /// Chooses which type, length, precision and scale describe a column: the override set when
    /// overrideType is true and an override type is present, otherwise the column's own set, and
    /// VARCHAR length 30 (rendered VARCHAR(30)) when the column is null. A null chosen type is
    /// logged and thrown as ScriptingException; otherwise the string overload formats the result.
    /// </summary>
    public static string GetDataTypeSql(ColumnDefinition column, bool overrideType = false)
    {
        string dataType;
        int    length;
        decimal precision, scale;

        if (overrideType && !string.IsNullOrEmpty(column.OverrideDataType))
        {
            dataType  = column.OverrideDataType;
            length    = column.OverrideLength;
            precision = column.OverridePrecision;
            scale     = column.OverrideScale;
        }
        else if (column is not null)
        {
            dataType  = column.DataType;
            length    = column.Length;
            precision = column.Precision;
            scale     = column.Scale;
        }
        else
        {
            dataType  = "VARCHAR";
            length    = 30;
            precision = 0;
            scale     = 0;
        }

        if (dataType is null)
        {
            throw Log.ErrorAndCreateException<ScriptingException>(
                $"Unable to determine the data type for column {column.Name}");
        }

        return GetDataTypeSql(dataType, length, precision, scale);
    }

    /// <summary>
    /// Maps a type name to an Oracle column declaration. Names starting with INTERVAL YEAR,
    /// INTERVAL DAY or TIMESTAMP are returned uppercased as given, since they carry their own
    /// parameters, so "timestamp(6)" becomes "TIMESTAMP(6)". Every other name is matched
    /// case-insensitively against a fixed list, and unknown names throw.
    /// </summary>
    public static string GetDataTypeSql(string dataType, int length, decimal precision, decimal scale)
    {
        Argument.IsNotNull(() => dataType);

        var buf = new StringBuilder();

        if (dataType.StartsWith("INTERVAL YEAR", StringComparison.OrdinalIgnoreCase))
        {
            return dataType.ToUpper();
        }

        if (dataType.StartsWith("INTERVAL DAY", StringComparison.OrdinalIgnoreCase))
        {
            return dataType.ToUpper();
        }

        if (dataType.StartsWith("TIMESTAMP", StringComparison.OrdinalIgnoreCase))
        {
            return dataType.ToUpper();
        }

        switch (dataType.ToUpper())
        {
            case "VARCHAR":
                buf.Append("VARCHAR(");
                // A length below 1 falls back to the largest default: VARCHAR with length 0 gives
                // VARCHAR(4000), with length 50 gives VARCHAR(50). The VARCHAR2 and NVARCHAR2
                // cases below use the same default, and CHAR, NCHAR and RAW use 2000.
                buf.Append(length < 1 ? "4000" : Convert.ToString(length));
                buf.Append(")");
                break;
            case "VARCHAR2":
                buf.Append("VARCHAR2(");
                buf.Append(length < 1 ? "4000" : Convert.ToString(length));
                buf.Append(")");
                break;
            case "NVARCHAR2":
                buf.Append("NVARCHAR2(");
                buf.Append(length < 1 ? "4000" : Convert.ToString(length));
                buf.Append(")");
                break;
            case "CHAR":
                buf.Append("CHAR(");
                buf.Append(length < 1 ? "2000" : Convert.ToString(length));
                buf.Append(")");
                break;
            case "NCHAR":
                buf.Append("NCHAR(");
                buf.Append(length < 1 ? "2000" : Convert.ToString(length));
                buf.Append(")");
                break;
            case "RAW":
                buf.Append("RAW(");
                buf.Append(length < 1 ? "2000" : Convert.ToString(length));
                buf.Append(")");
                break;
            case "DECIMAL":
                buf.Append("DECIMAL(");
                // DECIMAL, DEC and NUMERIC always print both precision and scale, for example 10
                // and 2 give DECIMAL(10,2); invariant culture keeps a culture's comma separator
                // out of the SQL.
                buf.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
                buf.Append(",");
                buf.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
                buf.Append(")");
                break;
            case "DEC":
                buf.Append("DEC(");
                buf.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
                buf.Append(",");
                buf.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
                buf.Append(")");
                break;
            case "NUMBER":
                buf.Append("NUMBER");
                // Negative values act as "unspecified": precision -1 gives bare NUMBER, precision
                // 10 with scale -1 gives NUMBER(10), and precision 10 with scale 2 gives
                // NUMBER(10,2). Scale is only considered once precision is present.
                if (precision > -1)
                {
                    buf.Append("(");
                    buf.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
                    if (scale > -1)
                    {
                        buf.Append(",");
                        buf.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
                    }

                    buf.Append(")");
                }

                break;
            case "NUMERIC":
                buf.Append("NUMERIC(");
                buf.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
                buf.Append(",");
                buf.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
                buf.Append(")");
                break;
            case "DATE":
                buf.Append("DATE");
                break;
            case "CLOB":
                buf.Append("CLOB");
                break;
            case "NCLOB":
                buf.Append("NCLOB");
                break;
            case "XMLTYPE":
                // Written in mixed case as XMLType regardless of the input casing.
                buf.Append("XMLType");
                break;
            case "INTEGER":
            case "INT":
            case "SMALLINT":
            case "BINARY_FLOAT":
            case "BINARY_DOUBLE":
            case "DOUBLE":
            case "FLOAT":
            case "ROWID":
            case "UROWID":
                // These types take no size here and are echoed uppercased.
                buf.Append(dataType.ToUpper());
                break;
            default:
                // Any name outside the list fails with InvalidOperationException carrying the
                // uppercased name.
                throw new InvalidOperationException("OracleDialect : Type Not Supported : " + dataType.ToUpper());
        }

        return buf.ToString();
    }

    /// <summary>
    /// Turns a value into a quoted SQL string literal with single quotes doubled. The length limit
    /// is 4000 unless the column's override length is larger. Values shorter than the limit become
    /// one literal; longer ones become the SplitBy pieces, each wrapped in TO_CLOB and joined with
    /// ||.
    /// </summary>
    private static string HandleLargeValue(object? obj, ColumnDefinition? columnDefinition)
    {
        var limit = 4000;

        if (columnDefinition is not null && columnDefinition.OverrideLength > 4000)
        {
            limit = columnDefinition.OverrideLength;
        }

        var s = Convert.ToString(obj).Replace("'", "''");

        // Doubling happens before the check, so escaped length counts: a value of exactly 4000
        // characters after doubling is not below the limit and takes the TO_CLOB path.
        if (s.Length < limit)
        {
            return "'" + s + "'";
        }
        var builder = new StringBuilder();
        var first   = true;

        foreach (var item in s.SplitBy(limit))
        {
            if (!first)
            {
                builder.Append(" || ");
            }

            builder.Append("TO_CLOB('");
            builder.Append(item);
            builder.Append("')");
            first = false;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Renders a value as a SQL literal according to the column's declared Oracle type. A null
    /// column sends the value down the string path of the type overload; a null value gives
    /// unquoted NULL. The type name is uppercased and parameterised INTERVAL and TIMESTAMP names
    /// are collapsed to their base name, so "TIMESTAMP(6)" reaches the TIMESTAMP case.
    /// </summary>
    public static string ToEscapedString(object value, ColumnDefinition columnDefinition)
    {
        if (columnDefinition is null)
        {
            return ToEscapedString(value, typeof(string), null);
        }

        if (value is null)
        {
            return "NULL";
        }

        var dataType = columnDefinition.DataType.ToUpper();

        if (dataType.StartsWith("INTERVAL YEAR", StringComparison.OrdinalIgnoreCase))
        {
            dataType = "INTERVAL YEAR";
        }

        if (dataType.StartsWith("INTERVAL DAY", StringComparison.OrdinalIgnoreCase))
        {
            dataType = "INTERVAL DAY";
        }

        if (dataType.StartsWith("TIMESTAMP", StringComparison.OrdinalIgnoreCase))
        {
            dataType = "TIMESTAMP";
        }

        switch (dataType)
        {
            case "VARCHAR":
            case "VARCHAR2":
            case "NVARCHAR2":
            case "CHAR":
            case "NCHAR":
            case "CLOB":
            case "NCLOB":
            case "RAW":
                // Character, LOB and RAW values share the quoting and TO_CLOB splitting of
                // HandleLargeValue.
                return HandleLargeValue(value, columnDefinition);
            case "XMLTYPE":
                return "XMLTYPE.createXML(" + HandleLargeValue(value, columnDefinition) + ")";
            case "INTERVAL YEAR":
                // Interval values are passed as text with quotes doubled to Oracle's conversion
                // functions, which parse the interval at run time.
                return "TO_YMINTERVAL('" + Convert.ToString(value).Replace("'", "''") + "')";
            case "INTERVAL DAY":
                return "TO_DSINTERVAL('" + Convert.ToString(value).Replace("'", "''") + "')";
            case "NUMBER":
            case "NUMERIC":
            case "BINARY_FLOAT":
            case "BINARY_DOUBLE":
            case "FLOAT":
            case "DEC":
            case "DECIMAL":
            case "INTEGER":
            case "INT":
            case "SMALLINT":
            case "REAL":
            case "DOUBLE":
                // Numeric values are inserted without quotes, using the invariant culture's number
                // format.
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            case "DATE":
                // The cast throws InvalidCastException unless the value is a DateTime; the literal
                // keeps whole seconds and drops fractions.
                var date = (DateTime)value;
                return
                    $"TO_DATE('{date.ToString("yyyy/MM/dd HH:mm:ss")}', 'YYYY/MM/DD HH24:MI:SS')";
            case "TIMESTAMP":
                var timestamp = (DateTime)value;
                var decimals  = new StringBuilder();

                // Builds the fractional part of the .NET format from the column Scale: Scale 3
                // produces ":fff", so three fractional digits follow a colon, matching the ":FF"
                // in the Oracle mask.
                for (var i = 0; i < columnDefinition.Scale; i++)
                {
                    if (i == 0)
                    {
                        decimals.Append(":");
                    }

                    decimals.Append("f");
                }

                var buf = new StringBuilder();
                buf.Append("TO_TIMESTAMP('");
                buf.Append(
                    $"{timestamp.ToString("yyyy/MM/dd HH:mm:ss" + decimals.ToString())}");
                buf.Append("', 'YYYY/MM/DD HH24:MI:SS:FF");
                buf.Append("')");

                return buf.ToString();
            default:
                throw new InvalidOperationException("OracleDialect : Type Not Supported : " + dataType);
        }
    }

    /// <summary>
    /// Renders a value as a SQL literal from its CLR type name rather than a column type. Strings,
    /// chars and Guids become quoted literals via HandleLargeValue; integral and floating types are
    /// written unquoted with invariant formatting. Any other type throws InvalidOperationException
    /// with its full name.
    /// </summary>
    public static string ToEscapedString(object value, Type type, ColumnDefinition? columnDefinition)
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
                return HandleLargeValue(value, columnDefinition);
            case "System.Byte":
            case "System.SByte":
            case "System.Int16":
            case "System.Int32":
            case "System.Int64":
            case "System.UInt16":
            case "System.UInt32":
            case "System.UInt64":
            case "System.Single":
            case "System.Double":
            case "System.Decimal":
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            case "System.TimeSpan":
                var timeSpanValue = (TimeSpan)value;
                // Custom TimeSpan formats never print a sign, so the minus is added by hand: 1 day
                // 2h 3m 4.5s gives TO_DSINTERVAL('1 02:03:04.5000000'), and minus 90 minutes gives
                // TO_DSINTERVAL('-0 01:30:00.0000000').
                return "TO_DSINTERVAL('" + (timeSpanValue < TimeSpan.Zero ? "-" : string.Empty) + timeSpanValue.ToString("d\\ hh\\:mm\\:ss\\.fffffff", CultureInfo.InvariantCulture) + "')";
            case "System.DateTime":
                var dateTimeValue = (DateTime)value;
                return dateTimeValue.ToString("yyyy/MM/dd HH:mm:ss:fff");
            default:
                throw new InvalidOperationException("Oracle : Type Not Supported : " + type.FullName);
        }
    }

    /// <summary>
    /// Returns true for exactly the type names that ToEscapedString writes unquoted; matching is
    /// case-insensitive but whole-name only, so a parameterised name such as "NUMBER(10)" is
    /// reported as not numeric.
    /// </summary>
    public static bool IsNumericType(ColumnDefinition columnDefinition)
    {
        switch (columnDefinition.DataType.ToUpper())
        {
            case "NUMBER":
            case "NUMERIC":
            case "BINARY_FLOAT":
            case "BINARY_DOUBLE":
            case "FLOAT":
            case "DEC":
            case "DECIMAL":
            case "INTEGER":
            case "INT":
            case "SMALLINT":
            case "REAL":
            case "DOUBLE":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Writes one INNER JOIN line for a join, then recurses into the referenced table's own joins
    /// with that table as the new parent, skipping OneToMany joins. Each join column pair compares
    /// the reference alias and column with the parent alias and column: alias d, parent alias e and
    /// a pair from DEPT_ID to ID give ON "d"."ID" = "e"."DEPT_ID". A filter-only join writes
    /// nothing, and its nested joins are not visited either.
    /// </summary>
    public static void WriteJoinTable(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb)
    {
        if (jtb.FilterOnly)
        {
            return;
        }

        var joinDef = new StringBuilder();
        joinDef.Append("INNER JOIN ");

        if (!string.IsNullOrEmpty(jtb.ReferenceTable.Schema))
        {
            joinDef.Append("\"");
            joinDef.Append(jtb.ReferenceTable.Schema);
            joinDef.Append("\"");
            joinDef.Append(".");
        }

        joinDef.Append("\"");
        joinDef.Append(jtb.ReferenceTable.Name);
        joinDef.Append("\"");
        joinDef.Append(" ");
        joinDef.Append("\"");
        joinDef.Append(jtb.ReferenceTable.Alias);
        joinDef.Append("\"");
        joinDef.Append(" ON ");

        var index = 0;

        foreach (var pair in jtb.GetJoinColumns())
        {
            if (index > 0)
            {
                joinDef.Append(" AND ");
            }

            joinDef.Append("\"");
            joinDef.Append(jtb.ReferenceTable.Alias);
            joinDef.Append("\"");
            joinDef.Append(".");
            joinDef.Append("\"");
            joinDef.Append(pair.Value.Name);
            joinDef.Append("\"");
            joinDef.Append(" = ");

            joinDef.Append("\"");
            joinDef.Append(tableDef.Alias);
            joinDef.Append("\"");
            joinDef.Append(".");
            joinDef.Append("\"");
            joinDef.Append(pair.Key.Name);
            joinDef.Append("\"");
            index++;
        }

        writer.WriteLine(joinDef.ToString());

        var itableDef = jtb.ReferenceTable;
        // No visited set is kept, so the recursion stops only where a table has no further joins
        // other than OneToMany ones.
        foreach (var subJoinTable in itableDef.Table.JoinTables)
        {
            if (!subJoinTable.Relationship.Equals(Relationship.OneToMany))
            {
                WriteJoinTable(writer, itableDef, subJoinTable);
            }
        }
    }

    /// <summary>
    /// Writes each filter of the referenced table as a line built by QueryHelper, then recurses
    /// into that table's joins. Unlike WriteJoinTable it follows OneToMany joins too, and for a
    /// filter-only join it still writes that join's filters but does not descend further.
    /// </summary>
    public static void WriteJoinFilter(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb, ref bool haswhereClause)
    {
        var sql = new StringBuilder();

        foreach (var filter in jtb.ReferenceTable.Table.Filters)
        {
            // WHERE is written only once across the whole recursion. The flag is passed on to
            // nested joins and comes back up to sibling calls and the caller.
            if (!haswhereClause)
            {
                sql.Append("WHERE ");
                haswhereClause = true;
            }

            sql.Append(QueryHelper.GetFilterCriterion(jtb.ReferenceTable, filter));
            // The buffer is cleared between filters, so each line written holds only its own
            // criterion.
            writer.WriteLine(sql.ToString());
            sql.Clear();
        }

        var itableDef = jtb.ReferenceTable;
        foreach (var subJoinTable in itableDef.Table.JoinTables)
        {
            if (!jtb.FilterOnly)
            {
                WriteJoinFilter(writer, itableDef, subJoinTable, ref haswhereClause);
            }
        }
    }

    /// <summary>
    /// Builds a comma-separated select list of the non-computed columns flagged UpdateTrigger, each
    /// qualified by the prefix. Date-time and date types are wrapped in TO_CHAR with a fixed mask;
    /// a differing override type is wrapped in CAST to that type; every wrapped expression is
    /// aliased back to the column name. DATE column D with prefix t gives
    /// TO_CHAR("t"."D",'YYYY/MM/DD HH24:MI:SS') AS "D", a plain column gives "t"."C", and no
    /// qualifying column gives an empty string.
    /// </summary>
    public static string GenerateUpdateColumnCriteria(string prefix, ColumnDefinition[] columnDefinitions)
    {
        var sql   = new StringBuilder();
        var first = true;

        for (var i = 0; i < columnDefinitions.Length; i++)
        {
            if (!columnDefinitions[i].IsComputed && columnDefinitions[i].UpdateTrigger)
            {
                if (!first)
                {
                    sql.Append(", ");
                }
                else
                {
                    first = false;
                }

                var doCast    = false;
                var isCustom  = false;
                var dataType  = columnDefinitions[i].DataType;
                // The comparison is case-sensitive, so an override of "number" on a NUMBER column
                // counts as custom and leads to a CAST unless the type is a date type.
                if (!string.IsNullOrEmpty(columnDefinitions[i].OverrideDataType) && !columnDefinitions[i].OverrideDataType.Equals(dataType))
                {
                    dataType = columnDefinitions[i].OverrideDataType;
                    isCustom = true;
                }

                // The date checks use the effective type, so an override to a date type gets
                // TO_CHAR rather than CAST; the same if/else order is repeated below to close each
                // opened wrapper correctly.
                if (OracleDataTypeHelper.IsDateTimeType(dataType))
                {
                    sql.Append("TO_CHAR(");
                    doCast = true;
                }
                else if (OracleDataTypeHelper.IsDateType(dataType))
                {
                    sql.Append("TO_CHAR(");
                    doCast = true;
                }
                else if (isCustom)
                {
                    sql.Append("CAST(");
                    doCast = true;
                }

                sql.Append("\"");
                sql.Append(prefix);
                sql.Append("\".\"");
                sql.Append(columnDefinitions[i].Name);
                sql.Append("\"");

                if (OracleDataTypeHelper.IsDateTimeType(dataType))
                {
                    sql.Append(",'YYYY/MM/DD HH24:MI:SS:FF')");
                }
                else if (OracleDataTypeHelper.IsDateType(dataType))
                {
                    sql.Append(",'YYYY/MM/DD HH24:MI:SS')");
                }
                else if (isCustom)
                {
                    sql.Append(" AS ");
                    sql.Append(GetDataTypeSql(columnDefinitions[i], true));
                    sql.Append(")");
                }

                if (doCast)
                {
                    sql.Append(" AS \"");
                    sql.Append(columnDefinitions[i].Name);
                    sql.Append("\"");
                }
            }
        }

        return sql.ToString();
    }

    #endregion

    #region Private Static Fields and Constants

    /// <summary>
    /// Class logger used by the column overload of GetDataTypeSql to log the error and build the
    /// ScriptingException it throws.
    /// </summary>
    static readonly ILog Log = LogManager.GetCurrentClassLogger();

    #endregion
}
