/*
 * Builds an Oracle deployment script for one template by reading the DDL of each named schema
 * object from a live OracleConnection and writing it through an ISqlWriter. GenerateScript
 * resolves the schema and applies the template options. It writes a notice and an opening PL/SQL
 * block, then walks the template's schema objects in order and hands each one to a generator for
 * its type. Each generator queries dbms_metadata through Read and passes the fetched table to the
 * overload that takes it, adding grant DDL when permissions are on and the run is not delete-only.
 * A closing block reports completion and, when hashing is on, the hash placeholder.
 */
using System.Collections;
using System.Data;
using System.Security.Cryptography;

using Microsoft.Extensions.Logging;

using Oracle.ManagedDataAccess.Client;

using EldeTia.Common.Extensions;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Model;
using EldeTia.Database.ObjectScripter;
using EldeTia.Oracle.Scripting.Helpers;
using EldeTia.Repository.Model;
using EldeTia.Templates.Model;
using EldeTia.Common.Logging;

namespace EldeTia.Oracle.Scripting;

/// <summary>
///     Extracts an Oracle script from the database as text.
/// </summary>
public class OracleObjectScript : OracleBaseObjectScript, IScript
{
    /// <summary>
    /// Static logger shared by all instances; in this class it is used only for debug messages
    /// about the connection.
    /// </summary>
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Template that supplies the schema, options, hash flag, file name and schema objects to
    /// script; it is fixed at construction and read on every GenerateScript call.
    /// </summary>
    private readonly ObjectTemplate _templateComponent;

    /// <summary>
    /// Initializes a new instance of the <see cref="OracleObjectScript"/> class.
    /// </summary>
    /// <param name="component">The component.</param>
    public OracleObjectScript(ObjectTemplate component)
    {
        // Rejecting null here lets every later member use the template without its own null
        // checks.
        ArgumentNullException.ThrowIfNull(component, nameof(component));

        this._templateComponent = component;
    }

    public IRowDataSource RowDataSource { get; set; }

    /// <summary>
    /// Initializes the specified connection.
    /// </summary>
    /// <param name="conn">The conn.</param>
    public void Initialize(IDbConnection conn)
    {
        // not used
    }

    /// <summary>
    /// Generates the script.
    /// </summary>
    /// <param name="writer">The writer.</param>
    /// <param name="component">The component.</param>
    /// <param name="conn">The conn.</param>
    /// <param name="deleteMode">if set to <c>true</c> [delete mode].</param>
    /// <param name="deleteAll">if set to <c>true</c> [delete all].</param>
    /// <param name="cancellationToken"></param>
    /// <exception cref="System.ApplicationException">
    /// Unsupported connection type
    /// </exception>
    public void GenerateScript(
        ISqlWriter writer,
        ISqlComponent component,
        IDbConnection conn,
        bool deleteMode,
        bool deleteAll,
        CancellationToken cancellationToken)
    {
        // Passes false for isRollbackScript to the full overload; all other arguments are
        // forwarded unchanged.
        this.GenerateScript( writer, component, conn, deleteMode, deleteAll, false, cancellationToken );
    }

