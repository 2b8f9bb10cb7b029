/*
 * Generates pieces of Oracle PL/SQL deployment scripts for table data, writing them through an
 * ISqlWriter or returning them as strings. A script opens with BeginScript, which writes a comment
 * header and an outer BEGIN and indents. The caller then writes per-table content such as titles,
 * variable declarations, temp-table DDL and join text. EndScript closes two levels. The string
 * helpers build key lists, join conditions, column type DDL and quoted value literals from
 * TableDefinition and ColumnDefinition metadata. ProcessSetups and ProcessTearDowns either run
 * state statements now on an Oracle connection or copy them into the script.
 */
using Catel;
using Catel.Logging;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Template;
using EldeTia.Foundation.Database;
using Newtonsoft.Json;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EldeTia.LicenseManager;
using EldeTia.Core.Extensions;

namespace EldeTia.Database.DataScripter.Oracle.Helpers
{
    public static class GeneralScript
    {
        /// <summary>
        /// Used by GetDataTypeSql(ColumnDefinition, bool) to log and create the exception thrown
        /// when a column has no data type.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(GeneralScript));

        /// <summary>
        /// Writes only comment lines. A rollback script gets a title, the metadata, a UTC creation
        /// time and the environment. Any other script gets a separator line and the metadata. Both
        /// then get a logging note, a license line and a closing separator.
        /// </summary>
        private static void WriteHeader(ISqlWriter writer, string environment, ScriptMetadata metadata, bool isRollbackScript)
        {
            var license = License.Instance;

            // The whole metadata object is serialized to JSON and written as a single comment
            // line, so the header carries it in machine-readable form.
            var metaStr = JsonConvert.SerializeObject(metadata);
            if (isRollbackScript)
            {
                writer.WriteLine("-- Rollback script for data deployment ");
                writer.WriteRawLine("-- " + metaStr);
                writer.WriteLine("-- Created:         " + DateTime.UtcNow.ToString(System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.UniversalSortableDateTimePattern));
                writer.WriteLine("-- Environment:     " + environment);
            }
            else
            {
                writer.WriteLine("-- ***************************************************************");
                writer.WriteRawLine("-- " + metaStr);
            }

            writer.WriteLine("-- Script Execution is Logged");

            // A missing license instance or an empty LicensedTo both produce the unlicensed notice
            // instead of the licensee line.
            if (license == null || String.IsNullOrEmpty(license.LicensedTo))
            {
                writer.WriteLine("-- Unlicensed copy! Purchase EldeTia license from www.vendor.example ");
            }
            else
            {
                writer.WriteLine("-- Licenced to:     " + license.LicensedTo);
            }
            writer.WriteLine("-- ***************************************************************");
        }
        /// <summary>
        /// Writes the header and then the options as comment lines, followed by a blank line when
        /// there are any, and opens the outer BEGIN block. EndScript must close it.
        /// </summary>
        public static void BeginScript(ISqlWriter writer, List<Option> options,
            string environment, ScriptMetadata metadata, bool isRollbackScript)
        {
            WriteHeader(writer, environment, metadata, isRollbackScript);
            if (options.Any())
            {
                foreach (var option in options)
                {
                    // Each option becomes a comment line of the form "-- Name = Value" and does
                    // not change the generated SQL.
                    writer.WriteLine("-- " + option.Name + " = " + option.Value + "");
                }
                writer.WriteLine();
            }
            writer.WriteLine("BEGIN");
            writer.Indentation(true);
        }
        /// <summary>
        /// Declares two PL/SQL variables for one table, with names taken from VariableHelper. The
        /// first is a row counter of type NUMBER(0,0) starting at 0. The second is a summary text
        /// of up to 240 characters starting as ''. Each declaration is written on its own line.
        /// </summary>
        public static void WriteVariableDeclarations(ISqlWriter writer, TableDefinition tableDef)
        {

            var declaration = new System.Text.StringBuilder()
                .Append(VariableHelper.GetTableRowCountVariableName(tableDef))
                .Append(" NUMBER(0,0) := 0;");
            writer.WriteLine(declaration.ToString());
            // Clear empties the same builder so the second declaration does not carry text from
            // the first.
            declaration = declaration.Clear()
                .Append(VariableHelper.GetTableReportSummaryVariableName(tableDef))
                .Append(" VARCHAR2(240 CHAR) := '';");
            writer.WriteLine(declaration.ToString());
        }
        /// <summary>
        /// Two indentation levels and two END statements are closed here. This assumes a nested
        /// BEGIN was opened after BeginScript.
        /// </summary>
        public static void EndScript(ISqlWriter writer)
        {

            writer.Indentation(false);
            writer.WriteLine("END;");
            writer.Indentation(false);
            writer.WriteLine("END;");
        }

        /// <summary>
        /// Emits a DBMS_OUTPUT.PUT_LINE call that prints "STARTED: category - name @ " followed by
        /// the server's SYSTIMESTAMP, formatted down to fractional seconds. Category and name are
        /// placed directly inside the single-quoted literal.
        /// </summary>
        public static void WriteStartedScriptMessage(ISqlWriter writer, string category, string name)
        {

            var sql = new StringBuilder()
                .Append("\tDBMS_OUTPUT.PUT_LINE('STARTED: ")
                .Append(category)
                .Append(" - ")
                .Append(name)
                .Append("' || ' @ ' || TO_CHAR(SYSTIMESTAMP,'YYYY-MM-DD HH24:MI:ss.ff'));");
            writer.WriteLine(sql.ToString());
        }

