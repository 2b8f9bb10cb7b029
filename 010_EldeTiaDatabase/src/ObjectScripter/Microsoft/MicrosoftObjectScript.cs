/*
 * Generates a SQL Server deployment script for one template component by reading live objects
 * through SMO and writing their DDL to an ISqlWriter. GenerateScript is the entry point. It checks
 * for a SqlConnection, resolves the schema and database, and writes a commented metadata header
 * and a start message. It then walks the template's schema objects in their listed order, sending
 * each one to a type-specific Write…Script method, and ends with a finished message. A single
 * ScripterOptions instance is built once and updated by every object's options. Each Write…Script
 * method picks a target server version, scripts the object with SMO, and splits the output into
 * lines with a GO after every batch.
 */
using Catel;
using Catel.Logging;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Microsoft.Helpers;
using EldeTia.Database.Template;
using EldeTia.Foundation.Database;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;

namespace EldeTia.Database.ObjectScripter.Microsoft
{
    /// <summary>
    /// Two component objects are in play. The template ObjectComponent is given to the constructor
    /// and supplies the schema, options, object list, template file name and the hash flag. The
    /// Data.Model.Component passed to each call supplies the category, name, file name and the
    /// variables that are substituted into object names.
    /// </summary>
    public class MicrosoftObjectScript : IScript
    {
        /// <summary>
        /// Template definition fixed at construction. Every GenerateScript call reads its
        /// SchemaObjects, Options, Schema, FileName and IncludeHash, so one instance always scripts
        /// the same object list.
        /// </summary>
        private readonly ObjectComponent _component;

        /// <summary>
        /// Catel's Argument.IsNotNull throws on a null component, so _component is never null after
        /// construction.
        /// </summary>
        public MicrosoftObjectScript(ObjectComponent component)
        {
            Argument.IsNotNull("component", component);

            _component = component;
        }

        /// <summary>
        /// Static, so every instance shares one logger. ErrorAndCreateException both logs the
        /// message and returns the exception that is then thrown.
        /// </summary>
        private static readonly Catel.Logging.ILog _log = Catel.Logging.LogManager.GetLogger(typeof(MicrosoftObjectScript));

        public void Initialize(IDbConnection conn)
        {
        }

        /// <summary>
        /// Non-rollback overload: forwards with isRollbackScript set to false, so a missing object
        /// is logged and the header has no rollback tag, timestamp or database line.
        /// </summary>
        public void GenerateScript(ISqlWriter writer, Data.Model.Component component, IDbConnection conn, bool deleteMode, bool deleteAll)
        {
            GenerateScript(writer, component, conn, deleteMode, deleteAll, false);
        }