    /// <summary>
    /// Generates the script.
    /// </summary>
    /// <param name="writer">The writer.</param>
    /// <param name="component">The component.</param>
    /// <param name="conn">The conn.</param>
    /// <param name="deleteMode">if set to <c>true</c> [delete mode].</param>
    /// <param name="deleteAll">if set to <c>true</c> [delete all].</param>
    /// <param name="isRollbackScript">rollback script</param>
    /// <param name="cancellationToken"></param>
    /// <exception cref="System.ApplicationException">
    /// Unsupported connection type
    /// </exception>
    public void GenerateScript(
        ISqlWriter writer,
        ISqlComponent component,
        IDbConnection conn,
        bool deleteMode,
        bool deleteAll,
        bool isRollbackScript,
        CancellationToken cancellationToken)
    {
        // Every later database call casts conn to OracleConnection, so any other connection type,
        // or null, is rejected before anything is written; conn?. keeps building the message from
        // throwing on null.
        if (conn is not OracleConnection)
        {
            throw new ApplicationException( "Unsupported connection type " + conn?.GetType().FullName );
        }

        if (this._templateComponent.IncludeHash)
        {
            // Hashing is set up before any line is written, and the same placeholder text is
            // emitted again in the closing block when IncludeHash is set.
            writer.SetHashAlgorithm( SHA256.Create(), "${ELDETIA_HASHCODE}" );
        }

        // The template schema may contain component variables; a null schema becomes empty, so the
        // check below falls back to the session's current schema.
        var schema = SubstituteVariables( component, this._templateComponent.Schema ?? string.Empty );

        // Describes the component for the notice written by WriteNotice before the opening block.
        var metadata = new ScriptMetadata
        {
            Category = component.Category,
            Name = component.Name,
            Variables = component.Variables,
            Template = this._templateComponent.FileName ?? string.Empty,
        };

        var database = string.Empty;
        var datasource = string.Empty;

        if (conn is OracleConnection connection)
        {
            if (connection.DataSource == datasource
                && connection.Database == database)
            {
                Log.LogDebug( "OracleDataScript already initialized for {DataSource} : {Database}", datasource, database );
                return;
            }

            // The data source and database are kept both for the debug log and for the connection
            // label in the notice.
            database = connection.Database;
            datasource = connection.DataSource;
            Log.LogDebug( "OracleDataScript initializing {DataSource} : {Database}", datasource, database );
        }

        if (string.IsNullOrWhiteSpace( schema ))
        {
            // A query on dual returns one row, so Rows[0] holds the session's current schema; a
            // null result is turned into an empty string.
            schema = Read(
                    "select sys_context( 'userenv', 'current_schema' ) as \"schema\" from dual",
                    (OracleConnection)conn )
                .Rows[0].Field<string>( "schema" ) ?? string.Empty;
        }

        // One options instance is created per call and passed to ApplyOptions again for each
        // schema object in the loop below, so the same instance is reused rather than rebuilt per
        // object.
        var options = new ScripterOptions();
        ApplyOptions( options, this._templateComponent.Options );

        var connectionInfo = datasource + ":" + database;
        // The label joins data source and database with a colon; for example, data source ORCL and
        // database PDB1 give "ORCL:PDB1".
        WriteNotice( writer, connectionInfo, metadata, isRollbackScript );

        // SET SERVEROUTPUT ON lets clients that honour it display dbms_output lines, such as the
        // hash line in the closing block.
        if (options.ServerOutput)
        {
            writer.WriteLine( $"SET SERVEROUTPUT ON;" );
        }

        // Opening anonymous block; Indentation(true) and Indentation(false) bracket its body, and
        // the slash after END; makes SQL*Plus-style runners execute it before the object DDL that
        // follows.
        writer.WriteLine( "BEGIN" );
        writer.Indentation(true);

        OracleGeneralScript.WriteStartedScriptMessage( writer, component.Category, component.FileName );

        writer.Indentation( false );
        writer.WriteLine( "END;" );
        writer.WriteLine( "/" );
        writer.WriteLine();

        // Objects are scripted in template order. A Type outside the five cases matches no branch
        // and is skipped without output. Each name is passed through SubstituteVariables before it
        // is used.
        foreach (var schemaObject in this._templateComponent.SchemaObjects)
        {
            ApplyOptions( options, schemaObject.Options );

            switch (schemaObject.Type)
            {
                case "Table":
                    var table = SubstituteVariables( component, schemaObject.Name );
                    // deleteAll is passed on as deleteOnly, which also stops the generators from
                    // reading grant DDL.
                    GenerateTableScript( schema, table, (OracleConnection)conn, writer, options, deleteAll );
                    break;
                case "View":
                    var view = SubstituteVariables( component, schemaObject.Name );
                    GenerateViewScript( schema, view, (OracleConnection)conn, writer, options, deleteAll );
                    break;
                case "Trigger":
                    var trigger = SubstituteVariables( component, schemaObject.Name );
                    GenerateTriggerScript( schema, trigger, (OracleConnection)conn, writer, options, deleteAll );
                    break;
                case "Function":
                    var function = SubstituteVariables( component, schemaObject.Name );
                    GenerateFunctionScript( schema, function, (OracleConnection)conn, writer, options, deleteAll );
                    break;
                case "Procedure":
                    var procedure = SubstituteVariables( component, schemaObject.Name );
                    GenerateProcedureScript( schema, procedure, (OracleConnection)conn, writer, options, deleteAll );
                    break;
            }
        }

        writer.WriteLine( "BEGIN" );
        writer.Indentation(true);

        // This is the same placeholder string registered with SetHashAlgorithm at the start,
        // written only when hashing is on.
        if (this._templateComponent.IncludeHash)
        {
            writer.WriteLine( "dbms_output.put_line('INFO: Script Hash : ${ELDETIA_HASHCODE}');" );
        }

        // Mirrors the started message in the opening block, using the same category and file name.
        OracleGeneralScript.WriteFinishedScriptMessage( writer, component.Category, component.FileName );

        writer.Indentation( false );
        writer.WriteLine( "END;" );
        writer.WriteLine( "/" );
    }

