/*
 * Turns a data template into a deployable Oracle PL/SQL script, and also resolves the components
 * that template rows reference and computes per-table checksums used to compare source data with
 * data documents. GenerateScript writes one nested BEGIN/DECLARE/BEGIN block. The block runs
 * setups, processes each table, emits deletes and cleanups in reverse table order, and closes with
 * teardowns and temporary-table drops. GetReferences and both checksum methods run setups at build
 * time, query the open connection, and run teardowns afterwards. Every public entry point expects
 * an open OracleConnection, except GenerateScript when a RowDataSource supplies rows. The checksum
 * methods depend on Initialize having run before ChecksumTables reads TableDictionary.
 */
using System.Data;
using System.Text.RegularExpressions;
using EldeTia.Common.Logging;
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Oracle.Scripting.Helpers;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using Microsoft.Extensions.Logging;
using Oracle.ManagedDataAccess.Client;
using System.Numerics;
using System.Globalization;
using System.Security.Cryptography;
using ISqlComponent = EldeTia.Repository.Model.ISqlComponent;
using SqlComponent = EldeTia.Repository.Model.SqlComponent;
using XmlColumn = EldeTia.Templates.Model.XmlColumn;

namespace EldeTia.Oracle.Scripting;

/// <summary>
/// Oracle implementation of the data script. The template and model service are passed straight to
/// OracleBaseDataScript, which supplies Component, TableDictionary, Changeset, RowDataSource and
/// the processing steps used here.
/// </summary>
public class OracleDataScript(
    DataTemplate component,
    IDatabaseModelService databaseModelService) : OracleBaseDataScript(component, databaseModelService), IScript
{
    /// <summary>
    /// One static logger shared by all instances. It is used both for debug traces and for building
    /// the exceptions that are thrown.
    /// </summary>
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Records which data source and database the script is bound to, so a repeated call on the
    /// same connection is a no-op. A connection that is not an OracleConnection changes nothing.
    /// </summary>
    protected override void InitializeDataSource(IDbConnection conn)
    {
        if (conn is OracleConnection mysqlConnection)
        {
            // Both the DataSource and the Database must match the stored values for the early
            // return. A different database on the same data source counts as a fresh
            // initialisation.
            if (mysqlConnection.DataSource == DataSource &&
                mysqlConnection.Database == Database)
            {
                Log.LogDebug("OracleDataScript already initialized for {DataSource} : {Database}",
                    DataSource,
                    Database);
                return;
            }

            Database = mysqlConnection.Database;
            DataSource = mysqlConnection.DataSource;
            Log.LogDebug("OracleDataScript initializing {DataSource} : {Database}", DataSource, Database);
        }
    }

    /// <summary>
    /// Writes the whole script to the writer in a fixed order: header, optional temp tables,
    /// declarations, banner, setups, key checks, tables, deletes, teardowns, cleanups, then the
    /// footer. Moving a step changes the order of the emitted PL/SQL.
    /// </summary>
    public override void GenerateScript(ISqlWriter writer,
        ISqlComponent component,
        IDbConnection conn,
        bool deleteMode,
        bool excludeData,
        bool isRollbackScript,
        CancellationToken cancellationToken)
    {
        // A RowDataSource lets a non-Oracle connection through this check. Without one, only an
        // OracleConnection is accepted, and a null connection is reported by name as "null".
        if (RowDataSource == null && conn is not OracleConnection)
        {
            throw Log.ErrorAndCreateException<ApplicationException>($"Unsupported connection type {(conn != null ? conn.GetType().FullName : "null")}");
        }

        // The connection must already be open; this method never opens it. The setup statements
        // and lookups below run on it directly.
        if (conn.State != ConnectionState.Open)
        {
            throw Log.ErrorAndCreateException<ApplicationException>(
                $"Database connection is not open {conn.GetType().FullName}");
        }

        // Initialize must run before the changeset check and before TableFor and TableDictionary
        // are used below.
        Initialize(conn);
        
        var changesetStaging = Changeset;
        if (changesetStaging is not null)
        {
            // Only checked when a changeset is present. The delete and exclude-data flags are
            // validated against it before any output is written.
            RequireChangesetSupport(changesetStaging, deleteMode, excludeData);
        }

        // Create script metadata
        var metadata = new ScriptMetadata
        {
            Category = component.Category,
            Name = component.Name,
            Variables = component.Variables,
            Template = Component.FileName ?? string.Empty
        };

        // Get database and schema from connection
        var connectionStringBuilder = new OracleConnectionStringBuilder(conn.ConnectionString);
        
        // When hashing is requested, the writer is given SHA-256 and a placeholder token.
        // EndScript at the end receives the same IncludeHash flag.
        if (Component.IncludeHash)
        {
            writer.SetHashAlgorithm(SHA256.Create(), "${ELDETIA_HASHCODE}");
        }

        // Takes the Data Source from the connection string, falling back to an empty string when
        // it is null.
        var originalDatabase = connectionStringBuilder.DataSource ?? "";
        OracleGeneralScript.BeginScript(
            writer,
            Component,
            originalDatabase,
            metadata,
            isRollbackScript,
            RowDataSource?.LicensedTo);

        // Private temporary table definitions are written only when a table prefix is configured,
        // one per template table, before the PL/SQL block opens.
        if (!string.IsNullOrWhiteSpace(Component.PttTablePrefix))
        {
            foreach (var _tableReference in Component.Tables)
            {
                var table = TableFor(_tableReference.Id);
                OracleGeneralScript.WriteTempTable(
                    writer,
                    Component,
                    table);
            }

            writer.WriteLine();
        }
        
        // The outer block opens here. Declarations for every table come next, so the variables are
        // in scope for all later steps.
        writer.WriteLine("BEGIN"); // Outer BEGIN for variable declarations scope
        writer.Indentation(true);
        writer.WriteLine("DECLARE");
        writer.Indentation(true);

        // Variable declarations are written in template table order, one call per table.
        foreach (var _tableReference in Component.Tables)
        {
            var table = TableFor(_tableReference.Id);
            OracleGeneralScript.WriteVariableDeclarations(
                writer,
                table);
        }

        // Steps out of the DECLARE section before the inner BEGIN that holds the executable
        // statements.
        writer.Indentation(false);
        writer.WriteLine("BEGIN");
        writer.Indentation(true);

        // Single quotes are stripped from the file name so it cannot end the quoted literal early
        // inside the started message.
        OracleGeneralScript.WriteStartedScriptMessage(
            writer,
            component.Category,
            component.FileName.Replace("'", ""));

        writer.WriteLine();

        // The changeset banner is written only when a changeset was captured before the output
        // started. It uses the same instance that was validated earlier.
        if (changesetStaging is not null)
        {
            OracleChangesetScript.WriteBanner(
                writer,
                Component,
                component,
                changesetStaging,
                TableDictionary);
        }

        // Setups come after the started message and before any table work. Build-time setups run
        // against the connection at this point; deploy-time ones are copied into the script.
        ProcessSetups(writer, Component.SetUps, conn);

        // Capture the up-front alternative-key snapshot only when there is
        // no changeset.
        var alternativeKeyData = new Dictionary<int, DataTable>();
        // With a changeset, or when data is excluded, no key-check output is written and the
        // dictionary passed to ProcessTable stays empty.
        if (Changeset is null && !excludeData)
        {
            foreach (var tableKeyAlternative in Component.Tables)
            {
                // Each call may add an entry to alternativeKeyData, which ProcessTable then reads
                // for the same tables.
                WriteAlternativeKeyCheck(tableKeyAlternative.Id, writer, component, conn, alternativeKeyData);
            }
        }

        // Stacks capture the per-table iteration order so deletes and
        // cleanup tasks can be emitted in reverse order.

        var deleteStack = new Stack<Table>();
        // Two separate stacks are kept because deletes and cleanups are drained at different
        // points, with teardowns between them.
        var cleanupStack = new Stack<Table>();

        // Tables are processed in declared order. For example, with tables A, B, C, the deletes
        // and cleanups below come out in the order C, B, A.
        foreach (var table in Component.Tables)
        {
            deleteStack.Push(table);
            cleanupStack.Push(table);
            ProcessTable(table.Id,
                writer,
                conn,
                component,
                deleteMode,
                excludeData,
                alternativeKeyData);
        }

        // Deletes are emitted after every table has been processed, last declared table first.
        while (deleteStack.Count > 0)
        {
            var table = deleteStack.Pop();
            ProcessDelete(table.Id,
                writer,
                deleteMode);
        }

        // Teardowns sit between the delete pass and the cleanup pass.
        ProcessTearDowns(writer, Component.TearDowns, conn);

        while (cleanupStack.Count > 0)
        {
            var table = cleanupStack.Pop();
            ProcessCleanUp(table.Id,
                writer);
        }

        // Closes the inner executable block. The temporary-table drops and the script footer
        // follow outside it.
        writer.Indentation(false);
        writer.WriteLine("END;");
        OracleGeneralScript.DropPrivateTemporaryTablesScript(writer, Component, TableDictionary);
        OracleGeneralScript.EndScript(writer, Component.IncludeHash);
    }

    /// <summary>
    /// Collects the distinct SQL components reached through lookups and XML lookups on the
    /// template's tables. It queries the source rows, then runs each matched reference query with
    /// the row value substituted in. Failures are logged per column, per row and per table, and the
    /// rest is still processed.
    /// </summary>
    public List<SqlComponent> GetReferences(
        ISqlComponent component,
        IDbConnection conn)
    {
        if (conn is not OracleConnection)
        {
            throw Log.ErrorAndCreateException<ApplicationException>($"Unsupported connection type {(conn != null ? conn.GetType().FullName : "null")}");
        }

        var sqlComponents = new List<SqlComponent>();

        // Setups run before the lookup queries, and teardowns run after all tables have been
        // handled.
        ProcessSetups(Component.SetUps, conn);

        foreach (var tableKeyAlternative in Component.Tables)
        {
            // Tables missing from TableDictionary are skipped silently.
            if (TableDictionary.ContainsKey(tableKeyAlternative.Id))
            {
                // Specified
                var tableDefinition = TableDictionary[tableKeyAlternative.Id];

                // Check if database lookup is required
                var query = OracleQueryHelper.GetLookupDataQuery(tableDefinition, component);

                // A null query means the table needs no database lookup.
                if (query == null) continue;

                try
                {
                    var dt = new DataTable();

                    using (var adapter = new OracleDataAdapter(new OracleCommand(query, 
                               conn as OracleConnection)))
                    {
                        adapter.Fill(dt);
                    }

                    foreach (DataRow row in dt.Rows)
                    {
                        try
                        {
                            // Only exported columns that have at least one lookup are considered
                            // for plain lookups.
                            var exportedColumns = tableKeyAlternative.Columns
                                .Where(c => c.Lookups != null && c.Lookups.Count > 0)
                                .ToList();
                            foreach (var exportedColumn in exportedColumns)
                            {
                                try
                                {
                                    // Lookups without a ReferenceId cannot be matched to a
                                    // reference, so they are skipped.
                                    foreach (var lookup in
                                             exportedColumn.Lookups.Where(r => !string.IsNullOrWhiteSpace(r.ReferenceId)))
                                    {
                                        // Check if column is null
                                        if (row.IsNull($"{lookup.TableAlias}_{lookup.Column}")) continue;
                                        
                                        // The lookup query exposes each lookup value as a column
                                        // named after the alias and column. For example, alias "c"
                                        // and column "ID" are read from "c_ID". Null values were
                                        // skipped just above.
                                        var value = row[
                                            $"{lookup.TableAlias}_{lookup.Column}"];

                                        // The reference is found by Id. Only its first Text entry
                                        // is used as the query, and references with no text are
                                        // skipped.
                                        var reference =
                                            Component.References.FirstOrDefault(r =>
                                                r.Id.Equals(lookup.ReferenceId));

                                        if (reference == null || reference.Text == null ||
                                            reference.Text.Length == 0) continue;

                                        var dataTable = new DataTable();

                                        var textSql = reference.Text[0];

                                        // Remove any whitespace before and after the query
                                        if (textSql != null)
                                        {
                                            textSql = textSql.Trim();

                                            // Builds a throwaway column definition from the
                                            // lookup's type, precision, scale and length. This
                                            // lets ToEscapedString render the value as a literal
                                            // of that type.
                                            var escapeLiteral = new ColumnDefinition(null,
                                                new DatabaseColumn
                                                {
                                                    DataType = lookup.Type,
                                                    Precision = lookup.Precision,
                                                    Scale = lookup.Scale, 
                                                    Length = lookup.Length,
                                                    Name = lookup.Column
                                                });
                                            
                                            // If it is not a valid column type, write as string
                                            if (string.IsNullOrWhiteSpace(lookup.Type))
                                            {
                                                escapeLiteral.DataType = "VARCHAR2";
                                            }

                                            // Every occurrence of the reference's Variable in the
                                            // query is replaced with the escaped literal value
                                            // before the query runs.
                                            textSql =
                                                textSql.Replace(reference.Variable, OracleGeneralScript
                                                    .ToEscapedString(
                                                        value,
                                                        escapeLiteral));

                                            // Insert loopup query code at this point (a reference is allowed to contain ; characters within the query)
                                            using (var adapter = new OracleDataAdapter(new OracleCommand(textSql, 
                                                       conn as OracleConnection)))
                                            {
                                                adapter.Fill(dataTable);
                                            }

                                            // Each result row must have the table name in column 0
                                            // and the data query in column 1, both as strings. The
                                            // casts throw otherwise, which is caught and logged
                                            // for this column.
                                            foreach (DataRow referenceRow in dataTable.Rows)
                                            {
                                                var tableName = (string)referenceRow[0];
                                                var dataQuery = (string)referenceRow[1];

                                                var sqlComponent =
                                                    new SqlComponent(tableName, dataQuery, false);
                                                // Duplicates are dropped by Contains, so an equal
                                                // component found through several rows or lookups is
                                                // added once.
                                                if (!sqlComponents.Contains(sqlComponent))
                                                {
                                                    sqlComponents.Add(sqlComponent);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.LogError(ex, "Failed to resolve lookup on column {Name}", exportedColumn.Name);
                                }
                            }

                            /*
                             * Handle Xml References
                             */
                            // Specifically designed to retrieve the reference ID from a lookup on an XML value, but other types of XML substitution could be added later if needed.
                            var dict =
                                new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();
                            // XML substitution only considers columns that have an XmlColumn, and
                            // of those only the ones with at least one XPath.
                            var xmlColumns = tableKeyAlternative.Columns
                                .Where(c => c.XmlColumn != null)
                                .ToList();
                            foreach (var exportedColumn in xmlColumns)
                            {
                                var columnName = exportedColumn.Name;

                                if (columnName == null) continue;
                                if (!(exportedColumn.XmlColumn?.Xpaths.Any() ?? false)) continue;
                                // Get existing or create new dictionary of XML substitutions for references on this export column
                                if (!dict.TryGetValue(columnName,
                                        out var xmlSubstitutionResultDictionary))
                                {
                                    xmlSubstitutionResultDictionary =
                                        new Dictionary<string, XmlSubstitutionResult>();
                                    dict.Add(columnName, xmlSubstitutionResultDictionary);
                                }


                                // The column definition comes from the table definition, not from
                                // the template column. A column unknown to the table is skipped
                                // with a warning.
                                var columnDefinition =
                                    tableDefinition.GetColumnDefinition(
                                        columnName);

                                if (columnDefinition == null)
                                {
                                    Log.LogWarning(
                                        "Skipping Xml Column {Name} as could not determine column definition.",
                                        exportedColumn.Name);
                                    continue;
                                }

                                if (columnDefinition != null)
                                {
                                    ProcessXmlColumn(
                                        conn,
                                        tableDefinition.Schema,
                                        columnDefinition,
                                        xmlSubstitutionResultDictionary,
                                        row,
                                        null);
                                }
                            }

                            // Walks every collected XML result and resolves each lookup hash key
                            // the same way as plain lookups. The first key value is used as the
                            // substituted literal.
                            foreach (var columnDictionary in dict.Values)
                            {
                                foreach (var xmlResult in columnDictionary.Values)
                                {
                                    foreach (var key in xmlResult.GetLookupReferenceKeys())
                                    {
                                        var lookup =
                                            xmlResult.GetLookupForHashKey(key);
                                        if (lookup == null) continue;

                                        var reference =
                                            Component.References.FirstOrDefault(r =>
                                                r.Id.Equals(lookup.ReferenceId));

                                        if (reference == null || reference.Text == null ||
                                            reference.Text.Length == 0)
                                            continue;

                                        var keys = xmlResult.GetKeys(key);

                                        // The key list must have at least one entry with a
                                        // non-null first value, otherwise nothing is substituted
                                        // or queried.
                                        if (keys == null || keys.Count <= 0) continue;
                                        if (keys[0].Value == null) continue;

                                        var dataTable = new DataTable();

                                        var textSql = reference.Text[0];

                                        // Remove any whitespace before and after the query
                                        if (textSql != null)
                                        {
                                            textSql = textSql.Trim();

                                            var escapeLiteral = new ColumnDefinition(null,
                                                new DatabaseColumn
                                                {
                                                    DataType = lookup.Type,
                                                    Precision = lookup.Precision,
                                                    Scale = lookup.Scale, 
                                                    Length = lookup.Length,
                                                    Name = lookup.Column
                                                });
                                            
                                            // If it is not a valid column type, write as string
                                            if (string.IsNullOrWhiteSpace(lookup.Type))
                                            {
                                                // As with plain lookups, a blank lookup type is
                                                // escaped as VARCHAR2.
                                                escapeLiteral.DataType = "VARCHAR2";
                                            }

                                            textSql =
                                                textSql.Replace(reference.Variable, OracleGeneralScript
                                                    .ToEscapedString(
                                                        keys[0].Value,
                                                        escapeLiteral));

                                            // Insert loopup query code at this point (a reference is allowed to contain ; characters within the query)
                                            using (var adapter = new OracleDataAdapter(new OracleCommand(textSql, conn as OracleConnection)))
                                            {
                                                adapter.Fill(dataTable);
                                            }

                                            // Result rows are read as table name and data query in
                                            // the same two-column shape as the plain lookup path,
                                            // with the same duplicate check.
                                            foreach (DataRow referenceRow in dataTable.Rows)
                                            {
                                                var tableName = (string)referenceRow[0];
                                                var dataQuery = (string)referenceRow[1];

                                                var sqlComponent =
                                                    new SqlComponent(tableName, dataQuery, false);
                                                if (!sqlComponents.Contains(sqlComponent))
                                                {
                                                    sqlComponents.Add(sqlComponent);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure here abandons the rest of this row only. Later rows of the
                            // same table are still processed.
                            Log.LogError(ex, "Failed to resolve references on table {Name}", tableKeyAlternative.TableName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached when the lookup query itself or the row loop setup fails. The table
                    // is skipped and the next table is tried.
                    Log.LogError(ex, "Failed to resolve references on table {Name}", tableKeyAlternative.TableName);
                }
            }
        }

        // Teardowns undo whatever the setups prepared on the connection for the lookups.
        ProcessTearDowns(Component.TearDowns, conn);

        return sqlComponents;
    }

    /// <summary>
    /// For each setup with SQL, BuildTime runs it on the connection now, and DeployTime copies it
    /// into the script. Both can apply to the same setup. A null writer limits it to build-time
    /// execution.
    /// </summary>
    protected override void ProcessSetups(ISqlWriter writer, List<StateSetUp> setups, IDbConnection conn)
    {
        foreach (var setup in setups)
        {
            var sql = setup.Setup;
            if (sql == null)
            {
                continue;
            }

            if (setup.BuildTime)
            {
                ExecuteBuildTimeStatement(sql, conn);
            }

            if (setup.DeployTime && writer != null)
            {
                // The SQL is split on any line ending style and each line is trimmed. For example,
                // "a\r\n  b" becomes the lines "a" and "b", followed by one blank line.
                foreach (var _setupLine in Regex.Split(sql, @"\r\n|\r|\n"))
                {
                    writer.WriteLine(_setupLine.Trim());
                }

                writer.WriteLine(string.Empty);
            }
        }
    }

    /// <summary>
    /// Uses the System.Data DataTable extension to enumerate rows for the base class.
    /// </summary>
    protected override IEnumerable<DataRow> AsEnumerable(DataTable dataTable)
    {
        return dataTable.AsEnumerable();
    }

    /// <summary>
    /// Reads a typed field with DataRowExtensions.Field. A DBNull comes back as null for reference
    /// or nullable types and throws for non-nullable value types.
    /// </summary>
    protected override T GetField<T>(DataRow dataRow, string column)
    {
        return dataRow.Field<T>(column);
    }

    /// <summary>
    /// Mirrors ProcessSetups for teardowns. SQL-less entries are skipped, build-time ones execute
    /// immediately, and deploy-time ones are written line by line when a writer is present.
    /// </summary>
    protected override void ProcessTearDowns(ISqlWriter writer, List<StateTearDown> teardowns, IDbConnection conn)
    {
        foreach (var teardown in teardowns)
        {
            var sql = teardown.TearDown;
            if (sql == null)
            {
                continue;
            }

            // Check if it is required at build time as will require exectution
            if (teardown.BuildTime)
            {
                ExecuteBuildTimeStatement(sql, conn);
            }

            // Check if it is required at deploy time and add to script if so
            if (teardown.DeployTime && writer != null)
            {
                string[] split = Regex.Split(sql, @"\r\n|\r|\n");

                // The trailing blank line is written only if at least one line was written for
                // this teardown.
                var added = false;
                foreach (var _sql in split)
                {
                    added = true;
                    writer.WriteLine(_sql.Trim());
                }

                if (added)
                {
                    writer.WriteLine();
                }
            }
        }
    }

    /// <summary>
    /// Runs a setup or teardown statement at build time. When a RowDataSource exists it receives
    /// the SQL instead of the connection.
    /// </summary>
    private void ExecuteBuildTimeStatement(
        string sql,
        IDbConnection conn)
    {
        if (RowDataSource != null)
        {
            RowDataSource.ExecuteBuildTimeStatement(sql);
            return;
        }

        // Otherwise the SQL runs as a single text command on the Oracle connection, with no result
        // read back.
        using (var command = new OracleCommand(sql, 
                   conn as OracleConnection))
        {
            command.CommandType = CommandType.Text;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Capture per-table checksums for the given components from the source
    /// database, batching the per-table queries of up to 25 components into
    /// one statement.
    /// </summary>
    public IReadOnlyList<DataDocumentChecksum> CaptureChecksums(
        IReadOnlyList<ISqlComponent> components,
        IDbConnection conn,
        CancellationToken cancellationToken)
    {
        // Null arguments are rejected first. A non-Oracle connection is then turned into a logged
        // ApplicationException.
        ArgumentNullException.ThrowIfNull(components);
        ArgumentNullException.ThrowIfNull(conn);
        var oracle = conn as OracleConnection
            ?? throw Log.ErrorAndCreateException<ApplicationException>(
                $"Unsupported connection type {conn.GetType().FullName ?? "unknown"}");

        // The result array lines up by index with components. An empty input returns an empty
        // array before any setup runs.
        var checksums = new DataDocumentChecksum[components.Count];
        if (components.Count == 0)
        {
            return checksums;
        }
        // Gather every document's per-table sums over the batched
        // per-table queries, then fold each document's record.
        var rows = new List<TableChecksum>?[components.Count];

        // Initialize runs before ChecksumTables reads TableDictionary, and setups run before any
        // checksum query.
        Initialize(conn);
        var (tables, order) = ChecksumTables();
        ProcessSetups(Component.SetUps, conn);

        try
        {
            // Component indexes are taken 25 at a time, and each group becomes one batched
            // command. For example, 60 components give three commands covering 25, 25 and 10.
            foreach (var chunk in Enumerable.Range(0, components.Count).Chunk(25))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var statements = new List<string>();
                foreach (var docIndex in chunk)
                {
                    foreach (var entry in tables)
                    {
                        statements.Add(OracleChecksumQuery.ComponentTableQuery(
                            entry.Definition, components[docIndex], docIndex, entry.Columns));
                    }
                }

                // A group produces no statements when no template table has a definition. Such a
                // group is skipped without a query.
                if (statements.Count == 0)
                {
                    continue;
                }

                // The timeout is 600 seconds per batched command. The cancellation token also
                // cancels a command that is already running through cmd.Cancel.
                using var cmd = new OracleCommand(
                    OracleChecksumQuery.Batch(statements), oracle)
                {
                    CommandTimeout = 600,
                };
                using var regC = cancellationToken.Register(cmd.Cancel);
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    // Each reader row carries document index, table id, row count and sum text in
                    // columns 0 to 3. The index places the row into that document's list.
                    int docIndex = Convert.ToInt32(rdr.GetValue(0), CultureInfo.InvariantCulture);
                    int tableId = Convert.ToInt32(rdr.GetValue(1), CultureInfo.InvariantCulture);
                    // The table's Approximate flag from ChecksumTables is looked up through order,
                    // which maps a table id to its position in tables.
                    bool exact = tables[order[tableId]].Approximate;
                    var list = rows[docIndex] ??= new List<TableChecksum>();
                    list.Add(new TableChecksum(
                        tableId,
                        Convert.ToInt64(rdr.GetValue(2), CultureInfo.InvariantCulture),
                        rdr.GetString(3),
                        exact));
                }
            }
        }
        finally
        {
            // Teardowns run in finally, so they still run when a batch fails or is cancelled.
            ProcessTearDowns(Component.TearDowns, conn);
        }

        foreach (int docIndex in Enumerable.Range(0, components.Count))
        {
            // A document that produced no rows is folded from an empty list. This matches
            // ChecksumDocuments when there are no tables.
            checksums[docIndex] = DataDocumentChecksums.Fold(rows[docIndex] ?? []);
        }
        return checksums;
    }

    /// <summary>
    /// Builds the checksum table list in template order, keeping only tables found in
    /// TableDictionary. It also maps each table id to its list position. For example, ids 7, 9, 4
    /// with 9 missing give the order map {7:0, 4:1}.
    /// </summary>
    private (
        List<(TableDefinition Definition, IReadOnlyList<EldeTia.Database.Helper.ChecksumColumn> Columns, bool Approximate)> Tables,
        Dictionary<int, int> Order) ChecksumTables()
    {
        var tables = new List<(TableDefinition, IReadOnlyList<EldeTia.Database.Helper.ChecksumColumn>, bool)>();
        var order = new Dictionary<int, int>();
        foreach (var table in Component.Tables)
        {
            if (!TableDictionary.TryGetValue(table.Id, out var def))
            {
                continue;
            }

            // Tables folding an approximate column are flagged approximate.
            var (columns, exact) = EldeTia.Database.Helper.ChecksumColumns.Of(def, OracleChecksumQuery.IsHashable);
            // The flag returned by ChecksumColumns.Of is OR-ed with whether any column's data type
            // counts as approximate. The result is stored as the table's Approximate flag.
            exact |= columns.Any(c => OracleChecksumQuery.IsApproximate(c.DataType));
            order[table.Id] = tables.Count;
            tables.Add((def, columns, exact));
        }

        return (tables, order);
    }

    // Computes the same per-table checksums from the documents' rows, which
    // are sent through batched queries so both sides fold the values the same way.
    public IReadOnlyList<DataDocumentChecksum> ChecksumDocuments(
        IReadOnlyList<DataDocument> documents,
        IDbConnection conn,
        CancellationToken cancellationToken)
    {
        // Same validation as CaptureChecksums. Results line up by index with documents, and an
        // empty input returns before Initialize.
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(conn);
        var oracle = conn as OracleConnection
            ?? throw Log.ErrorAndCreateException<ApplicationException>(
                $"Unsupported connection type {conn.GetType().FullName ?? "unknown"}");

        var results = new DataDocumentChecksum[documents.Count];
        if (documents.Count < 1)
        {
            return results;
        }

        Initialize(conn);
        var (tables, order) = ChecksumTables();
        for (var i = 0; i < documents.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // With no checksum tables, every document gets the fold of an empty list and no query
            // runs.
            if (tables.Count == 0)
            {
                results[i] = DataDocumentChecksums.Fold([]);
                continue;
            }

            // Extracts, per table, the document's rows restricted to the checksum columns. Each
            // document is checksummed with its own set of commands.
            var values = new EldeTia.Database.Helper.ChecksumDocumentRows(documents[i]);
            var statements = new List<(string Statement, int Count)>();
            foreach (var (definition, columns, _) in tables)
            {
                var rows = values.Rows(definition, columns);
                // An empty table still gets one query, counted as 1, so it is represented in the
                // results the same way as on the database side.
                if (rows.Count == 0)
                {
                    statements.Add((OracleChecksumQuery.DocumentTableQuery(definition, columns, rows), 1));
                    continue;
                }

                // Rows are sent in slices of at most 500. For example, 1200 rows give statements
                // counted 500, 500 and 200.
                foreach (var slice in rows.Chunk(500))
                {
                    statements.Add((OracleChecksumQuery.DocumentTableQuery(definition, columns, slice), slice.Length));
                }
            }

            // The aggregate accumulators widen across statements too, so a
            // statement-column-chunked table still sums as one.
            var totals = new Dictionary<int, (long Count, BigInteger Sum)>();
            // Statements groups the queries into commands. Each result row has table id, count and
            // sum text in columns 0 to 2.
            foreach (var batch in Statements(statements))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var cmd = new OracleCommand(OracleChecksumQuery.Batch(batch), oracle) { CommandTimeout = 600 };
                using var reg = cancellationToken.Register(cmd.Cancel);
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    int tableId = Convert.ToInt32(rdr.GetValue(0), CultureInfo.InvariantCulture);
                    // A table split across several slices or commands returns several rows. These
                    // are added together, with counts as long and sums as BigInteger so that large
                    // totals cannot overflow.
                    var sum = totals.GetValueOrDefault(tableId);
                    totals[tableId] = (
                        sum.Count + Convert.ToInt64(rdr.GetValue(1), CultureInfo.InvariantCulture),
                        sum.Sum + BigInteger.Parse(rdr.GetString(2), CultureInfo.InvariantCulture));
                }
            }

            // The sums are turned back into invariant-culture text. Each table keeps its
            // Approximate flag, and the fold is built from the same kind of TableChecksum records
            // as CaptureChecksums.
            results[i] = DataDocumentChecksums.Fold([.. totals
                .Select(c => new TableChecksum(
                    c.Key,
                    c.Value.Count,
                    c.Value.Sum.ToString(CultureInfo.InvariantCulture),
                    tables[order[c.Key]].Approximate))]);
        }

        return results;
    }

    /// <summary>
    /// Pack the per-table queries into statements of at most 500 counted
    /// entries each.
    /// </summary>
    internal static IEnumerable<List<string>> Statements(List<(string Sql, int Columns)> queries)
    {
        // Greedy packing: a new group starts only when the current one is non-empty and adding the
        // next count would exceed 500. For example, counts 300, 150, 100 give [300, 150] then
        // [100]. A single query counted above 500 still gets a group of its own.
        var current = new List<string>();
        var columns = 0;
        foreach (var (sql, count) in queries)
        {
            if (current.Count > 0 && columns + count > 500)
            {
                yield return current;
                current = [];
                columns = 0;
            }

            current.Add(sql);
            columns += count;
        }

        // The last partial group is returned as well. An empty input yields no groups.
        if (current.Count > 0)
        {
            yield return current;
        }
    }

    /// <summary>
    /// Fills a DataTable from a query on the Oracle connection for the base class.
    /// </summary>
    protected override DataTable FillDataTable(string sqlquery, IDbConnection conn)
    {
        var dataTable = new DataTable();
        using (var adapter = new OracleDataAdapter(new OracleCommand(sqlquery, 
                   conn as OracleConnection)))
        {
            try
            {
                adapter.Fill(dataTable);
            }
            catch (OracleException ex)
            {
                // Log the SQL (truncated if very long) alongside the Oracle error code.
                const int MaxLogLength = 8000;
                // SQL longer than 8000 characters is cut for the log. For example, a
                // 10000-character query logs its first 8000 characters plus a note giving the
                // total of 10000.
                string sqlForLog = sqlquery.Length <= MaxLogLength
                    ? sqlquery
                    : sqlquery.Substring(0, MaxLogLength) + $"… [truncated, total {sqlquery.Length} chars]";
                Log.LogError(ex,
                    "Oracle query failed (ORA-{Code}): {Message}\nSQL:\n{Sql}",
                    ex.Number,
                    ex.Message,
                    sqlForLog);
                // A bare throw rethrows the OracleException with its original stack. Other
                // exception types pass through without this log entry.
                throw;
            }
        }

        return dataTable;
    }
}
