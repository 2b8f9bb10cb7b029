/*
 * Turns a template's list of Oracle schema objects into one PL/SQL script that drops and recreates
 * each object from the DDL the database returns for it. GenerateScript first checks the
 * connection. It then resolves the schema, either from the template with component variables
 * substituted or from the session's current schema. Next it opens an outer BEGIN/END block and
 * calls the generator that matches each object's type. Every generator fetches DDL through
 * CreateDdlCommand and records on the writer whether the object exists. Depending on the type and
 * the deleteOnly flag, it writes a guarded DROP block, a create block that WriteDDL fills, or
 * both. Options build up on one ScripterOptions object across all the objects handled in a call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Catel.Logging;
using EldeTia.Data.Model;
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.ObjectScripter;
using EldeTia.Database.Template;
using EldeTia.Foundation.Database;
using Oracle.ManagedDataAccess.Client;

namespace EldeTia.Oracle.Core.Scripting
{
    /// <summary>
    /// Oracle Identity Object script
    /// </summary>
    public class OracleObjectScript : IScript
    {
        private static readonly ILog Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This one constant is both handed to SetHashAlgorithm and written literally into the
        /// closing INFO line, so changing it changes both uses.
        /// </summary>
        private const string hashToken = "${ELDETIA_HASHCODE}";

        /// <summary>
        /// Supplies the schema, the schema object list, the global and per-object options, the file
        /// name and the hash flag. It is fixed at construction and shared by every GenerateScript
        /// call on this instance.
        /// </summary>
        private readonly ObjectComponent _templateComponent;

        /// <summary>
        /// Constructor for OracleObjectScript
        /// </summary>
        /// <param name="component">Template component</param>
        public OracleObjectScript(ObjectComponent component)
        {
            // A null component is rejected here, which is why later code reads _templateComponent
            // without null checks.
            Catel.Argument.IsNotNull(() => component);
            _templateComponent = component;
        }

        /// <summary>
        /// Initialize the Script Component
        /// </summary>
        /// <param name="conn">A connection</param>
        public void Initialize(IDbConnection conn)
        {
        }

        /// <summary>
        /// Generate script from component details
        /// </summary>
        /// <param name="writer">Sql Writer writer</param>
        /// <param name="component">Component details for script</param>
        /// <param name="conn">Database connection</param>
        /// <param name="deleteMode">True if the script should be written with the component being deleted</param>
        /// <param name="deleteAll">True if all should be deleted, no matter what is set</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public void GenerateScript(ISqlWriter writer, Component component, IDbConnection conn, bool deleteMode,
            bool deleteAll, CancellationToken cancellationToken)
        {
            // Delegates to the full overload with isRollbackScript set to false.
            GenerateScript(writer, component, conn, deleteMode, deleteAll, false, cancellationToken);
        }

        /// <summary>
        /// Generate script from component details
        /// </summary>
        /// <param name="writer">Sql Writer writer</param>
        /// <param name="component">Component details for script</param>
        /// <param name="conn">Database connection</param>
        /// <param name="deleteMode">True if the script should be written with the component being deleted</param>
        /// <param name="deleteAll">True if all should be deleted, no matter what is set</param>
        /// <param name="isRollbackScript"></param>
        /// <param name="cancellationToken">Cancellation token</param>
        public void GenerateScript(ISqlWriter writer, Component component, IDbConnection conn, bool deleteMode,
            bool deleteAll, bool isRollbackScript, CancellationToken cancellationToken)
        {
            // A null connection also lands here, because the `is` test is false for null. The
            // exception is logged and thrown before anything is written.
            if (!(conn is OracleConnection))
            {
                throw Log.ErrorAndCreateException<ApplicationException>("Unsupported connection type {0}", conn?.GetType().FullName ?? "null");
            }

            // The hash algorithm is set before the first WriteLine, so it is in place for every
            // line this method writes.
            if (_templateComponent.IncludeHash)
            {
                // Include the hash of the script here at the top of the script
                writer.SetHashAlgorithm(new SHA256Managed(), hashToken);
            }

            // A schema given in the template as a variable key resolves per component. A blank
            // result falls through to the current-schema query below.
            var schema = SubstituteVariables(component, _templateComponent.Schema);

            var results = new ScriptMetadata
            {
                Category = component.Category,
                Name = component.Name,
                Variables = component.Variables,
                Template = _templateComponent.FileName
            };

            // Grab current database and server name at beginning of script
            string db = String.Empty;
            string ds = String.Empty;

            if (conn is OracleConnection oraConnection)
            {
                if (oraConnection.DataSource == ds && oraConnection.Database == db)
                {
                    Log.Debug("OracleDataScript already initialized for " + ds + " : " + db);
                    return;
                }

                db = oraConnection.Database;
                ds = oraConnection.DataSource;
                Log.Debug("OracleDataScript initializing " + ds + " : " + db);
            }

            // When no schema is given, the session's current schema is read from dual, which
            // returns one row, so Rows[0] exists. Names are then qualified with that schema in the
            // DROP statements and passed to get_ddl.
            if (String.IsNullOrWhiteSpace(schema))
            {
                // If we weren't forced in to a particular database, MUST determine current database to because
                // schema is EFFECTIVELY a parameter
                var schemaTable = new DataTable();
                using (var da = new OracleDataAdapter(new OracleCommand("select sys_context( 'userenv', 'current_schema' ) as \"schema\" from dual", (OracleConnection) conn)))
                {
                    da.Fill(schemaTable);
                }

                // The column alias is quoted in the query, so it keeps the lowercase name "schema"
                // that Field reads here.
                schema = schemaTable.Rows[0].Field<string>("schema");
            }

            // Set Script Options
            var scripterOptions = new ScripterOptions();
            // Global options are applied first. Per-object options applied in the loop override
            // them and stay in effect for every later object, because the same ScripterOptions
            // instance is reused.
            ApplyOptions(scripterOptions, _templateComponent.Options);

            // The line is added only when the SERVEROUTPUT option is "ON" in any case. It is
            // written before the outer BEGIN because it is a client-side command, not PL/SQL.
            if (scripterOptions.ServerOutput)
            {
                writer.WriteLine("SET SERVEROUTPUT ON;");
            }

            // Everything after this sits in one anonymous PL/SQL block. Each generator writes
            // nested blocks inside it and must leave the indentation level where it found it.
            writer.WriteLine("BEGIN");
            writer.Indentation(true);
            Common.Scripting.Helpers.GeneralScript.WriteStartedScriptMessage(writer, component.Category, component.FileName);

            // Iterate through the schema objects
            foreach (var schemaObject in _templateComponent.SchemaObjects)
            {
                ApplyOptions(scripterOptions, schemaObject.Options);

                // Type matching is exact and case-sensitive. An object whose Type is none of these
                // five is skipped with no output and no error. deleteAll is passed as deleteOnly
                // to every generator.
                switch (schemaObject.Type)
                {
                    case "Table":

                        var t = SubstituteVariables(component, schemaObject.Name);
                        // The table and view generators always emit a DROP block and add a create
                        // block only when deleteOnly is false and DDL was found.
                        GenerateTableScript(schema, t, (OracleConnection)conn, writer, scripterOptions, deleteAll);

                        break;
                    case "View":

                        var v = SubstituteVariables(component, schemaObject.Name);
                        GenerateViewScript(schema, v, (OracleConnection)conn, writer, scripterOptions, deleteAll);

                        break;
                    case "Trigger":

                        var trg = SubstituteVariables(component, schemaObject.Name);
                        // The trigger, function and procedure generators emit either the DROP
                        // block or the create block, never both.
                        GenerateTriggerScript(schema, trg, (OracleConnection)conn, writer, scripterOptions, deleteAll);

                        break;
                    case "Function":

                        var fn = SubstituteVariables(component, schemaObject.Name);
                        GenerateFunctionScript(schema, fn, (OracleConnection)conn, writer, scripterOptions, deleteAll);

                        break;
                    case "Procedure":

                        var pr = SubstituteVariables(component, schemaObject.Name);
                        GenerateProcedureScript(schema, pr, (OracleConnection)conn, writer, scripterOptions, deleteAll);

                        break;
                }
            }

            if (_templateComponent.IncludeHash) {
                // The literal token text is written into the script here. It is the same value
                // that was given to SetHashAlgorithm above.
                writer.WriteLine($"dbms_output.put_line('INFO: Script Hash : {hashToken}');");
            }

            Common.Scripting.Helpers.GeneralScript.WriteFinishedScriptMessage(writer, component.Category,
                component.FileName);
            // This close pairs with the Indentation(true) after the outer BEGIN, returning to the
            // starting level before END is written.
            writer.Indentation(false);
            writer.WriteLine("END;");
        }

        /// <summary>
        /// Replaces every occurrence of each variable key with that variable's value, applying keys
        /// in enumeration order, so a value that contains another key may be replaced again by a
        /// later key. Single quotes in values are doubled first. For example, variables {"$T$":
        /// "O'BRIEN"} turn "X_$T$" into "X_O''BRIEN". A null value deletes the key from the text,
        /// because string.Replace with a null replacement removes matches.
        /// </summary>
        private string SubstituteVariables(Component component, string value)
        {
            // Null, empty or whitespace input is returned unchanged, so a blank template schema
            // stays blank and triggers the current-schema lookup.
            if (String.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            var retVal = value;

            if (component.Variables != null)
            {
                foreach (var variable in component.Variables)
                {
                    var varValue = variable.Value?.Replace("'", "''");
                    retVal = retVal.Replace(variable.Key, varValue);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Get list of references to scripts
        /// </summary>
        /// <param name="component">Component that may have references</param>
        /// <param name="conn">Database connection</param>
        /// <returns>List of references</returns>
        public List<Component> GetReferences(Component component, IDbConnection conn)
        {
            // Checks the connection the same way GenerateScript does, then returns a new empty
            // list; no references are looked up.
            if (!(conn is OracleConnection))
            {
                throw Log.ErrorAndCreateException<ApplicationException>("Unsupported connection type {0}", conn?.GetType().FullName ?? "null");
            }
            var returnReferences = new List<Component>();
            return returnReferences;
        }

        /// <summary>
        /// Get the script for creating and inserting into the TEMP table
        /// </summary>
        /// <param name="writer">Sql Writer</param>
        public void GetGlobalTempTableScript(ISqlWriter writer)
        {
        }

        /// <summary>
        /// Builds a parameterized dbms_metadata.get_ddl query for one object. BindByName matches
        /// the :objectType, :name and :schema placeholders by name rather than by position. A null
        /// name or schema is sent as DBNull, which reaches the query as SQL NULL. The callers here
        /// pass TABLE, VIEW, TRIGGER, FUNCTION or PROCEDURE as the type.
        /// </summary>
        private static OracleCommand CreateDdlCommand(string objectType, string name, string schema, OracleConnection connection)
        {
            var command = new OracleCommand("SELECT dbms_metadata.get_ddl(:objectType, :name, :schema) FROM dual", connection)
            {
                BindByName = true
            };
            command.Parameters.Add("objectType", OracleDbType.Varchar2).Value = objectType;
            command.Parameters.Add("name", OracleDbType.Varchar2).Value = (object)name ?? DBNull.Value;
            command.Parameters.Add("schema", OracleDbType.Varchar2).Value = (object)schema ?? DBNull.Value;
            return command;
        }

        /// <summary>
        /// Generate Table Script
        /// </summary>
        /// <param name="schema">Schema</param>
        /// <param name="table">Table</param>
        /// <param name="connection">Oracle connection</param>
        /// <param name="writer">Script writer</param>
        /// <param name="options"></param>
        /// <param name="deleteOnly">True if only the delete should be run</param>
        private void GenerateTableScript(string schema, string table, OracleConnection connection, ISqlWriter writer, ScripterOptions options, bool deleteOnly)
        {
            var results = new DataTable();
            // The adapter fills a one-column DataTable. Having no row means there is no DDL, and
            // that is recorded on the writer as ComponentNotFound.
            using (var da = new OracleDataAdapter(CreateDdlCommand("TABLE", table, schema, connection)))
            {
                da.Fill(results);
            }

            // Every generator overwrites this writer flag. The create step here reads it, and
            // after GenerateScript finishes it reflects only the last object processed.
            writer.ComponentNotFound = results.Rows.Count == 0;

            writer.WriteLine("BEGIN");
            writer.Indentation(true);

            // The name is quoted as "SCHEMA"."TABLE", or just "TABLE" when the schema is blank.
            // Oracle matches quoted identifiers case-sensitively, so names must be given in their
            // stored case. For example, HR and EMP give EXECUTE IMMEDIATE 'DROP TABLE
            // "HR"."EMP"';.
            var sb = new StringBuilder();
            if (!String.IsNullOrWhiteSpace(schema))
            {
                sb.Append("\"");
                sb.Append(schema);
                sb.Append("\".");
            }
            sb.Append("\"");
            sb.Append(table);
            sb.Append("\"");
            var tbl = sb.ToString();
            sb.Clear();

            sb.Append("EXECUTE IMMEDIATE 'DROP TABLE ");
            sb.Append(tbl);
            sb.Append("';");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.WriteLine("dbms_output.put_line('INFO: Dropped Table : " + tbl + "');");
            writer.Indentation(false);
            // The drop has its own block and handler, so a failure is handled here instead of
            // ending the outer block. Only SQLCODE -942 is swallowed; every other error is raised
            // again.
            writer.WriteLine("EXCEPTION");
            writer.Indentation(true);
            writer.WriteLine("WHEN OTHERS THEN");
            writer.Indentation(true);
            writer.WriteLine("IF SQLCODE != -942 THEN");
            writer.Indentation(true);
            writer.WriteLine("RAISE;");
            writer.Indentation(false);
            writer.WriteLine("END IF;");
            // These two closes undo the opens after WHEN OTHERS and EXCEPTION, returning to the
            // level before this block's BEGIN. Leaving one out would shift every later line.
            writer.Indentation(false);
            writer.Indentation(false);
            writer.WriteLine("END;");

            // The DROP above is written even when no DDL was found. The create block follows only
            // for a found table when deleteOnly is false, so a normal run drops and recreates,
            // while a deleteOnly run leaves only the drop.
            if (!deleteOnly && !writer.ComponentNotFound)
            {
                writer.WriteLine("BEGIN");
                writer.Indentation(true);

                // The DDL is embedded inside a quoted EXECUTE IMMEDIATE literal, and any single
                // quotes it contains are doubled by WriteDDL.
                writer.WriteLine("EXECUTE IMMEDIATE '");
                writer.Indentation(true);

                // The literal's opening quote stands on its own line, so the DDL's line breaks
                // become part of the executed string.
                WriteDDL(writer, results);

                writer.Indentation(false);
                writer.WriteLine("';");
                writer.WriteLine("dbms_output.put_line('INFO: Created Table : " + tbl + "');");
                writer.Indentation(false);
                writer.WriteLine("END;");
            }
        }

        /// <summary>
        /// Treats all rows as one stream of lines from column 0. Blank lines before the first
        /// non-blank line are dropped, that first line has its leading whitespace trimmed, and
        /// every written line has its single quotes doubled. For example, DDL that starts with an
        /// empty line followed by "  CREATE VIEW V AS SELECT 'a' FROM dual" is written as one line:
        /// CREATE VIEW V AS SELECT ''a'' FROM dual.
        /// </summary>
        private static void WriteDDL(ISqlWriter writer, DataTable results)
        {
            var isFirst = true;

            foreach (var result in results.Rows)
            {
                var str = ((DataRow)result).Field<string>(0);

                foreach (var line in SplitToLines(str))
                {
                    // isFirst stays true across rows until a non-blank line is written, so blank
                    // lines are skipped even when an entire first row is blank.
                    if (isFirst && String.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    if (isFirst)
                    {
                        writer.WriteLine(line.TrimStart().Replace("'", "''"));
                        isFirst = false;
                    }
                    else
                    {
                        // Later lines keep their own leading whitespace; only the quote doubling
                        // is applied to them.
                        writer.WriteLine(line.Replace("'", "''"));
                    }
                }
            }
        }

        /// <summary>
        /// Generate View Script
        /// </summary>
        /// <param name="schema">Schema</param>
        /// <param name="view">View</param>
        /// <param name="connection">Oracle connection</param>
        /// <param name="writer">Script writer</param>
        /// <param name="options"></param>
        /// <param name="deleteOnly">True if only the delete should be run</param>
        private void GenerateViewScript(string schema, string view, OracleConnection connection, ISqlWriter writer, ScripterOptions options, bool deleteOnly)
        {
            // Same shape as the table script, with VIEW as the get_ddl type. A guarded DROP VIEW
            // is always written, then a create block follows only for a found view when deleteOnly
            // is false.
            var results = new DataTable();
            using (var da = new OracleDataAdapter(CreateDdlCommand("VIEW", view, schema, connection)))
            {
                da.Fill(results);
            }

            writer.ComponentNotFound = results.Rows.Count == 0;

            writer.WriteLine("BEGIN");
            writer.Indentation(true);

            var sb = new StringBuilder();
            if (!String.IsNullOrWhiteSpace(schema))
            {
                sb.Append("\"");
                sb.Append(schema);
                sb.Append("\".");
            }
            sb.Append("\"");
            sb.Append(view);
            sb.Append("\"");
            var tbl = sb.ToString();
            sb.Clear();

            sb.Append("EXECUTE IMMEDIATE 'DROP VIEW ");
            sb.Append(tbl);
            sb.Append("';");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.WriteLine("dbms_output.put_line('INFO: Dropped View : " + tbl + "');");
            writer.Indentation(false);
            writer.WriteLine("EXCEPTION");
            writer.Indentation(true);
            writer.WriteLine("WHEN OTHERS THEN");
            writer.Indentation(true);
            // Views spare the same SQLCODE as tables; any other error from the drop is raised
            // again.
            writer.WriteLine("IF SQLCODE != -942 THEN");
            writer.Indentation(true);
            writer.WriteLine("RAISE;");
            writer.Indentation(false);
            writer.WriteLine("END IF;");
            writer.Indentation(false);
            writer.Indentation(false);
            writer.WriteLine("END;");

            if (!deleteOnly && !writer.ComponentNotFound)
            {
                writer.WriteLine("BEGIN");
                writer.Indentation(true);

                writer.WriteLine("EXECUTE IMMEDIATE '");
                writer.Indentation(true);

                WriteDDL(writer, results);

                writer.Indentation(false);
                writer.WriteLine("';");
                writer.WriteLine("dbms_output.put_line('INFO: Created View : " + tbl + "');");
                writer.Indentation(false);
                writer.WriteLine("END;");
            }
        }

        /// <summary>
        /// Yields the lines of input lazily. StringReader.ReadLine splits on \r\n, \r or \n and
        /// returns no empty final line for a trailing break, so "A\r\nB\n" yields "A" and "B". A
        /// null input yields nothing, which WriteDDL treats as a row with no lines.
        /// </summary>
        private static IEnumerable<string> SplitToLines(string input)
        {
            if (input == null)
            {
                yield break;
            }

            using (var reader = new System.IO.StringReader(input))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    yield return line;
                }
            }
        }


        /// <summary>
        /// Generate Trigger Script
        /// </summary>
        /// <param name="schema">Schema</param>
        /// <param name="trigger">Trigger name</param>
        /// <param name="connection">Oracle connection</param>
        /// <param name="writer">Sql writer</param>
        /// <param name="options"></param>
        /// <param name="deleteOnly">True if only the delete should be run</param>
        private void GenerateTriggerScript(string schema, string trigger, OracleConnection connection, ISqlWriter writer, ScripterOptions options, bool deleteOnly)
        {
            // Unlike tables and views, the drop and the create are alternatives here. With
            // deleteOnly set or no DDL found, only a guarded DROP TRIGGER is written; otherwise
            // only the create block is written, with no drop before it.
            var results = new DataTable();
            using (var da = new OracleDataAdapter(CreateDdlCommand("TRIGGER", trigger, schema, connection)))
            {
                da.Fill(results);
            }

            writer.ComponentNotFound = results.Rows.Count == 0;

            var sb = new StringBuilder();
            if (!String.IsNullOrWhiteSpace(schema))
            {
                sb.Append("\"");
                sb.Append(schema);
                sb.Append("\".");
            }
            sb.Append("\"");
            sb.Append(trigger);
            sb.Append("\"");
            var trg = sb.ToString();
            sb.Clear();

            // A trigger that was not found still takes this branch, so the script gets a guarded
            // drop for it rather than nothing.
            if (deleteOnly || writer.ComponentNotFound)
            {
                writer.WriteLine("BEGIN");
                writer.Indentation(true);

                sb.Append("EXECUTE IMMEDIATE 'DROP TRIGGER ");
                sb.Append(trg);
                sb.Append("';");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                writer.WriteLine("dbms_output.put_line('INFO: Dropped Trigger : " + trg + "');");
                writer.Indentation(false);
                writer.WriteLine("EXCEPTION");
                writer.Indentation(true);
                writer.WriteLine("WHEN OTHERS THEN");
                writer.Indentation(true);
                // Triggers spare SQLCODE -4080 instead of -942; any other error is raised again.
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
                writer.WriteLine("BEGIN");
                writer.Indentation(true);

                writer.WriteLine("EXECUTE IMMEDIATE '");
                writer.Indentation(true);

                WriteDDL(writer, results);

                writer.Indentation(false);
                writer.WriteLine("';");
                writer.WriteLine("dbms_output.put_line('INFO: Created Trigger : " + trg + "');");
                writer.Indentation(false);
                writer.WriteLine("END;");
            }
        }

        /// <summary>
        /// Generate Function Script
        /// </summary>
        /// <param name="schema">Schema</param>
        /// <param name="function">Function name</param>
        /// <param name="connection">Oracle connection</param>
        /// <param name="writer">Sql writer</param>
        /// <param name="deleteOnly">True if only the delete should be run</param>
        private void GenerateFunctionScript(string schema, string function, OracleConnection connection, ISqlWriter writer, ScripterOptions options, bool deleteOnly)
        {
            // Same either-drop-or-create shape as the trigger script, with FUNCTION as the get_ddl
            // type.
            var results = new DataTable();
            using (var da = new OracleDataAdapter(CreateDdlCommand("FUNCTION", function, schema, connection)))
            {
                da.Fill(results);
            }

            writer.ComponentNotFound = results.Rows.Count == 0;

            var sb = new StringBuilder();
            if (!String.IsNullOrWhiteSpace(schema))
            {
                sb.Append("\"");
                sb.Append(schema);
                sb.Append("\".");
            }
            sb.Append("\"");
            sb.Append(function);
            sb.Append("\"");
            var fnc = sb.ToString();
            sb.Clear();

            if (deleteOnly || writer.ComponentNotFound)
            {
                writer.WriteLine("BEGIN");
                writer.Indentation(true);

                sb.Append("EXECUTE IMMEDIATE 'DROP FUNCTION ");
                sb.Append(fnc);
                sb.Append("';");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                writer.WriteLine("dbms_output.put_line('INFO: Dropped Function : " + fnc + "');");
                writer.Indentation(false);
                writer.WriteLine("EXCEPTION");
                writer.Indentation(true);
                writer.WriteLine("WHEN OTHERS THEN");
                writer.Indentation(true);
                // Functions and procedures both spare SQLCODE -4043 in the drop handler.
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
                writer.WriteLine("BEGIN");
                writer.Indentation(true);

                writer.WriteLine("EXECUTE IMMEDIATE '");
                writer.Indentation(true);

                WriteDDL(writer, results);

                writer.Indentation(false);
                writer.WriteLine("';");
                writer.WriteLine("dbms_output.put_line('INFO: Created Function : " + fnc + "');");
                writer.Indentation(false);
                writer.WriteLine("END;");
            }
        }

        /// <summary>
        /// Generate Procedure Script
        /// </summary>
        /// <param name="schema">Schema</param>
        /// <param name="procedure">Procedure name</param>
        /// <param name="connection">Oracle connection</param>
        /// <param name="writer">Sql writer</param>
        /// <param name="deleteOnly">True if only the delete should be run</param>
        private void GenerateProcedureScript(string schema, string procedure, OracleConnection connection, ISqlWriter writer, ScripterOptions options, bool deleteOnly)
        {
            // Same as the function script, with PROCEDURE as the get_ddl type and in the DROP
            // statement.
            var results = new DataTable();
            using (var da = new OracleDataAdapter(CreateDdlCommand("PROCEDURE", procedure, schema, connection)))
            {
                da.Fill(results);
            }

            writer.ComponentNotFound = results.Rows.Count == 0;

            var sb = new StringBuilder();
            if (!String.IsNullOrWhiteSpace(schema))
            {
                sb.Append("\"");
                sb.Append(schema);
                sb.Append("\".");
            }
            sb.Append("\"");
            sb.Append(procedure);
            sb.Append("\"");
            var prc = sb.ToString();
            sb.Clear();

            if (deleteOnly || writer.ComponentNotFound)
            {
                writer.WriteLine("BEGIN");
                writer.Indentation(true);

                sb.Append("EXECUTE IMMEDIATE 'DROP PROCEDURE ");
                sb.Append(prc);
                sb.Append("';");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                writer.WriteLine("dbms_output.put_line('INFO: Dropped Procedure : " + prc + "');");
                writer.Indentation(false);
                writer.WriteLine("EXCEPTION");
                writer.Indentation(true);
                writer.WriteLine("WHEN OTHERS THEN");
                writer.Indentation(true);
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
                writer.WriteLine("BEGIN");
                writer.Indentation(true);

                writer.WriteLine("EXECUTE IMMEDIATE '");
                writer.Indentation(true);

                WriteDDL(writer, results);

                writer.Indentation(false);
                writer.WriteLine("';");
                writer.WriteLine("dbms_output.put_line('INFO: Created Procedure : " + prc + "');");
                writer.Indentation(false);
                writer.WriteLine("END;");
            }
        }

        /// <summary>
        /// Names are matched case-insensitively through ToUpper, and unknown names are ignored.
        /// Options are applied in list order, so a later duplicate name wins. For the boolean
        /// options, a value that bool.TryParse rejects, such as "yes" or "1", sets the flag to
        /// false rather than leaving it unchanged. SERVEROUTPUT is true only for "ON" in any case,
        /// so "true" gives false. The list must not be null, because the foreach would throw on it.
        /// </summary>
        private void ApplyOptions(ScripterOptions scripterOptions, List<Option> options)
        {
            foreach (var option in options)
            {
                switch (option.Name.ToUpper())
                {
                    case "PERMISSIONS":

                        bool.TryParse(option.Value, out var parsedPermissions);

                        scripterOptions.Permissions = parsedPermissions;
                        break;
                    case "SERVEROUTPUT":

                        scripterOptions.ServerOutput = "ON".Equals(option.Value, StringComparison.OrdinalIgnoreCase);
                        break;
                    case "NOCOLLATION":

                        bool.TryParse(option.Value, out var parsedNoCollation);

                        scripterOptions.NoCollation = parsedNoCollation;
                        break;
                    case "ANSIPADDING":

                        bool.TryParse(option.Value, out var parsedAnsiPadding);

                        scripterOptions.AnsiPadding = parsedAnsiPadding;
                        break;
                    case "INDEXES":

                        bool.TryParse(option.Value, out var parsedIndexes);

                        scripterOptions.Indexes = parsedIndexes;
                        break;
                }
            }
        }
    }
}
