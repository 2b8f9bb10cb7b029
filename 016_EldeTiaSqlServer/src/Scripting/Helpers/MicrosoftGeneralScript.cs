using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Common.Logging;
using EldeTia.LicenseManager;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace EldeTia.SqlServer.Scripting.Helpers;

/// <summary>
/// Provides static methods wrapping the Microsoft SQL commands using the manifest data contained in the SeederConfig.
/// </summary>
public static class MicrosoftGeneralScript
{
    /// <summary>
    /// Writes the EldeTia notice as a comment block at the start of a script, carrying the script's
    /// catalogue metadata and the licence holder it was generated under.
    /// </summary>
    /// <param name="licensedTo">
    /// The licence holder, or <see langword="null"/> to use the licence held by the running process.
    /// </param>
    private static void WriteNotice(ISqlWriter writer, string environment, ScriptMetadata metadata,
        bool isRollbackScript, string? licensedTo)
    {
        // Only null falls back to the process licence. An empty licensedTo is kept and, like an
        // empty licence, gives the demo line.
        var licensee = licensedTo ?? License.Instance.LicensedTo;
        var metadataJson = System.Text.Json.JsonSerializer.Serialize(metadata, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = false,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });

        // Only a reversal script records when and where it was generated.
        if (isRollbackScript)
        {
            writer.WriteLine("-- ================================ REVERSAL SCRIPT ================================");
            writer.WriteRawLine("-- Metadata: " + metadataJson);
            // The universal sortable pattern appends Z without converting the time, so the value
            // must come from UtcNow.
            writer.WriteLine("-- Generated: " + DateTime.UtcNow.ToString(CultureInfo.InvariantCulture.DateTimeFormat.UniversalSortableDateTimePattern));
            writer.WriteLine("-- Environment: " + environment);
        }
        else
        {
            writer.WriteLine("-- =================================================================================");
            writer.WriteRawLine("-- Metadata: " + metadataJson);
        }

        writer.WriteLine("-- Copyright: Northwind Software Limited, All rights reserved");

        if (string.IsNullOrEmpty(licensee))
        {
            writer.WriteLine("-- License: Demo - Not permitted for commercial use");
        }
        else
        {
            writer.WriteLine("-- License: " + licensee);
        }