        /// <summary>
        /// Same shape as WriteStartedScriptMessage, with FINISHED as the label. Callers pair the
        /// two around a unit of work so the output shows its start and end times.
        /// </summary>
        public static void WriteFinishedScriptMessage(ISqlWriter writer, string category, string name)
        {

            var sql = new StringBuilder()
                .Append("\tDBMS_OUTPUT.PUT_LINE('FINISHED: ")
                .Append(category)
                .Append(" - ")
                .Append(name)
                .Append("' || ' @ ' || TO_CHAR(SYSTIMESTAMP,'YYYY-MM-DD HH24:MI:ss.ff'));");
            writer.WriteLine(sql.ToString());
        }

        /// <summary>
        /// Writes a three-line comment banner. The schema and a dot are added only when a schema is
        /// given, so schema "HR" and table "EMP" give "-- Process Table: HR.EMP;", while no schema
        /// gives "-- Process Table: EMP;".
        /// </summary>
        public static void WriteTableTitle(ISqlWriter writer, string schema, string table)
        {

            writer.WriteLine("-- ***************************************************************");
            var sql = new StringBuilder();
            sql.Append("-- Process Table: ");
            if (!string.IsNullOrEmpty(schema))
            {
                sql.Append(schema)
                    .Append(".");
            }
            sql.Append(table)
                .Append(";");
            writer.WriteLine(sql.ToString());
            writer.WriteLine("-- ***************************************************************");
        }
        /// <summary>
        /// Passes a null writer, so only setups marked BuildTime run and nothing is written to a
        /// script.
        /// </summary>
        public static void ProcessSetups(List<StateSetUp> setups, IDbConnection conn)
        {
            ProcessSetups( null, setups,  conn);
        }

        /// <summary>
        /// Handles each setup in list order, and a setup can be acted on twice. When BuildTime is
        /// set, its Setup text runs at once on the connection. When DeployTime is set and a writer
        /// exists, the same text is copied into the script.
        /// </summary>
        public static void ProcessSetups(ISqlWriter writer, List<StateSetUp> setups, IDbConnection conn)
        {
            // The connection must be an OracleConnection; any other IDbConnection makes this cast
            // throw InvalidCastException before any setup is handled.
            var connection = (OracleConnection)conn;
            foreach (var setup in setups)
            {
                if (setup.BuildTime)
                {
                    var comm = new OracleCommand()
                    {
                        CommandText = setup.Setup,
                        CommandType = CommandType.Text,
                        Connection = connection
                    };
                    comm.ExecuteNonQuery();
                }

                if (setup.DeployTime && writer != null)
                {
                    // The "; <<EndLine>>" marker separates statements and is removed by the split,
                    // semicolon included, so "A; <<EndLine>>B" is written as the lines "A" and
                    // "B". Each piece is trimmed before it is written.
                    var lines = Regex.Split(setup.Setup, "; <<EndLine>>");
                    foreach (var line in lines)
                    {
                        writer.WriteLine(line.Trim());
                    }
                    // A blank line follows each deploy-time setup to separate it from the next
                    // block.
                    writer.WriteLine(string.Empty);
                }
            }
        }
        /// <summary>
        /// Passes a null writer, so only teardowns marked BuildTime run and nothing is written to a
        /// script.
        /// </summary>
        public static void ProcessTearDowns(List<StateTearDown> teardowns, IDbConnection conn)
        {
            ProcessTearDowns(null, teardowns, conn);
        }

