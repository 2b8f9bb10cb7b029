/*
 * Builds an Oracle deployment script for a template component by reading object DDL from the live
 * database through DBMS_METADATA. GenerateScript checks the connection, resolves the target schema
 * from the template or from the session's current schema, and writes a notice and an opening
 * PL/SQL block. It then walks the template's schema objects and sends each one by type to a
 * per-type helper. Each helper fills a DataTable through CreateMetadataAdapter and passes it to
 * the inherited overload of the same name, which does the writing; tables, views, functions and
 * procedures may also emit grants. A closing PL/SQL block reports the hash and completion.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Catel.Logging;
using System.Security.Cryptography;
using System.Threading;
using EldeTia.Data;
using EldeTia.Data.Model;
using EldeTia.Database;
using EldeTia.Database.Template;
using EldeTia.Database.DataScripter;
using EldeTia.Database.ObjectScripter;
using EldeTia.Foundation.Database;
using EldeTia.Oracle.Common;
using EldeTia.Oracle.Common.Scripting.Helpers;
using Oracle.ManagedDataAccess.Client;
using Catel;

namespace EldeTia.Oracle.Core.Scripting
{
    /// <summary>
    /// Script generator for one template component; the template given at construction supplies the
    /// schema, options, hash flag and object list, while each GenerateScript call supplies the
    /// concrete component whose variables are substituted into them.
    /// </summary>
    public class OracleObjectScript : OracleBaseObjectScript, IScript
    {
        private static readonly ILog Log = LogManager.GetCurrentClassLogger();

        private readonly ObjectComponent _templateComponent;

        #region Constructors

        /// <summary>
        /// The component is stored and used on every later GenerateScript call; a null component is
        /// rejected here rather than failing later during generation.
        /// </summary>
        public OracleObjectScript( ObjectComponent component )
        {
            Argument.IsNotNull( () => component );

            this._templateComponent = component;
        }

        #endregion


        #region Methods

        /// <summary>
        /// No setup is done; all connection work happens inside GenerateScript.
        /// </summary>
        public void Initialize( IDbConnection conn )
        {
        }

        /// <summary>
        /// Convenience overload that always produces a forward script by passing false for
        /// isRollbackScript.
        /// </summary>
        public void GenerateScript( ISqlWriter writer, Component component, IDbConnection conn, bool deleteMode, bool deleteAll, CancellationToken cancellationToken )
        {
            this.GenerateScript( writer, component, conn, deleteMode, deleteAll, false, cancellationToken );
        }

        public void GenerateScript( ISqlWriter writer, Component component, IDbConnection conn, bool deleteMode, bool deleteAll, bool isRollbackScript, CancellationToken cancellationToken )
        {
            // Only OracleConnection is accepted; a null connection also fails here, and the
            // message then reports the type as "null".
            if ( !(conn is OracleConnection) )
                throw Log.ErrorAndCreateException<ApplicationException>( $"Unsupported connection type {conn?.GetType().FullName ?? "null"}" );

            // The writer is given SHA-256 and a placeholder token; when IncludeHash is set, the
            // closing block prints the same token.
            if ( this._templateComponent.IncludeHash )
                writer.SetHashAlgorithm( new SHA256Managed(), "${ELDETIA_HASHCODE}" );
            // Variables in the template's schema setting are replaced with values from the
            // component; a blank result falls back to the session schema below.
            string schemaObjectName = this.SubstituteVariables( component, this._templateComponent.Schema );

            ScriptMetadata metadata = new ScriptMetadata()
            {
                Category = component.Category,
                Name = component.Name,
                Variables = component.Variables,
                Template = _templateComponent.FileName
            };

            string database = string.Empty;
            string source = string.Empty;
            OracleConnection myconn = conn as OracleConnection;
            if (myconn != null)
            {
                if (myconn.DataSource == source && myconn.Database == database)
                {
                    Log.Debug($"OracleDataScript already initialized for {source} : {database}");
                    return;
                }
                // The data source and database name are taken from the connection and later joined
                // to identify the target in the notice.
                database = myconn.Database;
                source = myconn.DataSource;
                Log.Debug($"OracleDataScript initializing {source} : {database}");
            }

            if ( string.IsNullOrWhiteSpace( schemaObjectName ) )
            {
                DataTable schemaTable = new DataTable();
                // Asks the session for its current schema; selecting from dual yields exactly one
                // row, which is why Rows[0] is read without a count check.
                using (OracleDataAdapter da = new OracleDataAdapter("select sys_context( 'userenv', 'current_schema' ) as \"schema\" from dual", (OracleConnection)conn))
                {
                    da.Fill(schemaTable);
                }
                schemaObjectName = schemaTable.Rows[0].Field<string>("schema");
            }


            // A single options object serves the whole script: template-level options are merged
            // first, and each object's options are merged into the same instance inside the loop.
            ScripterOptions options = new ScripterOptions();
            this.ApplyOptions( options, this._templateComponent.Options );

            // For example, a data source of "dbhost/XE" and a database of "XE" give
            // "dbhost/XE:XE".
            string connectionString = source + ":" + database;
            
            WriteNotice(writer, connectionString, metadata, isRollbackScript);

            // SET SERVEROUTPUT ON is written only when enabled, so dbms_output messages from the
            // script's blocks are shown only in that case.
            if (options.ServerOutput)
                writer.WriteLine("SET SERVEROUTPUT ON;");
            writer.WriteLine("BEGIN");
            writer.Indentation(true);
            GeneralScript.WriteStartedScriptMessage(writer, component.Category, component.FileName);
            writer.Indentation(false);
            writer.WriteLine("END;");
            // The lone "/" line makes SQL*Plus-style clients run the anonymous block just written.
            writer.WriteLine("/");
            writer.WriteLine();

            foreach ( SchemaObject part in this._templateComponent.SchemaObjects )
            {
                // merge any matching options from the object
                this.ApplyOptions( options, part.Options );

                // Type names are matched exactly and case-sensitively; any other value, such as
                // "Package" or "table", is skipped without output or error.
                switch (part.Type)
                {
                    
                    case "Table":
                        string tableName = this.SubstituteVariables(component, part.Name);
                        // deleteAll is passed as the helpers' deleteOnly flag, which also
                        // suppresses grant output.
                        GenerateTableScript(schemaObjectName, tableName, (OracleConnection)conn, writer, options, deleteAll);
                        break;
                    case "View":
                        string viewName = this.SubstituteVariables(component, part.Name);
                        GenerateViewScript(schemaObjectName, viewName, (OracleConnection)conn, writer, options, deleteAll);
                        break;
                    case "Trigger":
                        string triggerName = this.SubstituteVariables(component, part.Name);
                        GenerateTriggerScript(schemaObjectName, triggerName, (OracleConnection)conn, writer, options, deleteAll);
                        break;
                    case "Function":
                        string functionName = this.SubstituteVariables(component, part.Name);
                        GenerateFunctionScript(schemaObjectName, functionName, (OracleConnection)conn, writer, options, deleteAll);
                        break;
                    case "Procedure":
                        string procedureName = this.SubstituteVariables(component, part.Name);
                        GenerateProcedureScript(schemaObjectName, procedureName, (OracleConnection)conn, writer, options, deleteAll);
                        break;
                }

            }

            // The closing block optionally prints the hash token and then the finished message.
            writer.WriteLine( "BEGIN" );
            writer.Indentation( true );

            if ( this._templateComponent.IncludeHash )
                writer.WriteLine( @"dbms_output.put_line('INFO: Script Hash : ${ELDETIA_HASHCODE}');" );
            GeneralScript.WriteFinishedScriptMessage(writer, component.Category, component.FileName);

            writer.Indentation( false );
            writer.WriteLine( "END;" );
        }

        /// <summary>
        /// Validates the connection type the same way as GenerateScript, then always returns a new
        /// empty list.
        /// </summary>
        public List<Component> GetReferences(Component component, IDbConnection conn)
        {
            if (!(conn is OracleConnection))
            {
                throw Log.ErrorAndCreateException<ApplicationException>($"Unsupported connection type {conn?.GetType().FullName ?? "null"}");
            }

            var list = new List<Component>();
            return list;
        }

        public void GetGlobalTempTableScript( ISqlWriter writer ) { }

        /// <summary>
        /// BindByName is set so the :name and :schema placeholders are matched by name rather than
        /// by position; a null argument is sent as DBNull, so the database receives NULL.
        /// </summary>
        private static OracleDataAdapter CreateMetadataAdapter(string query, string name, string schema, OracleConnection connection)
        {
            OracleCommand command = new OracleCommand(query, connection);
            command.BindByName = true;
            command.Parameters.Add("name", OracleDbType.Varchar2).Value = (object)name ?? DBNull.Value;
            command.Parameters.Add("schema", OracleDbType.Varchar2).Value = (object)schema ?? DBNull.Value;
            return new OracleDataAdapter(command);
        }

        /// <summary>
        /// Fetches the table's CREATE statement with dbms_metadata.get_ddl in the given schema and
        /// hands the single-row result to the inherited writer overload.
        /// </summary>
        private void GenerateTableScript(
            string schema,
            string table,
            OracleConnection connection,
            ISqlWriter writer,
            ScripterOptions options,
            bool deleteOnly)
        {
            DataTable ddlTable = new DataTable();

            using (OracleDataAdapter ddlAdapter = CreateMetadataAdapter(
                    "SELECT dbms_metadata.get_ddl('TABLE', :name, :schema) FROM dual",
                    table, schema, connection
                ))
            {
                ddlAdapter.Fill(ddlTable);
            }

            this.GenerateTableScript(schema, table, ddlTable, writer, options, deleteOnly);

            // Grants are fetched only when permissions are enabled and the run is not delete-only.
            if (options.Permissions && !deleteOnly)
            {
                // Any exception while fetching or writing grants is caught and ignored, for
                // example when get_dependent_ddl finds no grants, so the table DDL already written
                // stays in the script and generation continues with the next object.
                try
                {
                    DataTable grantTable = new DataTable();

                    using (OracleDataAdapter grantAdapter = CreateMetadataAdapter(
                           "SELECT dbms_metadata.get_dependent_ddl('OBJECT_GRANT', :name, :schema) FROM dual",
                            table, schema, connection
                        ))

                    {
                        grantAdapter.Fill(grantTable);
                    }
                    GenerateGrantsScript(schema, table, grantTable, writer, options, deleteOnly);
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Same sequence as the table helper but with the VIEW object type: DDL first, then
        /// optional grants whose failures are ignored.
        /// </summary>
        private void GenerateViewScript(
            string schema,
            string view,
            OracleConnection connection,
            ISqlWriter writer,
            ScripterOptions options,
            bool deleteOnly)
        {
            DataTable ddlTable = new DataTable();
            using (OracleDataAdapter ddlAdapter = CreateMetadataAdapter(
                    "SELECT dbms_metadata.get_ddl('VIEW', :name, :schema) FROM dual",
                    view, schema, connection
                ))
            {
                ddlAdapter.Fill(ddlTable);
            }

            this.GenerateViewScript(schema, view, ddlTable, writer, options, deleteOnly);

            if (options.Permissions && !deleteOnly)
            {
                try
                {
                    DataTable grantTable = new DataTable();
                    using (OracleDataAdapter grantAdapter = CreateMetadataAdapter(
                            "SELECT dbms_metadata.get_dependent_ddl('OBJECT_GRANT', :name, :schema) FROM dual",
                        view, schema, connection
                    ))

                    {
                        grantAdapter.Fill(grantTable);
                    }
                    GenerateGrantsScript(schema, view, grantTable, writer, options, deleteOnly);
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Lazily yields each line of the input with line terminators removed; a null input yields
        /// an empty sequence instead of throwing.
        /// </summary>
        static IEnumerable<string> SplitToLines(string input)
        {
            if (input == null)
            {
                yield break;
            }
            using (System.IO.StringReader reader = new System.IO.StringReader(input))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    yield return line;
                }
            }
        }

        /// <summary>
        /// Writes only the trigger's DDL; no grant lookup is made for triggers, so the Permissions
        /// option has no effect here.
        /// </summary>
        private void GenerateTriggerScript(
            string schema,
            string trigger,
            OracleConnection connection,
            ISqlWriter writer,
            ScripterOptions options,
            bool deleteOnly)
        {
            DataTable ddlTable = new DataTable();

            using (OracleDataAdapter ddlAdapter = CreateMetadataAdapter(
                "SELECT dbms_metadata.get_ddl('TRIGGER', :name, :schema) FROM dual",
                trigger, schema, connection
            ))
            {
                ddlAdapter.Fill(ddlTable);
            }

            this.GenerateTriggerScript(schema, trigger, ddlTable, writer, options, deleteOnly);
        }

        /// <summary>
        /// Fetches FUNCTION DDL, writes it through the inherited overload, then optionally adds
        /// grants with the same ignore-on-failure handling as tables and views.
        /// </summary>
        private void GenerateFunctionScript(
            string schema,
            string function,
            OracleConnection connection,
            ISqlWriter writer,
            ScripterOptions options,
            bool deleteOnly)
        {
            DataTable ddlTable = new DataTable();

            using (OracleDataAdapter ddlAdapter = CreateMetadataAdapter(
                "SELECT dbms_metadata.get_ddl('FUNCTION', :name, :schema) FROM dual",
                function, schema, connection
            ))
            {
                ddlAdapter.Fill(ddlTable);
            }

            this.GenerateFunctionScript(schema, function, ddlTable, writer, options, deleteOnly);

            if (options.Permissions && !deleteOnly)
            {
                try
                {
                    DataTable grantTable = new DataTable();

                    using (OracleDataAdapter grantAdapter = CreateMetadataAdapter(
                            "SELECT dbms_metadata.get_dependent_ddl('OBJECT_GRANT', :name, :schema) FROM dual",
                       function, schema, connection
                    ))
                    {
                        grantAdapter.Fill(grantTable);
                    }
                    GenerateGrantsScript(schema, function, grantTable, writer, options, deleteOnly);
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Same steps as the function helper with the PROCEDURE object type; grant failures are
        /// ignored so the procedure DDL remains in the output.
        /// </summary>
        private void GenerateProcedureScript(
            string schema,
            string procedure,
            OracleConnection connection,
            ISqlWriter writer,
            ScripterOptions options,
            bool deleteOnly)
        {
            DataTable ddlTable = new DataTable();

            using (OracleDataAdapter ddlAdapter = CreateMetadataAdapter(
                    "SELECT dbms_metadata.get_ddl('PROCEDURE', :name, :schema) FROM dual",
                    procedure, schema, connection
            ))
            {
                ddlAdapter.Fill(ddlTable);
            }

            this.GenerateProcedureScript(schema, procedure, ddlTable, writer, options, deleteOnly);

            if (options.Permissions && !deleteOnly)
            {
                try
                {
                    DataTable grantTable = new DataTable();

                    using (OracleDataAdapter grantAdapter = CreateMetadataAdapter(
                           "SELECT dbms_metadata.get_dependent_ddl('OBJECT_GRANT', :name, :schema) FROM dual",
                        procedure, schema, connection
                    ))
                    {
                        grantAdapter.Fill(grantTable);
                    }
                    GenerateGrantsScript(schema, procedure, grantTable, writer, options, deleteOnly);
                }
                catch (Exception)
                {

                }
            }
        }

        #endregion
    }
}