    /// <summary>
    ///     Gets a list of references for a given template.
    ///     If the template does not have first resolve
    ///     the other templates they will have not context.
    /// </summary>
    /// <param name="component">The component.</param>
    /// <param name="conn">The conn.</param>
    /// <returns></returns>
    /// <exception cref="ApplicationException"></exception>
    public List<SqlComponent> GetReferences(
        ISqlComponent component,
        IDbConnection conn)
    {
        // Uses the same connection check as GenerateScript; for an Oracle connection it returns a
        // new empty list.
        if (conn is not OracleConnection)
        {
            throw new ApplicationException( "Unsupported connection type " + conn?.GetType().FullName );
        }

        return new List<SqlComponent>();
    }

    /// <summary>
    /// Gets the global temporary table script.
    /// </summary>
    /// <param name="writer">The writer.</param>
    public void GetGlobalTempTableScript(ISqlWriter writer)
    {
    }

    /// <summary>
    /// Runs one query and returns all its rows in a new DataTable; the command and the adapter are
    /// disposed when the method returns.
    /// </summary>
    private static DataTable Read(string sql, OracleConnection connection, params OracleParameter[] parameters)
    {
        var results = new DataTable();

        using (var command = OracleReads.Command( sql, connection ))
        using (var dataAdapter = new OracleDataAdapter( command ))
        {
            // BindByName makes :name and :schema bind by parameter name; otherwise the Oracle
            // client binds parameters by position.
            command.BindByName = true;
            command.Parameters.AddRange( parameters );
            // The adapter's Fill runs as a callback inside OracleReads.Read rather than being
            // called directly.
            OracleReads.Read( command, () => dataAdapter.Fill( results ) );
            return results;
        }
    }

    private static void GenerateTableScript(
        string schema,
        string table,
        OracleConnection connection,
        ISqlWriter writer,
        ScripterOptions options,
        bool deleteOnly)
    {
        // dbms_metadata.get_ddl returns the table's DDL for the given schema in a single-row
        // result.
        var createTableDdl = Read( "SELECT dbms_metadata.get_ddl('TABLE',:name,:schema) FROM dual", connection,
            new OracleParameter( "name", table ), new OracleParameter( "schema", schema ) );
        // The overload taking the fetched DataTable writes the table DDL to the script.
        GenerateTableScript( schema, table, createTableDdl, writer, options, deleteOnly );

        // Grant DDL is added only when permissions are enabled and the run is not delete-only; any
        // exception while reading or writing grants is caught, and the script continues without
        // them.
        if (options.Permissions && deleteOnly == false)
        {
            try
            {
                var createGrantsDdl = Read( "SELECT dbms_metadata.get_dependent_ddl('OBJECT_GRANT',:name,:schema) FROM dual",
                    connection, new OracleParameter( "name", table ), new OracleParameter( "schema", schema ) );
                GenerateGrantsScript( schema, table, createGrantsDdl, writer, options, deleteOnly );
            }
            catch (Exception)
            {
            }
        }
    }