        /// <summary>
        /// Mirrors ProcessSetups for teardown statements. BuildTime teardowns run now on the Oracle
        /// connection. DeployTime teardowns are split on the same marker and written line by line
        /// when a writer exists.
        /// </summary>
        public static void ProcessTearDowns(ISqlWriter writer, List<StateTearDown> teardowns, IDbConnection conn)
        {
            var connection = (OracleConnection)conn;
            foreach (var tearDown in teardowns)
            {
                if (tearDown.BuildTime)
                {
                    var comm = new OracleCommand()
                    {
                        CommandText = tearDown.TearDown,
                        CommandType = CommandType.Text,
                        Connection = connection
                    };
                    comm.ExecuteNonQuery();
                }
                if (tearDown.DeployTime && writer != null)
                {
                    var lines = Regex.Split(tearDown.TearDown, "; <<EndLine>>");
                    foreach (var line in lines)
                    {
                        writer.WriteLine(line.Trim());
                    }
                    writer.WriteLine(string.Empty);
                }
            }
        }
        /// <summary>
        /// Returns a comma-separated list of double-quoted key column names. Alternative keys are
        /// used when the table defines any; otherwise the primary key is used. With prefix "s" and
        /// alternative keys CODE and REGION the result is "s"."CODE", "s"."REGION", each part
        /// double-quoted.
        /// </summary>
        public static string GetKeyColumns(TableDefinition tableDef, string prefix)
        {
            var keyColumns = new StringBuilder();

            var alts = tableDef.GetAlternativeKeyDefinitions();
            if (alts.Count() > 0)
            {
                for (var i = 0; i < alts.Length; i++)
                {
                    if (i > 0)
                    {
                        keyColumns.Append(", ");
                    }
                    // In the alternative-key branch the prefix is added only when it is non-empty,
                    // so an empty prefix gives bare quoted column names.
                    if (!String.IsNullOrEmpty(prefix))
                    {
                        keyColumns.Append("\"")
                            .Append(prefix)
                            .Append("\".");
                    }
                    keyColumns.Append("\"")
                        .Append(alts[i].Name)
                        .Append("\"");
                }
            }
            else // PrimaryKey
            {
                // In the primary-key branch the quoted prefix and dot are appended without
                // checking whether the prefix is empty.
                var pks = tableDef.GetPrimaryKeyDefinitions();
                for (var i = 0; i < pks.Length; i++)
                {
                    if (i > 0)
                    {
                        keyColumns.Append(", ");
                    }
                    keyColumns.Append("\"");
                    keyColumns.Append(prefix);
                    keyColumns.Append("\".");
                    keyColumns.Append("\"");
                    keyColumns.Append(pks[i].Name);
                    keyColumns.Append("\"");
                }
            }

            return keyColumns.ToString();
        }
        /// <summary>
        /// Builds an equality condition for each key column, comparing the source alias with the
        /// target alias, and joins them with AND. For example, key ID with aliases s and t gives
        /// "s"."ID" = "t"."ID". Alternative keys take priority over the primary key, as in
        /// GetKeyColumns.
        /// </summary>
        public static string GetKeyColumnJoined(TableDefinition tableDef, string srcPrefix, string tgtPrefix)
        {
            var keyColumns = new StringBuilder();

            var alts = tableDef.GetAlternativeKeyDefinitions();
            if (alts.Count() > 0)
            {
                for (var i = 0; i < alts.Length; i++)
                {
                    if (i > 0)
                    {
                        keyColumns.Append(" AND ");
                    }
                    keyColumns.Append("\"");
                    keyColumns.Append(srcPrefix);
                    keyColumns.Append("\".");
                    keyColumns.Append("\"");
                    keyColumns.Append(alts[i].Name);
                    keyColumns.Append("\"");
                    keyColumns.Append(" = ");
                    keyColumns.Append("\"");
                    keyColumns.Append(tgtPrefix);
                    keyColumns.Append("\".");
                    keyColumns.Append("\"");
                    keyColumns.Append(alts[i].Name);
                    keyColumns.Append("\"");
                }
            }
            else
            {
                var pks = tableDef.GetPrimaryKeyDefinitions();
                for (var i = 0; i < pks.Length; i++)
                {
                    if (i > 0) keyColumns.Append(" AND ");
                    keyColumns.Append("\"");
                    keyColumns.Append(srcPrefix);
                    keyColumns.Append("\".");
                    keyColumns.Append("\"");
                    keyColumns.Append(pks[i].Name);
                    keyColumns.Append("\"");
                    keyColumns.Append(" = ");
                    keyColumns.Append("\"");
                    keyColumns.Append(tgtPrefix);
                    keyColumns.Append("\".");
                    keyColumns.Append("\"");
                    keyColumns.Append(pks[i].Name);
                    keyColumns.Append("\"");
                }
            }

            return keyColumns.ToString();
        }
        /// <summary>
        /// Builds the same AND-joined key equality as GetKeyColumnJoined for use as a MERGE ON
        /// condition, with one difference in how the key set is chosen.
        /// </summary>
        public static string GetMergeOnJoin(TableDefinition tableDef, string srcPrefix, string tgtPrefix)
        {
            var keyColumns = new StringBuilder();

            var alts = tableDef.GetAlternativeKeyDefinitions();
            // The table's PrimaryKeyMerge flag forces the primary key even when alternative keys
            // exist; without the flag, alternative keys win whenever there are any.
            if (alts.Count() > 0 && (!tableDef.Table.PrimaryKeyMerge))
            {
                for (var i = 0; i < alts.Length; i++)
                {
                    if (i > 0)
                    {
                        keyColumns.Append(" AND ");
                    }
                    keyColumns.Append("\"");
                    keyColumns.Append(srcPrefix);
                    keyColumns.Append("\".");
                    keyColumns.Append("\"");
                    keyColumns.Append(alts[i].Name);
                    keyColumns.Append("\"");
                    keyColumns.Append(" = ");
                    keyColumns.Append("\"");
                    keyColumns.Append(tgtPrefix);
                    keyColumns.Append("\".");
                    keyColumns.Append("\"");
                    keyColumns.Append(alts[i].Name);
                    keyColumns.Append("\"");
                }
            }
            else
            {
                var pks = tableDef.GetPrimaryKeyDefinitions();
                for (var i = 0; i < pks.Length; i++)
                {
                    if (i > 0) keyColumns.Append(" AND ");
                    keyColumns.Append("\"");
                    keyColumns.Append(srcPrefix);
                    keyColumns.Append("\".");
                    keyColumns.Append("\"");
                    keyColumns.Append(pks[i].Name);
                    keyColumns.Append("\"");
                    keyColumns.Append(" = ");
                    keyColumns.Append("\"");
                    keyColumns.Append(tgtPrefix);
                    keyColumns.Append("\".");
                    keyColumns.Append("\"");
                    keyColumns.Append(pks[i].Name);
                    keyColumns.Append("\"");
                }
            }

            return keyColumns.ToString();
        }
        /// <summary>
        /// Returns the quoted name of the global temporary table for a table definition, with the
        /// quoted temp schema and a dot in front when a schema is given. The name is the table
        /// alias.
        /// </summary>
        public static string GetTempTableName(TableDefinition tableDef, string tempSchema)
        {
            var sql = new StringBuilder();
            if (!string.IsNullOrEmpty(tempSchema))
            {
                sql.Append("\"")
                    .Append(tempSchema)
                    .Append("\".");
            }
            sql.Append("\"");
            // When the alias equals the table name, ignoring case, "GTT_" is prefixed so the temp
            // name differs from the table's own. For example, table ORDERS with alias orders and
            // schema TMP gives "TMP"."GTT_orders".
            if (tableDef.Name.Equals(tableDef.TableAlias, StringComparison.OrdinalIgnoreCase))
            {
                sql.Append("GTT_");
            }
            sql.Append(tableDef.TableAlias);
            sql.Append("\"");
            return sql.ToString();
        }