        /// <summary>
        /// Writes the whole script for one component. The order is fixed: header, started message,
        /// GO, then each object's batches, then the finished message and GO. A missing database
        /// ends the call after a log entry and before anything is written. deleteAll is passed to
        /// each writer as ignoreCreateOption.
        /// </summary>
        public void GenerateScript(ISqlWriter writer, Data.Model.Component component, IDbConnection conn, bool deleteMode, bool deleteAll, bool isRollbackScript)
        {
            // The stopwatch runs across the whole try block, so the finally block logs the elapsed
            // time on every exit, including the early return and thrown exceptions.
            var stopWatch = Stopwatch.StartNew();
            try
            {
                // ServerConnection needs a SqlConnection, so any other provider, or null, fails
                // here before anything is written to the writer.
                if (!(conn is System.Data.SqlClient.SqlConnection))
                    throw _log.ErrorAndCreateException<ApplicationException>("Expected connection to be of type SqlConnection but was {0}!", conn == null ? "null" : conn.GetType().FullName);

                // This object is serialized to JSON in the header. Template records the template's
                // file name, while Category, Name and Variables come from the per-call component.
                var scriptMetadata = new ScriptMetadata
                {
                    Category = component.Category,
                    Name = component.Name,
                    Variables = component.Variables,
                    Template = _component.FileName,
                };
                // Variables are substituted into the template schema. A blank result is replaced
                // further down by the database's default schema.
                var schema = GetComponentName(component, _component.Schema);

                // SMO reuses the caller's open connection. The database is chosen by the
                // connection's current database name, not by anything in the template.
                var serverConnection = new ServerConnection((System.Data.SqlClient.SqlConnection)conn);
                var db_srv = new Server(serverConnection);

                global::Microsoft.SqlServer.Management.Smo.Database db = null;
                // The Count check avoids calling Contains on an empty collection. If the name is
                // absent, db stays null and the method returns.
                if (db_srv.Databases.Count > 0 && db_srv.Databases.Contains(serverConnection.DatabaseName))
                {
                    db = db_srv.Databases[serverConnection.DatabaseName];
                }
                // Only a log entry is written here. The writer gets no header or GO, so the output
                // for this component is empty.
                if (db == null)
                {
                    _log.Error("Database not found: {0}", serverConnection.DatabaseName);
                    return;
                }

                // For example, if Schema is blank in the template, or the variables make it blank,
                // and the database's default schema is dbo, then every lookup below searches dbo.
                if (string.IsNullOrWhiteSpace(schema))
                {
                    schema = db.DefaultSchema;
                }

                // Starts from ScripterOptions defaults. The template-wide options are applied
                // first, and each object's own options are layered on top of them in the loop.
                var options = new ScripterOptions();
                SetScriptOptions(options, _component.Options);

                // Configured before the header is written, so every later write from this method
                // comes after the hash algorithm is set on the writer.
                if (_component.IncludeHash)
                {
                    writer.SetHashAlgorithm(new System.Security.Cryptography.SHA256Managed(), "SHA256-Hash");
                }

                // Builds the text for the header's database line as data source, backslash,
                // catalog. For example, Data Source=SRV1 and Initial Catalog=App give SRV1\App.
                var conn_string = new SqlConnectionStringBuilder(conn.ConnectionString);
                var instance = $"{conn_string.DataSource}" + @"\" + $"{conn_string.InitialCatalog}";

                // The metadata block comes first, ahead of the started message. The rollback flag
                // chooses which header form is written.
                WriteMetaeldeTiat(writer, instance, scriptMetadata, isRollbackScript);
                GeneralScript.WriteStartedScriptMessage(writer, component.Category, component.FileName);

                // Closes the preamble as its own batch, so the first object's DDL starts a new
                // batch.
                writer.WriteLine("GO");
                writer.WriteLine();

                // we want to create dependencies in order of the template file.
                foreach (var obj in _component.SchemaObjects)
                {
                    // Changes the shared options instance rather than a copy. An option set by one
                    // object stays in force for every later object unless that object, or a later
                    // one, sets it again.
                    SetScriptOptions(options, obj.Options);
                    // Matching on type is exact and case-sensitive. An entry whose Type is none of
                    // these six strings is skipped and produces no output or log.
                    switch (obj.Type)
                    {
                        case ("Table"):
                            {
                                // Object names go through the same variable substitution as the
                                // schema, so one template can name objects differently per
                                // component.
                                var tableName = GetComponentName(component, obj.Name);
                                if (db.Tables.Contains(tableName, schema))
                                {
                                    foreach (var o in db.Tables)
                                    {
                                    }
                                }

                                // Looked up by name and the resolved schema. When the lookup gives
                                // null, nothing is written and the miss is logged outside rollback
                                // mode.
                                Table tab = db.Tables[tableName, schema];
                                if (tab != null)
                                {
                                    // deleteAll is passed as ignoreCreateOption. When it is true,
                                    // only the first scripting pass is written, and the constraint
                                    // and index passes are skipped.
                                    WriteTableScript(tab, writer, options, deleteAll);
                                }
                                else
                                {
                                    // In rollback mode a missing object is skipped without
                                    // logging. The loop then goes on to the next entry either way.
                                    if (!isRollbackScript) _log.Error("Table could not be found! Table: {0}", tableName);
                                }
                            }
                            break;

                        case ("View"):
                            {
                                var viewName = GetComponentName(component, obj.Name);
                                View v = db.Views[viewName, schema];
                                if (v != null)
                                {
                                    WriteViewScript(v, writer, options, deleteAll);
                                }
                                else
                                {
                                    if (!isRollbackScript) _log.Error("View could not be found! View: {0}", viewName);
                                }
                            }
                            break;

                        case ("Trigger"):
                            {
                                var triggerName = GetComponentName(component, obj.Name);
                                // SMO keeps DML triggers under their parent table. TriggerFinder
                                // first asks the catalog for the parent, then gets the trigger
                                // from that table.
                                Trigger t = TriggerFinder(triggerName, schema, db);
                                if (t != null)
                                {
                                    // Only the trigger, function and procedure branches set this
                                    // flag. The Table and View branches leave it with whatever
                                    // value the previous object set.
                                    writer.ComponentNotFound = false;
                                    WriteTriggerScript(t, writer, options, deleteAll);
                                }
                                else
                                {
                                    writer.ComponentNotFound = true;
                                    if (!isRollbackScript) _log.Error("Trigger could not be found! Trigger: {0}", triggerName);
                                }
                            }
                            break;

                        case ("DDLTrigger"):
                            {
                                var triggerName = GetComponentName(component, obj.Name);
                                // Tried at database level first. Only if no database DDL trigger
                                // has the name is the server-level collection searched, and
                                // neither lookup uses the schema.
                                var t1 = db.Triggers[triggerName];
                                if (t1 != null)
                                {
                                    writer.ComponentNotFound = false;
                                    WriteDdlTriggerScript(t1, writer, options, deleteAll);
                                }
                                else
                                {
                                    // Server-level DDL triggers are reached through the Server
                                    // object, not the Database, so they are found whatever
                                    // database the connection points at.
                                    var t2 = db_srv.Triggers[triggerName];
                                    if (t2 != null)
                                    {
                                        writer.ComponentNotFound = false;
                                        WriteServerDdlTriggerScript(t2, writer, options, deleteAll);
                                    }
                                    else
                                    {
                                        writer.ComponentNotFound = true;
                                        if (!isRollbackScript) _log.Error("Trigger could not be found! Trigger: {0}", triggerName);
                                    }
                                }
                            }
                            break;
                        case ("Function"):
                            {
                                var functionName = GetComponentName(component, obj.Name);
                                // Functions and procedures are matched by name plus the resolved
                                // schema, like tables and views.
                                UserDefinedFunction f = db.UserDefinedFunctions[functionName, schema];
                                if (f != null)
                                {
                                    writer.ComponentNotFound = false;
                                    WriteFunctionScript(f, writer, options, deleteAll);
                                }
                                else
                                {
                                    writer.ComponentNotFound = true;
                                    if (!isRollbackScript) _log.Error("Function could not be found! Function: {0}", functionName);
                                }
                            }
                            break;

                        case ("Procedure"):
                            {
                                var procedureName = GetComponentName(component, obj.Name);
                                StoredProcedure f = db.StoredProcedures[procedureName, schema];
                                if (f != null)
                                {
                                    writer.ComponentNotFound = false;
                                    WriteStoredProcedureScript(f, writer, options, deleteAll);
                                }
                                else
                                {
                                    writer.ComponentNotFound = true;
                                    if (!isRollbackScript) _log.Error("Procedure could not be found! Procedure: {0}", procedureName);
                                }
                            }
                            break;
                    }
                }

                // Writes the closing message. IncludeHash is passed along so this message can
                // reflect whether hashing was turned on above.
                GeneralScript.WriteFinishedScriptMessage(writer, component.Category, component.FileName, _component.IncludeHash);
                writer.WriteLine("GO");
            }
            finally
            {
                stopWatch.Stop();
                // Finds this six-parameter overload by its exact parameter types to tag the timing
                // entry. If the signature changes, this type list must change with it, or
                // GetMethod finds no match.
                MethodTimeLogger.Log(typeof(MicrosoftObjectScript).GetMethod("GenerateScript", new Type[] { typeof(ISqlWriter), typeof(Data.Model.Component), typeof(IDbConnection), typeof(bool), typeof(bool), typeof(bool) }), stopWatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Writes the metadata header in one of two forms. In rollback mode it writes a start
        /// marker, the rollback tag, the JSON metadata, a UTC timestamp and the database. Otherwise
        /// it writes a start marker and the JSON metadata.
        /// </summary>
        private static void WriteMetaeldeTiat(ISqlWriter writer, string instance, ScriptMetadata scriptMetadata, bool skipText)
        {
            // The metadata is serialized with default Json.NET settings, so property names appear
            // as declared on ScriptMetadata.
            var metadataJson = JsonConvert.SerializeObject(scriptMetadata);

            if (skipText)
            {
                // The verbatim literal spans two source lines. This single call therefore writes
                // the start marker and the rollback tag as two lines, with the source file's line
                // break between them.
                writer.WriteLine(@"/*START $$$
$$$ROLLBACK");
                // The JSON goes through WriteRawLine, unlike the marker lines, which use
                // WriteLine.
                writer.WriteRawLine(@"$$$METADATA " + metadataJson);
                // UTC is formatted with the invariant universal sortable pattern: date, space,
                // 24-hour time and a trailing Z. The timestamp therefore does not depend on the
                // machine's culture or time zone.
                writer.WriteLine(@"$$$STARTED_TIMESTAMP " + DateTime.UtcNow.ToString(System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.UniversalSortableDateTimePattern));
                writer.WriteLine(@"$$$DATABASE " + instance);
            }
            else
            {
                writer.WriteLine(@"/*START $$$");
                writer.WriteRawLine(@"$$$METADATA " + metadataJson);
            }
            // Both forms close the block comment, so the whole header is a SQL comment and
            // executes nothing.
            writer.WriteLine(@"$$$END*/");
        }

        /// <summary>
        /// Checks the connection type, then always returns a new empty list. No references are
        /// reported for object components.
        /// </summary>
        public List<Data.Model.Component> GetReferences(Data.Model.Component component, IDbConnection conn)
        {
            if (!(conn is System.Data.SqlClient.SqlConnection))
                throw _log.ErrorAndCreateException<ApplicationException>("Expected connection to be of type SqlConnection but was {0}!", conn == null ? "null" : conn.GetType().FullName);

            List<Data.Model.Component> results = new List<Data.Model.Component>();

            return results;
        }

        public void GetGlobalTempTableScript(ISqlWriter writer)
        {
        }

        /// <summary>
        /// Writes a table in up to three passes. The first pass uses drop options with an existence
        /// guard. Unless ignoreCreateOption is set, a constraint pass follows, and then each index
        /// if Indexes is on. Each string SMO returns becomes its own batch.
        /// </summary>
        private void WriteTableScript(Table tab, ISqlWriter writer, ScripterOptions options, bool ignoreCreateOption)
        {
            // Target version for scripting. A parseable ServerVersion option wins; otherwise the
            // table's own server version is used. For example, "13.0" gives ServerVersion(13, 0),
            // while "13" fails Version.TryParse because at least two parts are needed, so it falls
            // back to the table's own version.
            ServerVersion serverVersion;
            if (string.IsNullOrWhiteSpace(options.ServerVersion))
            {
                serverVersion = tab.ServerVersion;
            }
            else
            {
                if (Version.TryParse(options.ServerVersion, out Version version))
                {
                    serverVersion = new ServerVersion(version.Major, version.Minor);
                }
                else
                {
                    serverVersion = tab.ServerVersion;
                }
            }

            // First script table with all constraints
            var table_options = new ScriptingOptions();
            // With ScriptDrops set, SMO emits DROP statements, and IncludeIfNotExists wraps them
            // in an existence test, so the batch can run whether or not the table is present.
            table_options.ScriptDrops = true;
            table_options.IncludeIfNotExists = true;
            table_options.IncludeDatabaseContext = options.IncludeDatabaseContext;
            table_options.SetTargetServerVersion(serverVersion);

            // ScriptDrops is left at its default here, so this set of options scripts CREATE
            // statements. Indexes is off so that they are handled by the separate per-index pass.
            var fk_options = new ScriptingOptions();
            fk_options.Indexes = false;
            fk_options.Permissions = options.Permissions;
            fk_options.SetTargetServerVersion(serverVersion);

            // Don't script any constraints
            fk_options.DriAll = false;
            fk_options.DriAllConstraints = false;

            // Script whichever type of constraints you need
            fk_options.DriChecks = true;
            fk_options.DriDefaults = true;
            fk_options.DriForeignKeys = true;
            // The primary key is excluded from this pass, while checks, defaults, foreign keys and
            // unique keys are included.
            fk_options.DriPrimaryKey = false;
            fk_options.DriUniqueKeys = true;
            fk_options.NoCollation = options.NoCollation;
            fk_options.AnsiPadding = options.AnsiPadding;

            var index_options = new ScriptingOptions();
            index_options.AnsiPadding = options.AnsiPadding;
            index_options.SetTargetServerVersion(serverVersion);

            // A GO after each returned string puts every statement in its own batch. SQL Server
            // requires several CREATE statements to be the first statement in their batch.
            foreach (var line in tab.Script(table_options))
            {
                // Splits only on Environment.NewLine and drops empty entries. A script using other
                // line endings stays as one entry, and whitespace-only lines are still written.
                foreach (var l in line.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    writer.WriteLine(l);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }

            // The second and third passes depend on the caller's deleteAll flag. With it set, the
            // output is only the guarded drop script.
            if (!ignoreCreateOption)
            {
                // Then script only foreign key constraints
                foreach (var line in tab.Script(fk_options))
                {
                    foreach (var l in line.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        writer.WriteLine(l);
                    }
                    writer.WriteLine("GO");
                    writer.WriteLine();
                }

                // process all indexes
                if (options.Indexes)
                {
                    // Each index is scripted on its own with the constraint-pass options, and each
                    // returned string is followed by GO.
                    foreach (Index idx in tab.Indexes)
                    {
                        var index_sqls = idx.Script(fk_options);
                        foreach (string sql in index_sqls)
                        {
                            foreach (var l in sql.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                writer.WriteLine(l);
                            }
                            writer.WriteLine("GO");
                            writer.WriteLine();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like WriteTableScript for a view. It writes a guarded drop pass, then a pass with
        /// the constraint options, then the view's indexes if Indexes is on and ignoreCreateOption
        /// is false.
        /// </summary>
        private void WriteViewScript(View view, ISqlWriter writer, ScripterOptions options, bool ignoreCreateOption)
        {
            ServerVersion serverVersion;
            if (string.IsNullOrWhiteSpace(options.ServerVersion))
            {
                serverVersion = view.ServerVersion;
            }
            else
            {
                if (Version.TryParse(options.ServerVersion, out Version version))
                {
                    serverVersion = new ServerVersion(version.Major, version.Minor);
                }
                else
                {
                    serverVersion = view.ServerVersion;
                }
            }

            // First script view with all constraints
            var view_options = new ScriptingOptions();
            view_options.ScriptDrops = true;
            view_options.IncludeIfNotExists = true;
            view_options.IncludeDatabaseContext = options.IncludeDatabaseContext;
            view_options.SetTargetServerVersion(serverVersion);

            // Same constraint flags as the table's second pass. No Indexes setting is made here,
            // so index output comes only from the loop further down.
            var pk_options = new ScriptingOptions();
            pk_options.Permissions = options.Permissions;
            pk_options.DriAll = false;
            pk_options.DriAllConstraints = false;
            pk_options.DriChecks = true;
            pk_options.DriDefaults = true;
            pk_options.DriForeignKeys = true;
            pk_options.DriPrimaryKey = false;
            pk_options.DriUniqueKeys = true;
            pk_options.SetTargetServerVersion(serverVersion);
            pk_options.NoCollation = options.NoCollation;
            pk_options.AnsiPadding = options.AnsiPadding;

            // Used only for view indexes. Besides AnsiPadding it keeps SMO defaults, and no target
            // server version is set on it.
            var index_options = new ScriptingOptions();
            index_options.AnsiPadding = options.AnsiPadding;

            // Output is split and batched exactly as for tables. Empty entries are dropped and a
            // GO follows each string.
            foreach (var line in view.Script(view_options))
            {
                foreach (var l in line.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    writer.WriteLine(l);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }

            if (!ignoreCreateOption)
            {
                // Then script only foreign key constraints
                foreach (var line in view.Script(pk_options))
                {
                    foreach (var l in line.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        writer.WriteLine(l);
                    }
                    writer.WriteLine("GO");
                    writer.WriteLine();
                }

                // process all indexes
                if (options.Indexes)
                {
                    // Runs only when the Indexes option parsed to true and ignoreCreateOption is
                    // false.
                    foreach (Index idx in view.Indexes)
                    {
                        var index_sqls = idx.Script(index_options);
                        foreach (string sql in index_sqls)
                        {
                            foreach (var l in sql.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                writer.WriteLine(l);
                            }
                            writer.WriteLine("GO");
                            writer.WriteLine();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a DML trigger in two passes: a guarded drop pass, then, unless ignoreCreateOption
        /// is set, a pass with default-style options. Blank lines are handled according to the
        /// LineFormatting option, which SetScriptOptions fills from the template option named
        /// TriggerIgnoreCeptions.
        /// </summary>
        private void WriteTriggerScript(Trigger trigger, ISqlWriter writer, ScripterOptions options, bool ignoreCreateOption)
        {
            ServerVersion serverVersion;
            if (string.IsNullOrWhiteSpace(options.ServerVersion))
            {
                serverVersion = trigger.ServerVersion;
            }
            else
            {
                if (Version.TryParse(options.ServerVersion, out Version version))
                {
                    serverVersion = new ServerVersion(version.Major, version.Minor);
                }
                else
                {
                    serverVersion = trigger.ServerVersion;
                }
            }

            // With drops and an existence guard, this first pass produces a script that removes
            // the trigger only if it is present.
            var trigger_options = new ScriptingOptions();
            trigger_options.ScriptDrops = true;
            trigger_options.IncludeIfNotExists = true;
            trigger_options.IncludeDatabaseContext = options.IncludeDatabaseContext;
            trigger_options.SetTargetServerVersion(serverVersion);

            // No ScriptDrops here, so the second pass scripts the trigger definition, and
            // collation and ANSI padding follow the template options.
            var pk_options = new ScriptingOptions();
            pk_options.NoCollation = options.NoCollation;
            pk_options.AnsiPadding = options.AnsiPadding;
            pk_options.SetTargetServerVersion(serverVersion);

            foreach (var line in trigger.Script(trigger_options))
            {
                // Line handling is chosen per script string. REMOVE drops empty entries at split
                // time. BACK2BACK keeps runs of blank lines. Any other value, including null,
                // collapses each run of blank lines to one.
                var preserveEmptyLines = true;
                var stringSplitOption = StringSplitOptions.None;
                if ("REMOVE".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                {
                    stringSplitOption = StringSplitOptions.RemoveEmptyEntries;
                }
                else if ("BACK2BACK".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                {
                    preserveEmptyLines = false;
                }
                // Both flags start fresh for each script string, so blank-line collapsing never
                // spans two batches.
                var isLastLineEmpty = false;
                var needToRemoveEmptylines = false;
                foreach (var l in line.Split(new string[] { Environment.NewLine }, stringSplitOption))
                {
                    // Skips blank lines until the first non-blank one. Leading blank lines are
                    // dropped in every mode, including BACK2BACK.
                    if (!needToRemoveEmptylines)
                    {
                        if (string.IsNullOrWhiteSpace(l))
                            continue;
                        needToRemoveEmptylines = true;
                    }

                    // Collapses runs of blank lines. For example, the lines "CREATE TRIGGER t",
                    // "", "", "AS" come out as "CREATE TRIGGER t", "", "AS" by default, and
                    // unchanged under BACK2BACK.
                    if (preserveEmptyLines && isLastLineEmpty && string.IsNullOrWhiteSpace(l))
                        continue;

                    // Whitespace-only lines count as blank. Even under REMOVE, a line of spaces
                    // survives Split but still collapses with the blank line before it.
                    isLastLineEmpty = string.IsNullOrWhiteSpace(l);
                    writer.WriteLine(l);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }

            // Skipped when deleteAll was requested, leaving only the guarded drop batches for this
            // trigger.
            if (!ignoreCreateOption)
            {
                // Same line handling as the first pass. Because the settings are read again per
                // string, both passes format identically for the same LineFormatting value.
                foreach (var line in trigger.Script(pk_options))
                {
                    var preserveEmptyLines = true;
                    var stringSplitOption = StringSplitOptions.None;
                    if ("REMOVE".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    {
                        stringSplitOption = StringSplitOptions.RemoveEmptyEntries;
                    }
                    else if ("BACK2BACK".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    {
                        preserveEmptyLines = false;
                    }
                    var isLastLineEmpty = false;
                    var needToRemoveEmptylines = false;
                    foreach (var l in line.Split(new string[] { Environment.NewLine }, stringSplitOption))
                    {
                        if (!needToRemoveEmptylines)
                        {
                            if (string.IsNullOrWhiteSpace(l))
                                continue;
                            needToRemoveEmptylines = true;
                        }

                        if (preserveEmptyLines && isLastLineEmpty && string.IsNullOrWhiteSpace(l))
                            continue;

                        isLastLineEmpty = string.IsNullOrWhiteSpace(l);
                        writer.WriteLine(l);
                    }
                    writer.WriteLine("GO");
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Same two-pass flow and line handling as WriteTriggerScript, applied to a database-level
        /// DDL trigger found in db.Triggers.
        /// </summary>
        private void WriteDdlTriggerScript(DatabaseDdlTrigger trigger, ISqlWriter writer, ScripterOptions options, bool ignoreCreateOption)
        {
            ServerVersion serverVersion;
            if (string.IsNullOrWhiteSpace(options.ServerVersion))
            {
                serverVersion = trigger.ServerVersion;
            }
            else
            {
                if (Version.TryParse(options.ServerVersion, out Version version))
                {
                    serverVersion = new ServerVersion(version.Major, version.Minor);
                }
                else
                {
                    serverVersion = trigger.ServerVersion;
                }
            }

            // Drop pass with an existence guard and, when configured, a database context line.
            var trigger_options = new ScriptingOptions();
            trigger_options.ScriptDrops = true;
            trigger_options.IncludeIfNotExists = true;
            trigger_options.IncludeDatabaseContext = options.IncludeDatabaseContext;
            trigger_options.SetTargetServerVersion(serverVersion);

            var pk_options = new ScriptingOptions();
            pk_options.NoCollation = options.NoCollation;
            pk_options.AnsiPadding = options.AnsiPadding;
            pk_options.SetTargetServerVersion(serverVersion);

            // Blank-line rules match the DML trigger writer: leading blanks are dropped, and runs
            // are collapsed unless LineFormatting is BACK2BACK.
            foreach (var line in trigger.Script(trigger_options))
            {
                var preserveEmptyLines = true;
                var stringSplitOption = StringSplitOptions.None;
                if ("REMOVE".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                {
                    stringSplitOption = StringSplitOptions.RemoveEmptyEntries;
                }
                else if ("BACK2BACK".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                {
                    preserveEmptyLines = false;
                }
                var isLastLineEmpty = false;
                var needToRemoveEmptylines = false;
                foreach (var l in line.Split(new string[] { Environment.NewLine }, stringSplitOption))
                {
                    if (!needToRemoveEmptylines)
                    {
                        if (string.IsNullOrWhiteSpace(l))
                            continue;
                        needToRemoveEmptylines = true;
                    }

                    if (preserveEmptyLines && isLastLineEmpty && string.IsNullOrWhiteSpace(l))
                        continue;

                    isLastLineEmpty = string.IsNullOrWhiteSpace(l);
                    writer.WriteLine(l);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }

            if (!ignoreCreateOption)
            {
                foreach (var line in trigger.Script(pk_options))
                {
                    var preserveEmptyLines = true;
                    var stringSplitOption = StringSplitOptions.None;
                    if ("REMOVE".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    {
                        stringSplitOption = StringSplitOptions.RemoveEmptyEntries;
                    }
                    else if ("BACK2BACK".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    {
                        preserveEmptyLines = false;
                    }
                    var isLastLineEmpty = false;
                    var needToRemoveEmptylines = false;
                    foreach (var l in line.Split(new string[] { Environment.NewLine }, stringSplitOption))
                    {
                        if (!needToRemoveEmptylines)
                        {
                            if (string.IsNullOrWhiteSpace(l))
                                continue;
                            needToRemoveEmptylines = true;
                        }

                        if (preserveEmptyLines && isLastLineEmpty && string.IsNullOrWhiteSpace(l))
                            continue;

                        isLastLineEmpty = string.IsNullOrWhiteSpace(l);
                        writer.WriteLine(l);
                    }
                    writer.WriteLine("GO");
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Same two-pass flow and line handling for a server-level DDL trigger. The server version
        /// falls back to this trigger's own version when the option is absent or does not parse.
        /// </summary>
        private void WriteServerDdlTriggerScript(ServerDdlTrigger trigger, ISqlWriter writer, ScripterOptions options, bool ignoreCreateOption)
        {
            ServerVersion serverVersion;
            if (string.IsNullOrWhiteSpace(options.ServerVersion))
            {
                serverVersion = trigger.ServerVersion;
            }
            else
            {
                if (Version.TryParse(options.ServerVersion, out Version version))
                {
                    serverVersion = new ServerVersion(version.Major, version.Minor);
                }
                else
                {
                    serverVersion = trigger.ServerVersion;
                }
            }

            // Guarded drop pass for the server trigger. IncludeDatabaseContext is still taken from
            // the template options.
            var trigger_options = new ScriptingOptions();
            trigger_options.ScriptDrops = true;
            trigger_options.IncludeIfNotExists = true;
            trigger_options.IncludeDatabaseContext = options.IncludeDatabaseContext;
            trigger_options.SetTargetServerVersion(serverVersion);

            var pk_options = new ScriptingOptions();
            pk_options.NoCollation = options.NoCollation;
            pk_options.AnsiPadding = options.AnsiPadding;
            pk_options.SetTargetServerVersion(serverVersion);

            foreach (var line in trigger.Script(trigger_options))
            {
                var preserveEmptyLines = true;
                var stringSplitOption = StringSplitOptions.None;
                if ("REMOVE".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                {
                    stringSplitOption = StringSplitOptions.RemoveEmptyEntries;
                }
                else if ("BACK2BACK".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                {
                    preserveEmptyLines = false;
                }
                var isLastLineEmpty = false;
                var needToRemoveEmptylines = false;
                foreach (var l in line.Split(new string[] { Environment.NewLine }, stringSplitOption))
                {
                    if (!needToRemoveEmptylines)
                    {
                        if (string.IsNullOrWhiteSpace(l))
                            continue;
                        needToRemoveEmptylines = true;
                    }

                    if (preserveEmptyLines && isLastLineEmpty && string.IsNullOrWhiteSpace(l))
                        continue;

                    isLastLineEmpty = string.IsNullOrWhiteSpace(l);
                    writer.WriteLine(l);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }

            if (!ignoreCreateOption)
            {
                // Definition pass, run only when ignoreCreateOption is false, with the same
                // per-string blank-line handling as the drop pass.
                foreach (var line in trigger.Script(pk_options))
                {
                    var preserveEmptyLines = true;
                    var stringSplitOption = StringSplitOptions.None;
                    if ("REMOVE".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    {
                        stringSplitOption = StringSplitOptions.RemoveEmptyEntries;
                    }
                    else if ("BACK2BACK".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    {
                        preserveEmptyLines = false;
                    }
                    var isLastLineEmpty = false;
                    var needToRemoveEmptylines = false;
                    foreach (var l in line.Split(new string[] { Environment.NewLine }, stringSplitOption))
                    {
                        if (!needToRemoveEmptylines)
                        {
                            if (string.IsNullOrWhiteSpace(l))
                                continue;
                            needToRemoveEmptylines = true;
                        }

                        if (preserveEmptyLines && isLastLineEmpty && string.IsNullOrWhiteSpace(l))
                            continue;

                        isLastLineEmpty = string.IsNullOrWhiteSpace(l);
                        writer.WriteLine(l);
                    }
                    writer.WriteLine("GO");
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Two-pass writer for a user-defined function with trigger-style line handling. Unlike the
        /// trigger writers, its second pass also carries the Permissions option.
        /// </summary>
        private void WriteFunctionScript(UserDefinedFunction function, ISqlWriter writer, ScripterOptions options, bool ignoreCreateOption)
        {
            ServerVersion serverVersion;
            if (string.IsNullOrWhiteSpace(options.ServerVersion))
            {
                serverVersion = function.ServerVersion;
            }
            else
            {
                if (Version.TryParse(options.ServerVersion, out Version version))
                {
                    serverVersion = new ServerVersion(version.Major, version.Minor);
                }
                else
                {
                    serverVersion = function.ServerVersion;
                }
            }

            var function_options = new ScriptingOptions();
            function_options.ScriptDrops = true;
            function_options.IncludeIfNotExists = true;
            function_options.IncludeDatabaseContext = options.IncludeDatabaseContext;
            function_options.SetTargetServerVersion(serverVersion);

            // Permissions follows the template option, so the definition pass can include
            // permission statements for the function when that option is true.
            var pk_options = new ScriptingOptions();
            pk_options.NoCollation = options.NoCollation;
            pk_options.AnsiPadding = options.AnsiPadding;
            pk_options.Permissions = options.Permissions;
            pk_options.SetTargetServerVersion(serverVersion);

            // Each SMO string is filtered for blank lines under the LineFormatting rules and then
            // closed with GO and an empty line.
            foreach (var line in function.Script(function_options))
            {
                var preserveEmptyLines = true;
                var stringSplitOption = StringSplitOptions.None;
                if ("REMOVE".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                {
                    stringSplitOption = StringSplitOptions.RemoveEmptyEntries;
                }
                else if ("BACK2BACK".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                {
                    preserveEmptyLines = false;
                }
                var isLastLineEmpty = false;
                var needToRemoveEmptylines = false;
                foreach (var l in line.Split(new string[] { Environment.NewLine }, stringSplitOption))
                {
                    if (!needToRemoveEmptylines)
                    {
                        if (string.IsNullOrWhiteSpace(l))
                            continue;
                        needToRemoveEmptylines = true;
                    }

                    if (preserveEmptyLines && isLastLineEmpty && string.IsNullOrWhiteSpace(l))
                        continue;

                    isLastLineEmpty = string.IsNullOrWhiteSpace(l);
                    writer.WriteLine(l);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }

            // The definition and permissions are skipped entirely when deleteAll was requested.
            if (!ignoreCreateOption)
            {
                foreach (var line in function.Script(pk_options))
                {
                    var preserveEmptyLines = true;
                    var stringSplitOption = StringSplitOptions.None;
                    if ("REMOVE".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    {
                        stringSplitOption = StringSplitOptions.RemoveEmptyEntries;
                    }
                    else if ("BACK2BACK".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    {
                        preserveEmptyLines = false;
                    }
                    var isLastLineEmpty = false;
                    var needToRemoveEmptylines = false;
                    foreach (var l in line.Split(new string[] { Environment.NewLine }, stringSplitOption))
                    {
                        if (!needToRemoveEmptylines)
                        {
                            if (string.IsNullOrWhiteSpace(l))
                                continue;
                            needToRemoveEmptylines = true;
                        }

                        if (preserveEmptyLines && isLastLineEmpty && string.IsNullOrWhiteSpace(l))
                            continue;

                        isLastLineEmpty = string.IsNullOrWhiteSpace(l);
                        writer.WriteLine(l);
                    }
                    writer.WriteLine("GO");
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Two-pass writer for a stored procedure, the same as WriteFunctionScript: a guarded drop,
        /// then the definition with Permissions, with trigger-style blank-line handling.
        /// </summary>
        private void WriteStoredProcedureScript(StoredProcedure procedure, ISqlWriter writer, ScripterOptions options, bool ignoreCreateOption)
        {
            ServerVersion serverVersion;
            if (string.IsNullOrWhiteSpace(options.ServerVersion))
            {
                serverVersion = procedure.ServerVersion;
            }
            else
            {
                if (Version.TryParse(options.ServerVersion, out Version version))
                {
                    serverVersion = new ServerVersion(version.Major, version.Minor);
                }
                else
                {
                    serverVersion = procedure.ServerVersion;
                }
            }

            // Guarded drop pass for the procedure, targeting the resolved server version.
            var procedure_options = new ScriptingOptions();
            procedure_options.ScriptDrops = true;
            procedure_options.IncludeIfNotExists = true;
            procedure_options.IncludeDatabaseContext = options.IncludeDatabaseContext;
            procedure_options.SetTargetServerVersion(serverVersion);

            var pk_options = new ScriptingOptions();
            pk_options.NoCollation = options.NoCollation;
            pk_options.AnsiPadding = options.AnsiPadding;
            pk_options.Permissions = options.Permissions;
            pk_options.SetTargetServerVersion(serverVersion);

            // A GO follows each string, so the drop and the later CREATE PROCEDURE land in
            // separate batches.
            foreach (var line in procedure.Script(procedure_options))
            {
                var preserveEmptyLines = true;
                var stringSplitOption = StringSplitOptions.None;
                if ("REMOVE".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                {
                    stringSplitOption = StringSplitOptions.RemoveEmptyEntries;
                }
                else if ("BACK2BACK".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                {
                    preserveEmptyLines = false;
                }
                var isLastLineEmpty = false;
                var needToRemoveEmptylines = false;
                foreach (var l in line.Split(new string[] { Environment.NewLine }, stringSplitOption))
                {
                    if (!needToRemoveEmptylines)
                    {
                        if (string.IsNullOrWhiteSpace(l))
                            continue;
                        needToRemoveEmptylines = true;
                    }

                    if (preserveEmptyLines && isLastLineEmpty && string.IsNullOrWhiteSpace(l))
                        continue;

                    isLastLineEmpty = string.IsNullOrWhiteSpace(l);
                    writer.WriteLine(l);
                }
                writer.WriteLine("GO");
                writer.WriteLine();
            }

            if (!ignoreCreateOption)
            {
                // Definition pass, run only when ignoreCreateOption is false.
                foreach (var line in procedure.Script(pk_options))
                {
                    var preserveEmptyLines = true;
                    var stringSplitOption = StringSplitOptions.None;
                    if ("REMOVE".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    {
                        stringSplitOption = StringSplitOptions.RemoveEmptyEntries;
                    }
                    else if ("BACK2BACK".Equals(options.LineFormatting, StringComparison.OrdinalIgnoreCase))
                    {
                        preserveEmptyLines = false;
                    }
                    var isLastLineEmpty = false;
                    var needToRemoveEmptylines = false;
                    foreach (var l in line.Split(new string[] { Environment.NewLine }, stringSplitOption))
                    {
                        if (!needToRemoveEmptylines)
                        {
                            if (string.IsNullOrWhiteSpace(l))
                                continue;
                            needToRemoveEmptylines = true;
                        }

                        if (preserveEmptyLines && isLastLineEmpty && string.IsNullOrWhiteSpace(l))
                            continue;

                        isLastLineEmpty = string.IsNullOrWhiteSpace(l);
                        writer.WriteLine(l);
                    }
                    writer.WriteLine("GO");
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Substitutes component variables into a template name by plain, case-sensitive text
        /// replacement, applied in the order the variables enumerate. For example, "{P}Orders" with
        /// {P}=Sales gives "SalesOrders". A blank input is returned as is, so a blank schema stays
        /// blank for the default-schema fallback.
        /// </summary>
        private string GetComponentName(Data.Model.Component component, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            string result = value;

            // With no variables the name comes back unchanged.
            if (component.Variables != null)
            {
                foreach (var pair in component.Variables)
                {
                    // Before substitution, each value has one fixed prefix literal replaced with
                    // another. A null value stays null, and string.Replace then removes every
                    // occurrence of the key.
                    var replacement = pair.Value?.Replace("ELITE.", "GP.");
                    // Later pairs act on the output of earlier ones, so a value containing another
                    // key's text can be replaced again.
                    result = result.Replace(pair.Key, replacement);
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the recognised template options onto the shared ScripterOptions. Names are
        /// matched exactly and case-sensitively, and unknown names are ignored. Options absent from
        /// the list leave earlier values untouched.
        /// </summary>
        private void SetScriptOptions(ScripterOptions options, List<EldeTia.Database.Template.Option> scriptOptions)
        {
            // A null option list is not guarded against here. Each object's Options, and the
            // template's Options, must be a list, even if empty.
            foreach (var option in scriptOptions)
            {
                switch (option.Name)
                {
                    case ("Permissions"):
                        // A value that bool.TryParse rejects, such as "yes" or "1", leaves the out
                        // variable false, so the option is switched off rather than left
                        // unchanged. The same holds for the other boolean options.
                        bool.TryParse(option.Value, out bool permissions);
                        options.Permissions = permissions;
                        break;
                    case ("NoCollation"):
                        bool.TryParse(option.Value, out bool nocollation);
                        options.NoCollation = nocollation;
                        break;
                    case ("AnsiPadding"):
                        bool.TryParse(option.Value, out bool ansipad);
                        options.AnsiPadding = ansipad;
                        break;
                    case ("Indexes"):
                        bool.TryParse(option.Value, out bool indexes);
                        options.Indexes = indexes;
                        break;
                    // The value is stored as given, with no check. The writers compare it,
                    // ignoring case, with REMOVE and BACK2BACK, and any other text selects the
                    // default collapsing of blank lines.
                    case ("TriggerIgnoreCeptions"):
                        options.LineFormatting = option.Value;
                        break;
                    case ("IncludeDatabaseContext"):
                        bool.TryParse(option.Value, out bool includedb);
                        options.IncludeDatabaseContext = includedb;
                        break;
                    // Kept as text and parsed later by each writer, so a malformed value silently
                    // falls back to the object's own server version.
                    case ("ServerVersion"):
                        options.ServerVersion = option.Value;
                        break;
                }
            }
        }

        /// <summary>
        /// Finds a DML trigger by asking the catalog for its parent object through sys.triggers and
        /// sys.objects, then takes the trigger from that table's Triggers collection. It returns
        /// null, after logging, when no parent row or no parent table is found.
        /// </summary>
        private Trigger TriggerFinder(string triggerName, string schemaName, global::Microsoft.SqlServer.Management.Smo.Database db)
        {
            var sb = new StringBuilder();
            sb.Append("SELECT parent_table.name AS parent_table_or_view");
            sb.Append(", parent_table.schema_id AS parent_schema_id");

            sb.Append(", SCHEMA_NAME(parent_table.schema_id) AS parent_schema_name");

            sb.Append(" FROM sys.objects AS parent_table");
            sb.Append(" INNER JOIN sys.triggers AS tr ON parent_table.object_id = tr.parent_id");
            // OBJECT_ID resolves the name as given, and single quotes are doubled so the name
            // stays inside the string literal. An unqualified name is resolved against the
            // caller's default schema.
            sb.Append(" WHERE tr.object_id = OBJECT_ID('" + triggerName?.Replace("'", "''") + "')");
            // When a schema is known, the parent must be in it. When it is blank, the parent's
            // schema is read from the result instead.
            if (!string.IsNullOrWhiteSpace(schemaName)) sb.Append(" AND parent_table.schema_id = SCHEMA_ID('" + schemaName.Replace("'", "''") + "')");

            var parentTableName = string.Empty;

            // ExecuteWithResults returns a DataSet, which the using block disposes after the rows
            // are read.
            using (var ds = db.ExecuteWithResults(sb.ToString()))
            {
                foreach (System.Data.DataTable table in ds.Tables)
                {
                    foreach (System.Data.DataRow row in table.Rows)
                    {
                        // If several rows come back, the last row's parent name wins.
                        parentTableName = row["parent_table_or_view"].ToString();
                        // The schema is filled from the first row only. After that it is no longer
                        // blank, so later rows do not replace it.
                        if (string.IsNullOrWhiteSpace(schemaName)) schemaName = row["parent_schema_name"].ToString();
                    }
                }
            }

            // An empty parent name means the query found no row, and control goes straight to the
            // final log and null.
            if (!string.IsNullOrWhiteSpace(parentTableName))
            {
                var table = db.Tables[parentTableName, schemaName];
                if (table != null)
                {
                    // The trigger is matched by name inside the parent table. If the table has no
                    // trigger of that name, the lookup result is returned without a log entry.
                    return table.Triggers[triggerName];
                }
                else
                    _log.Error("Table not found: {0}.{1}", parentTableName, schemaName);
            }
            // Also reached after the table-not-found log above, so that case produces two error
            // entries.
            _log.Error("Parent table of {0} not found!", triggerName);
            return null;
        }
    }
}