        writer.WriteLine("-- =================================================================================");
    }

    /// <summary>
    /// Should be called at the start of an output file.
    /// </summary>
    /// <param name="writer">A text writer where the data will be written.</param>
    /// <param name="options">A list of options that we can do special things with.</param>
    /// <param name="sqlConnectionStringBuilder">The database details we are connected to in case you need them.</param>
    /// <param name="metadata">The script's catalogue metadata, written as a comment block so it is embedded in the script itself.</param>
    /// <param name="databaseName">
    /// The database whose context the generated script should assume. When specified the <c>USE</c>
    /// statement names it, so the script can be deployed to that database rather than running against
    /// whichever database it is pointed at. When <see langword="null"/> or empty, the database recorded
    /// on the connection is used.
    /// </param>
    /// <param name="scriptOptions">Options used for discerning what type of script that this is.</param>
    /// <param name="licensedTo">The name of the licence holder to record, or <see langword="null"/> to take it from the running environment.</param>
    public static void BeginScript(ISqlWriter writer, List<Option> options,
        SqlConnectionStringBuilder sqlConnectionStringBuilder, ScriptMetadata metadata,
        string? databaseName, MicrosoftDataScriptOptions scriptOptions, string? licensedTo)
    {
        // This is the connection's data source and initial catalog, not the databaseName used for
        // USE below.
        var environment = sqlConnectionStringBuilder.DataSource + ":" + sqlConnectionStringBuilder.InitialCatalog;

        WriteNotice(writer, environment, metadata, scriptOptions.IsRollbackScript, licensedTo);

        foreach (var option in options)
        {
            // The option name is matched without regard to case. A value that does not parse as a
            // boolean counts as false, so no USE is written for it.
            if (option.Name.ToLowerInvariant() == "includedatabasecontext")
            {
                bool.TryParse(option.Value, out var includeDatabaseContext);

                if (includeDatabaseContext)
                {
                    // A blank or whitespace name counts as unset. A name is bracket-quoted with
                    // any ] doubled, so a]b is written [a]]b].
                    if (string.IsNullOrWhiteSpace(databaseName))
                    {
                        writer.WriteLine(@"USE [" + sqlConnectionStringBuilder.InitialCatalog.Replace("]", "]]") + @"]");
                    }
                    else
                    {
                        writer.WriteLine(@"USE [" + databaseName!.Replace("]", "]]") + @"]");
                    }

                    // USE and its GO are written before BEGIN, because GO ends a batch and cannot
                    // sit inside the BEGIN block.
                    writer.WriteLine("GO");
                    writer.WriteLine();
                }
            }
        }

        writer.WriteLine("BEGIN");
        writer.WriteLine();
        // Indentation switched on here is switched off by EndScript before its END; the two calls
        // must stay paired.
        writer.Indentation(true);
        // Only apply the options if there is something to do.
        if (options.Any())
        {
            foreach (var option in options)
            {
                // The database context is handled above by a USE statement, so it is not rendered
                // as a 'SET' here.
                if (option.Name.ToLowerInvariant() != "includedatabasecontext")
                {
                    // Name and value are written as they stand: option NOCOUNT with value ON
                    // becomes SET NOCOUNT ON;.
                    writer.WriteLine($"SET {option.Name} {option.Value};");
                }
            }

            // The blank line is still written when the only option was the database context and no
            // SET was written.
            writer.WriteLine();
        }
    }

    /// <summary>
    /// Should be called at the end of an output file.
    /// </summary>
    /// <param name="writer">A text writer where the data will be written.</param>
    /// <param name="includeHash">Whether to include the finishing hash of the script</param>
    public static void EndScript(ISqlWriter writer, bool includeHash)
    {
        if (includeHash)
        {
            // The hash text is written verbatim; nothing here substitutes ${ELDETIA_HASHCODE}.
            writer.WriteLine(@"PRINT 'INFO: Script Hash : ${ELDETIA_HASHCODE}'");
            writer.WriteLine();
        }

        // Indentation is switched off before END so END lines up with the BEGIN written by
        // BeginScript.
        writer.Indentation(false);
        writer.WriteLine("END");
    }

    /// <summary>
    /// Writes a standard start script message to the writer.
    /// </summary>
    /// <param name="writer">The text writer to produce the code to.</param>
    /// <param name="category">The category of script being generated.</param>
    /// <param name="filename">The name of the file being generated.</param>
    public static void WriteStartedScriptMessage(ISqlWriter writer, string category, string filename)
    {
        var startedLine = new StringBuilder();

        startedLine.Append("PRINT 'INFO: Started Script : ");
        startedLine.Append(category);
        startedLine.Append('.');
        startedLine.Append(filename);
        // CONVERT style 121 gives yyyy-mm-dd hh:mi:ss.mmm, exactly 23 characters, so VARCHAR(23)
        // holds it without truncation.
        startedLine.Append(" : ' + CONVERT(VARCHAR(23), GETDATE(), 121);");

        writer.WriteLine(startedLine.ToString());
    }

    /// <summary>
    /// Writes a standard complete script message to the writer.
    /// </summary>
    /// <param name="writer">The text writer to produce the code to.</param>
    /// <param name="category">The category of script being generated.</param>
    /// <param name="filename">The name of the file being generated.</param>
    /// <param name="includeHash">Whether to include the finishing hash of the script</param>
    public static void WriteFinishedScriptMessage(ISqlWriter writer, string category, string filename, bool includeHash)
    {
        var finishedLine = new StringBuilder();

        finishedLine.Append("PRINT 'INFO: Finished Script : ");
        finishedLine.Append(category);
        finishedLine.Append('.');
        finishedLine.Append(filename);
        finishedLine.Append(" : ' + CONVERT(VARCHAR(23), GETDATE(), 121);");

        writer.WriteLine(finishedLine.ToString());
        if (includeHash)
        {
            writer.WriteLine(@"PRINT 'INFO: Script Hash : ${ELDETIA_HASHCODE}'");
        }
    }

    /// <summary>
    /// Writes a standard title block about a table.
    /// </summary>
    /// <param name="writer">the text writer to produce the code to.</param>
    /// <param name="schema">the table schema</param>
    /// <param name="table">the table name</param>
    public static void WriteTableTitle(ISqlWriter writer, string schema, string table)
    {
        writer.WriteLine("-- =================================================================================");
        var tableLine = new StringBuilder();
        tableLine.Append("-- TABLE : [");

        // With no schema, the line reads -- TABLE : [Name].
        if (!string.IsNullOrEmpty(schema))
        {
            tableLine.Append(schema);
            tableLine.Append("].[");
        }

        tableLine.Append(table);
        tableLine.Append(']');
        writer.WriteLine(tableLine.ToString());
        writer.WriteLine("-- =================================================================================");
        writer.WriteLine(string.Empty);
    }

    /// <summary>
    /// Processes the information and generates the output steps for building and executing the Setups.
    /// </summary>
    /// <param name="setups">The list of setups that we need to generate.</param>
    /// <param name="variables">The variables which we need to deploy.</param>
    /// <param name="source">Definitions of the columns in the source table.</param>
    public static void ProcessSetups(List<StateSetUp> setups, Dictionary<string, string> variables, IRowDataSource source) => ProcessSetups(null, setups, variables, source);

    /// <summary>
    /// Processes the information and generates the output steps for building and executing the Setups.
    /// </summary>
    /// <param name="writer">A text writer where the data will be written.</param>
    /// <param name="setups">The list of setups that we need to generate.</param>
    /// <param name="variables">The variables which we need to deploy.</param>
    /// <param name="source">Definitions of the columns in the source table.</param>
    public static void ProcessSetups(ISqlWriter? writer, List<StateSetUp> setups, Dictionary<string, string> variables, IRowDataSource source)
    {
        foreach (var setup in setups)
        {
            var sql = setup.Setup;
            if (sql != null)
            {
                // A step can be both build-time and deploy-time. Only the build-time copy has
                // variables substituted; the deploy-time text is written as authored. Steps with
                // null SQL are skipped entirely.
                if (setup.BuildTime)
                {
                    source.ExecuteBuildTimeStatement(SubstituteVariables(sql, variables));
                }

                if (setup.DeployTime && writer != null)
                {
                    // CRLF, CR and LF all split a line, and each line is trimmed, so the
                    // template's own indentation is replaced by the writer's.
                    foreach (var line in Regex.Split(sql, @"\r\n|\r|\n"))
                    {
                        writer.WriteLine(line.Trim());
                    }

                    writer.WriteLine(string.Empty);
                }
            }
        }
    }

    /// <summary>
    /// Processes the information and generates the output steps for building and executing the TearDowns.
    /// </summary>
    /// <param name="teardowns">The list of teardowns that we need to generate.</param>
    /// <param name="variables">The variables which we need to deploy.</param>
    /// <param name="source">Definitions of the columns in the source table.</param>
    public static void ProcessTearDowns(List<StateTearDown> teardowns, Dictionary<string, string> variables, IRowDataSource source) => ProcessTearDowns(null, teardowns, variables, source);

    /// <summary>
    /// Processes the information and generates the output steps for building and executing the TearDowns.
    /// </summary>
    /// <param name="writer">A text writer where the data will be written.</param>
    /// <param name="teardowns">The list of teardowns that we need to generate.</param>
    /// <param name="variables">The variables which we need to deploy.</param>
    /// <param name="source">Definitions of the columns in the source table.</param>
    public static void ProcessTearDowns(ISqlWriter? writer, List<StateTearDown> teardowns, Dictionary<string, string> variables, IRowDataSource source)
    {
        foreach (var teardown in teardowns)
        {
            var sql = teardown.TearDown;
            if (sql != null)
            {
                // The same rules as ProcessSetups apply: only the build-time copy is substituted,
                // and the deploy-time text is written as authored.
                if (teardown.BuildTime)
                {
                    source.ExecuteBuildTimeStatement(SubstituteVariables(sql, variables));
                }

                if (teardown.DeployTime && writer != null)
                {
                    foreach (var line in Regex.Split(sql, @"\r\n|\r|\n"))
                    {
                        writer.WriteLine(line.Trim());
                    }

                    writer.WriteLine(string.Empty);
                }
            }
        }
    }

    /// <summary>
    /// This is plain text replacement: every occurrence of each key is replaced, keys in dictionary
    /// order. Single quotes in a value are doubled so it can sit inside a quoted literal; O'Neil
    /// becomes O''Neil. A null value leaves its key in the text, and a null dictionary leaves sql
    /// unchanged.
    /// </summary>
    private static string SubstituteVariables(string sql, Dictionary<string, string> variables)
    {
        var result = new StringBuilder(sql);
        
        if (variables != null)
        {
            foreach (var variable in variables)
            {
                var escapedValue = variable.Value?.Replace("'", "''");
                if (escapedValue != null)
                {
                    result.Replace(variable.Key, escapedValue);
                }
            }
        }
        
        return result.ToString();
    }

    /// <summary>
    /// Writes a temporary table to the stream writer
    /// </summary>
    /// <param name="writer">A text writer where the data will be written.</param>
    /// <param name="tableDefinition">Definitions of the columns in the source table.</param>
    /// <param name="changeset">Add CDC columns</param>
    public static void WriteTempTable(ISqlWriter writer, TableDefinition tableDefinition, bool changeset = false)
    {
        var tempTable = new StringBuilder();
        // A table variable named after the alias: alias Src gives DECLARE @Src TABLE([Id] INT,
        // ...);.
        tempTable.Append("DECLARE @");
        tempTable.Append(tableDefinition.TableAlias);
        tempTable.Append(" TABLE(");

        var first = true;

        foreach (var columnDef in tableDefinition.ColumnDefinitions)
        {
            // Computed columns are never part of the body of an INSERT (the engine evaluates their
            // formula), so they must not be declared in the staging table either. Declaring one
            // breaks an INSERT that selects it, as "Column name found in the inferred insert
            // column list but not the target table." Identity columns, by contrast, are
            // declarable as ordinary columns and so stay in.
            if (columnDef.Include && !columnDef.IsComputed)
            {
                // The comma goes before every column except the first one written, so skipped
                // columns leave no stray comma.
                if (!first)
                {
                    tempTable.Append(", ");
                }
                else
                {
                    first = false;
                }

                tempTable.Append('[');
                tempTable.Append(columnDef.Name);
                tempTable.Append(']');
                tempTable.Append(' ');
                // Naming the table and column gives a failure somewhere to point: a message from
                // a deeper layer that said only "Type not supported" could not say which column.
                tempTable.Append(DeclaredIn(tableDefinition, () => GetDataTypeSql(columnDef)));
            }
        }

        foreach (var jtb in tableDefinition.RequireTable.JoinTables)
        {
            foreach (var kvp in jtb.GetJoinColumns())
            {
                // A transient join column stages the reference table's alternative key instead, in
                // columns named Alias_Column, e.g. [C_Code] for alias C and key Code. These
                // columns, and the lookup and changeset columns below, always begin with ", ".
                // They rely on at least one table column having been written first.
                if (kvp.Value.Transient)
                {
                    foreach (var columnDefinition in jtb.RequireReferenceTable.GetAlternativeKeyDefinitions())
                    {
                        tempTable.Append(", ");
                        tempTable.Append('[');
                        tempTable.Append(jtb.RequireReferenceTable.Alias);
                        tempTable.Append('_');
                        tempTable.Append(columnDefinition.Name);
                        tempTable.Append(']');
                        tempTable.Append(' ');
                        // No 'DeclaredIn' here: the column name above is compound
                        // ('Alias_Name'), so it would not match a column on this table or a
                        // join's reference.
                        tempTable.Append(GetDataTypeSql(columnDefinition));
                    }

                    // The key is staged once per join table, however many transient join columns
                    // it has; further ones would repeat the column names.
                    break;
                }
            }
        }

        // Adding support for Lookups. Should only be activated when required.
        foreach (var columnDefinition in tableDefinition.ColumnDefinitions)
        {
            if (columnDefinition.HasLookup)
            {
                foreach (var lookup in columnDefinition.Lookups)
                {
                    var lookupTableDefinition = lookup.RequireLookupTableDefinition;
                    
                    foreach (var criteria in lookup.Criterias)
                    {
                        // One column is written per lookup criterion, named LookupAlias_Column and
                        // typed from the lookup table's column. If GetColumnDefinition returns
                        // null, GetDataTypeSql throws "Unable to determine the column (null)".
                        tempTable.Append(", ");
                        tempTable.Append('[');
                        tempTable.Append(lookup.TableAlias);
                        tempTable.Append('_');
                        tempTable.Append(criteria.Column);
                        tempTable.Append(']');
                        tempTable.Append(' ');
                        var lookupColumnDefinition = lookupTableDefinition.GetColumnDefinition(criteria.Column);
                        tempTable.Append(GetDataTypeSql(lookupColumnDefinition));
                    }
                }
            }
        }

        // The changeset columns always come last, after every data, join and lookup column.
        if (changeset)
        {
            tempTable.Append(", [");
            tempTable.Append("DS_CHANGESET_ROW");
            tempTable.Append("] VARCHAR(6), [");
            tempTable.Append("DS_CHANGESET_CHANGE");
            tempTable.Append("] INT");
        }

        tempTable.Append(");");

        writer.WriteLine(tempTable.ToString());
    }

    /// <summary>
    /// Runs a step that declares a column, and, when it fails, says which column and table it
    /// was working on. The failure raised by the scripter there is a 'ScriptingException';
    /// without this the same message was all the user saw, with nothing to say what it was
    /// working on.
    /// </summary>
    private static string DeclaredIn(TableDefinition tableDefinition, Func<string> declare)
    {
        try
        {
            return declare();
        }
        catch (ScriptingException e) when (e.InnerException is InvalidOperationException)
        {
            // This catch is reached only for the unsupported-type failure, the one that carries an
            // InvalidOperationException inside it. A missing data type or a null column fails
            // without an inner exception and passes through unchanged. An example result is "Table
            // [dbo].[T]: Column 'X' is of type SQL_VARIANT, which EldeTia cannot script (...)".
            var table = string.IsNullOrEmpty(tableDefinition.Schema)
                ? $"[{tableDefinition.Name}]"
                : $"[{tableDefinition.Schema}].[{tableDefinition.Name}]";

            throw new ScriptingException($"Table {table}: {e.Message}", e);
        }
    }

    /// <summary>
    /// Turns a column's type and length into the SQL for declaring it.
    /// </summary>
    public static string GetDataTypeSql(ColumnDefinition column, bool overrideType = false)
    {
        if (column == null)
        {
            var message = "Unable to determine the column (null)";
            Log.LogError(message);
            throw new ScriptingException(message);
        }

        string dataType;
        int length;
        decimal precision;
        decimal scale;

        // The override is used only when asked for and non-empty. Length, precision and scale then
        // come from the override too, never mixed with the column's own.
        if (overrideType && !string.IsNullOrEmpty(column.OverrideDataType))
        {
            dataType = column.OverrideDataType!;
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

        if (string.IsNullOrWhiteSpace(dataType))
        {
            var message =
                $"Column '{column.Name}' has no data type: the template declares it, but the database table does not have it";
            Log.LogError(message);
            throw new ScriptingException(message);
        }

        // An unsupported type's InvalidOperationException is logged and wrapped with the column's
        // name. DeclaredIn relies on that inner exception being present when it adds the table.
        try
        {
            return GetDataTypeSql(dataType, length, precision, scale);
        }
        catch (InvalidOperationException e)
        {
            var message =
                $"Column '{column.Name}' is of type {dataType.ToUpperInvariant()}, which EldeTia cannot script ({e.Message})";
            Log.LogError(message);
            throw new ScriptingException(message, e);
        }
    }

    /// <summary>
    /// Works out which columns identify a row of the table when it needs finding, across a deployment's runs. That is the table's primary key or its
    /// alternative key, whichever the template is set to merge on.
    /// </summary>
    public static ColumnDefinition[] GetMergeKeys(TableDefinition tableDef)
    {
        var alternativeKeyDefinitions = tableDef.GetAlternativeKeyDefinitions();

        // An empty alternative key or PrimaryKeyMerge gives the primary key. This choice must
        // match GetMergeOnJoin.
        return alternativeKeyDefinitions.Length == 0 || tableDef.RequireTable.PrimaryKeyMerge
            ? tableDef.GetPrimaryKeyDefinitions()
            : alternativeKeyDefinitions;
    }

    /// <summary>
    /// Whether changeset collation keys the component on its own alternate key (the table's PK is excluded).
    /// </summary>
    public static bool IdentifiedByOwnKey(DataTemplate component, TableDefinition tableDef)
    {
        // With no alternative key the answer is always false, and the changeset rules are not
        // consulted.
        if (tableDef.GetAlternativeKeyDefinitions().Length == 0)
        {
            return false;
        }

        var table = tableDef.RequireTable;
        var pkNames = new System.Collections.Generic.List<string>();
        pkNames.AddRange(tableDef.GetPrimaryKeyDefinitions().Select(k => k.Name));

        return !ChangesetRowIdentity.IdentifiesByAlternateKey(component, table, new System.Collections.Generic.List<string>(pkNames));
    }

    /// <summary>
    /// Whether a key column joins case-sensitively: it has no collation of its own, is marked case-sensitive, and its value is a string a collation
    /// would compare without regard to case, so case has to be compared explicitly instead.
    /// </summary>
    public static bool JoinsCaseSensitively(ColumnDefinition column) =>
        string.IsNullOrWhiteSpace(column.Collation) && column.CaseSensitive && IsStringType(column);

    /// <summary>
    /// Produces a join to find a row of a table among a definition's sources, testing every alternative key, or the primary key when there is no
    /// alternative key or the template merges on the primary key.
    /// </summary>
    public static string GetMergeOnJoin(TableDefinition tableDef, string srcPrefix, string tgtPrefix)
    {
        var sql = new StringBuilder();

        var alternativeKeyDefinitions = tableDef.GetAlternativeKeyDefinitions();

        // This must choose the same keys as GetMergeKeys: the alternative key, unless there is
        // none or the template merges on the primary key.
        if (alternativeKeyDefinitions.Length > 0 && !tableDef.RequireTable.PrimaryKeyMerge)
        {
            for (var i = 0; i < alternativeKeyDefinitions.Length; i++)
            {
                // Key columns are joined with AND, so a row matches only when every key column
                // matches. A table with no key of either kind gives an empty string.
                if (i > 0)
                {
                    sql.Append(" AND ");
                }

                sql.Append('[');
                sql.Append(srcPrefix);
                sql.Append("].[");
                sql.Append(alternativeKeyDefinitions[i].Name);
                sql.Append(']');

                // A key value is matched by its collation when it has one. Otherwise `CaseSensitive`
                // decides whether case counts: a case-sensitive key is compared in binary (`_CS_AS`), so a
                // row is matched only when its key matches case-for-case. The default is case-insensitive.
                if (!string.IsNullOrWhiteSpace(alternativeKeyDefinitions[i].Collation))
                {
                    sql.Append(" COLLATE ");
                    sql.Append(alternativeKeyDefinitions[i].Collation);
                }
                else if (alternativeKeyDefinitions[i].CaseSensitive && IsStringType(alternativeKeyDefinitions[i]) && IsStringType(alternativeKeyDefinitions[i]))
                {
                    sql.Append(" COLLATE Latin1_General_CS_AS");
                }

                sql.Append(" = [");
                sql.Append(tgtPrefix);
                sql.Append("].[");
                sql.Append(alternativeKeyDefinitions[i].Name);
                sql.Append(']');

                // The target side gets the same COLLATE as the source side. A case-sensitive key
                // Code gives [s].[Code] COLLATE Latin1_General_CS_AS = [t].[Code] COLLATE
                // Latin1_General_CS_AS.
                if (!string.IsNullOrWhiteSpace(alternativeKeyDefinitions[i].Collation) && IsStringType(alternativeKeyDefinitions[i]))
                {
                    sql.Append(" COLLATE ");
                    sql.Append(alternativeKeyDefinitions[i].Collation);
                }
                else if (alternativeKeyDefinitions[i].CaseSensitive && IsStringType(alternativeKeyDefinitions[i]))
                {
                    sql.Append(" COLLATE Latin1_General_CS_AS");
                }
            }
        }
        else
        {
            var primaryKeyDefinitions = tableDef.GetPrimaryKeyDefinitions();

            for (var i = 0; i < primaryKeyDefinitions.Length; i++)
            {
                if (i > 0)
                {
                    sql.Append(" AND ");
                }

                sql.Append('[');
                sql.Append(srcPrefix);
                sql.Append("].[");
                sql.Append(primaryKeyDefinitions[i].Name);
                sql.Append(']');

                if (!string.IsNullOrWhiteSpace(primaryKeyDefinitions[i].Collation) && IsStringType(primaryKeyDefinitions[i]))
                {
                    sql.Append(" COLLATE ");
                    sql.Append(primaryKeyDefinitions[i].Collation);
                }
                else if (primaryKeyDefinitions[i].CaseSensitive && IsStringType(primaryKeyDefinitions[i]))
                {
                    sql.Append(" COLLATE Latin1_General_CS_AS");
                }

                sql.Append(" = [");
                sql.Append(tgtPrefix);
                sql.Append("].[");
                sql.Append(primaryKeyDefinitions[i].Name);
                sql.Append(']');

                if (!string.IsNullOrWhiteSpace(primaryKeyDefinitions[i].Collation) && IsStringType(primaryKeyDefinitions[i]))
                {
                    sql.Append(" COLLATE ");
                    sql.Append(primaryKeyDefinitions[i].Collation);
                }
                else if (primaryKeyDefinitions[i].CaseSensitive && IsStringType(primaryKeyDefinitions[i]))
                {
                    sql.Append(" COLLATE Latin1_General_CS_AS");
                }
            }
        }

        return sql.ToString();
    }
    
    /// <summary>
    /// Generates the SQL Server data type string.
    /// </summary>
    /// <param name="dataType">The SQL Server data type name.</param>
    /// <param name="length">The length value.</param>
    /// <param name="precision">The precision.</param>
    /// <param name="scale">The scale.</param>
    public static string GetDataTypeSql(string dataType, int length, decimal precision, decimal scale)
    {
        // Null or blank throws ArgumentException, which the column overload's catch does not wrap.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataType);

        var sql = new StringBuilder();

        switch (dataType.ToUpperInvariant())
        {
            // A length below 1 means MAX: length 50 gives VARCHAR(50), while 0 or -1 gives
            // VARCHAR(MAX).
            case "VARCHAR":
                sql.Append("VARCHAR(");
                sql.Append(length < 1 ? "MAX" : Convert.ToString(length));
                sql.Append(')');
                break;
            case "NVARCHAR":
                sql.Append("NVARCHAR(");
                sql.Append(length < 1 ? "MAX" : Convert.ToString(length));
                sql.Append(')');
                break;
            case "CHAR":
                sql.Append("CHAR(");
                sql.Append(Convert.ToString(length));
                sql.Append(')');
                break;
            case "NCHAR":
                sql.Append("NCHAR(");
                sql.Append(Convert.ToString(length));
                sql.Append(')');
                break;
            // The invariant culture writes precision 18 and scale 2 as DECIMAL(18,2) whatever the
            // machine's locale.
            case "DECIMAL":
                sql.Append("DECIMAL(");
                sql.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
                sql.Append(',');
                sql.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
                sql.Append(')');
                break;
            case "NUMERIC":
                sql.Append("NUMERIC(");
                sql.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
                sql.Append(',');
                sql.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
                sql.Append(')');
                break;
            case "TEXT":
                sql.Append("TEXT");
                break;
            case "NTEXT":
                sql.Append("NTEXT");
                break;
            case "XML":
                sql.Append("XML");
                break;
            // Date and time values are staged as text, each column just wide enough for the
            // literal ToEscapedString writes for the type: yyyy-MM-ddTHH:mm:ss.fff is 23
            // characters.
            case "DATETIME":
                // Column is a string.
                sql.Append("VARCHAR(23)");
                break;
            // yyyy/MM/dd HH:mm:ss.fffffff is 27 characters: ten for the date, one space, eight for
            // the time, then the point and seven fraction digits.
            case "DATETIME2":
                // Column is a string.
                sql.Append("VARCHAR(27)");
                break;
            // yyyy-MM-ddTHH:mm:00 is 19 characters; the seconds are always written as 00.
            case "SMALLDATETIME":
                //  Column is a string.
                sql.Append("VARCHAR(19)");
                break;
            // yyyy/MM/dd is 10 characters.
            case "DATE":
                //  Column is a string.
                sql.Append("VARCHAR(10)");
                break;
            // hh:mm:ss.fffffff is 16 characters.
            case "TIME":
                // Column is a string.
                sql.Append("VARCHAR(16)");
                break;
            // The round-trip form with an offset, yyyy-MM-ddTHH:mm:ss.fffffff+hh:mm, is 33
            // characters; a zero offset written as Z needs only 28. A change to a literal's format
            // in ToEscapedString or its helpers must change the matching width in this switch.
            case "DATETIMEOFFSET":
                // Column is a string.
                sql.Append("VARCHAR(33)");
                break;
            case "UNIQUEIDENTIFIER":
                sql.Append("UNIQUEIDENTIFIER");
                break;
            case "GEOMETRY":
            case "GEOGRAPHY":
            case "HIERARCHYID":
                // Spatial and hierarchy values are declared by their own name.
                sql.Append(dataType.ToUpperInvariant());
                break;
            case "JSON":
                // JSON is held as NVARCHAR.
                sql.Append("NVARCHAR(MAX)");
                break;
            case "BINARY":
                // A BINARY with no positive length is declared VARBINARY(MAX); length 16 gives
                // BINARY(16).
                sql.Append(length < 1 ? "VARBINARY(MAX)" : ("BINARY(" + Convert.ToString(length, CultureInfo.InvariantCulture) + ")"));
                break;
            case "VARBINARY":
                sql.Append("VARBINARY(");
                sql.Append(length < 1 ? "MAX" : Convert.ToString(length, CultureInfo.InvariantCulture));
                sql.Append(')');
                break;
            case "IMAGE":
                sql.Append("VARBINARY(MAX)");
                break;
            case "TINYINT":
            case "SMALLINT":
            case "REAL":
            case "MONEY":
            case "FLOAT":
            case "INT":
            case "BIT":
            case "BIGINT":
            case "SMALLMONEY":
                sql.Append(dataType.ToUpperInvariant());
                break;
            // Unknown types throw InvalidOperationException, the exception the column overload
            // catches and wraps.
            default:
                throw new InvalidOperationException("SqlServerDialect : Type Not Supported : " + dataType.ToUpperInvariant());
        }

        return sql.ToString();
    }

    /// <summary>
    /// Converts the data value provided to a text that can be placed in a statement.
    /// </summary>
    /// <param name="value">The value to convert to doubly escaped.</param>
    /// <param name="type">The type of the database column that we are going to insert it into</param>
    /// <returns>A text representation of the data.</returns>
    public static string ToEscapedString(object? value, string type)
    {
        // Null gives the unquoted NULL for every type, before the type name is looked at.
        if (value == null)
        {
            return "NULL";
        }

        var valueType = type.ToUpperInvariant();

        switch (valueType)
        {
            case "VARCHAR":
            case "CHAR":
            case "TEXT":
                // Single-byte character types are written as plain quoted literals.
                return "'" + (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Replace("'", "''") + "'";

            case "NVARCHAR":
            case "NCHAR":
            case "NTEXT":
            case "XML":
                // Unicode character types can hold every character, so any that falls outside the
                // target database's code page is written as a literal and left to the server.
                return UnicodeLiteral(value);

            case "BIT":
                // Booleans and their text become a canonical 0/1; anything else is written as it is.
                return BitLiteral(value);

            case "TINYINT":
            case "DECIMAL":
            case "NUMERIC":
            case "REAL":
            case "SMALLINT":
            case "MONEY":
            case "FLOAT":
            case "INT":
            case "SMALLMONEY":
            case "BIGINT":
                // The invariant culture keeps the decimal point, so 1.5 is written 1.5, never 1,5.
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

            case "TIME":
                // The value must already be a TimeSpan, as it must be a DateTime for the date
                // cases below; any other type fails the cast with InvalidCastException.
                return TimeLiteral((TimeSpan)value);

            case "DATETIMEOFFSET":
                return OffsetLiteral(value);

            case "UNIQUEIDENTIFIER":
                return GuidLiteral(value);

            case "HIERARCHYID":
                // A hierarchyid literal is its path text passed through hierarchyid::Parse.
                return "hierarchyid::Parse(" + UnicodeLiteral(value) + ")";

            case "GEOGRAPHY":
                return SpatialLiteral(value, "geography");

            case "GEOMETRY":
                return SpatialLiteral(value, "geometry");

            case "JSON":
                // There is no JSON literal; a JSON column or value is text.
                return UnicodeLiteral(value);

            case "IMAGE":
            case "BINARY":
            case "VARBINARY":
                return BinaryLiteral(value);

            case "DATE":
                var dateValue = (DateTime)value;
                // The date is written with slashes, matching the style-111 reading in
                // GenerateUpdateColumnCriteria.
                return "'" + dateValue.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) + "'";

            case "DATETIME":
                return DateTimeLiteral((DateTime)value);

            case "DATETIME2":
                var dateTime2Value = (DateTime)value;
                return "'" + dateTime2Value.ToString("yyyy/MM/dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "'";

            case "SMALLDATETIME":
                var smallDateValue = (DateTime)value;
                return "'" + smallDateValue.ToString("yyyy-MM-dd'T'HH:mm':00'", CultureInfo.InvariantCulture) + "'";
        }

        throw new InvalidOperationException("SqlServerDialect : Type Not Supported : " + valueType);
    }

    /// <summary>
    /// Converts the data value provided to a text that can be placed in a statement.
    /// </summary>
    /// <param name="value">The value to convert to doubly escaped.</param>
    /// <param name="columnDefinition">A column definition containing the data type of the column that the value is to be inserted into.</param>
    /// <returns>A text representation of the data.</returns>
    public static string ToEscapedString(object value, ColumnDefinition columnDefinition)
    {
        // With no column definition, the value is treated as a .NET string and so written as a
        // Unicode literal.
        if (columnDefinition == null)
        {
            return ToEscapedString(value, typeof(string));
        }

        return ToEscapedString(value, columnDefinition.DataType);
    }

    /// <summary>
    /// Converts the data value provided to a text that can be placed in a statement.
    /// </summary>
    /// <param name="value">The value to convert to doubly escaped.</param>
    /// <param name="type">The effective .NET type of the value to convert to doubly escaped.</param>
    /// <returns>A text representation of the data.</returns>
    public static string ToEscapedString(object? value, Type type)
    {
        if (value == null)
        {
            return "NULL";
        }

        switch (type.FullName)
        {
            case "System.String":
                // Rendered as a Unicode literal: a string typed only as a .NET string (a parameter
                // value, or a type that maps to one, such as JSON) carries characters a single-byte
                // character type could not hold.
                return UnicodeLiteral(value);

            case "System.Boolean":
                // 0/1, not TRUE/FALSE, which are not SQL Server syntax.
                return BitLiteral(value);

            case "System.Char":
            case "System.Guid":
                // Char and Guid are quoted without the N prefix whatever they hold.
                return "'" + (Convert.ToString(value) ?? string.Empty).Replace("'", "''") + "'";

            case "System.UInt16":
            case "System.UInt32":
            case "System.UInt64":
            case "System.Single":
            case "System.Double":
            case "System.Decimal":
            case "System.Byte":
            case "System.SByte":
            case "System.Int16":
            case "System.Int32":
            case "System.Int64":
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

            case "System.DateTime":
                return DateTimeLiteral((DateTime)value);

            case "System.TimeSpan":
                return TimeLiteral((TimeSpan)value);

            case "System.DateTimeOffset":
                return OffsetLiteral(value);

            case "System.Byte[]":
                return BinaryLiteral(value);
        }

        throw new InvalidOperationException("SqlServerDialect : Type Not Supported : " + type.FullName);
    }

    /// <summary>
    /// A date and time as an ISO 8601 literal with milliseconds.
    /// </summary>
    private static string DateTimeLiteral(DateTime value) =>
        "'" + value.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";

    private static string TimeLiteral(TimeSpan value) =>
        "'" + value.ToString(@"hh\:mm\:ss\.fffffff", CultureInfo.InvariantCulture) + "'";

    /// <summary>
    /// A date and time with its offset, in round-trip form; a zero offset is written as 'Z'.
    /// </summary>
    private static string OffsetLiteral(object value)
    {
        // A DateTime whose Kind is Utc or Unspecified is taken at offset zero.
        string literal;

        if (value is DateTimeOffset offset)
        {
            literal = offset.ToString("o", CultureInfo.InvariantCulture);
        }
        else if (value is DateTime date && date.Kind != DateTimeKind.Local)
        {
            // A value that is not local is taken as being at a zero offset.
            literal = new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), TimeSpan.Zero).ToString("o", CultureInfo.InvariantCulture);
        }
        else if (value is DateTime localDate)
        {
            // A local value takes the offset of the machine running the scripter.
            literal = new DateTimeOffset(localDate).ToString("o", CultureInfo.InvariantCulture);
        }
        else
        {
            // Any other value, including text, is taken as already formed and is only quoted.
            literal = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        // Only an exact +00:00 ending is shortened: the six characters are dropped and Z added. An
        // offset such as +01:00 stays as written.
        if (literal.EndsWith("+00:00", StringComparison.Ordinal))
        {
            literal = literal[..^6] + "Z";
        }

        return "'" + literal.Replace("'", "''") + "'";
    }

    private static string GuidLiteral(object value)
    {
        if (value is Guid guid)
        {
            return "'" + guid.ToString("D", CultureInfo.InvariantCulture) + "'";
        }

        // A value that arrives as text is normalised to the hyphenated form when it parses as a GUID.
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

        // Text that parses is rewritten in the hyphenated D form, so braced or 32-digit text gives
        // the same literal as a Guid. Other text is quoted as it stands.
        return Guid.TryParse(text, out var parsed) ? "'" + parsed.ToString("D", CultureInfo.InvariantCulture) + "'" : "'" + text.Replace("'", "''") + "'";
    }

    /// <summary>
    /// A binary value as an unquoted hexadecimal 0x literal.
    /// </summary>
    private static string BinaryLiteral(object value)
    {
        if (value is not byte[] bytes)
        {
            throw new InvalidOperationException("SqlServerDialect : a binary value must be bytes, not " + value.GetType().FullName);
        }

        // The hex is unquoted: bytes 01 AB give 0x01AB, and an empty array gives 0x.
        return "0x" + Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Renders a string as a Unicode literal, so characters outside the target database's
    /// single-byte code page survive rather than being misread as byte pairs.
    /// </summary>
    private static string UnicodeLiteral(object value)
    {
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        var literal = "'" + text.Replace("'", "''") + "'";

        // Text that is all ASCII stays an ordinary quoted literal; a single character above 127
        // gives the whole string the N prefix. For example, O'Brien becomes 'O''Brien' and café
        // becomes N'café'.
        return text.Any(c => c > (char)127) ? "N" + literal : literal;
    }

    /// <summary>
    /// Reduces a boolean-like value to a canonical SQL Server BIT literal ('1'/'0'), so SQL Server never receives TRUE/FALSE (not valid T-SQL).
    /// </summary>
    private static string BitLiteral(object value) => value switch
    {
        bool boolValue => boolValue ? "1" : "0",
        string textValue when bool.TryParse(textValue, out var b) => b ? "1" : "0",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
    };

    /// <summary>
    /// Converts a value so an update can compare it with the text of the database's own row. A type the database's text could not be compared with is
    /// converted to its text here, the way the same comparison is made elsewhere. An ordinary value is read back as itself.
    /// </summary>
    public static string? ReadAsText(string? dataType, string qualified) =>
        (dataType ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            // A path and a spatial value are read back as text: the path as its own text, a spatial value as its srid and its well-known text.
            "HIERARCHYID" => qualified + ".ToString()",
            "GEOGRAPHY" or "GEOMETRY" => $"CASE WHEN {qualified} IS NULL THEN NULL ELSE CONCAT(N'SRID=', {qualified}.STSrid, N';', {qualified}.AsTextZM()) END",
            "JSON" => "CAST(" + qualified + " AS NVARCHAR(MAX))",
            _ => null
        };

    /// <summary>
    /// A spatial value as a literal. A value carrying its spatial reference as a prefix (its srid, then a semicolon: what its reading produces for a column
    /// whose srid is not zero) becomes that reference and its definition; one without it is what the type parses, so plain well-known text still works.
    /// </summary>
    private static string SpatialLiteral(object value, string type)
    {
        // This prefix form is what ReadAsText produces for a spatial column (SRID=, the srid, a
        // semicolon, the text), so a value read back from a row can be written again.
        var spatial = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        var separator = spatial.IndexOf(';', StringComparison.Ordinal);

        // separator > 5 requires at least one character between SRID= and the first semicolon, and
        // that text must parse as an integer. Anything else, including SRID=;, goes whole to
        // Parse. For example, SRID=4326;POINT (1 2) becomes geography::STGeomFromText('POINT (1
        // 2)', 4326).
        if (spatial.StartsWith("SRID=", StringComparison.OrdinalIgnoreCase) && separator > 5 &&
            int.TryParse(spatial.AsSpan(5, separator - 5), NumberStyles.Integer, CultureInfo.InvariantCulture, out var srid))
        {
            return $"{type}::STGeomFromText({UnicodeLiteral(spatial[(separator + 1)..])}, {srid.ToString(CultureInfo.InvariantCulture)})";
        }

        return type + "::Parse(" + UnicodeLiteral(spatial) + ")";
    }

    /// <summary>
    /// Whether a column's type is generated by the database, to which a value is never written.
    /// </summary>
    public static bool IsServerGenerated(string dataType)
    {
        // Null and padded names are accepted, and the comparison ignores case.
        var type = (dataType ?? string.Empty).Trim().ToUpperInvariant();

        // 'TIMESTAMP' is the old name SQL Server gave this type, still written in column definitions.
        return type == "TIMESTAMP" || type == "ROWVERSION";
    }

    /// <summary>
    /// Is the column one of SQL Server's character types.
    /// </summary>
    public static bool IsStringType(ColumnDefinition columnDefinition)
    {
        var type = columnDefinition.DataType.ToUpperInvariant();
        // XML and JSON do not count, so they never receive the Latin1_General_CS_AS collation in a
        // key join.
        return type is "VARCHAR" or "NVARCHAR" or "CHAR" or "NCHAR" or "TEXT" or "NTEXT";
    }

    /// <summary>
    /// Is the column one of SQL Server's numeric types.
    /// </summary>
    public static bool IsNumericType(ColumnDefinition columnDefinition) => columnDefinition.DataType.ToUpperInvariant() is
        "MONEY" or "FLOAT" or "SMALLMONEY" or "INT" or "BIT" or "BIGINT" or "SMALLINT" or "TINYINT" or "DECIMAL" or "NUMERIC" or "REAL";

    /// <summary>
    /// Writes the INNER JOIN clause for a join table, followed by those of its own join tables.
    /// </summary>
    /// <param name="writer">A text writer where the data will be written.</param>
    /// <param name="tableDef">Definitions of the table being scripted (for aliases).</param>
    /// <param name="jtb">The join table relationship to write.</param>
    public static void WriteJoinTable(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb)
    {
        // A filter-only join writes no join and none of its nested joins.
        if (!jtb.FilterOnly)
        {
            var sb = new StringBuilder();

            sb.Append("INNER JOIN ");

            if (!string.IsNullOrEmpty(jtb.RequireReferenceTable.Schema))
            {
                sb.Append('[');
                sb.Append(jtb.RequireReferenceTable.Schema);
                sb.Append(']');
                sb.Append('.');
            }

            sb.Append('[');
            sb.Append(jtb.RequireReferenceTable.Name);
            sb.Append(']');
            sb.Append(' ');
            sb.Append('[');
            sb.Append(jtb.RequireReferenceTable.Alias);
            sb.Append(']');
            sb.Append(" ON ");

            var pairCount = 0;

            // Each pair matches the reference table's column (the value) with this table's column
            // (the key), with several pairs joined by AND. For example: INNER JOIN [dbo].[Country]
            // [c] ON [c].[Id] = [t].[CountryId].
            foreach (var kvp in jtb.GetJoinColumns())
            {
                if (pairCount > 0)
                {
                    sb.Append(" AND ");
                }

                sb.Append('[');
                sb.Append(jtb.RequireReferenceTable.Alias);
                sb.Append(']');
                sb.Append('.');
                sb.Append('[');
                sb.Append(kvp.Value.Name);
                sb.Append(']');
                sb.Append(" = ");
                sb.Append('[');
                sb.Append(tableDef.Alias);
                sb.Append(']');
                sb.Append('.');
                sb.Append('[');
                sb.Append(kvp.Key.Name);
                sb.Append(']');

                pairCount++;
            }

            writer.WriteLine(sb.ToString());

            var newTableDef = jtb.RequireReferenceTable;

            // Join any of the tables that we need.
            foreach (var referenceJoin in newTableDef.RequireTable.JoinTables)
            {
                // Ignore the join tables that are in the main table.
                if (!referenceJoin.Relationship.Equals(Relationship.None))
                {
                    // The recursion goes down through each reference table's own joins, with that
                    // reference table as the near side of the ON clause. Multisource lookups are
                    // left out.
                    WriteJoinTable(writer, newTableDef, referenceJoin);
                }
            }
        }
    }

    /// <summary>
    /// Builds the filter criterion for a join table filter.
    /// </summary>
    /// <param name="writer">the text writer to produce the code to.</param>
    /// <param name="tableDef">Table definition of the table being scripted.</param>
    /// <param name="jtb">The join table information.</param>
    /// <param name="hasWhereClause">A flag used to discern whether we have where clause to join to additional criterions.</param>
    /// <returns>whether we now have a where clause or not</returns>
    public static bool WriteJoinFilter(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb, bool hasWhereClause)
    {
        var criterion = new StringBuilder();

        foreach (var filter in jtb.RequireReferenceTable.RequireTable.Filters)
        {
            // hasWhereClause is threaded through every criterion and every nested join and then
            // returned, so the caller keeps one running state across the whole tree.
            var (sql, updatedClause) = MicrosoftQueryHelper.GetFilterCriterion(jtb.RequireReferenceTable, filter, hasWhereClause);
            hasWhereClause = updatedClause;
            criterion.Append(sql);
        }

        // Nothing is written when the reference table has no filters.
        if (criterion.Length!= 0)
        {
            writer.WriteLine(criterion.ToString());
        }

        var newTableDef = jtb.RequireReferenceTable;

        // Join any of the tables that we need.
        foreach (var joinTable in newTableDef.RequireTable.JoinTables)
        {
            // Ignore the join tables that are only required for scripting.
            if (!jtb.FilterOnly)
            {
                hasWhereClause = WriteJoinFilter(writer, newTableDef, joinTable, hasWhereClause);
            }
        }

        return hasWhereClause;
    }

    /// <summary>
    /// Generates the update clause for the specified column criteria.
    /// </summary>
    /// <param name="prefix">The prefix word in the update.</param>
    /// <param name="columnDefinitions">The column criteria to generate the clause for.</param>
    /// <returns>The update clause.</returns>
    public static string GenerateUpdateColumnCriteria(string prefix, ColumnDefinition[] columnDefinitions)
    {
        var updClause = new StringBuilder();
        var first = true;
        for (var i = 0; i < columnDefinitions.Length; i++)
        {
            // Only non-computed columns marked UpdateTrigger are listed, with ", " between them.
            // If none qualify, the result is an empty string.
            if(!columnDefinitions[i].IsComputed && columnDefinitions[i].UpdateTrigger)
            {
                if (!first)
                {
                    updClause.Append(", ");
                }
                else
                {
                    first = false;
                }

                //  Initialisation
                var wrap = false;
                var cast = false;

                //  Check for Data type overrides
                var type = columnDefinitions[i].DataType;
                var overrideType = columnDefinitions[i].OverrideDataType;

                // An override only counts when it is non-empty and differs, case-sensitively, from
                // the column's own type. It then replaces the type for every check below, and the
                // ReadAsText reading is skipped.
                if (overrideType != null && (overrideType.Length > 0 && !overrideType.Equals(type)))
                {
                    type = overrideType;
                    cast = true;
                }

                if (!cast)
                {
                    // A type the database's text could not be compared with is converted to its text.
                    var reading = ReadAsText(type, $"[{prefix}].[{columnDefinitions[i].Name}]");

                    if (reading != null)
                    {
                        updClause.Append(reading);
                        updClause.Append(" AS [");
                        updClause.Append(columnDefinitions[i].Name);
                        updClause.Append(']');
                        continue;
                    }
                }

                // The chain that opens a conversion here and the chain below that closes it must
                // test the same types in the same order. That way each opening is closed by its
                // own style and bracket.
                if (SqlServerDataTypeHelper.IsDateTimeType(type))
                {
                    updClause.Append("CONVERT(DATETIME,");
                    wrap = true;
                }
                else if (SqlServerDataTypeHelper.IsDateTime2Type(type))
                {
                    updClause.Append("CONVERT(DATETIME2,");
                    wrap = true;
                }
                else if (SqlServerDataTypeHelper.IsDateType(type))
                {
                    updClause.Append("CONVERT(DATE,");
                    wrap = true;
                }
                else if (SqlServerDataTypeHelper.IsTimeType(type))
                {
                    updClause.Append("CONVERT(TIME,");
                    wrap = true;
                }
                else if (SqlServerDataTypeHelper.IsDateTimeOffsetType(type))
                {
                    updClause.Append("CONVERT(DATETIMEOFFSET,");
                    wrap = true;
                }
                else if (SqlServerDataTypeHelper.IsBinaryType(type))
                {
                    // A binary column has no text to compare, so its bytes are read as a hexadecimal text.
                    updClause.Append("CONVERT(VARCHAR(MAX),CAST(");
                    // Style 1 keeps the 0x prefix, so bytes 01 AB read back as 0x01AB, the same
                    // form BinaryLiteral writes.
                    wrap = true;
                }
                else if (cast) // It must then be a JSON type or similar.
                {
                    updClause.Append("CAST(");
                    wrap = true;
                }

                updClause.Append('[');
                updClause.Append(prefix);
                updClause.Append("].[");
                updClause.Append(columnDefinitions[i].Name);
                updClause.Append(']');

                // If we have data types that require converting, close the conversion bracket.
                if (SqlServerDataTypeHelper.IsDateTimeType(type))
                {
                    //  ISO 8601 with milliseconds.
                    updClause.Append(",126)");
                }
                else if (SqlServerDataTypeHelper.IsDateTime2Type(type))
                {
                    //  Yes it has Milliseconds.
                    updClause.Append(",121)");
                }
                else if (SqlServerDataTypeHelper.IsDateType(type))
                {
                    // Style 111 gives yyyy/mm/dd, the same shape as the DATE literal
                    // ToEscapedString writes.
                    updClause.Append(",111)");
                }
                else if (SqlServerDataTypeHelper.IsTimeType(type))
                {
                    // Style 14 gives hh:mi:ss:mmm.
                    updClause.Append(",14)");
                }
                else if (SqlServerDataTypeHelper.IsDateTimeOffsetType(type))
                {
                    //  Has Offset.
                    updClause.Append(",127)");
                }
                else if (SqlServerDataTypeHelper.IsBinaryType(type))
                {
                    // Hexadecimal text with its 0x prefix.
                    updClause.Append(" AS VARBINARY(MAX)),1)");
                }
                else if (cast)
                {
                    // With a differing override, the column is cast to the declaration
                    // GetDataTypeSql builds from the override's own type, length, precision and
                    // scale. For example, a JSON override gives CAST([t].[Doc] AS NVARCHAR(MAX)).
                    updClause.Append(" AS ");
                    updClause.Append(GetDataTypeSql(columnDefinitions[i], true));
                    updClause.Append(')');
                }

                // Every converted column is aliased back to its own name, so the result keeps the
                // names a plain column would have. The ReadAsText branch above does the same.
                if (wrap)
                {
                    updClause.Append(" AS [");
                    updClause.Append(columnDefinitions[i].Name);
                    updClause.Append(']');
                }
            }
        }

        return updClause.ToString();
    }

    /// <summary>
    /// This field is declared last, but static field initialisers run before any method of the
    /// class uses the logger.
    /// </summary>
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
}