        /// <summary>
        /// Writes two standalone PL/SQL blocks, each ended by "/". The first drops the temp table
        /// if it exists. The second recreates it through EXECUTE IMMEDIATE, with columns for the
        /// table's data, for transient join keys, for lookup criteria and for the action marker.
        /// </summary>
        public static void WriteTempTable(ISqlWriter writer, TableDefinition tableDefinition, string gttSchema, string gttActionColumn)
        {
            var sql = new StringBuilder();
            writer.WriteLine("BEGIN");
            writer.Indentation(true);
            sql.Append("EXECUTE IMMEDIATE 'DROP TABLE ")
                .Append(GetTempTableName(tableDefinition, gttSchema))
                .Append("';");
            writer.WriteLine(sql.ToString());
            writer.WriteLine("EXCEPTION");
            writer.WriteLine("WHEN OTHERS THEN");
            // Oracle error -942 means the table or view does not exist. It is swallowed, so the
            // first run, with no temp table yet, continues; any other drop error is raised again.
            writer.WriteLine("IF SQLCODE != -942 THEN");
            writer.Indentation(true);
            writer.WriteLine("RAISE;");
            writer.Indentation(false);
            writer.WriteLine("END IF;");
            writer.Indentation(false);
            writer.WriteLine("END;");
            // The slash line tells a SQL*Plus-style runner to execute the block just written
            // before reading the next one.
            writer.WriteLine("/");
            writer.WriteLine();
            sql.Clear();

            // The CREATE statement is written as text inside a single-quoted EXECUTE IMMEDIATE
            // string. That string stays open until the "';" line further down, so every line in
            // between is part of the DDL.
            writer.WriteLine("BEGIN");
            writer.Indentation(true);
            sql.Append("EXECUTE IMMEDIATE 'CREATE GLOBAL TEMPORARY TABLE ")
                .Append(GetTempTableName(tableDefinition, gttSchema))
                .Append(" (");
            writer.WriteLine(sql.ToString());
            sql.Clear();

            writer.Indentation(true);
            foreach (var column in tableDefinition.ColumnDefinitions)
            {
                // Columns excluded from scripting and computed columns get no temp-table column.
                // Types come from the column's own definition, because overrideType is false here.
                if (!column.Include || column.IsComputed) continue;
                sql.Append("\"")
                   .Append(column.Name)
                   .Append("\" ")
                   .Append(GetDataTypeSql(column, false))
                   .Append(", ");
                writer.WriteLine(sql.ToString());
                sql.Clear();
            }

            // For each join column marked Transient, every alternative-key column of the
            // referenced table is added as a column named alias_keycolumn. This lets the temp
            // table hold the referenced row's business key rather than its link value.
            foreach (var jtb in tableDefinition.Table.JoinTables)
            {
                foreach (var linkColumn in jtb.GetJoinColumns())
                {
                    if (linkColumn.Value.Transient)
                        foreach (var keyColumn in jtb.ReferenceTable.GetAlternativeKeyDefinitions())
                        {
                            sql.Append("\"")
                               .Append(jtb.ReferenceTable.Alias)
                               .Append("_")
                               .Append(keyColumn.Name)
                               .Append("\" ")
                               .Append(GetDataTypeSql(keyColumn, false))
                               .Append(", ");
                            writer.WriteLine(sql.ToString());
                            sql.Clear();
                        }
                }
            }

            // For columns with lookups, each lookup criterion adds a column named
            // lookupalias_criteriacolumn. Its type is taken from the matching column of the lookup
            // table definition.
            foreach (var column in tableDefinition.ColumnDefinitions)
            {
                if (column.HasLookup)
                {
                    foreach (var lookup in column.Lookups)
                    {
                        var lookupTable = lookup.LookupTableDefinition;
                        foreach (var criteria in lookup.Criterias)
                        {
                            sql.Append("\"")
                               .Append(lookup.TableAlias)
                               .Append("_")
                               .Append(criteria.Column)
                               .Append("\" ")
                               .Append(GetDataTypeSql(lookupTable.GetColumnDefinition(criteria.Column), false))
                               .Append(", ");
                            writer.WriteLine(sql.ToString());
                            sql.Clear();
                        }
                    }
                }
            }
            // The action column is written last and is the only one without a trailing ", ". Every
            // column line written before it ends with a comma, so the list stays valid only while
            // this column comes last.
            sql.Append("\"")
                .Append(gttActionColumn)
                .Append("\" ")
                .Append("VARCHAR2(30 CHAR)");
            writer.WriteLine(sql.ToString());
            sql.Clear();

            writer.Indentation(false);
            writer.WriteLine(")");
            // ON COMMIT DELETE ROWS makes the temporary table's rows vanish at each commit, so its
            // data lasts for one transaction only.
            writer.WriteLine("ON COMMIT DELETE ROWS");
            writer.WriteLine("';");
            writer.Indentation(false);
            writer.WriteLine("END;");
            writer.WriteLine("/");
            writer.WriteLine();
        }