    private static void GenerateViewScript(
        string schema,
        string view,
        OracleConnection connection,
        ISqlWriter writer,
        ScripterOptions options,
        bool deleteOnly)
    {
        // This is the same get_ddl query as for tables, with object type VIEW.
        var createViewDdl = Read( "SELECT dbms_metadata.get_ddl('VIEW',:name,:schema) FROM dual", connection,
            new OracleParameter( "name", view ), new OracleParameter( "schema", schema ) );
        // The overload taking the fetched DataTable writes the view DDL.
        GenerateViewScript( schema, view, createViewDdl, writer, options, deleteOnly );

        // Follows the same grant rule as tables: only with permissions on and not delete-only, and
        // any exception is caught.
        if (options.Permissions && deleteOnly == false)
        {
            try
            {
                var createGrantsDdl = Read( "SELECT dbms_metadata.get_dependent_ddl('OBJECT_GRANT',:name,:schema) FROM dual", connection,
                    new OracleParameter( "name", view ), new OracleParameter( "schema", schema ) );
                GenerateGrantsScript( schema, view, createGrantsDdl, writer, options, deleteOnly );
            }
            catch (Exception)
            {
            }
        }
    }
    
    /// <summary>
    /// Yields the input one line at a time through StringReader, so both \n and \r\n endings split
    /// a line; null input yields no lines.
    /// </summary>
    private static IEnumerable<string> SplitToLines(string input)
    {
        if (input == null) yield break;
        using System.IO.StringReader reader = new System.IO.StringReader(input);
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            yield return line;
        }
    }

    private static void GenerateTriggerScript(
        string schema,
        string trigger,
        OracleConnection connection,
        ISqlWriter writer,
        ScripterOptions options,
        bool deleteOnly)
    {
        // Triggers get only their DDL; unlike the other four types, no grant DDL is read for them.
        var ddl = Read( "SELECT dbms_metadata.get_ddl('TRIGGER',:name,:schema) FROM dual", connection,
            new OracleParameter( "name", trigger ), new OracleParameter( "schema", schema ) );
        GenerateTriggerScript( schema, trigger, ddl, writer, options, deleteOnly );
    }

    private static void GenerateFunctionScript(
        string schema,
        string function,
        OracleConnection connection,
        ISqlWriter writer,
        ScripterOptions options,
        bool deleteOnly)
    {
        // This is the same get_ddl query with object type FUNCTION, followed by the same grant
        // rule as tables and views.
        var ddl = Read( "SELECT dbms_metadata.get_ddl('FUNCTION',:name,:schema) FROM dual", connection,
            new OracleParameter( "name", function ), new OracleParameter( "schema", schema ) );
        GenerateFunctionScript( schema, function, ddl, writer, options, deleteOnly );
        if (options.Permissions && deleteOnly == false)
        {
            try
            {
                var createGrantsDdl = Read( "SELECT dbms_metadata.get_dependent_ddl('OBJECT_GRANT',:name,:schema) FROM dual",
                    connection, new OracleParameter( "name", function ), new OracleParameter( "schema", schema ) );
                GenerateGrantsScript( schema, function, createGrantsDdl, writer, options, deleteOnly );
            }
            catch (Exception)
            {
            }
        }
    }

    private static void GenerateProcedureScript(
        string schema,
        string procedure,
        OracleConnection connection,
        ISqlWriter writer,
        ScripterOptions options,
        bool deleteOnly)
    {
        // This is the same get_ddl query with object type PROCEDURE; grants follow the same rule,
        // and their exceptions are caught in the same way.
        var ddl = Read( "SELECT dbms_metadata.get_ddl('PROCEDURE',:name,:schema) FROM dual", connection,
            new OracleParameter( "name", procedure ), new OracleParameter( "schema", schema ) );
        GenerateProcedureScript( schema, procedure, ddl, writer, options, deleteOnly );
        if (options.Permissions && deleteOnly == false)
        {
            try
            {
                var createGrantsDdl = Read( "SELECT dbms_metadata.get_dependent_ddl('OBJECT_GRANT',:name,:schema) FROM dual",
                    connection, new OracleParameter( "name", procedure ), new OracleParameter( "schema", schema ) );
                GenerateGrantsScript( schema, procedure, createGrantsDdl, writer, options, deleteOnly );
            }
            catch (Exception)
            {
            }
        }
    }
}
