using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Model;
using EldeTia.Database.ObjectScripter;
using EldeTia.Repository.Model;
using EldeTia.SqlServer.Scripting.Helpers;
using EldeTia.Templates.Model;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Table = Microsoft.SqlServer.Management.Smo.Table;

namespace EldeTia.SqlServer.Scripting;

/// <summary>
/// IScript implementation that scripts the objects of one ObjectTemplate; the template is fixed at
/// construction and each GenerateScript call reads the live objects again through a fresh SMO
/// Server.
/// </summary>
public class MicrosoftObjectScript : IScript
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Source of the target database expression, schema, global and per-object options, the schema
    /// object list, the file name and the IncludeHash flag; it is read on every GenerateScript call
    /// and never replaced.
    /// </summary>
    private readonly ObjectTemplate _templateComponent;
    public IRowDataSource? RowDataSource { get; set; }

    /// <summary>
    /// A null template is rejected at once, so every later member can use _templateComponent
    /// without a null check.
    /// </summary>
    public MicrosoftObjectScript(ObjectTemplate component)
    {
        ArgumentNullException.ThrowIfNull(component);
        _templateComponent = component;
    }

    /// <summary>
    /// Does nothing; all per-call setup, including connection checks and database selection,
    /// happens inside GenerateScript.
    /// </summary>
    public void Initialize(IDbConnection conn)
    {
    }

    /// <summary>
    /// Forward-script entry point; it forwards to the full overload with isRollbackScript false, so
    /// missing objects are logged as errors unless deleteAll is set.
    /// </summary>
    public void GenerateScript(ISqlWriter writer, ISqlComponent component, IDbConnection conn , bool deleteMode, bool deleteAll, CancellationToken cancellationToken)
    {
        GenerateScript(writer, component, conn, deleteMode, deleteAll, false, cancellationToken);
    }

    /// <summary>
    /// deleteMode is not read by this overload; deleteAll turns every object into a drop only, and
    /// isRollbackScript changes the header banner and lets missing objects be scripted as drops
    /// from stubs.
    /// </summary>
    public void GenerateScript(ISqlWriter writer, ISqlComponent component, IDbConnection conn, bool deleteMode, bool deleteAll, bool isRollbackScript, CancellationToken cancellationToken)
    {
        // Only SqlConnection is accepted because SMO's ServerConnection below wraps a
        // SqlConnection; a null conn also fails this pattern match and the message then ends in
        // "null".
        if (conn is not SqlConnection sqlConnection)
        {
            var message = "Unsupported connection type " + (conn?.GetType().FullName ?? "null");
            Log.LogError("{Message}", message);
            throw new ApplicationException(message);
        }

        // The template's Database value with the component's variables filled in; a null, empty or
        // whitespace result means the template pins no database.
        var targetDatabase = DatabaseNameResolver.SubstituteVariables(_templateComponent.Database, component.Variables);
        // The scope is disposed in the finally block on every path, including the early return for
        // an unknown database; its TargetDatabase, not targetDatabase, is the name used for the
        // SMO lookup and the environment text.
        var scope = DatabaseContextScope.Enter(conn, targetDatabase);

        try
        {
            // True only when the template names a database; it drives the metadata field, the
            // warning below and the forced-off IncludeDatabaseContext.
            var useDatabaseOverride = !string.IsNullOrWhiteSpace(targetDatabase);

            // This metadata is serialized to JSON into the header, so its property names become
            // part of the script text; TargetDatabaseExpression is left null when there is no
            // override, which keeps the JSON free of an empty database value.
            var metadata = new ScriptMetadata
            {
                Category = component.Category,
                Name = component.Name,
                Variables = component.Variables,
                Template = _templateComponent.FileName ?? string.Empty,
                TargetDatabaseExpression = useDatabaseOverride ? targetDatabase : null
            };

            // The schema from the template after variable substitution; an absent schema becomes
            // an empty string and is replaced by the database default further down.
            var schemaName = SubstituteVariables(component, _templateComponent.Schema ?? string.Empty);

            // The SMO server reuses the caller's open connection instead of opening its own, so
            // object reads run in the database context that the scope set up.
            var server = new Server(new ServerConnection(sqlConnection));
            Microsoft.SqlServer.Management.Smo.Database? database = null;
            // The Count check runs first, so Contains is never called on an empty collection; a
            // name that is not listed leaves database null.
            if (server.Databases.Count > 0 && server.Databases.Contains(scope.TargetDatabase))
            {
                database = server.Databases[scope.TargetDatabase];
            }

            // When the database is unknown nothing at all is written, not even the header or
            // markers; the caller only sees the logged error.
            if (database == null)
            {
                Log.LogError("Unknown Database: {Name}", scope.TargetDatabase);
                return;
            }

            // Use schema defaults to the current logged in users default schema.
            if (string.IsNullOrWhiteSpace(schemaName))
                schemaName = database.DefaultSchema;

            // The template's IncludeDatabaseContext is ignored when the template declares a Database
            // override. Warn if the user asked for it so the discrepancy between template and output
            // isn't a mystery.
            var scripterOptions = new ScripterOptions();
            // Template-level options are applied first; per-object options applied later in the
            // loop override them field by field.
            ApplyOptions(scripterOptions, _templateComponent.Options);
            // The check runs after ApplyOptions, so it sees the value the template asked for
            // before it is forced off below.
            if (useDatabaseOverride && scripterOptions.IncludeDatabaseContext)
            {
                Log.LogWarning(
                    "Template '{Template}' sets IncludeDatabaseContext, which is ignored because the template declares a Database override",
                    _templateComponent.FileName);
            }

            // A pinned database takes the place of a USE statement from SMO, so drop scripts never
            // switch database on their own.
            if (useDatabaseOverride)
                scripterOptions.IncludeDatabaseContext = false;

            // The hash is only set up when the template asks for it; the same IncludeHash flag is
            // passed to the finish marker at the end, so both ends of the script agree.
            if (_templateComponent.IncludeHash)
                writer.SetHashAlgorithm(SHA256.Create(), "${ELDETIA_HASHCODE}");

            // Server and database joined with a colon, e.g. a DataSource of "dbhost,1433" and a
            // target database "Sales" give "dbhost,1433:Sales"; WriteNotice prints it only in
            // rollback headers.
            var environment = new SqlConnectionStringBuilder(conn.ConnectionString).DataSource + ":" + scope.TargetDatabase;
            // Order matters: the notice block, then the start marker, then GO so that the marker
            // runs as its own batch before any object script.
            WriteNotice(writer, environment, metadata, isRollbackScript);
            MicrosoftGeneralScript.WriteStartedScriptMessage(writer, component.Category, component.FileName);
            writer.WriteLine("GO");
            writer.WriteLine();

            // Objects are scripted in template order and each writes its own GO-separated batches,
            // so dependencies between them must already be ordered in the template.
            foreach (var schemaObject in _templateComponent.SchemaObjects)
            {
                // Per-object options change the shared scripterOptions in place; an option set
                // here stays in force for later objects unless one of them sets it again.
                ApplyOptions(scripterOptions, schemaObject.Options);

                // Template-pinned database overrides server-query context here.
                if (useDatabaseOverride)
                    scripterOptions.IncludeDatabaseContext = false;

                // Type names are matched case-sensitively; any other value, such as "table" or
                // "Sequence", reaches default and is skipped without a log entry.
                switch (schemaObject.Type)
                {
                    case "Table":
                        {
                            // Variables are substituted into the object name before the lookup, so
                            // a template name like "Orders_${SUFFIX}" resolves to the concrete
                            // table for this component.
                            string tableName = SubstituteVariables(component, schemaObject.Name);

                            // SMO's indexer returns null for a missing name/schema pair instead of
                            // throwing, which is what routes control to the not-found branch.
                            Table? table = database.Tables[tableName, schemaName];
                            if (table != null)
                            {
                                // A found table is dropped and recreated, or only dropped when
                                // deleteAll is set.
                                GenerateTableScript(table, writer, scripterOptions, deleteAll);
                            }
                            else
                            {
                                // The writer is told the component is missing before anything
                                // else; on the error branch the flag stays true after this case
                                // ends.
                                writer.ComponentNotFound = true;
                                // In a plain forward run a missing table is an error and nothing
                                // is written for it; in a rollback or delete-all run the table may
                                // already be gone, so a drop is still emitted.
                                if(!isRollbackScript && !deleteAll)
                                {
                                    Log.LogError("Unknown Table: {Name}", tableName);
                                }
                                else
                                {
                                    // Generate script to Drop table
                                    table = new Table();
                                    // The stub carries just enough for SMO to script a drop: its
                                    // name, its schema and the database as Parent.
                                    table.Name = tableName;
                                    table.Schema = schemaName;
                                    // database.Tables.Parent is the Database object itself, so the
                                    // stub is attached to the same database the lookup used.
                                    table.Parent = database.Tables.Parent;

                                    // Turn off support for temporal tables
                                    table.IsSystemVersioned = false;

                                    // deleteOnly is forced to true because a stub has no columns,
                                    // so only its guarded DROP can be scripted; the flag is
                                    // cleared afterwards because a drop was written.
                                    GenerateTableScript(table, writer, scripterOptions, true);
                                    writer.ComponentNotFound = false;
                                }
                            }
                        }
                        break;
                    case "View":
                        {
                            // Views follow the same pattern as tables: substitute, look up by name
                            // and schema, then script or fall back to a drop stub.
                            string viewName = SubstituteVariables(component, schemaObject.Name);

                            // A null result for a missing view leads to the not-found branch.
                            View? view = database.Views[viewName, schemaName];
                            if (view != null)
                            {
                                GenerateViewScript(view, writer, scripterOptions, deleteAll);
                            }
                            else
                            {
                                // Set before the branch so the writer knows during the stub drop
                                // that the view was missing.
                                writer.ComponentNotFound = true;
                                if (!isRollbackScript && !deleteAll)
                                {
                                    Log.LogError("Unknown View: {Name}", viewName);
                                }
                                else
                                {
                                    // Generate script to Drop view
                                    view = new View();
                                    // Name, schema and Parent let SMO produce a schema-qualified
                                    // guarded drop for a view that no longer exists.
                                    view.Name = viewName;
                                    view.Schema = schemaName;
                                    view.Parent = database.Views.Parent;

                                    // Always a drop-only call, because a stub view has no body to
                                    // create.
                                    GenerateViewScript(view, writer, scripterOptions, true);
                                    writer.ComponentNotFound = false;
                                }

                            }
                        }
                        break;
                    case "Trigger":
                        {
                            // Trigger names are substituted like other names, but the lookup goes
                            // through a catalog query instead of an SMO collection.
                            string triggerName = SubstituteVariables(component, schemaObject.Name);

                            // Microsoft no longer gives us access to a trigger under a table
                            // using schema.triggerName so we have to override the function to accommodate
                            // the scripting of triggers.
                            Trigger? trigger = GetTrigger(triggerName, schemaName, database);
                            // When found, the flag is cleared first, so a true value left by an
                            // earlier object does not carry over.
                            if (trigger != null)
                            {
                                writer.ComponentNotFound = false;
                                // schemaName is passed through so a hand-built DROP for a trigger
                                // with no parent can still be schema-qualified.
                                GenerateTriggerScript(trigger, writer, scripterOptions, deleteAll, schemaName);
                            }
                            else
                            {
                                writer.ComponentNotFound = true;
                                if (!isRollbackScript && !deleteAll)
                                {
                                    Log.LogError("Unknown Trigger: {Name}", triggerName);
                                }
                                else
                                {
                                    // Generate script to Drop Trigger
                                    trigger = new Trigger();
                                    trigger.Name = triggerName;
                                    // Drop only, scoped with schemaName, because nothing is known
                                    // about the trigger's parent table.
                                    GenerateTriggerScript(trigger, writer, scripterOptions, true, schemaName);
                                    writer.ComponentNotFound = false;
                                }

                            }
                        }
                        break;
                    case "DdlTrigger":
                        {
                            // A DDL trigger is looked up by name alone: first among the database's
                            // triggers, then among the server's.
                            string? triggerName = SubstituteVariables(component, schemaObject.Name);

                            // Database DDL triggers are not schema-scoped, so schemaName is not
                            // part of this lookup.
                            DatabaseDdlTrigger? trigger = database.Triggers[triggerName];
                            if (trigger != null)
                            {
                                // Cleared before scripting, as with the other found paths.
                                writer.ComponentNotFound = false;
                                // schemaName is passed but not used by the database DDL generator.
                                GenerateDatabaseDdlTriggersScript(trigger, writer, scripterOptions, deleteAll, schemaName);
                                // This path leaves the switch, so any schema objects listed after
                                // this one are still processed, and the finish marker and final GO
                                // are written.
                                break;
                            }
                            else
                            {
                                // This case we have to search the master database DDL triggers to see if the
                                // child exists on the server but is in master
                                var serverDdlTrigger = server.Triggers[triggerName];
                                // A server-level match is scripted with the server generator,
                                // which scopes its hand-built drop ON ALL SERVER.
                                if (serverDdlTrigger is not null)
                                {
                                    writer.ComponentNotFound = false;
                                    GenerateServerDdlTriggersScript(serverDdlTrigger, writer, scripterOptions, deleteAll);
                                    break;
                                }
                                else
                                {
                                    writer.ComponentNotFound = true;
                                    // Unlike the other types, deleteAll does not lead to a stub
                                    // here; only a rollback run scripts a drop for a missing DDL
                                    // trigger, and every other run logs an error.
                                    if (!isRollbackScript)
                                    {
                                        Log.LogError("Unknown DdlTrigger: {Name}", triggerName);
                                    }
                                    else
                                    {
                                        // They got removed, no need to remove them again just roll the create items back
                                        trigger = new DatabaseDdlTrigger();
                                        trigger.Name = triggerName;
                                        // Always drop only; a rollback can only remove what the
                                        // forward script created.
                                        GenerateDatabaseDdlTriggersScript(trigger, writer, scripterOptions, true, schemaName);
                                        writer.ComponentNotFound = false;
                                    }
                                }
                            }
                        }
                        break;
                    case "Function":
                        {
                            // Functions use the same name-and-schema lookup and the same stub
                            // fallback as procedures.
                            string functionName = SubstituteVariables(component, schemaObject.Name);

                            // SMO returns null for a missing function, which leads to the
                            // not-found branch.
                            UserDefinedFunction? function = database.UserDefinedFunctions[functionName, schemaName];
                            if (function != null)
                            {
                                // Cleared so that a not-found state from an earlier object is not
                                // reported for this one.
                                writer.ComponentNotFound = false;
                                GenerateFunctionScript(function, writer, scripterOptions, deleteAll);
                            }
                            else
                            {
                                writer.ComponentNotFound = true;
                                if (!isRollbackScript && !deleteAll)
                                {
                                    Log.LogError("Unknown Function: {Name}", functionName);
                                }
                                else
                                {
                                    // Schema, Name and Parent are set before scripting so the
                                    // stub's drop is qualified and resolved against this database.
                                    function = new UserDefinedFunction();
                                    function.Schema = schemaName;
                                    function.Name = functionName;
                                    function.Parent = database.UserDefinedFunctions.Parent;
                                    // Drop only, because a stub function has no body.
                                    GenerateFunctionScript(function, writer, scripterOptions, true);
                                    writer.ComponentNotFound = false;
                                }
                            }
                        }
                        break;
                    case "Procedure":
                        {
                            // Stored procedures follow exactly the function pattern.
                            string procedureName = SubstituteVariables(component, schemaObject.Name);

                            // A missing procedure yields null and leads to the not-found branch.
                            StoredProcedure? procedure = database.StoredProcedures[procedureName, schemaName];
                            if (procedure != null)
                            {
                                // Cleared before scripting so an earlier missing object does not
                                // leak into this one.
                                writer.ComponentNotFound = false;
                                GenerateProcedureScript(procedure, writer, scripterOptions, deleteAll);
                            }
                            else
                            {
                                writer.ComponentNotFound = true;
                                if (!isRollbackScript && !deleteAll)
                                {
                                    Log.LogError("Unknown Procedure: {Name}", procedureName);
                                }
                                else
                                {
                                    // Stub with schema, name and Parent, enough for a guarded DROP
                                    // PROCEDURE.
                                    procedure = new StoredProcedure();
                                    procedure.Schema = schemaName;
                                    procedure.Name = procedureName;
                                    procedure.Parent = database.StoredProcedures.Parent;

                                    // Drop only; the flag is reset once the drop has been written.
                                    GenerateProcedureScript(procedure, writer, scripterOptions, true);
                                    writer.ComponentNotFound = false;
                                }
                            }
                        }
                        break;
                    // Unrecognised types produce no output and no log entry.
                    default:
                        break;
                }
            }

            // The finish marker is written only when the loop completes; an exception from SMO
            // skips it, but the finally block still disposes the scope.
            MicrosoftGeneralScript.WriteFinishedScriptMessage(writer, component.Category, component.FileName, _templateComponent.IncludeHash);
            writer.WriteLine("GO");
        }
        finally
        {
            // Runs on normal completion, on the unknown-database return and on exceptions.
            scope?.Dispose();
        }
    }

    /// <summary>
    /// Writes the comment banner at the top of the script; a rollback run gets a different opening
    /// rule plus a generation time and the environment, while a forward run carries only the
    /// metadata JSON between two rules.
    /// </summary>
    private static void WriteNotice(ISqlWriter writer, string environment, ScriptMetadata metadata, bool isRollbackScript)
    {
        // Serialized with default JsonSerializer settings, so the JSON property names match the
        // ScriptMetadata property names.
        var metadataJson = JsonSerializer.Serialize(metadata);
        if (isRollbackScript)
        {
            writer.WriteLine("-- ================================ REVERSAL SCRIPT ================================");
        }
        else
        {
            writer.WriteLine("-- =================================================================================");
        }
        // The metadata line goes through WriteRawLine, unlike the banner lines around it.
        writer.WriteRawLine("-- Metadata: " + metadataJson);
        if (isRollbackScript)
        {
            // Time is UTC in the invariant universal sortable pattern: year-month-day, then
            // hours:minutes:seconds and a trailing Z.
            writer.WriteLine("-- Generated: " + DateTime.UtcNow.ToString(System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.UniversalSortableDateTimePattern));
            writer.WriteLine($"-- Environment: {environment}");
        }
        writer.WriteLine("-- =================================================================================");
    }

    /// <summary>
    /// Checks the connection type like GenerateScript does, then always reports no references; an
    /// unsupported or null connection throws instead of returning an empty list.
    /// </summary>
    public List<SqlComponent> GetReferences(ISqlComponent component, IDbConnection conn)
    {
        if (conn is not SqlConnection)
        {
            var message = "Unsupported connection type " + (conn?.GetType().FullName ?? "null");
            Log.LogError("{Message}", message);
            throw new ApplicationException(message);
        }

        return [];
    }

    /// <summary>SQL Server object scripts use no global temporary tables.</summary>
    public void GetGlobalTempTableScript(ISqlWriter writer)
    {
    }

    /// <summary>
    /// Writes the drop and/or create batches for one table; deleteOnly true writes only the guarded
    /// drop, and otherwise the create follows the drop (drop skipped when CreateOrAlter is on),
    /// then the indexes if the Indexes option is on.
    /// </summary>
    private static void GenerateTableScript(Table table, ISqlWriter writer, ScripterOptions options, bool deleteOnly)
    {
        ServerVersion serverVersion;
        // Without a configured version the table's own server version is targeted.
        if (string.IsNullOrWhiteSpace(options.ServerVersion))
        {
            serverVersion = table.ServerVersion;
        }
        else
        {
            // Version.TryParse needs at least major.minor: "13.0" gives ServerVersion(13, 0),
            // while "13" or "SQL2016" fail and fall back to the table's version.
            if (Version.TryParse(options.ServerVersion, out var systemVersion))
            {
                serverVersion = new ServerVersion(systemVersion.Major, systemVersion.Minor);
            }
            else
            {
                serverVersion = table.ServerVersion;
            }
        }

        // Drop options guard the DROP with an existence check so the script can run whether or not
        // the table exists; IncludeDatabaseContext is false whenever the template pins a database.
        var dropOptions = new ScriptingOptions
        {
            ScriptDrops = true,
            IncludeIfNotExists = true,
            IncludeDatabaseContext = options.IncludeDatabaseContext,
        };
        dropOptions.SetTargetServerVersion(serverVersion);

        // Create options take permissions and CREATE OR ALTER from the template, and keep indexes
        // out of the CREATE so they are scripted separately below.
        var createOptions = new ScriptingOptions
        {
            // We don't need any of these indices
            Indexes = false,
            Permissions = options.Permissions,
            ScriptForCreateOrAlter = options.CreateOrAlter
        };
        createOptions.SetTargetServerVersion(serverVersion);

        // DriAll is switched off and the constraint kinds are then chosen one by one: checks,
        // defaults, foreign keys and unique keys are kept, and the primary key is left out.
        createOptions.DriAll = false;
        createOptions.DriAllConstraints = false;
        // These flags come after DriAll is set, so DriAll=false does not cancel them.
        createOptions.DriChecks = true;
        createOptions.DriDefaults = true;
        createOptions.DriForeignKeys = true;
        createOptions.DriPrimaryKey = false;
        createOptions.DriUniqueKeys = true;
        // Collation and ANSI padding follow the template options, so a value left unset by the
        // template keeps ScripterOptions' own default.
        createOptions.NoCollation = options.NoCollation;
        createOptions.AnsiPadding = options.AnsiPadding;

        // When not create or alter or a delete, we want to drop the existing table
        if (deleteOnly || !options.CreateOrAlter)
        {
            // Get the text of the script from SMO components
            #pragma warning disable CS8619
            foreach (var tableScript in table.Script(dropOptions).OfType<string>())
            #pragma warning restore CS8619
            {
                // Splitting on Environment.NewLine with RemoveEmptyEntries drops blank lines;
                // table scripts ignore the LineFormatting option that the trigger, function and
                // procedure generators use.
                foreach (var line in tableScript.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    writer.WriteLine(line);
                }
                // Each string SMO returns is one batch, so it ends with its own GO.
                writer.WriteLine("GO");
                writer.WriteLine();
            }
        }

        // The create part is skipped for delete-only calls, which includes every stub table.
        if (!deleteOnly)
        {
            // Get the text of the script from SMO components
            #pragma warning disable CS8619
            foreach (var tableScript in table.Script(createOptions).OfType<string>())
            #pragma warning restore CS8619
            {
                // Same blank-line removal as the drop batches.
                foreach (var line in tableScript.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    writer.WriteLine(line);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }

            // Get any indexes, We cannot rely on table.Script(options) to accurately render the indices
            // created with the table so we run this explicitly.
            if (options.Indexes)
            {
                // Each index is scripted with createOptions, so it gets the same target version
                // and permissions as the table create.
                foreach (Microsoft.SqlServer.Management.Smo.Index index in table.Indexes)
                {
                    #pragma warning disable CS8619
                    // One index can give several statements; each becomes its own GO batch.
                    foreach (var tableScript in index.Script(createOptions).OfType<string>())
                    #pragma warning restore CS8619
                    {
                        foreach (var line in tableScript.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            writer.WriteLine(line);
                        }
                        writer.WriteLine("GO");
                        writer.WriteLine();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same drop/create flow as tables, with the same server version rule; the constraint flags are
    /// set in the initializer here.
    /// </summary>
    private static void GenerateViewScript(View view, ISqlWriter writer, ScripterOptions options, bool deleteOnly)
    {
        ServerVersion serverVersion;
        // An empty ServerVersion option targets the view's own server version; an unparsable one
        // also falls back to it.
        if (string.IsNullOrWhiteSpace(options.ServerVersion))
        {
            serverVersion = view.ServerVersion;
        }
        else
        {
            if (Version.TryParse(options.ServerVersion, out var systemVersion))
            {
                serverVersion = new ServerVersion(systemVersion.Major, systemVersion.Minor);
            }
            else
            {
                serverVersion = view.ServerVersion;
            }
        }

        // A guarded drop, so rerunning the script on a database without the view still succeeds.
        var dropOptions = new ScriptingOptions
        {
            ScriptDrops = true,
            IncludeIfNotExists = true,
            IncludeDatabaseContext = options.IncludeDatabaseContext,
        };
        dropOptions.SetTargetServerVersion(serverVersion);

        // Create options set permissions and the constraint flags in the initializer; CREATE OR
        // ALTER, target version, collation and padding are set just after.
        var createOptions = new ScriptingOptions
        {
            Permissions = options.Permissions,
            DriAll = false,
            DriAllConstraints = false,
            DriChecks = true,
            DriDefaults = true,
            DriForeignKeys = true,
            DriPrimaryKey = false,
            DriUniqueKeys = true,
        };
        ;
        createOptions.ScriptForCreateOrAlter = options.CreateOrAlter;
        createOptions.SetTargetServerVersion(serverVersion);
        createOptions.NoCollation = options.NoCollation;
        createOptions.AnsiPadding = options.AnsiPadding;

        // A separate, almost default option set used only for view indexes; it carries ANSI
        // padding but no target version or permissions.
        var createFullOptions = new ScriptingOptions();
        createFullOptions.AnsiPadding = options.AnsiPadding;

        // When not create or alter or a delete, we want to drop the existing view
        if (deleteOnly || !options.CreateOrAlter)
        {
            // Get the text of the script from SMO components
            #pragma warning disable CS8619
            foreach (var viewScript in view.Script(dropOptions).OfType<string>())
            #pragma warning restore CS8619
            {
                // Blank lines are removed; views, like tables, do not use LineFormatting.
                foreach (var line in viewScript.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    writer.WriteLine(line);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }
        }

        // Delete-only calls, including every stub view, stop after the drop.
        if (!deleteOnly)
        {
            // Get the text of the script from SMO components
            #pragma warning disable CS8619
            foreach (var viewScript in view.Script(createOptions).OfType<string>())
            #pragma warning restore CS8619
            {
                foreach (var line in viewScript.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    writer.WriteLine(line);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }

            // Get any indexes Typically view have no indexes and this will not drugge
            if (options.Indexes)
            {
                // Only reached when the Indexes option is on; a view with no indexes writes
                // nothing here.
                foreach (Microsoft.SqlServer.Management.Smo.Index index in view.Indexes)
                {
                    #pragma warning disable CS8619
                    // Index batches use createFullOptions, not createOptions.
                    foreach (var tableScript in index.Script(createFullOptions).OfType<string>())
                    #pragma warning restore CS8619
                    {
                        foreach (var line in tableScript.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            writer.WriteLine(line);
                        }
                        writer.WriteLine("GO");
                        writer.WriteLine();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Writes drop and/or create batches for a DML trigger; a trigger with no readable Parent is
    /// treated as an orphan, for which SMO's drop scripting is replaced by a hand-built statement
    /// and no version is taken from the object.
    /// </summary>
    private static void GenerateTriggerScript(Trigger trigger, ISqlWriter writer, ScripterOptions options, bool deleteOnly, string? schemaName)
    {
        ServerVersion? serverVersion = null;
        // Treat as orphan when this Trigger isn't attached to a Table or View, or when the Parent's
        // metadata can't be read.
        bool isOrphanTrigger = true;
        // Reading Parent can throw for a stub; any exception counts as an orphan, so the stub
        // never reaches SMO's drop scripting.
        try { isOrphanTrigger = trigger.Parent is null; } catch (Exception) { isOrphanTrigger = true; }
        // The version is nullable here: an orphan with no valid configured version gets no target
        // version at all, and both option sets keep SMO's default.
        if (string.IsNullOrWhiteSpace(options.ServerVersion))
        {
            if (!isOrphanTrigger)
            {
                serverVersion = trigger.ServerVersion;
            }
        }
        else
        {
            // A valid major.minor option applies even to orphans, e.g. "14.0" targets
            // ServerVersion(14, 0).
            if (Version.TryParse(options.ServerVersion, out var systemVersion))
            {
                serverVersion = new ServerVersion(systemVersion.Major, systemVersion.Minor);
            }
            else if (!isOrphanTrigger)
            {
                serverVersion = trigger.ServerVersion;
            }
            else
            {
                serverVersion = null;
            }
        }

        var dropOptions = new ScriptingOptions
        {
            ScriptDrops = true,
            IncludeIfNotExists = true,
            IncludeDatabaseContext = options.IncludeDatabaseContext,
        };
        // SetTargetServerVersion is called only when a version was resolved.
        if (serverVersion is not null)
            dropOptions.SetTargetServerVersion(serverVersion);

        // Trigger creates do not script permissions; only collation, padding and CREATE OR ALTER
        // come from the template.
        var createOptions = new ScriptingOptions
        {
            NoCollation = options.NoCollation,
            AnsiPadding = options.AnsiPadding,
            ScriptForCreateOrAlter = options.CreateOrAlter,
        };
        if (serverVersion is not null)
            createOptions.SetTargetServerVersion(serverVersion);

        if (deleteOnly || !options.CreateOrAlter)
        {
            System.Collections.Specialized.StringCollection buf;
            if (isOrphanTrigger)
            {
                buf = new System.Collections.Specialized.StringCollection();
                var sb = new StringBuilder();
                // For schema "dbo" and trigger "trgAudit" this gives "DROP TRIGGER IF EXISTS
                // [dbo].[trgAudit]"; with an empty schema it gives "DROP TRIGGER IF EXISTS
                // [trgAudit]".
                sb.Append("DROP TRIGGER IF EXISTS [");
                // An orphan trigger only has its Name; Trigger.Script(drop) would need the Parent.
                if (!string.IsNullOrEmpty(schemaName))
                {
                    sb.Append(schemaName);
                    sb.Append("].[");
                }
                sb.Append(trigger.Name);
                sb.Append(']');
                // The hand-built statement is wrapped in a StringCollection so it goes through the
                // same formatting loop as SMO output.
                buf.Add(sb.ToString());
            }
            else
            {
                // A trigger with a readable Parent is dropped through SMO with the guarded drop
                // options.
                buf = trigger.Script(dropOptions);
            }

            // LineFormatting sets how each batch's lines are written: "RemoveEmptyEntries" lets
            // Split drop empty lines, "Unformatted" keeps runs of blank lines, and any other
            // value, including null, collapses each run of blank or whitespace lines to one.
            foreach (var ddlTriggerScript in buf.OfType<string>())
            {
                bool setLineFormatting = true;
                StringSplitOptions removeItems = StringSplitOptions.None;

                // Compared without regard to case, so "removeemptyentries" also matches.
                if ("RemoveEmptyEntries".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    removeItems = StringSplitOptions.RemoveEmptyEntries;
                else if ("Unformatted".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    setLineFormatting = false;

                // Leading blank lines are always skipped; e.g. "", "CREATE TRIGGER", "", "", "AS"
                // is written as "CREATE TRIGGER", "", "AS" by default, and with both blank lines
                // kept when Unformatted.
                bool lastWasEmpty = false;
                bool hasStarted = false;
                foreach (var line in ddlTriggerScript.Split(new[] { Environment.NewLine }, removeItems))
                {
                    if (!hasStarted)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        hasStarted = true;
                    }

                    // Whitespace-only lines such as "  " survive RemoveEmptyEntries, since Split
                    // only drops empty strings, but they are still collapsed here because
                    // setLineFormatting stays true.
                    if((setLineFormatting && lastWasEmpty) && string.IsNullOrWhiteSpace(line))
                        continue;

                    lastWasEmpty =string.IsNullOrWhiteSpace(line);
                    writer.WriteLine(line);
                }
                // GO closes every batch, whether it came from SMO or was built by hand.
                writer.WriteLine("GO");
                writer.WriteLine();
            }
        }

        // Stubs are always passed deleteOnly true from GenerateScript, so this create path only
        // scripts triggers read from the database.
        if (!deleteOnly)
        {
            #pragma warning disable CS8619
            // Create batches use the same line formatting rules as the drop batches above.
            foreach (var ddlTriggerScript in trigger.Script(createOptions).OfType<string>())
            #pragma warning restore CS8619
            {
                bool setLineFormatting = true;
                StringSplitOptions removeItems = StringSplitOptions.None;

                if ("RemoveEmptyEntries".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    removeItems = StringSplitOptions.RemoveEmptyEntries;
                else if ("Unformatted".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    setLineFormatting = false;

                bool lastWasEmpty = false;
                bool hasStarted = false;
                foreach (var line in ddlTriggerScript.Split(new[] { Environment.NewLine }, removeItems))
                {
                    if (!hasStarted)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        hasStarted = true;
                    }

                    if ((setLineFormatting && lastWasEmpty) && string.IsNullOrWhiteSpace(line))
                        continue;

                    lastWasEmpty = string.IsNullOrWhiteSpace(line);
                    writer.WriteLine(line);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }
        }
    }

    /// <summary>
    /// Writes the drop and/or create script for a database-level DDL trigger. The schemaName is
    /// not used, because database DDL triggers are not schema-scoped.
    /// </summary>
    private static void GenerateDatabaseDdlTriggersScript(DatabaseDdlTrigger trigger, ISqlWriter writer, ScripterOptions options, bool deleteOnly, string? schemaName)
    {
        // Same version rule as tables: a parsed major.minor option wins, otherwise the trigger's
        // own version is used.
        ServerVersion serverVersion;
        if (string.IsNullOrWhiteSpace(options.ServerVersion))
        {
            serverVersion = trigger.ServerVersion;
        }
        else
        {
            if (Version.TryParse(options.ServerVersion, out var systemVersion))
            {
                serverVersion = new ServerVersion(systemVersion.Major, systemVersion.Minor);
            }
            else
            {
                serverVersion = trigger.ServerVersion;
            }
        }

        // Guarded drop options; IncludeDatabaseContext is already forced off when the template
        // pins a database.
        var dropOptions = new ScriptingOptions
        {
            ScriptDrops = true,
            IncludeIfNotExists = true,
            IncludeDatabaseContext = options.IncludeDatabaseContext,
        };
        dropOptions.SetTargetServerVersion(serverVersion);

        // No permissions are scripted for DDL triggers.
        var createOptions = new ScriptingOptions
        {
            NoCollation = options.NoCollation,
            AnsiPadding = options.AnsiPadding,
            ScriptForCreateOrAlter = options.CreateOrAlter,
        };
        createOptions.SetTargetServerVersion(serverVersion);

        // Drops are written for delete-only calls and whenever CREATE OR ALTER is off.
        if (deleteOnly || !options.CreateOrAlter)
        {
            // Get the text of the script from SMO components
            System.Collections.Specialized.StringCollection scriptTriggerDropFull;
            // A DatabaseDdlTrigger built in memory for the rollback path has no Parent, so its
            // drop statement is built here by hand from the name, scoped ON DATABASE.
            if (trigger.Parent == null)
            {
                scriptTriggerDropFull = new System.Collections.Specialized.StringCollection();
                StringBuilder sb = new StringBuilder();
                // For a trigger named "ddlAudit" this gives "DROP TRIGGER IF EXISTS[ddlAudit] ON
                // DATABASE"; ON DATABASE is needed because a DDL trigger drop must state its
                // scope.
                sb.Append("DROP TRIGGER IF EXISTS[");
                sb.Append(trigger.Name);
                sb.Append("] ON DATABASE");
                scriptTriggerDropFull.Add(sb.ToString());
            }
            else
            {
                // A trigger read from the database is scripted by SMO with the drop options.
                scriptTriggerDropFull = trigger.Script(dropOptions);
            }
            #pragma warning disable CS8619
            // Line formatting follows the rules of GenerateTriggerScript: leading blank lines
            // skipped, and blank runs collapsed unless Unformatted.
            foreach (var ddlTriggerScript in scriptTriggerDropFull.OfType<string>())
            #pragma warning restore CS8619
            {
                bool setLineFormatting = true;
                StringSplitOptions removeItems = StringSplitOptions.None;

                if ("RemoveEmptyEntries".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    removeItems = StringSplitOptions.RemoveEmptyEntries;
                else if ("Unformatted".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    setLineFormatting = false;

                bool lastWasEmpty = false;
                bool hasStarted = false;
                foreach (var line in ddlTriggerScript.Split(new[] { Environment.NewLine }, removeItems))
                {
                    if (!hasStarted)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        hasStarted = true;
                    }
                    
                    if((setLineFormatting && lastWasEmpty) && string.IsNullOrWhiteSpace(line))
                        continue;

                    lastWasEmpty =string.IsNullOrWhiteSpace(line);
                    writer.WriteLine(line);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }
        }

        // Only database-read triggers reach this, since the rollback stub is always passed
        // deleteOnly true.
        if (!deleteOnly)
        {
            // Get the text of the script from SMO components
            #pragma warning disable CS8619
            foreach (var ddlTriggerScript in trigger.Script(createOptions).OfType<string>())
            #pragma warning restore CS8619
            {
                bool setLineFormatting = true;
                StringSplitOptions removeItems = StringSplitOptions.None;

                if ("RemoveEmptyEntries".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    removeItems = StringSplitOptions.RemoveEmptyEntries;
                else if ("Unformatted".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    setLineFormatting = false;

                bool lastWasEmpty = false;
                bool hasStarted = false;
                foreach (var line in ddlTriggerScript.Split(new[] { Environment.NewLine }, removeItems))
                {
                    if (!hasStarted)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        hasStarted = true;
                    }
                    
                    if ((setLineFormatting && lastWasEmpty) && string.IsNullOrWhiteSpace(line))
                        continue;

                    lastWasEmpty = string.IsNullOrWhiteSpace(line);
                    writer.WriteLine(line);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }
        }
    }

    /// <summary>
    /// Server-scoped counterpart of the database DDL generator; it is reached when a DDL trigger
    /// name is found only among the server's triggers.
    /// </summary>
    private static void GenerateServerDdlTriggersScript(ServerDdlTrigger trigger, ISqlWriter writer, ScripterOptions options, bool deleteOnly)
    {
        ServerVersion serverVersion;
        // The configured version wins when it parses as major.minor; otherwise the trigger's own
        // server version is used.
        if (string.IsNullOrWhiteSpace(options.ServerVersion))
        {
            serverVersion = trigger.ServerVersion;
        }
        else
        {
            if (Version.TryParse(options.ServerVersion, out var systemVersion))
            {
                serverVersion = new ServerVersion(systemVersion.Major, systemVersion.Minor);
            }
            else
            {
                serverVersion = trigger.ServerVersion;
            }
        }

        // Guarded drop options with the same database-context setting as the other generators.
        var dropOptions = new ScriptingOptions
        {
            ScriptDrops = true,
            IncludeIfNotExists = true,
            IncludeDatabaseContext = options.IncludeDatabaseContext,
        };
        dropOptions.SetTargetServerVersion(serverVersion);

        // Create options carry collation, padding and CREATE OR ALTER only.
        var createOptions = new ScriptingOptions
        {
            NoCollation = options.NoCollation,
            AnsiPadding = options.AnsiPadding,
            ScriptForCreateOrAlter = options.CreateOrAlter,            
        };
        createOptions.SetTargetServerVersion(serverVersion);


        // Ddl Triggers can possibly be altered, so we need to drop and re-create them
        if (deleteOnly || !options.CreateOrAlter)
        {
            // Get the text of the script from SMO components
            System.Collections.Specialized.StringCollection scriptTriggerDropFull;
            // Without a Parent the drop is built by hand; for "srvAudit" it reads "DROP TRIGGER IF
            // EXISTS [srvAudit] ON ALL SERVER".
            if (trigger.Parent == null)
            {
                scriptTriggerDropFull = new System.Collections.Specialized.StringCollection();
                StringBuilder sb = new StringBuilder();
                sb.Append("DROP TRIGGER IF EXISTS [");
                // When we are dealing with the Trigger that is not contained in a Table we need to generate our own Drop statement
                sb.Append(trigger.Name);
                sb.Append("] ON ALL SERVER");
                scriptTriggerDropFull.Add(sb.ToString());
            }
            else
            {
                // With a Parent, SMO writes the guarded drop itself.
                scriptTriggerDropFull = trigger.Script(dropOptions);
            }
            #pragma warning disable CS8619
            // Same line formatting rules as the other trigger generators.
            foreach (var ddlTriggerScript in scriptTriggerDropFull.OfType<string>())
            #pragma warning restore CS8619
            {
                bool setLineFormatting = true;
                StringSplitOptions removeItems = StringSplitOptions.None;

                if ("RemoveEmptyEntries".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    removeItems = StringSplitOptions.RemoveEmptyEntries;
                else if ("Unformatted".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    setLineFormatting = false;

                bool lastWasEmpty = false;
                bool hasStarted = false;
                foreach (var line in ddlTriggerScript.Split(new[] { Environment.NewLine }, removeItems))
                {
                    if (!hasStarted)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        hasStarted = true;
                    }

                    if ((setLineFormatting && lastWasEmpty) && string.IsNullOrWhiteSpace(line))
                        continue;

                    lastWasEmpty = string.IsNullOrWhiteSpace(line);
                    writer.WriteLine(line);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }
        }

        // The create batches follow the drop, or stand alone when CREATE OR ALTER is on.
        if (!deleteOnly)
        {
            #pragma warning disable CS8619
            // Each create batch is trimmed of leading blank lines and closed with GO.
            foreach (var ddlTriggerScript in trigger.Script(createOptions).OfType<string>())
            #pragma warning restore CS8619
            {
                bool setLineFormatting = true;
                StringSplitOptions removeItems = StringSplitOptions.None;

                if ("RemoveEmptyEntries".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    removeItems = StringSplitOptions.RemoveEmptyEntries;
                else if ("Unformatted".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    setLineFormatting = false;

                bool lastWasEmpty = false;
                bool hasStarted = false;
                foreach (var line in ddlTriggerScript.Split(new[] { Environment.NewLine }, removeItems))
                {
                    if (!hasStarted)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        hasStarted = true;
                    }

                    if ((setLineFormatting && lastWasEmpty) && string.IsNullOrWhiteSpace(line))
                        continue;

                    lastWasEmpty = string.IsNullOrWhiteSpace(line);
                    writer.WriteLine(line);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }
        }
    }

    /// <summary>
    /// Drop and/or create batches for a user-defined function; unlike triggers, the create scripts
    /// permissions when the Permissions option is on.
    /// </summary>
    private static void GenerateFunctionScript(UserDefinedFunction function, ISqlWriter writer, ScripterOptions options, bool deleteOnly)
    {
        ServerVersion serverVersion;
        // The same fallback to the object's own version applies when the option is empty or not a
        // valid major.minor.
        if (string.IsNullOrWhiteSpace(options.ServerVersion))
        {
            serverVersion = function.ServerVersion;
        }
        else
        {
            if (Version.TryParse(options.ServerVersion, out var systemVersion))
            {
                serverVersion = new ServerVersion(systemVersion.Major, systemVersion.Minor);
            }
            else
            {
                serverVersion = function.ServerVersion;
            }
        }

        // Guarded drop, so stub functions for missing objects drop without error.
        var dropOptions = new ScriptingOptions
        {
            ScriptDrops = true,
            IncludeIfNotExists = true,
            IncludeDatabaseContext = options.IncludeDatabaseContext,
        };
        dropOptions.SetTargetServerVersion(serverVersion);

        // Permissions are included here, so GRANT/DENY batches can follow the function body.
        var createOptions = new ScriptingOptions
        {
            NoCollation = options.NoCollation,
            AnsiPadding = options.AnsiPadding,
            Permissions = options.Permissions,
            ScriptForCreateOrAlter = options.CreateOrAlter,            
        };
        createOptions.SetTargetServerVersion(serverVersion);

        // Drop first for delete-only calls or when CREATE OR ALTER is off.
        if (deleteOnly || !options.CreateOrAlter)
        {
            // Get the text of the script from SMO components
            #pragma warning disable CS8619
            foreach (var viewScript in function.Script(dropOptions).OfType<string>())
            #pragma warning restore CS8619
            {
                bool setLineFormatting = true;
                StringSplitOptions removeItems = StringSplitOptions.None;

                if ("RemoveEmptyEntries".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    removeItems = StringSplitOptions.RemoveEmptyEntries;
                else if ("Unformatted".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    setLineFormatting = false;

                bool lastWasEmpty = false;
                bool hasStarted = false;
                foreach (var line in viewScript.Split(new[] { Environment.NewLine }, removeItems))
                {
                    if (!hasStarted)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        hasStarted = true;
                    }

                    if ((setLineFormatting && lastWasEmpty) && string.IsNullOrWhiteSpace(line))
                        continue;

                    lastWasEmpty = string.IsNullOrWhiteSpace(line);
                    writer.WriteLine(line);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }
        }

        // Stubs never reach this, because they are always passed deleteOnly true.
        if (!deleteOnly)
        {
            // Get the text of the script from SMO components
            #pragma warning disable CS8619
            foreach (var viewScript in function.Script(createOptions).OfType<string>())
            #pragma warning restore CS8619
            {
                bool setLineFormatting = true;
                StringSplitOptions removeItems = StringSplitOptions.None;

                if ("RemoveEmptyEntries".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    removeItems = StringSplitOptions.RemoveEmptyEntries;
                else if ("Unformatted".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    setLineFormatting = false;

                bool lastWasEmpty = false;
                bool hasStarted = false;
                foreach (var line in viewScript.Split(new[] { Environment.NewLine }, removeItems))
                {
                    if (!hasStarted)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        hasStarted = true;
                    }

                    if ((setLineFormatting && lastWasEmpty) && string.IsNullOrWhiteSpace(line))
                        continue;

                    lastWasEmpty = string.IsNullOrWhiteSpace(line);
                    writer.WriteLine(line);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }
        }
    }

    /// <summary>
    /// Procedure counterpart of GenerateFunctionScript with identical option handling and line
    /// formatting.
    /// </summary>
    private static void GenerateProcedureScript(StoredProcedure procedure, ISqlWriter writer, ScripterOptions options, bool deleteOnly)
    {
        ServerVersion serverVersion;
        // A configured version such as "16.0" targets ServerVersion(16, 0); an empty or unparsable
        // one uses the procedure's own version.
        if (string.IsNullOrWhiteSpace(options.ServerVersion))
        {
            serverVersion = procedure.ServerVersion;
        }
        else
        {
            if (Version.TryParse(options.ServerVersion, out var systemVersion))
            {
                serverVersion = new ServerVersion(systemVersion.Major, systemVersion.Minor);
            }
            else
            {
                serverVersion = procedure.ServerVersion;
            }
        }

        // Guarded drop options.
        var dropOptions = new ScriptingOptions
        {
            ScriptDrops = true,
            IncludeIfNotExists = true,
            IncludeDatabaseContext = options.IncludeDatabaseContext,
        };
        dropOptions.SetTargetServerVersion(serverVersion);

        // Create options include permissions and CREATE OR ALTER from the template.
        var createOptions = new ScriptingOptions
        {
            NoCollation = options.NoCollation,
            AnsiPadding = options.AnsiPadding,
            Permissions = options.Permissions,
            ScriptForCreateOrAlter = options.CreateOrAlter,
        };
        createOptions.SetTargetServerVersion(serverVersion);

        // A drop comes first unless this is a CREATE OR ALTER run that is not deleting.
        if (deleteOnly || !options.CreateOrAlter)
        {
            // Get the text of the script from SMO components
            #pragma warning disable CS8619
            foreach (var viewScript in procedure.Script(dropOptions).OfType<string>())
            #pragma warning restore CS8619
            {
                bool setLineFormatting = true;
                StringSplitOptions removeItems = StringSplitOptions.None;

                if ("RemoveEmptyEntries".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    removeItems = StringSplitOptions.RemoveEmptyEntries;
                else if ("Unformatted".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    setLineFormatting = false;

                bool lastWasEmpty = false;
                bool hasStarted = false;
                foreach (var line in viewScript.Split(new[] { Environment.NewLine }, removeItems))
                {
                    if (!hasStarted)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        hasStarted = true;
                    }

                    if ((setLineFormatting && lastWasEmpty) && string.IsNullOrWhiteSpace(line))
                        continue;

                    lastWasEmpty = string.IsNullOrWhiteSpace(line);
                    writer.WriteLine(line);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }
        }

        // Create batches are skipped for delete-only calls and stubs.
        if (!deleteOnly)
        {
            // Get the text of the script from SMO components
            #pragma warning disable CS8619
            foreach (var viewScript in procedure.Script(createOptions).OfType<string>())
            #pragma warning restore CS8619
            {
                bool setLineFormatting = true;
                StringSplitOptions removeItems = StringSplitOptions.None;

                if ("RemoveEmptyEntries".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    removeItems = StringSplitOptions.RemoveEmptyEntries;
                else if ("Unformatted".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    setLineFormatting = false;

                bool lastWasEmpty = false;
                bool hasStarted = false;
                foreach (var line in viewScript.Split(new[] { Environment.NewLine }, removeItems))
                {
                    if (!hasStarted)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        hasStarted = true;
                    }

                    if ((setLineFormatting && lastWasEmpty) && string.IsNullOrWhiteSpace(line))
                        continue;

                    lastWasEmpty = string.IsNullOrWhiteSpace(line);
                    writer.WriteLine(line);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }
        }
    }

    /// <summary>
    /// This function will look for template variables that are denoted by Keys in the
    /// component and substitute them for the 'Key' value from the component. It then
    /// doubles up on single quotes to accommodate for any escape operations.
    /// </summary>
    ///
    /// <param name="component"> The container object that hold the variable mapping.</param>
    /// <param name="value"> The text to process.</param>
    ///
    /// <returns> A value with the substituted variable </returns>
    private static string SubstituteVariables(ISqlComponent component, string value)
    {
        // Null, empty and whitespace inputs are returned unchanged, so an absent template schema
        // stays empty.
        if (string.IsNullOrWhiteSpace(value))
            return value;

        string retval = value;
        if (component.Variables != null)
        {
            // Replacements run in the collection's enumeration order, each on the result of the
            // last; e.g. {"${ENV}": "O'Neil"} turns "tbl_${ENV}" into "tbl_O''Neil".
            foreach (var kvp in component.Variables)
            {
                // A null variable value stays null, and string.Replace with a null replacement
                // removes the key's occurrences; an empty key would make Replace throw
                // ArgumentException.
                var modifiedValue = kvp.Value?.Replace("'", "''");
                retval = retval.Replace(kvp.Key, modifiedValue);
            }
        }

        return retval;
    }

    /// <summary>
    /// Copies recognised template options onto scripterOptions in place; names are matched
    /// case-sensitively and unknown names are ignored, so nothing is reset that an option does not
    /// name.
    /// </summary>
    private static void ApplyOptions(ScripterOptions scripterOptions, List<Option> options)
    {
        foreach (var option in options)
        {
            bool temp;
            switch (option.Name)
            {
                case "Permissions":
                    // bool.TryParse accepts "true"/"false" in any case and sets temp to false on
                    // failure, so "yes" or an empty value turns the option off.
                    _ = bool.TryParse(option.Value, out temp);
                    scripterOptions.Permissions = temp;
                    break;
                case "NoCollation":
                    _ = bool.TryParse(option.Value, out temp);
                    scripterOptions.NoCollation = temp;
                    break;
                case "AnsiPadding":
                    _ = bool.TryParse(option.Value, out temp);
                    scripterOptions.AnsiPadding = temp;
                    break;
                case "Indexes":
                    _ = bool.TryParse(option.Value, out temp);
                    scripterOptions.Indexes = temp;
                    break;
                case "LineFormatting":
                    // Stored raw; the generators compare it to "RemoveEmptyEntries" and
                    // "Unformatted" ignoring case.
                    scripterOptions.LineFormatting = option.Value;
                    break;
                case "IncludeDatabaseContext":
                    // Read the template's value so it can be compared against the forced-off
                    // state that GenerateScript applies.
                    bool.TryParse(option.Value, out temp);
                    scripterOptions.IncludeDatabaseContext = temp;
                    break;
                case "ServerVersion":
                    // Kept as text and parsed by each generator with Version.TryParse, so an
                    // invalid value only makes them fall back to the object's version.
                    scripterOptions.ServerVersion = option.Value;
                    break;
                case "CreateOrAlter":
                    // Selects CREATE OR ALTER output and, in every generator, skips the separate
                    // drop batch unless deleting.
                    _ = bool.TryParse(option.Value, out temp);
                    scripterOptions.CreateOrAlter = temp;
                    break;
            }
        }
    }

    /// <summary>
    /// Finds a DML trigger by querying the catalog for its parent object, then reads the trigger
    /// from that table's SMO Triggers collection; it returns null and logs when no table can be
    /// found.
    /// </summary>
    private static Trigger? GetTrigger(string triggerName, string schemaName, Microsoft.SqlServer.Management.Smo.Database database)
    {
        StringBuilder stmt = new StringBuilder();
        // The query joins each 'TR' object to its parent object and the trigger's schema; the
        // outer joins keep trigger rows whose parent or schema is absent, leaving TABLE_NAME as
        // null there.
        stmt.Append("SELECT O.name AS [TRIGGER_NAME], S.name AS [SCHEMA], OP.name AS [TABLE_NAME] ");
        stmt.Append("FROM sys.schemas AS SP RIGHT OUTER JOIN ");
        stmt.Append("sys.objects AS OP ON SP.schema_id = OP.schema_id RIGHT OUTER JOIN ");
        stmt.Append("sys.objects AS O LEFT OUTER JOIN ");
        stmt.Append("sys.schemas AS S ON O.schema_id = S.schema_id ON OP.object_id = O.parent_object_id ");
        stmt.Append("WHERE O.[type] = 'TR' ");
        stmt.Append("AND O.name = '");
        // Single quotes are doubled so the name can sit inside a T-SQL string literal.
        stmt.Append(triggerName.Replace("'", "''"));
        stmt.Append("' ");

        // Database objects must be uniquely named by [Schema].[ObjectName]
        // The schema name is actually optional since they also have to be unique
        if (!string.IsNullOrWhiteSpace(schemaName))
        {
            // The schema filter applies to the trigger's schema; the same schemaName is then used
            // to look up the parent table.
            stmt.Append("AND S.name = '");
            stmt.Append(schemaName.Replace("'", "''"));
            stmt.Append('\'');
        }

        string tableName = string.Empty;
        // ExecuteWithResults returns a DataSet, disposed when the block ends.
        using (var tableResults = database.ExecuteWithResults(stmt.ToString()))
        {
            foreach (DataTable table in tableResults.Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    // When several rows match, the last one wins; a DBNull TABLE_NAME becomes an
                    // empty string through ToString, which leads to the not-found log below.
                    tableName = row["TABLE_NAME"].ToString() ?? string.Empty;
                    // With no schema given, the schema of the matched trigger is used for the
                    // table lookup.
                    if (string.IsNullOrWhiteSpace(schemaName))
                        schemaName = row["SCHEMA"].ToString() ?? string.Empty;
                }
            }
        }

        // An empty table name means no parented trigger matched.
        if (!string.IsNullOrWhiteSpace(tableName))
        {
            // The table is looked up by the name and schema from the query, and the trigger is
            // then taken from that table's Triggers collection by name.
            var table = database.Tables[tableName, schemaName];
            if (table is not null)
                return table.Triggers[triggerName];
            else
                Log.LogError("Table not found for table name {TableName} in schema {SchemaName}", tableName, schemaName);
        }
        // Reached when no table name was found, and also after the table-not-found log above, so
        // that case logs two errors.
        Log.LogError("Table name not found for trigger {TriggerName}", triggerName);
        return null;
    }
}