        /// <summary>
        /// Picks the override type, length, precision and scale only when overrideType is true and
        /// OverrideDataType is non-empty; otherwise it uses the column's own values. A null type is
        /// logged and raised as a ScriptingException naming the column. The chosen values are
        /// passed to the string overload.
        /// </summary>
        public static string GetDataTypeSql(ColumnDefinition column, bool overrideType = false)
        {
            string dataType;
            int length;
            decimal precision;
            decimal scale;
            if (overrideType && !String.IsNullOrEmpty(column.OverrideDataType))
            {
                dataType = column.OverrideDataType;
                length = column.OverrideLength;
                precision = column.OverridePrecision;
                scale = column.OverrideScale;
            }
            else
            {
                dataType = column.DataType;
                length = column.Length;
                precision = column.Precision;
                scale = column.Scale;
            }

            if (dataType == null)
            {
                throw Log.ErrorAndCreateException<ScriptingException>(string.Format("Column.DataType must not be null : {0}", column.Name));
            }

            return GetDataTypeSql(dataType, length, precision, scale);
        }

        /// <summary>
        /// Turns a type name and its size values into Oracle DDL text. Matching ignores case, and
        /// the output is upper case. An unknown name throws InvalidOperationException.
        /// </summary>
        public static string GetDataTypeSql(string dataType, int length, decimal precision, decimal scale)
        {
            Argument.IsNotNull("dataType", dataType);

            var sql = new StringBuilder();

            // Interval and timestamp types are returned as given, upper-cased, and carry their own
            // qualifiers; for example "timestamp(6)" becomes "TIMESTAMP(6)". Length, precision and
            // scale are ignored for them.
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

            switch (dataType.ToUpper())
            {
                case "VARCHAR":
                    // A length below 1 is clamped to 1, so VARCHAR with length 0 gives VARCHAR2(1)
                    // and length 50 gives VARCHAR2(50). VARCHAR and NVARCHAR are emitted as
                    // VARCHAR2 and NVARCHAR2.
                    sql.Append("VARCHAR2(")
                    .Append(length < 1 ? "1" : Convert.ToString(length))
                    .Append(")");
                    break;
                case "VARCHAR2":
                    sql.Append("VARCHAR2(")
                    .Append(length < 1 ? "1" : Convert.ToString(length))
                    .Append(")");
                    break;
                case "NVARCHAR":
                    sql.Append("NVARCHAR2(")
                    .Append(length < 1 ? "1" : Convert.ToString(length))
                    .Append(")");
                    break;
                case "CHAR":
                    sql.Append("CHAR(")
                    .Append(length < 1 ? "1" : Convert.ToString(length))
                    .Append(")");
                    break;
                case "NCHAR":
                    sql.Append("NCHAR(")
                    .Append(length < 1 ? "1" : Convert.ToString(length))
                    .Append(")");
                    break;
                case "NVARCHAR2":
                    sql.Append("NVARCHAR2(")
                    .Append(length < 1 ? "1" : Convert.ToString(length))
                    .Append(")");
                    break;
                case "NUMERIC":
                    // Precision and scale are written with the invariant culture so a decimal
                    // point never becomes a comma. For example, precision 10 and scale 2 give
                    // NUMERIC(10,2); NUMBER, DEC and DECIMAL follow the same pattern.
                    sql.Append("NUMERIC(")
                    .Append(Convert.ToString(precision, CultureInfo.InvariantCulture))
                    .Append(",")
                    .Append(Convert.ToString(scale, CultureInfo.InvariantCulture))
                    .Append(")");
                    break;
                case "DEC":
                    sql.Append("DEC(")
                    .Append(Convert.ToString(precision, CultureInfo.InvariantCulture))
                    .Append(",")
                    .Append(Convert.ToString(scale, CultureInfo.InvariantCulture))
                    .Append(")");
                    break;
                case "NUMBER":
                    sql.Append("NUMBER(")
                    .Append(Convert.ToString(precision, CultureInfo.InvariantCulture))
                    .Append(",")
                    .Append(Convert.ToString(scale, CultureInfo.InvariantCulture))
                    .Append(")");
                    break;
                case "DECIMAL":
                    sql.Append("DECIMAL(")
                    .Append(Convert.ToString(precision, CultureInfo.InvariantCulture))
                    .Append(",")
                    .Append(Convert.ToString(scale, CultureInfo.InvariantCulture))
                    .Append(")");
                    break;
                case "DATE":
                    sql.Append(dataType.ToUpper());
                    break;
                case "CLOB":
                    sql.Append("CLOB");
                    break;
                case "NCLOB":
                    sql.Append("NCLOB");
                    break;
                // LONG is emitted as CLOB, while the types in the group below are passed through
                // upper-cased with no size.
                case "LONG":
                    sql.Append("CLOB");
                    break;
                case "BINARY_DOUBLE":
                case "BINARY_FLOAT":
                case "FLOAT":
                case "INTEGER":
                case "INT":
                case "SMALLINT":
                case "REAL":
                case "DOUBLE PRECISION":
                case "BLOB":
                case "ROWID":
                    sql.Append(dataType.ToUpper());
                    break;
                // Any type not listed cannot be turned into DDL and stops scripting here.
                default:
                    throw new InvalidOperationException("Undefined column data type: " + dataType.ToUpper());
            }

            return sql.ToString();
        }

