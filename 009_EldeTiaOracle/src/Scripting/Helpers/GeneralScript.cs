/*
 * Builds the text of Oracle SQL and PL/SQL data scripts: header notices, the outer BEGIN/END
 * block, progress messages, global temporary table DDL, join and key clauses, column type
 * declarations and literal values. BeginScript opens the block and an indentation level that
 * EndScript closes, so body writers are called between the two. The string-returning helpers build
 * fragments such as key lists, join conditions and select lists that callers embed in their own
 * statements. Set-up and tear-down steps can also run directly on an Oracle connection at build
 * time. Column metadata feeds GetDataTypeSql for declarations and ToEscapedString for literal
 * values.
 */
using Catel;
using Catel.Logging;
using Catel.Reflection;
using Newtonsoft.Json;
using Oracle.ManagedDataAccess.Client;
using EldeTia.Core.Extensions;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.DataScripter.Oracle.Helpers;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Template;
using EldeTia.Foundation.Database;
using EldeTia.Oracle.Scripting.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EldeTia.Oracle.Scripting.Helpers
{
    /// <summary>
    /// Stateless helpers: every method takes the writer, connection or table metadata it needs as
    /// arguments, so nothing is shared between calls except the logger.
    /// </summary>
    public static class GeneralScript
    {
        /// <summary>
        /// Used only to log and build the ScriptingException raised when a column's data type
        /// cannot be determined.
        /// </summary>
        private static readonly ILog Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Writes the comment banner at the top of a script. Only rollback scripts get the
        /// generation time (UTC, invariant sortable pattern) and the environment name; forward
        /// scripts get just the metadata line. The metadata object is serialized to JSON with
        /// Json.NET and written through WriteRawLine rather than WriteLine.
        /// </summary>
        private static void WriteNotice(ISqlWriter writer, string environment, ScriptMetadata metadata, bool isRollbackScript)
        {
            var license = LicenseManager.License.Instance;
            var metadataJson = JsonConvert.SerializeObject(metadata);
            if (isRollbackScript)
            {
                writer.WriteLine("-- ================================ REVERSAL SCRIPT ================================");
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
            // A missing license object and an empty LicensedTo value are treated the same way and
            // both produce the demo notice.
            if (license == null || string.IsNullOrEmpty(license.LicensedTo))
            {
                writer.WriteLine("-- License: Demo - Not permitted for commercial use");
            }
            else
            {
                writer.WriteLine("-- License: " + license.LicensedTo);
            }
            writer.WriteLine("-- =================================================================================");
        }

        /// <summary>
        /// Order of output: notice banner, one SET line per option, a blank line (only when there
        /// were options), then the opening BEGIN.
        /// </summary>
        public static void BeginScript(ISqlWriter writer, List<Option> options, string environment, ScriptMetadata metadata, bool isRollbackScript)
        {
            WriteNotice(writer, environment, metadata, isRollbackScript);
            if (options.Any())
            {
                foreach (var option in options)
                {
                    // Name and value are concatenated as given, separated by one space and
                    // followed by a semicolon, for example an option named SERVEROUTPUT with value
                    // ON becomes SET SERVEROUTPUT ON;.
                    writer.WriteLine("SET " + option.Name + " " + option.Value + ";");
                }
                writer.WriteLine();
            }
            writer.WriteLine("BEGIN");
            // Indentation opened here is closed in EndScript, so calls between the two must leave
            // it balanced.
            writer.Indentation(true);
        }

        /// <summary>
        /// Emits two PL/SQL declarations for a table, a NUMBER row counter and a VARCHAR2(100)
        /// summary, so it belongs in a DECLARE section. The variable names come from
        /// VariableHelper, so code that later reads these variables must use the same helper to get
        /// matching names.
        /// </summary>
        public static void WriteVariableDeclarations(ISqlWriter writer, TableDefinition tableDef)
        {
            var sb = new StringBuilder();
            sb.Append(VariableHelper.GetTableRowCountVariableName(tableDef));
            sb.Append(" NUMBER;");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            sb.Append(VariableHelper.GetTableReportSummaryVariableName(tableDef));
            sb.Append(" VARCHAR2(100);");
            writer.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Closes the script: steps the indentation back, ends the block, optionally prints the
        /// hash line, then steps back again and writes a second END;.
        /// </summary>
        public static void EndScript(ISqlWriter writer, bool includeHash)
        {
            writer.Indentation(false);
            writer.WriteLine("END;");// Hash
            if (includeHash)
            {
                // The ${ELDETIA_HASHCODE} token is written literally; this method does not
                // substitute a value into it.
                writer.WriteLine("dbms_output.put_line('INFO: Script Hash : ${ELDETIA_HASHCODE}');");
            }
            writer.Indentation(false);
            writer.WriteLine("END;");
        }

        /// <summary>
        /// Writes a dbms_output line of the form INFO: Started Script : category.filename :
        /// timestamp, with the timestamp produced by Oracle from SYSTIMESTAMP at run time rather
        /// than at generation time.
        /// </summary>
        public static void WriteStartedScriptMessage(ISqlWriter writer, string category, string filename)
        {
            var sb = new StringBuilder();
            sb.Append("dbms_output.put_line('INFO: Started Script : ");
            sb.Append(category);
            sb.Append(".");
            sb.Append(filename);
            sb.Append(" : ' || TO_CHAR(SYSTIMESTAMP, 'YYYY-MM-DD HH24:mm:ss.FF3'));");
            writer.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Counterpart of WriteStartedScriptMessage with the same layout and timestamp expression,
        /// so start and finish lines can be paired in the output log.
        /// </summary>
        public static void WriteFinishedScriptMessage(ISqlWriter writer, string category, string name)
        {
            var sb = new StringBuilder();
            sb.Append("dbms_output.put_line('INFO: Finished Script : ");
            sb.Append(category);
            sb.Append(".");
            sb.Append(name);
            sb.Append(" : ' || TO_CHAR(SYSTIMESTAMP, 'YYYY-MM-DD HH24:mm:ss.FF3'));");
            writer.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Writes a three-line comment banner naming the table. The schema part is optional, so
        /// schema S and table T give -- TABLE : "S"."T", while an empty schema gives -- TABLE :
        /// "T".
        /// </summary>
        public static void WriteTableTitle(ISqlWriter writer, string schema, string table)
        {
            writer.WriteLine("-- =================================================================================");
            var sb = new StringBuilder();
            sb.Append("-- TABLE : \"");
            if (!string.IsNullOrEmpty(schema))
            {
                sb.Append(schema);
                sb.Append("\".\"");
            }
            sb.Append(table);
            sb.Append("\"");
            writer.WriteLine(sb.ToString());
            writer.WriteLine("-- =================================================================================");
        }

        /// <summary>
        /// Build-time-only variant: passing a null writer means deploy-time set-ups are not written
        /// anywhere, and only the build-time steps run.
        /// </summary>
        public static void ProcessSetups(List<StateSetUp> setups, IDbConnection conn)
        {
            ProcessSetups(null, setups, conn);
        }

        /// <summary>
        /// Each set-up is handled on its own and may take both paths: with BuildTime set its SQL
        /// runs immediately on the connection, and with DeployTime set (and a writer given) the
        /// same text is copied into the script. The connection must be an OracleConnection, or the
        /// cast throws.
        /// </summary>
        public static void ProcessSetups(ISqlWriter writer, List<StateSetUp> setups, IDbConnection conn)
        {
            OracleConnection oracleConn = (OracleConnection)conn;
            foreach (var setup in setups)
            {
                if (setup.BuildTime)
                {
                    OracleCommand cmd = new OracleCommand();
                    cmd.CommandText = setup.Setup;
                    cmd.CommandType = CommandType.Text;
                    cmd.Connection = oracleConn;
                    // Runs synchronously as a non-query; an error from Oracle propagates and stops
                    // processing of the remaining set-ups.
                    cmd.ExecuteNonQuery();
                }
                if (setup.DeployTime && writer != null)
                {
                    // Splitting on all three newline styles lets each line be trimmed and
                    // re-emitted through the writer, which applies the current indentation instead
                    // of the original leading whitespace.
                    var newLines = Regex.Split(setup.Setup, "\r\n|\r|\n");
                    foreach (string line in newLines)
                    {
                        writer.WriteLine(line.Trim());
                    }
                    // A blank line follows each deploy-time set-up so consecutive set-ups stay
                    // visually separated in the script.
                    writer.WriteLine(string.Empty);
                }
            }
        }

        /// <summary>
        /// Build-time-only variant, mirroring the set-up overload: the null writer suppresses
        /// script output for deploy-time tear-downs.
        /// </summary>
        public static void ProcessTearDowns(List<StateTearDown> teardowns, IDbConnection conn)
        {
            ProcessTearDowns(null, teardowns, conn);
        }

        /// <summary>
        /// Same two-path handling as ProcessSetups, applied to tear-down steps: BuildTime runs the
        /// SQL now on the Oracle connection, DeployTime copies trimmed lines into the script
        /// followed by a blank line.
        /// </summary>
        public static void ProcessTearDowns(ISqlWriter writer, List<StateTearDown> teardowns, IDbConnection conn)
        {
            OracleConnection oracleConn = (OracleConnection)conn;
            foreach (var teardown in teardowns)
            {
                if (teardown.BuildTime)
                {
                    OracleCommand cmd = new OracleCommand();
                    cmd.CommandText = teardown.TearDown;
                    cmd.CommandType = CommandType.Text;
                    cmd.Connection = oracleConn;
                    cmd.ExecuteNonQuery();
                }
                if (teardown.DeployTime && writer != null)
                {
                    var newLines = Regex.Split(teardown.TearDown, "\r\n|\r|\n");
                    bool emitted = false;
                    foreach (string line in newLines)
                    {
                        emitted = true;
                        writer.WriteLine(line.Trim());
                    }
                    if (emitted)
                    {
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// Returns a comma-separated list of quoted key column names. Alternative key columns win
        /// whenever the table has any; otherwise the primary key columns are used. For example,
        /// prefix s with alternative keys A and B gives "s"."A", "s"."B", and an empty prefix gives
        /// "A", "B". A table with neither kind of key yields an empty string.
        /// </summary>
        public static string GetKeyColumns(TableDefinition tableDef, string prefix)
        {
            var sb = new StringBuilder();
            var columnDefinitions = tableDef.GetAlternativeKeyDefinitions();
            if (columnDefinitions.Count() > 0)
            {
                for (int i = 0; i < columnDefinitions.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(", ");
                    }
                    if (!string.IsNullOrEmpty(prefix))
                    {
                        sb.Append("\"");
                        sb.Append(prefix);
                        sb.Append("\".");
                    }
                    sb.Append("\"");
                    sb.Append(columnDefinitions[i].Name);
                    sb.Append("\"");
                }
            }
            else
            {
                var pkdefinitions = tableDef.GetPrimaryKeyDefinitions();
                for (int i = 0; i < pkdefinitions.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(", ");
                    }
                    if (!string.IsNullOrEmpty(prefix))
                    {
                        sb.Append("\"");
                        sb.Append(prefix);
                        sb.Append("\".");
                    }
                    sb.Append("\"");
                    sb.Append(pkdefinitions[i].Name);
                    sb.Append("\"");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds an AND-joined equality condition on the key columns, using the same
        /// alternative-key-first choice as GetKeyColumns. With srcPrefix s, tgtPrefix t and key ID
        /// this gives "s"."ID" = "t"."ID". Both prefixes are always written, so callers must pass
        /// non-empty aliases.
        /// </summary>
        public static string GetKeyColumnJoined(TableDefinition tableDef, string srcPrefix, string tgtPrefix)
        {
            var sb = new StringBuilder();
            var columnDefinitions = tableDef.GetAlternativeKeyDefinitions();
            if (columnDefinitions.Count() > 0)
            {
                for (int i = 0; i < columnDefinitions.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(" AND ");
                    }
                    sb.Append("\"");
                    sb.Append(srcPrefix);
                    sb.Append("\".\"");
                    sb.Append(columnDefinitions[i].Name);
                    sb.Append("\"");
                    sb.Append(" = ");
                    sb.Append("\"");
                    sb.Append(tgtPrefix);
                    sb.Append("\".\"");
                    sb.Append(columnDefinitions[i].Name);
                    sb.Append("\"");
                }
            }
            else
            {
                var pkdefinitions = tableDef.GetPrimaryKeyDefinitions();
                for (int i = 0; i < pkdefinitions.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(" AND ");
                    }
                    sb.Append("\"");
                    sb.Append(srcPrefix);
                    sb.Append("\".\"");
                    sb.Append(pkdefinitions[i].Name);
                    sb.Append("\"");
                    sb.Append(" = ");
                    sb.Append("\"");
                    sb.Append(tgtPrefix);
                    sb.Append("\".\"");
                    sb.Append(pkdefinitions[i].Name);
                    sb.Append("\"");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Same shape as GetKeyColumnJoined, but the table's PrimaryKeyMerge flag can force the
        /// primary key even when alternative keys exist. This lets the ON clause of a MERGE match
        /// rows on a different key from the one used elsewhere.
        /// </summary>
        public static string GetMergeOnJoin(TableDefinition tableDef, string srcPrefix, string tgtPrefix)
        {
            var sb = new StringBuilder();
            var columnDefinitions = tableDef.GetAlternativeKeyDefinitions();
            if (columnDefinitions.Count() > 0 && !tableDef.Table.PrimaryKeyMerge)
            {
                for (int i = 0; i < columnDefinitions.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(" AND ");
                    }
                    sb.Append("\"");
                    sb.Append(srcPrefix);
                    sb.Append("\".\"");
                    sb.Append(columnDefinitions[i].Name);
                    sb.Append("\"");
                    sb.Append(" = ");
                    sb.Append("\"");
                    sb.Append(tgtPrefix);
                    sb.Append("\".\"");
                    sb.Append(columnDefinitions[i].Name);
                    sb.Append("\"");
                }
            }
            else
            {
                var pkdefinitions = tableDef.GetPrimaryKeyDefinitions();
                for (int i = 0; i < pkdefinitions.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(" AND ");
                    }
                    sb.Append("\"");
                    sb.Append(srcPrefix);
                    sb.Append("\".\"");
                    sb.Append(pkdefinitions[i].Name);
                    sb.Append("\"");
                    sb.Append(" = ");
                    sb.Append("\"");
                    sb.Append(tgtPrefix);
                    sb.Append("\".\"");
                    sb.Append(pkdefinitions[i].Name);
                    sb.Append("\"");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes two standalone PL/SQL blocks, each ended by a slash so a script runner executes
        /// them separately. The first drops the component's global temporary table, and the second
        /// recreates it through EXECUTE IMMEDIATE with one column per included data column, per
        /// transient join key and per lookup criterion, plus a final action column.
        /// </summary>
        public static void WriteTempTable(ISqlWriter writer, DataComponent component, TableDefinition tableDefinition)
        {
            var sb = new StringBuilder();
            writer.WriteLine("BEGIN");
            writer.Indentation(true);

            sb.Append("EXECUTE IMMEDIATE 'DROP TABLE ");
            sb.Append(component.GetTempTableName(tableDefinition));
            sb.Append("';");
            writer.WriteLine(sb.ToString());

            writer.WriteLine("EXCEPTION");
            writer.WriteLine("WHEN OTHERS THEN");
            // SQLCODE -942 is Oracle's "table or view does not exist" error, so a missing table is
            // ignored on the first run while any other drop failure is raised again.
            writer.WriteLine("IF SQLCODE <> -942 THEN");
            writer.Indentation(true);
            writer.WriteLine("RAISE;");
            writer.Indentation(false);
            writer.WriteLine("END IF;");
            writer.Indentation(false);
            writer.WriteLine("END;");
            writer.WriteLine("/");
            writer.WriteLine();
            sb.Clear();

            writer.WriteLine("BEGIN");
            writer.Indentation(true);

            // The CREATE statement is one single-quoted string literal that spans every following
            // line until the closing quote written after ON COMMIT DELETE ROWS. Text added in
            // between must not contain an unescaped single quote, or it would end the literal
            // early.
            sb.Append("EXECUTE IMMEDIATE 'CREATE GLOBAL TEMPORARY TABLE ");
            sb.Append(component.GetTempTableName(tableDefinition));
            sb.Append("(");

            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(true);

            // ColumnDefinitions
            foreach (var columnDefinition in tableDefinition.ColumnDefinitions)
            {
                // Excluded and computed columns are left out, so the temporary table holds only
                // the columns whose values are actually scripted.
                if (!columnDefinition.Include)
                {
                    continue;
                }

                if (columnDefinition.IsComputed)
                {
                    continue;
                }

                sb.Append("\"");
                sb.Append(columnDefinition.Name);
                sb.Append("\" ");
                sb.Append(GetDataTypeSql(columnDefinition));
                sb.Append(", ");
                writer.WriteLine(sb.ToString());
                sb.Clear();
            }

            // Join Tables
            foreach (var jt in tableDefinition.Table.JoinTables)
            {
                foreach (var jsc in jt.GetJoinColumns())
                {
                    // For a transient join, the temporary table stores the referenced table's
                    // alternative key values instead of the foreign key. Each column is named
                    // alias_column, so alias C and key CODE give "C_CODE".
                    if (jsc.Value.Transient)
                    {
                        foreach (var ci in jt.ReferenceTable.GetAlternativeKeyDefinitions())
                        {
                            sb.Append("\"");
                            sb.Append(jt.ReferenceTable.Alias);
                            sb.Append("_");
                            sb.Append(ci.Name);
                            sb.Append("\" ");
                            sb.Append(GetDataTypeSql(ci));
                            sb.Append(", ");
                            writer.WriteLine(sb.ToString());
                            sb.Clear();
                        }
                    }
                }
            }

            // Lookups
            foreach (var columnDefinition in tableDefinition.ColumnDefinitions)
            {
                if (columnDefinition.HasLookup)
                {
                    foreach (var lookup in columnDefinition.Lookups)
                    {
                        var tblDef = lookup.LookupTableDefinition;

                        foreach (var criteria in lookup.Criterias)
                        {
                            sb.Append("\"");
                            sb.Append(lookup.TableAlias);
                            sb.Append("_");
                            sb.Append(criteria.Column);
                            sb.Append("\" ");
                            // Lookup criterion columns take their type from the lookup table's
                            // definition when one is available; otherwise they use the type,
                            // length, precision and scale stored on the lookup itself.
                            if (tblDef != null)
                            {
                                var columnDef = tblDef.GetColumnDefinition(criteria.Column);
                                sb.Append(GetDataTypeSql(columnDef));
                            }
                            else
                            {
                                sb.Append(GetDataTypeSql(lookup.Type, lookup.Length, (decimal)lookup.Precision, (decimal)lookup.Scale));
                            }
                            sb.Append(", ");
                            writer.WriteLine(sb.ToString());
                            sb.Clear();
                        }
                    }
                }
            }

            // Action
            sb.Append("\"");
            // Every earlier column line ends with a comma, so this action column must stay last:
            // it is the only entry without a trailing comma and it closes the column list.
            sb.Append(component.GttActionColumn);
            sb.Append("\" ");
            sb.Append("VARCHAR2(6)");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.Indentation(false);
            writer.WriteLine(")");
            // With ON COMMIT DELETE ROWS the staged rows exist only until the transaction commits,
            // so filling and reading the table must happen within one transaction.
            writer.WriteLine("ON COMMIT DELETE ROWS");
            writer.WriteLine("';");
            writer.Indentation(false);
            writer.WriteLine("END;");
            writer.WriteLine("/");
            writer.WriteLine();
        }

        /// <summary>
        /// Resolves the type name, length, precision and scale for a column, then formats them with
        /// the overload below. The override fields are used only when overrideType is true and an
        /// override type is set. A null column falls back to VARCHAR of length 30.
        /// </summary>
        public static string GetDataTypeSql(ColumnDefinition column, bool overrideType = false)
        {
            string dataType;
            int length;
            decimal precision;
            decimal scale;
            if (overrideType && !string.IsNullOrEmpty(column.OverrideDataType))
            {
                dataType = column.OverrideDataType;
                length = column.OverrideLength;
                precision = column.OverridePrecision;
                scale = column.OverrideScale;
            }
            else if (column != null)
            {
                dataType = column.DataType;
                length = column.Length;
                precision = column.Precision;
                scale = column.Scale;
            }
            else
            {
                dataType = "VARCHAR";
                length = 30;
                precision = 0;
                scale = 0;
            }

            if (dataType == null)
            {
                throw Log.ErrorAndCreateException<ScriptingException>("Unable to determine the data type for column " + column.Name);
            }

            return GetDataTypeSql(dataType, length, precision, scale);
        }

        /// <summary>
        /// Turns a type name and its sizes into an Oracle column type clause. Names are matched
        /// case-insensitively and output in upper case, and any name not listed throws
        /// InvalidOperationException.
        /// </summary>
        public static string GetDataTypeSql(string dataType, int length, decimal precision, decimal scale)
        {
            Argument.IsNotNull(() => dataType);

            var dataTypeSql = new StringBuilder();
            // Interval and timestamp names already carry their own precision, as in TIMESTAMP(6),
            // so they are returned upper-cased with length, precision and scale ignored.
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
                    dataTypeSql.Append("VARCHAR(");
                    // A length below 1 means no length was given, so the default 4000 is used.
                    // VARCHAR with length 0 becomes VARCHAR(4000), and with length 50 it becomes
                    // VARCHAR(50).
                    dataTypeSql.Append((length < 1 ? "4000" : Convert.ToString(length)));
                    dataTypeSql.Append(")");
                    break;

                case "VARCHAR2":
                    dataTypeSql.Append("VARCHAR2(");
                    dataTypeSql.Append((length < 1 ? "4000" : Convert.ToString(length)));
                    dataTypeSql.Append(")");
                    break;

                case "NVARCHAR2":
                    dataTypeSql.Append("NVARCHAR2(");
                    dataTypeSql.Append((length < 1 ? "4000" : Convert.ToString(length)));
                    dataTypeSql.Append(")");
                    break;

                case "CHAR":
                    dataTypeSql.Append("CHAR(");
                    // Fixed-length character and RAW types fall back to 2000 instead of 4000 when
                    // no length was given.
                    dataTypeSql.Append((length < 1 ? "2000" : Convert.ToString(length)));
                    dataTypeSql.Append(")");
                    break;

                case "NCHAR":
                    dataTypeSql.Append("NCHAR(");
                    dataTypeSql.Append((length < 1 ? "2000" : Convert.ToString(length)));
                    dataTypeSql.Append(")");
                    break;

                case "RAW":
                    dataTypeSql.Append("RAW(");
                    dataTypeSql.Append((length < 1 ? "2000" : Convert.ToString(length)));
                    dataTypeSql.Append(")");
                    break;

                case "DECIMAL":
                    dataTypeSql.Append("DECIMAL(");
                    // Precision and scale are formatted in the invariant culture, so a decimal
                    // value never picks up a comma separator from the machine's locale.
                    dataTypeSql.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
                    dataTypeSql.Append(",");
                    dataTypeSql.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
                    dataTypeSql.Append(")");
                    break;

                case "DEC":
                    dataTypeSql.Append("DEC(");
                    dataTypeSql.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
                    dataTypeSql.Append(",");
                    dataTypeSql.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
                    dataTypeSql.Append(")");
                    break;

                case "NUMBER":
                    dataTypeSql.Append("NUMBER");
                    // A value of -1 means a part was not set. Precision -1 gives a plain NUMBER,
                    // precision 10 with scale -1 gives NUMBER(10), and precision 10 with scale 2
                    // gives NUMBER(10,2).
                    if (precision > -1)
                    {
                        dataTypeSql.Append("(");
                        dataTypeSql.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
                        if (scale > -1)
                        {
                            dataTypeSql.Append(",");
                            dataTypeSql.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
                        }
                        dataTypeSql.Append(")");
                    }
                    break;

                case "NUMERIC":
                    dataTypeSql.Append("NUMERIC(");
                    dataTypeSql.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
                    dataTypeSql.Append(",");
                    dataTypeSql.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
                    dataTypeSql.Append(")");
                    break;

                case "DATE":
                    dataTypeSql.Append("DATE");
                    break;

                case "CLOB":
                    dataTypeSql.Append("CLOB");
                    break;

                case "NCLOB":
                    dataTypeSql.Append("NCLOB");
                    break;

                case "XMLTYPE":
                    dataTypeSql.Append("XMLType");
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
                    // These types take no size arguments, so the upper-cased name is emitted on
                    // its own.
                    dataTypeSql.Append(dataType.ToUpper());
                    break;

                default:
                    throw new InvalidOperationException("OracleDialect : Type Not Supported : " + dataType.ToUpper());
            }
            return dataTypeSql.ToString();
        }

        /// <summary>
        /// Quotes a value as an SQL string literal, doubling any embedded single quotes. A value
        /// shorter than the limit (4000, or the column's override length when that is larger)
        /// becomes one plain literal. A longer value is cut into TO_CLOB pieces of at most that
        /// many characters joined with ||, so a 9000-character value with the 4000 limit becomes
        /// pieces of 4000, 4000 and 1000.
        /// </summary>
        private static string HandleLargeValue(object obj, ColumnDefinition columnDefinition)
        {
            int minLargeLength = 4000;
            if (columnDefinition != null && columnDefinition.OverrideLength > minLargeLength)
            {
                minLargeLength = columnDefinition.OverrideLength;
            }

            string originalValue = Convert.ToString(obj).Replace("'", "''");
            if (originalValue.Length < minLargeLength)
            {
                return "'" + originalValue + "'";
            }

            var sb = new StringBuilder();
            var firstPass = true;
            var start = 0;
            while (start < originalValue.Length)
            {
                var length = Math.Min(minLargeLength, originalValue.Length - start);
                var quotes = 0;
                // Counts the run of quote characters at the end of the piece. Every original quote
                // is now a doubled pair, so an odd count means the piece would end between the two
                // halves of a pair.
                while (quotes < length && originalValue[start + length - 1 - quotes] == '\'')
                {
                    quotes++;
                }
                // Shortening the piece by one moves the split half into the next piece, keeping
                // both literals valid. The final piece is exempt because nothing follows it.
                if (quotes % 2 == 1 && start + length < originalValue.Length)
                {
                    length--;
                }
                var splitStr = originalValue.Substring(start, length);
                start += length;
                if (!firstPass)
                {
                    sb.Append(" || ");
                }
                sb.Append("TO_CLOB('");
                sb.Append(splitStr);
                sb.Append("')");
                firstPass = false;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Formats a value as an Oracle literal according to the column's declared type. Without a
        /// column definition the value is treated as a string, and a null value becomes NULL. The
        /// type names have the same variants as GetDataTypeSql, and unlisted types throw.
        /// </summary>
        public static string ToEscapedString(object value, ColumnDefinition columnDefinition)
        {
            if (columnDefinition == null)
            {
                return ToEscapedString(value, typeof(string), null);
            }

            if (value == null)
            {
                return "NULL";
            }

            string dataType = columnDefinition.DataType.ToUpper();
            // Interval and timestamp names are reduced to their base form so the switch can match
            // them whatever precision suffix they carry.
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
                case "NCHAR":
                case "CLOB":
                case "NCLOB":
                case "RAW":
                    // Character, LOB and RAW values all go through the same quoting and TO_CLOB
                    // splitting in HandleLargeValue.
                    return HandleLargeValue(value, columnDefinition);

                case "XMLTYPE":
                    return "XMLTYPE.createXML(" + HandleLargeValue(value, columnDefinition) + ")";

                case "INTERVAL YEAR":
                    // Interval values are converted with Convert.ToString and placed inside the
                    // conversion call without quote escaping, so their text must already be in a
                    // form TO_YMINTERVAL or TO_DSINTERVAL accepts.
                    return "TO_YMINTERVAL('" + Convert.ToString(value) + "')";

                case "INTERVAL DAY":
                    return "TO_DSINTERVAL('" + Convert.ToString(value) + "')";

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
                    // Numbers are written with Convert.ToString in the invariant culture, so the
                    // decimal separator is always a point.
                    return Convert.ToString(value, CultureInfo.InvariantCulture);

                case "DATE":
                    // DATE and TIMESTAMP values must be boxed DateTime instances; any other type
                    // makes the cast throw InvalidCastException.
                    var date = (DateTime)value;
                    return "TO_DATE('" + date.ToString("yyyy/MM/dd HH:mm:ss") + "', 'YYYY/MM/DD HH24:MI:SS')";

                case "TIMESTAMP":
                    var datetime = (DateTime)value;
                    var sb = new StringBuilder();
                    // Builds a fractional-seconds suffix with one f per unit of the column's
                    // scale. Scale 3 gives ":fff" and scale 0 gives an empty suffix, so no
                    // fraction is written.
                    for (int i = 0; i < columnDefinition.Scale; i++)
                    {
                        if (i == 0)
                        {
                            sb.Append(":");
                        }
                        sb.Append("f");
                    }

                    var dtsb = new StringBuilder();
                    dtsb.Append("TO_TIMESTAMP('");
                    dtsb.Append(datetime.ToString("yyyy/MM/dd HH:mm:ss" + sb));
                    dtsb.Append("', 'YYYY/MM/DD HH24:MI:SS:FF");
                    dtsb.Append("')");
                    return dtsb.ToString();

                default:
                    throw new InvalidOperationException("OracleDialect : Type Not Supported : " + dataType);
            }
        }

        /// <summary>
        /// Formats a value by its CLR type rather than a column type. The column definition is
        /// passed on only so HandleLargeValue can use its override length. Strings, chars and Guids
        /// are quoted, numeric types use invariant-culture text, and unlisted types throw.
        /// </summary>
        public static string ToEscapedString(object value, Type type, ColumnDefinition columnDefinition)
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
                    var ts = (TimeSpan)value;
                    // A custom TimeSpan format never prints a sign, so the minus is added by hand.
                    // Minus one day and two hours becomes TO_DSINTERVAL('-1 02:00:00.0000000').
                    return "TO_DSINTERVAL('" + (ts < TimeSpan.Zero ? "-" : string.Empty) + ts.ToString("d\\ hh\\:mm\\:ss\\.fffffff", CultureInfo.InvariantCulture) + "')";

                case "System.DateTime":
                    var dt = (DateTime)value;
                    // Uses four-digit year, two-digit month, day, 24-hour time and milliseconds.
                    // The string is returned exactly as formatted, with no quotes or conversion
                    // call around it.
                    return dt.ToString("yyyy/MM/dd HH:mm:ss:fff");

                default:
                    throw new InvalidOperationException("Oracle : Type Not Supported : " + type.FullName);
            }
        }

        /// <summary>
        /// Uses a case-insensitive match against the same set of numeric type names that
        /// ToEscapedString writes as bare numbers. DataType must not be null, since it is
        /// upper-cased directly.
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
        /// Writes an INNER JOIN to the referenced table, then recurses into that table's own join
        /// tables so the whole join chain is emitted. Children with the OneToManySubsetJoinOnly
        /// relationship are skipped, and a filter-only join is skipped together with everything
        /// below it.
        /// </summary>
        public static void WriteJoinTable(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb)
        {
            if (!jtb.FilterOnly)
            {
                var sb = new StringBuilder();
                sb.Append("INNER JOIN ");
                if (!string.IsNullOrEmpty(jtb.ReferenceTable.Schema))
                {
                    sb.Append("\"");
                    sb.Append(jtb.ReferenceTable.Schema);
                    sb.Append("\"");
                    sb.Append(".");
                }

                sb.Append("\"");
                sb.Append(jtb.ReferenceTable.Name);
                sb.Append("\"");
                sb.Append(" ");
                sb.Append("\"");
                sb.Append(jtb.ReferenceTable.Alias);
                sb.Append("\"");
                sb.Append(" ON ");

                var pkfkdefntions = jtb.GetJoinColumns();
                int itm = 0;
                // Each join pair maps a column of the current table (Key) to a column of the
                // referenced table (Value). The result looks like INNER JOIN "S"."T" "a" ON
                // "a"."ID" = "p"."T_ID", where a and p are the reference and current aliases.
                foreach (var pkfkdefintition in pkfkdefntions)
                {
                    if (itm > 0)
                    {
                        sb.Append(" AND ");
                    }

                    sb.Append("\"");
                    sb.Append(jtb.ReferenceTable.Alias);
                    sb.Append("\"");
                    sb.Append(".");
                    sb.Append("\"");
                    sb.Append(pkfkdefintition.Value.Name);
                    sb.Append("\"");
                    sb.Append(" = ");
                    sb.Append("\"");
                    sb.Append(tableDef.Alias);
                    sb.Append("\"");
                    sb.Append(".");
                    sb.Append("\"");
                    sb.Append(pkfkdefintition.Key.Name);
                    sb.Append("\"");
                    itm++;
                }

                writer.WriteLine(sb.ToString());

                var currentTable = jtb.ReferenceTable;
                foreach (var childJt in currentTable.Table.JoinTables)
                {
                    if (!childJt.Relationship.Equals(Relationship.OneToManySubsetJoinOnly))
                    {
                        WriteJoinTable(writer, currentTable, childJt);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the filters of a joined table and its descendants as WHERE/AND lines. Because
        /// haswhereClause is passed by reference through the recursion, only the very first filter
        /// across the whole tree gets WHERE and every later one gets AND. Callers that already
        /// wrote a WHERE should pass true.
        /// </summary>
        public static void WriteJoinFilter(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb, ref bool haswhereClause)
        {
            var sb = new StringBuilder();
            foreach (var filter in jtb.ReferenceTable.Table.Filters)
            {
                if (!haswhereClause)
                {
                    sb.Append("WHERE ");
                    haswhereClause = true;
                }
                else
                {
                    sb.Append("AND ");
                }

                sb.Append(QueryHelper.GetFilterCriterion(jtb.ReferenceTable, filter));
                writer.WriteLine(sb.ToString());
                sb.Clear();
            }

            var currentTable = jtb.ReferenceTable;
            foreach (var childJt in currentTable.Table.JoinTables)
            {
                if (!jtb.FilterOnly)
                {
                    WriteJoinFilter(writer, currentTable, childJt, ref haswhereClause);
                }
            }
        }

        /// <summary>
        /// Builds a comma-separated select list of the non-computed columns flagged UpdateTrigger,
        /// read through the given table alias. Some columns are converted so values can be compared
        /// as text or as a common type, and converted columns are aliased back to their own name so
        /// result column names stay unchanged.
        /// </summary>
        public static string GenerateUpdateColumnCriteria(string prefix, ColumnDefinition[] columnDefinitions)
        {
            var sb = new StringBuilder();
            var first = true;
            for (var i = 0; i < columnDefinitions.Length; i++)
            {
                if (!columnDefinitions[i].IsComputed && columnDefinitions[i].UpdateTrigger)
                {
                    if (!first)
                    {
                        sb.Append(", ");
                    }
                    else
                    {
                        first = false;
                    }

                    bool casted = false;
                    bool df = false;
                    var dt = columnDefinitions[i].DataType;
                    // An override type counts only when it is set and differs from the declared
                    // type; in that case it replaces the type used for the checks below and marks
                    // the column for a CAST.
                    if (!string.IsNullOrEmpty(columnDefinitions[i].OverrideDataType) && !columnDefinitions[i].OverrideDataType.Equals(dt))
                    {
                        dt = columnDefinitions[i].OverrideDataType;
                        df = true;
                    }

                    // The date-time check comes before the date check, and an override CAST is
                    // used only when neither matches. A date column D under alias t becomes
                    // TO_CHAR("t"."D",'YYYY/MM/DD HH24:MI:SS') AS "D".
                    if (OracleDataTypeHelper.IsDateTimeType(dt))
                    {
                        sb.Append("TO_CHAR(");
                        casted = true;
                    }
                    else if (OracleDataTypeHelper.IsDateType(dt))
                    {
                        sb.Append("TO_CHAR(");
                        casted = true;
                    }
                    else if (df)
                    {
                        sb.Append("CAST(");
                        casted = true;
                    }

                    sb.Append("\"");
                    sb.Append(prefix);
                    sb.Append("\".\"");
                    sb.Append(columnDefinitions[i].Name);
                    sb.Append("\"");

                    if (OracleDataTypeHelper.IsDateTimeType(dt))
                    {
                        sb.Append(",'YYYY/MM/DD HH24:MI:SS:FF')");
                    }
                    else if (OracleDataTypeHelper.IsDateType(dt))
                    {
                        sb.Append(",'YYYY/MM/DD HH24:MI:SS')");
                    }
                    else if (df)
                    {
                        sb.Append(" AS ");
                        // Passing true makes GetDataTypeSql use the override type, length,
                        // precision and scale. An overridden column C under alias t becomes, for
                        // example, CAST("t"."C" AS VARCHAR2(50)) AS "C".
                        sb.Append(GetDataTypeSql(columnDefinitions[i], true));
                        sb.Append(")");
                    }

                    if (casted)
                    {
                        sb.Append(" AS \"");
                        sb.Append(columnDefinitions[i].Name);
                        sb.Append("\"");
                    }
                }
            }

            return sb.ToString();
        }
    }
}
