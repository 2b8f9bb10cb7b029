/*
 * Generates Oracle PL/SQL deployment text for tables, views, triggers, functions, procedures and
 * grants, and writes it line by line to an ISqlWriter. Each object generator takes DDL rows
 * already fetched into a DataTable, sets the writer's ComponentNotFound flag from the row count,
 * and then either emits a guarded DROP block or the fetched DDL followed by a dbms_output notice.
 * Tables differ from the other object kinds because their drop block is always written before any
 * create. WriteDdl and SplitToLines turn the first column of each row into output lines. The
 * remaining helpers substitute component variables, map named options onto ScripterOptions, and
 * write a header comment carrying JSON metadata.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Catel.Logging;
using EldeTia.Data.Model;
using EldeTia.Database;
using EldeTia.Database.ObjectScripter;
using EldeTia.Database.Template;
using EldeTia.Foundation.Database;
using Newtonsoft.Json;

namespace EldeTia.Oracle.Common
{
    public abstract class OracleBaseObjectScript
    {
        private static readonly ILog Log = LogManager.GetCurrentClassLogger();


        /// <summary>
        ///     Substitute Variables
        /// </summary>
        protected string SubstituteVariables(Component component, string value)
        {
            // Null, empty or whitespace-only input is returned unchanged, so callers get no
            // exception and no substitution for blank text.
            if (string.IsNullOrWhiteSpace(value)) return value;

            var newValue = value;
            // With no variables the text is returned as given.
            if (component.Variables != null)
            {
                foreach (var variable in component.Variables)
                {
                    // Single quotes are doubled so the value can sit inside a SQL string literal,
                    // e.g. O'Brien becomes O''Brien. A null value stays null, and String.Replace
                    // with a null replacement removes every occurrence of the key.
                    var variableValue = variable.Value?.Replace("'", "''");
                    // The replacement is ordinal and case-sensitive and runs in enumeration order,
                    // so text inserted for one key can itself be matched by a later key.
                    newValue = newValue.Replace(variable.Key, variableValue);
                }
            }

            return newValue;
        }

        #region Table

        /// <summary>
        ///     Table Script Generation
        /// </summary>
        protected void GenerateTableScript(string schema, string table, DataTable dataTable, ISqlWriter writer,
            ScripterOptions options, bool deleteOnly)
        {
            // The flag is stored on the shared writer and read again below to decide whether a
            // create section follows. No rows means the object was not found.
            writer.ComponentNotFound = dataTable.Rows.Count == 0;

            // The drop block is written for tables on every call, including when the table exists
            // and will be recreated, so the recreate starts from a dropped table.
            writer.WriteLine("BEGIN");
            writer.Indentation(true);

            var createStatement = new StringBuilder();
            // The name is double-quoted, which makes it case-sensitive in Oracle. Schema "HR" and
            // table "EMP" give "HR"."EMP", and a blank schema gives just "EMP".
            if (!string.IsNullOrWhiteSpace(schema))
            {
                createStatement.Append("\"");
                createStatement.Append(schema);
                createStatement.Append("\".");
            }

            createStatement.Append("\"");
            createStatement.Append(table);
            createStatement.Append("\"");
            var stmtFullName = createStatement.ToString();

            createStatement.Clear();
            // DDL cannot be written directly inside a PL/SQL block, so the DROP is run through
            // EXECUTE IMMEDIATE as a quoted string.
            createStatement.Append("EXECUTE IMMEDIATE 'DROP TABLE ");
            createStatement.Append(stmtFullName);
            createStatement.Append("';");
            writer.WriteLine(createStatement.ToString());
            createStatement.Clear();

            // This notice appears only when server output is enabled for the session that runs the
            // script.
            writer.WriteLine("dbms_output.put_line('INFO: Dropped Table : " + stmtFullName + "');");
            writer.Indentation(false);

            // The handler swallows only the error whose SQLCODE matches the listed value and
            // re-raises every other error. The indentation calls here step in three levels and
            // back out three, returning to the block's base level.
            writer.WriteLine("EXCEPTION");
            writer.Indentation(true);
            writer.WriteLine("WHEN OTHERS THEN");
            writer.Indentation(true);
            writer.WriteLine("IF SQLCODE != -942 THEN");
            writer.Indentation(true);
            writer.WriteLine("RAISE;");
            writer.Indentation(false);
            writer.WriteLine("END IF;");
            writer.Indentation(false);
            writer.Indentation(false);

            writer.WriteLine("END;");
            // A lone slash ends the PL/SQL block so a script runner executes it before the next
            // statement.
            writer.WriteLine("/");

            // The create section is written only when recreating was asked for and DDL rows were
            // found. A missing table or a delete-only run leaves just the drop block.
            if (!deleteOnly && !writer.ComponentNotFound)
            {
                // The fetched DDL is written verbatim, apart from the leading blank lines that
                // WriteDdl strips.
                WriteDdl(writer, dataTable);
                writer.WriteLine("/");

                writer.WriteLine("BEGIN");
                writer.Indentation(true);
                writer.WriteLine("dbms_output.put_line('INFO: Created Table : " + stmtFullName + "');");
                writer.Indentation(false);
                writer.WriteLine("END;");
            }
        }

        /// <summary>
        ///     JIRA 1695 : To remomve the newline at the start
        /// </summary>
        private static void WriteDdl(ISqlWriter writer, DataTable results)
        {
            // The flag spans all rows, so blank lines are skipped until the first non-blank line
            // of any row. That line is left-trimmed, and every later line, blank or not, is kept
            // as is. For example, "\n\n  CREATE TABLE X" writes only "CREATE TABLE X".
            var first = true;
            foreach (DataRow dr in results.Rows)
                foreach (var line in SplitToLines(Convert.ToString(dr[0])))
                    if (!first || !string.IsNullOrWhiteSpace(line))
                    {
                        if (first)
                        {
                            writer.WriteLine(line.TrimStart());
                            first = false;
                        }
                        else
                        {
                            writer.WriteLine(line);
                        }
                    }
        }

        #endregion

        #region View

        /// <summary>
        ///     View Script Generation
        /// </summary>
        protected void GenerateViewScript(string schema, string view, DataTable dataTable, ISqlWriter writer,
            ScripterOptions options, bool deleteOnly)
        {
            // The shared flag set here drives the drop-or-create choice below.
            writer.ComponentNotFound = dataTable.Rows.Count == 0;

            var createStatement = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(schema))
            {
                createStatement.Append("\"");
                createStatement.Append(schema);
                createStatement.Append("\".");
            }

            createStatement.Append("\"");
            createStatement.Append(view);
            createStatement.Append("\"");
            var stmtFullName = createStatement.ToString();

            createStatement.Clear();
            // Views, triggers, functions and procedures get either a drop or the fetched DDL,
            // never both, so an existing view is not dropped here before its DDL is written.
            if (deleteOnly || writer.ComponentNotFound)
            {
                writer.WriteLine("BEGIN");
                writer.Indentation(true);
                createStatement.Append("EXECUTE IMMEDIATE 'DROP VIEW ");
                createStatement.Append(stmtFullName);
                createStatement.Append("';");
                writer.WriteLine(createStatement.ToString());
                createStatement.Clear();

                writer.WriteLine("dbms_output.put_line('INFO: Dropped View : " + stmtFullName + "');");
                writer.Indentation(false);

                writer.WriteLine("EXCEPTION");
                writer.Indentation(true);
                writer.WriteLine("WHEN OTHERS THEN");
                writer.Indentation(true);
                // The SQLCODE listed here is the only error that is swallowed.
                writer.WriteLine("IF SQLCODE != -942 THEN");
                writer.Indentation(true);
                writer.WriteLine("RAISE;");
                writer.Indentation(false);
                writer.WriteLine("END IF;");
                writer.Indentation(false);
                writer.Indentation(false);

                writer.WriteLine("END;");
            }
            else
            {
                // Create path: the fetched view DDL, a terminating slash, then a notice block.
                WriteDdl(writer, dataTable);
                writer.WriteLine("/");

                writer.WriteLine("BEGIN");
                writer.Indentation(true);
                writer.WriteLine("dbms_output.put_line('INFO: Created View : " + stmtFullName + "');");
                writer.Indentation(false);
                writer.WriteLine("END;");
            }
        }

        /// <summary>
        /// StringReader.ReadLine splits on \n, \r or \r\n and drops the terminators, so "a\r\nb\n"
        /// yields "a" and "b" with no trailing empty line. Null input yields nothing, and lines are
        /// produced lazily as the caller iterates.
        /// </summary>
        private static IEnumerable<string> SplitToLines(string input)
        {
            if (input == null)
                yield break;

            using (var reader = new StringReader(input))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    yield return line;
            }
        }

        #endregion

        #region Trigger

        /// <summary>
        ///     Trigger Script Generation
        /// </summary>
        protected void GenerateTriggerScript(string schema, string trigger, DataTable dataTable, ISqlWriter writer,
            ScripterOptions options, bool deleteOnly)
        {
            // Trigger generation follows the same drop-or-create shape as views, apart from the
            // keyword and the swallowed error code.
            writer.ComponentNotFound = dataTable.Rows.Count == 0;

            var createStatement = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(schema))
            {
                createStatement.Append("\"");
                createStatement.Append(schema);
                createStatement.Append("\".");
            }

            createStatement.Append("\"");
            createStatement.Append(trigger);
            createStatement.Append("\"");
            var stmtFullName = createStatement.ToString();

            createStatement.Clear();
            // A delete-only run or a trigger with no fetched DDL takes the drop path.
            if (deleteOnly || writer.ComponentNotFound)
            {
                writer.WriteLine("BEGIN");
                writer.Indentation(true);
                createStatement.Append("EXECUTE IMMEDIATE 'DROP TRIGGER ");
                createStatement.Append(stmtFullName);
                createStatement.Append("';");
                writer.WriteLine(createStatement.ToString());
                createStatement.Clear();

                writer.WriteLine("dbms_output.put_line('INFO: Dropped Trigger : " + stmtFullName + "');");
                writer.Indentation(false);

                writer.WriteLine("EXCEPTION");
                writer.Indentation(true);
                writer.WriteLine("WHEN OTHERS THEN");
                writer.Indentation(true);
                // Triggers swallow a different SQLCODE from tables and views.
                writer.WriteLine("IF SQLCODE != -4080 THEN");
                writer.Indentation(true);
                writer.WriteLine("RAISE;");
                writer.Indentation(false);
                writer.WriteLine("END IF;");
                writer.Indentation(false);
                writer.Indentation(false);

                writer.WriteLine("END;");
            }
            else
            {
                // The fetched trigger source is written, then a slash to run it, then the notice.
                WriteDdl(writer, dataTable);
                writer.WriteLine("/");

                writer.WriteLine("BEGIN");
                writer.Indentation(true);
                writer.WriteLine("dbms_output.put_line('INFO: Created Trigger : " + stmtFullName + "');");
                writer.Indentation(false);
                writer.WriteLine("END;");
            }
        }

        #endregion

        #region UDF

        /// <summary>
        ///     User Defined Function Script Generation
        /// </summary>
        protected void GenerateFunctionScript(string schema, string function, DataTable dataTable, ISqlWriter writer,
            ScripterOptions options, bool deleteOnly)
        {
            // Functions use the same pattern: an empty result marks the component as not found and
            // selects the drop branch.
            writer.ComponentNotFound = dataTable.Rows.Count == 0;

            var createStatement = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(schema))
            {
                createStatement.Append("\"");
                createStatement.Append(schema);
                createStatement.Append("\".");
            }

            createStatement.Append("\"");
            createStatement.Append(function);
            createStatement.Append("\"");
            var stmtFullName = createStatement.ToString();

            createStatement.Clear();
            // A delete-only run or a missing function writes the guarded drop, and otherwise the
            // fetched DDL is written.
            if (deleteOnly || writer.ComponentNotFound)
            {
                writer.WriteLine("BEGIN");
                writer.Indentation(true);
                createStatement.Append("EXECUTE IMMEDIATE 'DROP FUNCTION ");
                createStatement.Append(stmtFullName);
                createStatement.Append("';");
                writer.WriteLine(createStatement.ToString());
                createStatement.Clear();

                writer.WriteLine("dbms_output.put_line('INFO: Dropped Function : " + stmtFullName + "');");
                writer.Indentation(false);

                writer.WriteLine("EXCEPTION");
                writer.Indentation(true);
                writer.WriteLine("WHEN OTHERS THEN");
                writer.Indentation(true);
                // Functions and procedures swallow the same SQLCODE in their drop handler.
                writer.WriteLine("IF SQLCODE != -4043 THEN");
                writer.Indentation(true);
                writer.WriteLine("RAISE;");
                writer.Indentation(false);
                writer.WriteLine("END IF;");
                writer.Indentation(false);
                writer.Indentation(false);

                writer.WriteLine("END;");
            }
            else
            {
                // Create path for the function: its DDL, a slash, then the notice.
                WriteDdl(writer, dataTable);
                writer.WriteLine("/");

                writer.WriteLine("BEGIN");
                writer.Indentation(true);
                writer.WriteLine("dbms_output.put_line('INFO: Created Function : " + stmtFullName + "');");
                writer.Indentation(false);
                writer.WriteLine("END;");
            }
        }

        #endregion

        #region Procedure

        /// <summary>
        ///     Procedure Script Generation
        /// </summary>
        protected void GenerateProcedureScript(string schema, string procedure, DataTable dataTable, ISqlWriter writer,
            ScripterOptions options, bool deleteOnly)
        {
            // Procedures repeat the function logic, with the PROCEDURE keyword in the drop and in
            // the messages.
            writer.ComponentNotFound = dataTable.Rows.Count == 0;

            var createStatement = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(schema))
            {
                createStatement.Append("\"");
                createStatement.Append(schema);
                createStatement.Append("\".");
            }

            createStatement.Append("\"");
            createStatement.Append(procedure);
            createStatement.Append("\"");
            var stmtFullName = createStatement.ToString();

            createStatement.Clear();
            // The drop path is chosen on delete-only runs or when no DDL rows came back.
            if (deleteOnly || writer.ComponentNotFound)
            {
                writer.WriteLine("BEGIN");
                writer.Indentation(true);
                createStatement.Append("EXECUTE IMMEDIATE 'DROP PROCEDURE ");
                createStatement.Append(stmtFullName);
                createStatement.Append("';");
                writer.WriteLine(createStatement.ToString());
                createStatement.Clear();

                writer.WriteLine("dbms_output.put_line('INFO: Dropped Procedure : " + stmtFullName + "');");
                writer.Indentation(false);

                writer.WriteLine("EXCEPTION");
                writer.Indentation(true);
                writer.WriteLine("WHEN OTHERS THEN");
                writer.Indentation(true);
                // The SQLCODE checked here is the same value the function drop uses.
                writer.WriteLine("IF SQLCODE != -4043 THEN");
                writer.Indentation(true);
                writer.WriteLine("RAISE;");
                writer.Indentation(false);
                writer.WriteLine("END IF;");
                writer.Indentation(false);
                writer.Indentation(false);

                writer.WriteLine("END;");
            }
            else
            {
                // The fetched procedure DDL is written on the create path.
                WriteDdl(writer, dataTable);
                writer.WriteLine("/");

                writer.WriteLine("BEGIN");
                writer.Indentation(true);
                writer.WriteLine("dbms_output.put_line('INFO: Created Procedure : " + stmtFullName + "');");
                writer.Indentation(false);
                writer.WriteLine("END;");
            }
        }

        #endregion

        /// <summary>
        /// Options are applied in list order, so a later duplicate name overwrites an earlier one.
        /// Names that match no case are ignored.
        /// </summary>
        protected void ApplyOptions(ScripterOptions scripterOptions, List<Option> options)
        {
            foreach (var option in options)
            {
                bool retVal;
                // Names are matched case-insensitively by upper-casing them before the switch.
                switch (option.Name.ToUpper())
                {
                    case "PERMISSIONS":
                        // TryParse accepts "true" or "false" in any case. Any other text leaves
                        // retVal false, so an unparseable value turns the option off rather than
                        // leaving its previous setting.
                        bool.TryParse(option.Value, out retVal);
                        scripterOptions.Permissions = retVal;
                        break;
                    case "SERVEROUTPUT":
                        // SERVEROUTPUT is a switch, not a boolean string: only "ON" in any case
                        // enables it, and null or any other value disables it.
                        scripterOptions.ServerOutput = "ON".Equals(option.Value, StringComparison.OrdinalIgnoreCase);
                        break;
                    case "NOCOLLATION":
                        bool.TryParse(option.Value, out retVal);
                        scripterOptions.NoCollation = retVal;
                        break;
                    case "ANSIPADDING":
                        bool.TryParse(option.Value, out retVal);
                        scripterOptions.AnsiPadding = retVal;
                        break;
                    case "INDEXES":
                        bool.TryParse(option.Value, out retVal);
                        scripterOptions.Indexes = retVal;
                        break;
                    case "ALTER":
                        bool.TryParse(option.Value, out retVal);
                        // The ALTER option sets CreateOrAlter, not a property named Alter.
                        scripterOptions.CreateOrAlter = retVal;
                        break;
                }
            }
        }

        /// <summary>
        ///     Object Grants
        /// </summary>
        protected static void GenerateGrantsScript(string schema, string objectName, DataTable dataTable, ISqlWriter writer,
            ScripterOptions options, bool deleteOnly)
        {
            // With no grant rows nothing is written at all, not even the leading slash or the
            // notice.
            if (dataTable.Rows.Count == 0)
                return;

            var count = 0;
            // The leading slash runs whatever block the writer emitted just before the grants.
            writer.WriteLine("/");
            foreach (DataRow dr in dataTable.Rows)
            foreach (var line in Convert.ToString(dr[0]).Split('\n'))
            {
                var rawStmt = line.Trim();
                // Blank lines are skipped and are not counted.
                if (rawStmt.Length > 0)
                {
                    var createStatement = new StringBuilder();
                    createStatement.Append(rawStmt);
                    // A missing terminator is added, so "GRANT SELECT ON T TO U" is written as
                    // "GRANT SELECT ON T TO U;".
                    if (!rawStmt.EndsWith(";"))
                        createStatement.Append(";");
                    writer.WriteLine(createStatement.ToString());
                    // The count covers statements across all rows and feeds the summary notice.
                    count++;
                }
            }

            writer.WriteLine("BEGIN");
            writer.Indentation(true);
            // Unlike the object generators, the schema is quoted here even when blank. Three
            // grants on HR.EMP print INFO: Applied 3 Grants On : "HR"."EMP".
            writer.WriteLine(string.Format("dbms_output.put_line('INFO: Applied {0} Grants On : \"{1}\".\"{2}\"');", count,
                schema, objectName));
            writer.Indentation(false);
            writer.WriteLine("END;");
            writer.WriteLine("/");
        }

        protected static void WriteNotice(ISqlWriter writer, string environment, ScriptMetadata metadata,
            bool isRollbackScript)
        {
            // The metadata is serialized with Newtonsoft defaults, producing unindented
            // single-line JSON that fits on one comment line.
            var serializedObject = JsonConvert.SerializeObject(metadata);
            // Only reversal scripts get a timestamp and an environment line. Forward scripts get a
            // plain banner and the metadata.
            if (isRollbackScript)
            {
                writer.WriteLine("-- ================================ REVERSAL SCRIPT ================================");
                writer.WriteRawLine("-- Metadata: " + serializedObject);
                // The timestamp uses UTC and the invariant universal sortable pattern, yyyy-MM-dd
                // HH:mm:ss followed by Z, so it is the same on every machine culture.
                writer.WriteLine(
                    "-- Generated: " + DateTime.UtcNow.ToString(CultureInfo.InvariantCulture.DateTimeFormat
                        .UniversalSortableDateTimePattern));
                writer.WriteLine("-- Environment: " + environment);
            }
            else
            {
                writer.WriteLine("-- =================================================================================");
                writer.WriteRawLine("-- Metadata: " + serializedObject);
            }

            // The closing rule is written for both kinds of script.
            writer.WriteLine("-- =================================================================================");
        }
    }
}