        /// <summary>
        /// Converts a value to a single-quoted SQL string literal, with each single quote doubled.
        /// For example, O'Brien becomes 'O''Brien'.
        /// </summary>
        static string ToEscapedString(object value)
        {
            var text = Convert.ToString(value);
            var escaped = text.Replace("'", "''");
            // An escaped text shorter than 4000 characters stays a plain literal. Longer text
            // takes the TO_CLOB concatenation path below.
            if (escaped.Length < 4000)
            {
                return "'" + escaped + "'";
            }

            var sb = new StringBuilder();
            var first = true;
            // Strings of 4000 or more characters, after quote doubling, are split into pieces of
            // at most 4000 characters that never split a doubled quote, each wrapped in TO_CLOB
            // and joined with ||. For example, 9000 characters without quotes give three pieces
            // of 4000, 4000 and 1000.
            var pos = 0;
            while (pos < escaped.Length)
            {
                var len = Math.Min(4000, escaped.Length - pos);
                var chunk = escaped.Substring(pos, len);
                // Counts the quote characters at the end of the chunk. An odd count means the last
                // quote is half of a doubled pair.
                var trailingQuotes = chunk.Length - chunk.TrimEnd('\'').Length;
                // When such a chunk is not the final one, its last character is moved into the
                // next chunk; a chunk ending in three quotes then holds 3999 characters. The final
                // chunk is kept whole, because its quotes end with the text.
                if (trailingQuotes % 2 == 1 && pos + len < escaped.Length)
                {
                    len--;
                    chunk = chunk.Substring(0, len);
                }
                if (!first) sb.Append(" || ");
                sb.Append("TO_CLOB('");
                sb.Append(chunk);
                sb.Append("')");
                first = false;
                pos += len;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Formats a value as an SQL literal according to the column's declared Oracle type.
        /// Without a column definition, the value is treated as a .NET string. A null value becomes
        /// the keyword NULL.
        /// </summary>
        public static string ToEscapedString(object value, ColumnDefinition columnDefinition)
        {
            if (columnDefinition == null)
            {
                return ToEscapedString(value, typeof(string));
            }
            if (value == null)
            {
                return "NULL";
            }

            // Interval and timestamp types with qualifiers are reduced to a base name so that one
            // case handles every variant. For example, TIMESTAMP(6) WITH TIME ZONE becomes
            // TIMESTAMP.
            var dataType = columnDefinition.DataType.ToUpper();
            if (dataType.StartsWith("INTERVAL YEAR", StringComparison.OrdinalIgnoreCase)) dataType = "INTERVAL YEAR";
            if (dataType.StartsWith("INTERVAL DAY", StringComparison.OrdinalIgnoreCase)) dataType = "INTERVAL DAY";
            if (dataType.StartsWith("TIMESTAMP", StringComparison.OrdinalIgnoreCase)) dataType = "TIMESTAMP";
            switch (dataType)
            {
                case "VARCHAR":
                case "VARCHAR2":
                case "NVARCHAR":
                case "NVARCHAR2":
                case "CHAR":
                case "NCHAR":
                case "CLOB":
                case "NCLOB":
                case "LONG":
                    // The character and LOB types share the quoting and TO_CLOB chunking of the
                    // single-argument overload.
                    return ToEscapedString(value);
                case "INTERVAL YEAR":
                    // Interval values are passed through Convert.ToString into TO_YMINTERVAL or
                    // TO_DSINTERVAL, with no quote doubling.
                    return "TO_YMINTERVAL('" + Convert.ToString(value) + "')";
                case "INTERVAL DAY":
                    return "TO_DSINTERVAL('" + Convert.ToString(value) + "')";
                case "NUMBER":
                case "NUMERIC":
                case "DECIMAL":
                case "DEC":
                case "FLOAT":
                case "INTEGER":
                case "INT":
                case "SMALLINT":
                case "REAL":
                case "DOUBLE PRECISION":
                case "BINARY_DOUBLE":
                case "BINARY_FLOAT":
                    // Numeric types are written unquoted in invariant culture, so 1234.5 stays
                    // 1234.5 under any local culture.
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                case "DATE":
                    // The value must be a DateTime; any other runtime type throws
                    // InvalidCastException here. It is written to the second through TO_DATE.
                    var dtVal = (DateTime)value;
                    return "TO_DATE('" + dtVal.ToString("yyyy-MM-dd HH:mm:ss") + "', 'YYYY-MM-DD HH24:MI:SS')";
                case "TIMESTAMP":
                    var dt = (DateTime)value;
                    var decDuration = new StringBuilder();
                    // Adds one fractional-seconds digit per unit of the column's Scale. Scale 3
                    // adds ".fff" to the format, while Scale 0 adds nothing, so no fraction is
                    // written.
                    for (var i = 0; i < columnDefinition.Scale; i++)
                    {
                        if (i == 0)
                        {
                            decDuration.Append(".");
                        }
                        decDuration.Append("f");
                    }
                    var strNewVal = new StringBuilder();
                    strNewVal.Append("TO_TIMESTAMP('");
                    strNewVal.Append(dt.ToString("yyyy-MM-dd HH:mm:ss" + decDuration));
                    strNewVal.Append("', 'YYYY-MM-DD HH24:MI:SS.FF");
                    strNewVal.Append("')");
                    return strNewVal.ToString();
                default:
                    throw new InvalidOperationException("Undefined column data type: " + dataType);
            }
        }

        /// <summary>
        /// Formats a value as an SQL literal by its .NET type's full name. An unlisted type throws
        /// InvalidOperationException, and a null value becomes NULL.
        /// </summary>
        public static string ToEscapedString(object value, Type type)
        {
            if (value == null)
            {
                return "NULL";
            }

            switch (type.FullName)
            {
                case "System.String":
                case "System.Char":
                case "System.Guid":
                    // Char and Guid values are quoted as strings through their text form.
                    return ToEscapedString(value);
                case "System.Int32":
                case "System.Boolean":
                case "System.Byte":
                case "System.Int16":
                case "System.Int64":
                case "System.UInt16":
                case "System.UInt32":
                case "System.UInt64":
                case "System.Single":
                case "System.Double":
                case "System.Decimal":
                    // Numbers use invariant-culture text. A Boolean goes through the same
                    // conversion, so it becomes True or False.
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                case "System.DateTime":
                case "System.DateTimeOffset":
                    // A DateTimeOffset value is formatted by its own clock time. The literal is
                    // quoted by the format string itself, and it carries milliseconds but no
                    // conversion function.
                    var dtVal = value is DateTimeOffset ? ((DateTimeOffset)value).DateTime : (DateTime)value;
                    return dtVal.ToString("'yyyy-MM-dd HH:mm:ss.fff'");
                default:
                    throw new InvalidOperationException("Undefined data type: " + type.FullName);
            }
        }

        /// <summary>
        /// Reports whether the column's declared type, compared in upper case, is one of the
        /// character or LOB types. These are the same names that ToEscapedString quotes as text.
        /// </summary>
        public static bool IsStringType(ColumnDefinition columnDefinition)
        {
            var dataType = columnDefinition.DataType.ToUpper();
            switch (dataType)
            {
                case "VARCHAR":
                case "VARCHAR2":
                case "NVARCHAR":
                case "NVARCHAR2":
                case "CHAR":
                case "NCHAR":
                case "NCLOB":
                case "CLOB":
                case "LONG":
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reports whether the declared type is one of the listed numeric names. DATE, TIMESTAMP,
        /// interval and binary-object types are not numeric here.
        /// </summary>
        public static bool IsNumericType(ColumnDefinition columnDefinition)
        {
            var dataType = columnDefinition.DataType.ToUpper();
            switch (dataType)
            {
                case "BINARY_FLOAT":
                case "BINARY_DOUBLE":
                case "NUMBER":
                case "FLOAT":
                case "INTEGER":
                case "DECIMAL":
                case "NUMERIC":
                case "DEC":
                case "INT":
                case "SMALLINT":
                case "REAL":
                case "DOUBLE PRECISION":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// For a join that is not filter-only, writes one line: a double quote and " FROM ", then
        /// the quoted referenced table, its quoted alias and a WHERE clause linking the two tables.
        /// It then repeats this for the referenced table's own joins. A filter-only join writes
        /// nothing and stops the descent there.
        /// </summary>
        public static void WriteJoinTable(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb)
        {
            if (!jtb.FilterOnly)
            {
                var sql = new StringBuilder();
                sql.Append("\" FROM ");
                if (!string.IsNullOrEmpty(jtb.ReferenceTable.Schema))
                {
                    sql.Append("\"");
                    sql.Append(jtb.ReferenceTable.Schema);
                    sql.Append("\"");
                    sql.Append(".");
                }
                sql.Append("\"");
                sql.Append(jtb.ReferenceTable.Name);
                sql.Append("\"");
                sql.Append(" \"");
                sql.Append(jtb.ReferenceTable.Alias);
                sql.Append("\"");
                sql.Append(" WHERE ");
                var index = 0;
                // Each pair maps a column of this table (Key) to a column of the referenced table
                // (Value). Pairs are ANDed. For example, key CUST_ID, value ID, alias O and
                // referenced alias C give "C"."ID" = "O"."CUST_ID", each part double-quoted.
                foreach (var linkColumn in jtb.GetJoinColumns())
                {
                    if (index > 0) sql.Append(" AND ");
                    sql.Append("\"");
                    sql.Append(jtb.ReferenceTable.Alias);
                    sql.Append("\"");
                    sql.Append(".");
                    sql.Append("\"");
                    sql.Append(linkColumn.Value.Name);
                    sql.Append("\"");
                    sql.Append(" = ");
                    sql.Append("\"");
                    sql.Append(tableDef.Alias);
                    sql.Append("\"");
                    sql.Append(".");
                    sql.Append("\"");
                    sql.Append(linkColumn.Key.Name);
                    sql.Append("\"");
                    index++;
                }
                writer.WriteLine(sql.ToString());

                // Recurses only into the referenced table's joins whose Relationship is not None.
                // This walks a chain of joins depth-first, in the order the joins are listed.
                var nextTableDef = jtb.ReferenceTable;
                foreach (var columnJoinJtb in nextTableDef.Table.JoinTables)
                {
                    if (!columnJoinJtb.Relationship.Equals(Relationship.None))
                    {
                        WriteJoinTable(writer, nextTableDef, columnJoinJtb);
                    }
                }
            }
        }
        /// <summary>
        /// Writes each filter of the referenced table as its own line, with criterion text from
        /// QueryHelper. The ref flag is shared by the whole recursion. Only the first filter
        /// written anywhere gets the leading double quote and " WHERE "; later filters in the same
        /// join get " AND ".
        /// </summary>
        public static void WriteJoinFilter(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb, ref bool haswhereClause)
        {
            var sql = new StringBuilder();
            var filterIndex = 0;
            // The builder is cleared after each filter, so each written line holds one criterion,
            // joined to the previous one with AND.
            foreach (var filter in jtb.ReferenceTable.Table.Filters)
            {
                if (!haswhereClause)
                {
                    sql.Append("\" WHERE ");

                    haswhereClause = true;
                }
                if (filterIndex > 0) sql.Append(" AND ");
                sql.Append(QueryHelper.GetFilterCriterion(jtb.ReferenceTable, filter));
                writer.WriteLine(sql.ToString());
                sql.Clear();
                filterIndex++;
            }

            // Descends into the referenced table's joins, passing the same flag. The descent
            // depends on the current join's FilterOnly value, so a filter-only join stops
            // recursion below it.
            var nextTableDef = jtb.ReferenceTable;
            foreach (var columnJoinJtb in nextTableDef.Table.JoinTables)
            {
                if (!jtb.FilterOnly)
                {
                    WriteJoinFilter(writer, nextTableDef, columnJoinJtb, ref haswhereClause);
                }
            }
        }

        /// <summary>
        /// Builds a comma-separated select list of the prefixed columns used to detect updates.
        /// Computed columns and columns without UpdateTrigger are left out. Date-like columns and
        /// columns with a different override type are cast and re-aliased to their own name.
        /// </summary>
        public static string GenerateUpdateColumnCriteria(string prefix, ColumnDefinition[] columnDefinitions)
        {
            var sql = new StringBuilder();
            var first = true;
            for (var i = 0; i < columnDefinitions.Length; i++)
            {
                if (columnDefinitions[i].IsComputed || !columnDefinitions[i].UpdateTrigger) continue;
                if (!first)
                {
                    sql.Append(", ");
                }
                else
                {
                    first = false;
                }
                var cast = false;
                var isCasted = false;
                var type = columnDefinitions[i].DataType;
                // An override counts only when it is non-empty and differs from DataType by
                // case-sensitive comparison. It then replaces the type used for every check below
                // and marks the column for casting.
                if (!string.IsNullOrEmpty(columnDefinitions[i].OverrideDataType) && !columnDefinitions[i].OverrideDataType.Equals(type))
                {
                    type = columnDefinitions[i].OverrideDataType;
                    cast = true;
                }

                // Date and date-time types are cast to DATE and take priority over an override
                // cast. For example, a date column CREATED with prefix p gives CAST("p"."CREATED"
                // AS DATE) AS "CREATED", each name double-quoted.
                if (OracleDataTypeHelper.IsDateTimeType(type))
                {
                    sql.Append("CAST(");
                    isCasted = true;
                }
                else if (OracleDataTypeHelper.IsDateType(type))
                {
                    sql.Append("CAST(");
                    isCasted = true;
                }
                else if (cast)
                {
                    sql.Append("CAST((");
                    isCasted = true;
                }

                sql.Append("\"");
                sql.Append(prefix);
                sql.Append("\".");
                sql.Append("\"");
                sql.Append(columnDefinitions[i].Name);
                sql.Append("\"");

                if (OracleDataTypeHelper.IsDateTimeType(type))
                {
                    sql.Append(" AS DATE)");
                }
                else if (OracleDataTypeHelper.IsDateType(type))
                {
                    sql.Append(" AS DATE)");
                }
                else if (cast)
                {
                    // For a non-date override the column is cast to the override DDL. For example,
                    // column PRICE overridden to VARCHAR2 with length 20 gives CAST(("p"."PRICE")
                    // AS VARCHAR2(20)).
                    sql.Append(") AS ");
                    sql.Append(GetDataTypeSql(columnDefinitions[i], true));
                    sql.Append(")");
                }

                // A cast expression loses the column's name, so an alias with the original name is
                // added to keep the result column named as before.
                if (isCasted)
                {
                    sql.Append(" AS ");
                    sql.Append("\"");
                    sql.Append(columnDefinitions[i].Name);
                    sql.Append("\"");
                }
            }
            return sql.ToString();
        }
    }
}
