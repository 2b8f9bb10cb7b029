/*
 * Builds an Oracle deployment script for one template component. GenerateScript checks that the
 * connection is Oracle and resolves the target schema, taking it from the template or, failing
 * that, from the session's current schema. It then writes a header notice and a PL/SQL block
 * announcing the start. For each schema object listed in the template, it fetches the object's DDL
 * with dbms_metadata through a name-bound command and passes the resulting DataTable to a matching
 * overload, adding object grants when permissions are enabled. A closing block prints the optional
 * script hash and a finished message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;

using EldeTia.Common.Logging;
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Model;
using EldeTia.Database.ObjectScripter;
using EldeTia.Database.ObjectScripter.Routines;
using EldeTia.Oracle.Scripting.Helpers;
using EldeTia.Repository.Model;
using EldeTia.Templates.Model;

using Microsoft.Extensions.Logging;

using Oracle.ManagedDataAccess.Client;

namespace EldeTia.Oracle.Scripting;

/// <summary>
/// The instance holds only the template; the per-object helpers are static and receive the
/// connection, writer and options as arguments.
/// </summary>
public class OracleObjectScript : OracleBaseObjectScript, IScript
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Supplies the schema, options, object list, hash flag and file name; set once in the
    /// constructor and never null after it.
    /// </summary>
    private readonly ObjectTemplate _templateComponent;
    public IRowDataSource? RowDataSource { get; set; }

    public OracleObjectScript(ObjectTemplate component)
    {
        ArgumentNullException.ThrowIfNull(component, nameof(component));

        _templateComponent = component;
    }

    public void Initialize(IDbConnection conn)
    {
    }

    /// <summary>
    /// Writes a forward script by passing false for isRollbackScript.
    /// </summary>
    public void GenerateScript(ISqlWriter writer, ISqlComponent component, IDbConnection conn, bool deleteMode, bool deleteAll, CancellationToken cancellationToken)
    {
        GenerateScript(writer, component, conn, deleteMode, deleteAll, false, cancellationToken);
    }

    public void GenerateScript(ISqlWriter writer, ISqlComponent component, IDbConnection conn, bool deleteMode, bool deleteAll, bool isRollbackScript, CancellationToken cancellationToken)
    {
        // Every later step casts conn to OracleConnection, so other providers are rejected here; a
        // null conn also lands here and the message then ends with an empty type name.
        if (conn is not OracleConnection)
            throw new ApplicationException("Unsupported connection type " + conn?.GetType().FullName);

        // The same placeholder is printed in the closing block, so the hash configured here and
        // the INFO line refer to one token.
        if (_templateComponent.IncludeHash)
            writer.SetHashAlgorithm(System.Security.Cryptography.SHA256.Create(), "${ELDETIA_HASHCODE}");

        // A missing template schema becomes an empty string, which sends control into the
        // current-schema lookup below.
        var schema = SubstituteVariables(component, _templateComponent.Schema ?? string.Empty);
        var metadata = new ScriptMetadata
        {
            Category = component.Category,
            Name = component.Name,
            Variables = component.Variables,
            Template = _templateComponent.FileName ?? string.Empty
        };

        var dbname = string.Empty;
        var datasource = string.Empty;

        if (conn is OracleConnection connection)
        {
            if (connection.DataSource == datasource && connection.Database == dbname)
            {
                Log.LogDebug("OracleDataScript already initialized for {DataSource} : {Database}", datasource, dbname);
                return;
            }

            // These values form the key passed to WriteNotice, e.g. DataSource "orcl" and Database
            // "PDB1" give "orcl:PDB1".
            dbname = connection.Database;
            datasource = connection.DataSource;
            Log.LogDebug("OracleDataScript initializing {DataSource} : {Database}", datasource, dbname);
        }

        if (string.IsNullOrWhiteSpace(schema))
        {
            var table = new DataTable();
            // sys_context returns the session's current schema, which ALTER SESSION SET
            // CURRENT_SCHEMA can make differ from the login user; dual yields exactly one row, so
            // Rows[0] exists.
            string query = @$"select sys_context( 'userenv', 'current_schema' ) as ""schema"" from dual";
            using (var adapter = new OracleDataAdapter(new OracleCommand(query, (OracleConnection)conn)))
                adapter.Fill(table);

            schema = table.Rows[0].Field<string?>("schema") ?? string.Empty;
        }

        // Template-level options go in first; each schema object's options are then applied onto
        // this same instance inside the loop.
        var options = new ScripterOptions();
        ApplyOptions(options, _templateComponent.Options);
        var key = $"{datasource}:{dbname}";

        WriteNotice(writer, key, metadata, isRollbackScript);

        // Turns on DBMS_OUTPUT display in SQL*Plus-style clients so the put_line messages written
        // by the blocks are shown.
        if (options.ServerOutput)
            writer.WriteLine($"SET SERVEROUTPUT ON;");

        // The start message sits in an anonymous PL/SQL block; the "/" line after END; is what
        // runs the block in SQL*Plus-style tools.
        writer.WriteLine($"BEGIN");
        writer.Indentation(true);

        OracleGeneralScript.WriteStartedScriptMessage(writer, component.Category, component.FileName);

        writer.Indentation(false);
        writer.WriteLine($"END;");
        writer.WriteLine($"/");
        writer.WriteLine();

        foreach (var so in _templateComponent.SchemaObjects)
        {
            // options is never reset, so a setting applied for one object carries into the next
            // objects unless a later object's options overwrite it.
            ApplyOptions(options, so.Options);
            // Matching is exact and case-sensitive; an object whose type is none of these five is
            // skipped without any output.
            switch (so.Type)
            {
                case "Table":
                    string t = SubstituteVariables(component, so.Name);
                    // deleteAll is passed as the helper's deleteOnly flag, which also suppresses
                    // grant scripting.
                    GenerateTableScript(schema, t, (OracleConnection)conn, writer, options, deleteAll);
                    break;
                case "View":
                    string v = SubstituteVariables(component, so.Name);
                    GenerateViewScript(schema, v, (OracleConnection)conn, writer, options, deleteAll);
                    break;
                case "Trigger":
                    string tr = SubstituteVariables(component, so.Name);
                    GenerateTriggerScript(schema, tr, (OracleConnection)conn, writer, options, deleteAll);
                    break;
                case "Function":
                    string f = SubstituteVariables(component, so.Name);
                    GenerateFunctionScript(schema, f, (OracleConnection)conn, writer, options, deleteAll);
                    break;
                case "Procedure":
                    string p = SubstituteVariables(component, so.Name);
                    GenerateProcedureScript(schema, p, (OracleConnection)conn, writer, options, deleteAll);
                    break;
            }
        }

        // Closing block mirrors the opening one and must come after all object scripts so the
        // finished message runs last.
        writer.WriteLine($"BEGIN");
        writer.Indentation(true);

        if (_templateComponent.IncludeHash)
            writer.WriteLine("dbms_output.put_line('INFO: Script Hash : ${ELDETIA_HASHCODE}');");

        OracleGeneralScript.WriteFinishedScriptMessage(writer, component.Category, component.FileName);

        writer.Indentation(false);
        writer.WriteLine($"END;");
        writer.WriteLine($"/");
    }

    public List<SqlComponent> GetReferences(ISqlComponent component, IDbConnection conn)
    {
        // The provider check still runs so a wrong connection fails the same way as in
        // GenerateScript; no references are reported for Oracle objects.
        if (conn is not OracleConnection)
            throw new ApplicationException("Unsupported connection type " + conn?.GetType().FullName);

        return [];
    }

    public void GetGlobalTempTableScript(ISqlWriter writer)
    {
    }

    private static OracleCommand CreateMetadataCommand(string query, OracleConnection connection, string name, string schema)
    {
        // ODP.NET binds parameters by position by default; BindByName makes :objname and :objowner
        // match by name regardless of the order they are added.
        var command = new OracleCommand(query, connection) { BindByName = true };
        command.Parameters.Add("objname", name);
        command.Parameters.Add("objowner", schema);
        return command;
    }

    private static void GenerateTableScript(string schema, string table, OracleConnection connection, ISqlWriter writer, ScripterOptions options, bool deleteOnly)
    {
        var data = new DataTable();
        // get_ddl returns the CREATE statement as a single CLOB value in a one-row result; name
        // and owner must match the data dictionary exactly, including case.
        string script = "SELECT dbms_metadata.get_ddl('TABLE', :objname, :objowner) FROM dual";
        using (var adapter = new OracleDataAdapter(CreateMetadataCommand(script, connection, table, schema)))
            adapter.Fill(data);

        GenerateTableScript(schema, table, data, writer, options, deleteOnly);

        // Grants are only fetched when permissions are enabled and full object scripts, not
        // delete-only output, are being produced.
        if (options.Permissions && !deleteOnly)
        {
            // Any failure while fetching or writing grants is swallowed, so the object's DDL
            // already written stays in the script; get_dependent_ddl raises an error when the
            // object has no grants.
            try
            {
                var permissions = new DataTable();
                script = "SELECT dbms_metadata.get_dependent_ddl('OBJECT_GRANT', :objname, :objowner) FROM dual";
                using (var adapter = new OracleDataAdapter(CreateMetadataCommand(script, connection, table, schema)))
                    adapter.Fill(permissions);

                GenerateGrantsScript(schema, table, permissions, writer, options, deleteOnly);
            }
            catch (Exception) { }
        }
        
    }

    /// <summary>
    /// Same flow as the table helper: fetch the view DDL, write it through the DataTable overload,
    /// then optionally add its grants.
    /// </summary>
    private static void GenerateViewScript(string schema, string view, OracleConnection connection, ISqlWriter writer, ScripterOptions options, bool deleteOnly)
    {
        var data = new DataTable();
        string script = "SELECT dbms_metadata.get_ddl('VIEW', :objname, :objowner) FROM dual";
        using (var adapter = new OracleDataAdapter(CreateMetadataCommand(script, connection, view, schema)))
            adapter.Fill(data);

        GenerateViewScript(schema, view, data, writer, options, deleteOnly);

        if (options.Permissions && !deleteOnly)
        {
            try
            {
                var permissions = new DataTable();
                script = "SELECT dbms_metadata.get_dependent_ddl('OBJECT_GRANT', :objname, :objowner) FROM dual";
                using (var adapter = new OracleDataAdapter(CreateMetadataCommand(script, connection, view, schema)))
                    adapter.Fill(permissions);

                GenerateGrantsScript(schema, view, permissions, writer, options, deleteOnly);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Lazily yields each line of input without its terminator; null or empty input yields nothing,
    /// and the reader is disposed when enumeration ends or the enumerator is disposed.
    /// </summary>
    private static IEnumerable<string> SplitToLines(string input)
    {
        if (input == null)
            yield break;

        using StringReader reader = new StringReader(input);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            yield return line;
        }
    }

    /// <summary>
    /// Triggers get only their DDL; unlike the other object types, no grant lookup is made.
    /// </summary>
    private static void GenerateTriggerScript(string schema, string trigger, OracleConnection connection, ISqlWriter writer, ScripterOptions options, bool deleteOnly)
    {
        var data = new DataTable();
        string script = "SELECT dbms_metadata.get_ddl('TRIGGER', :objname, :objowner) FROM dual";
        using (var adapter = new OracleDataAdapter(CreateMetadataCommand(script, connection, trigger, schema)))
            adapter.Fill(data);

        GenerateTriggerScript(schema, trigger, data, writer, options, deleteOnly);
    }

    /// <summary>
    /// Fetches the function DDL, writes it, then adds the function's grants under the same
    /// conditions as tables and views.
    /// </summary>
    private static void GenerateFunctionScript(string schema, string function, OracleConnection connection, ISqlWriter writer, ScripterOptions options, bool deleteOnly)
    {
        var data = new DataTable();
        string script = "SELECT dbms_metadata.get_ddl('FUNCTION', :objname, :objowner) FROM dual";
        using (var adapter = new OracleDataAdapter(CreateMetadataCommand(script, connection, function, schema)))
            adapter.Fill(data);

        GenerateFunctionScript(schema, function, data, writer, options, deleteOnly);

        if (options.Permissions && !deleteOnly)
        {
            try
            {
                var permissions = new DataTable();
                script = "SELECT dbms_metadata.get_dependent_ddl('OBJECT_GRANT', :objname, :objowner) FROM dual";
                using (var adapter = new OracleDataAdapter(CreateMetadataCommand(script, connection, function, schema)))
                    adapter.Fill(permissions);

                GenerateGrantsScript(schema, function, permissions, writer, options, deleteOnly);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Fetches the procedure DDL, writes it, then adds the procedure's grants under the same
    /// conditions as tables and views.
    /// </summary>
    private static void GenerateProcedureScript(string schema, string procedure, OracleConnection connection, ISqlWriter writer, ScripterOptions options, bool deleteOnly)
    {
        var data = new DataTable();
        string script = "SELECT dbms_metadata.get_ddl('PROCEDURE', :objname, :objowner) FROM dual";
        using (var adapter = new OracleDataAdapter(CreateMetadataCommand(script, connection, procedure, schema)))
            adapter.Fill(data);

        GenerateProcedureScript(schema, procedure, data, writer, options, deleteOnly);

        if (options.Permissions && !deleteOnly)
        {
            try
            {
                var permissions = new DataTable();
                script = "SELECT dbms_metadata.get_dependent_ddl('OBJECT_GRANT', :objname, :objowner) FROM dual";
                using (var adapter = new OracleDataAdapter(CreateMetadataCommand(script, connection, procedure, schema)))
                    adapter.Fill(permissions);

                GenerateGrantsScript(schema, procedure, permissions, writer, options, deleteOnly);
            }
            catch (Exception) { }
        }
    }
}
